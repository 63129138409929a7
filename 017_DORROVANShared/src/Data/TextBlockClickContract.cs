/*
 * Maps a click in a click sequence on a text block to an action, given the active tool, whether
 * the block is already selected and whether the click lands on text. OriginFor gives the tag
 * recording which tool a sequence began under, and Resolve reads it back from seq.OriginTag.
 */
namespace DORROVAN.Shared.Data
{
    public static class TextBlockClickContract
    {
        public const string OriginBlockTool = "block";
        public const string OriginContentTool = "content";

        public static string OriginFor(bool contentToolActive)
        {
            return contentToolActive ? OriginContentTool : OriginBlockTool;
        }

        public static TextBlockClickAction Resolve(ClickSequenceState seq, bool contentToolActive, bool blockSelected, bool onText)
        {
            // With the block tool, only a double click on an already selected block starts
            // editing.
            if (!contentToolActive)
            {
                return blockSelected && seq.Count == 2
                    ? TextBlockClickAction.EnterEditCaretAtPoint
                    : TextBlockClickAction.None;
            }

            if (!blockSelected)
            {
                // On an unselected block every click also selects it, with counts 1, 2 and 3 or
                // more placing a caret, a word or everything.
                return seq.Count switch
                {
                    1 => TextBlockClickAction.SelectThenCaretAtPoint,
                    2 => TextBlockClickAction.SelectThenWordAtPoint,
                    _ => TextBlockClickAction.SelectThenAll
                };
            }

            bool startedWithBlockTool = seq.OriginTag == OriginBlockTool;
            // A sequence begun under the block tool loses one click, so a triple click begun there
            // counts as 2 and selects a word rather than all.
            int effectiveCount = seq.Count - (startedWithBlockTool ? 1 : 0);

            if (effectiveCount >= 3)
                return TextBlockClickAction.SelectAll;

            if (effectiveCount == 2)
            {
                // A plain double click on text is left to native handling; one begun under the
                // block tool, or off text, selects a word.
                return onText && !startedWithBlockTool
                    ? TextBlockClickAction.Native
                    : TextBlockClickAction.SelectWordAtPoint;
            }

            // An effective count of 1, or 0 for a single click begun under the block tool, goes
            // native only when on text.
            return onText ? TextBlockClickAction.Native : TextBlockClickAction.None;
        }
    }
}
