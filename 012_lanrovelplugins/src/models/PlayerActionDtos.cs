/*
 * Two plain DTOs pair a player's uid with game actions: the actions a player may legally take, and
 * one action a player performed, as kept in ImmutableStateV2.ActionsSinceStart.
 */
using System.Collections.Generic;

namespace lanrovel.plugins.models;

/// <summary>The legal actions available to one player.</summary>
public sealed class PlayerLegalActionsDTO
{
    public string PlayerUid { get; set; }
    public List<GameActionDTO> LegalActions { get; set; }

    public PlayerLegalActionsDTO()
    {
        PlayerUid = string.Empty;
        LegalActions = new List<GameActionDTO>();
    }

    /// <summary>
    /// Keeps the caller's list reference rather than a copy, so later changes to that list show
    /// here.
    /// </summary>
    public PlayerLegalActionsDTO(string playerUid, List<GameActionDTO> legalActions)
    {
        PlayerUid = playerUid;
        LegalActions = legalActions;
    }
}

/// <summary>An action performed by a player.</summary>
public sealed class PlayerActionDTO
{
    public GameActionDTO Action { get; set; }
    public string PlayerUid { get; set; }

    public PlayerActionDTO()
    {
        Action = new GameActionDTO();
        PlayerUid = string.Empty;
    }

    public PlayerActionDTO(GameActionDTO action, string playerUid)
    {
        Action = action;
        PlayerUid = playerUid;
    }
}
