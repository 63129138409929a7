namespace DORROVAN.Shared.Data;

/// <summary>Lowest to highest; feeds the control layer's KnowledgeHeld selector.</summary>
public enum LobbyBotLevel
{
    /// <summary>
    /// Ordered lowest to highest, so numeric comparison ranks difficulty.
    /// </summary>
    Easy,
    Medium,
    Hard
}
