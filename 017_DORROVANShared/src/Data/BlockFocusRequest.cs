/*
 * Describes how a text block should take focus: an intent plus client coordinates, which only the
 * caret and word intents use. Factory methods and the static None and SelectAll values build the
 * requests. JsMode turns the intent into the mode string sent to JavaScript.
 */
namespace DORROVAN.Shared.Data
{
    public readonly struct BlockFocusRequest
    {
        public readonly BlockFocusIntent Intent;
        public readonly double ClientX;
        public readonly double ClientY;

        public BlockFocusRequest(BlockFocusIntent intent, double clientX = 0, double clientY = 0)
        {
            Intent = intent;
            ClientX = clientX;
            ClientY = clientY;
        }

        /// <summary>
        /// Any intent other than None counts as pending, including SelectAll.
        /// </summary>
        public bool IsPending => Intent != BlockFocusIntent.None;

        public static BlockFocusRequest CaretAt(double clientX, double clientY)
            => new(BlockFocusIntent.CaretAtPoint, clientX, clientY);

        public static BlockFocusRequest WordAt(double clientX, double clientY)
            => new(BlockFocusIntent.WordAtPoint, clientX, clientY);

        // Mode sent to JS: "caret" | "word" | "all"
        public string JsMode => Intent switch
        {
            BlockFocusIntent.CaretAtPoint => "caret",
            BlockFocusIntent.WordAtPoint => "word",
            _ => "all"
        };

        /// <summary>
        /// None also maps to "all" in JsMode, so only IsPending tells None and SelectAll apart.
        /// Both carry zero coordinates.
        /// </summary>
        public static readonly BlockFocusRequest None = new BlockFocusRequest(BlockFocusIntent.None, 0, 0);
        public static readonly BlockFocusRequest SelectAll = new BlockFocusRequest(BlockFocusIntent.SelectAll, 0, 0);
    }
}
