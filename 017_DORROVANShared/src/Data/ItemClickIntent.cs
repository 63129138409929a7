namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Pure parameter / intent carrier for item and artwork click gestures:
    /// selection modifiers (toggle, range, deep, context) plus the click's
    /// client position and its position in millimetres.
    /// </summary>
    public readonly struct ItemClickIntent
    {
        /// <summary>
        /// Plain data; the click handler decides how these flags combine.
        /// </summary>
        public readonly bool IsToggle;
        public readonly bool IsRange;
        public readonly bool IsDeep;
        public readonly bool IsContext;
        public readonly double ClientX;
        public readonly double ClientY;
        public readonly float ClickMmX;
        public readonly float ClickMmY;

        public ItemClickIntent(bool isToggle, bool isRange, bool isDeep, bool isContext,
            double clientX = 0, double clientY = 0,
            float clickMmX = 0, float clickMmY = 0)
        {
            IsToggle = isToggle;
            IsRange = isRange;
            IsDeep = isDeep;
            IsContext = isContext;
            ClientX = clientX;
            ClientY = clientY;
            ClickMmX = clickMmX;
            ClickMmY = clickMmY;
        }

        /// <summary>Plain primary click — no modifier, no gesture metadata.</summary>
        public static readonly ItemClickIntent Plain = new ItemClickIntent(false, false, false, false);

        /// <summary>Contextual-menu gesture.</summary>
        public static readonly ItemClickIntent Context = new ItemClickIntent(false, false, false, true);
    }
}
