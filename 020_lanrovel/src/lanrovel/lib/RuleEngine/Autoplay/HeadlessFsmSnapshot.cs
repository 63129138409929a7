namespace lanrovel.lib.RuleEngine.Autoplay
{
    /// <summary>
    /// One FSM snapshot for the headless driver: phase, player and trigger.
    /// </summary>
    public readonly struct HeadlessFsmSnapshot
    {
        public string Phase { get; }
        public int Player { get; }
        public string Trigger { get; }

        public HeadlessFsmSnapshot(string phase, int player, string trigger)
        {
            // Nulls become "", so readers can compare Phase and Trigger without null checks.
            Phase = phase ?? "";
            Player = player;
            Trigger = trigger ?? "";
        }
    }
}
