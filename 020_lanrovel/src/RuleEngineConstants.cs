/// <summary>
/// Shared integer, float and string constants for the rule engine: one player and one site-level
/// container, container and player indices, card width and height as floats, group indices for
/// hand, label and stock pile, and -1 for an unused index. String ids name the site, tableau, stock
/// and won piles, label, common container, landing pads and player hand. CONTAINER_Player1 and
/// CONTAINER_PLAYER1 both hold 1, and WIN_PILE_COUNT is an int placed among the string ids.
/// </summary>
internal static class RuleEngineConstants
{

    public const int COUNT_PLAYERS = 1;

    // total container count, at the site level, (not counting any container defined in a deeper level)
    public const int COUNT_CONTAINERS = 1;
    public const int CONTAINER_COMMON = 0;
    public const int CONTAINER_Player1 = 1;

    public const float CARD_WIDTH = 0.066f;
    public const float CARD_HEIGHT = 0.09f;

    public const int HAND_GROUP_INDEX = 0;
    public const int LABEL_GROUP_INDEX = 3;
    public const int STOCK_PILE_GROUP_INDEX = 5;

    public const int INDEX_NOT_USED = -1;

    // ========== INDEX VALUES ==========
    /// <summary>Index for player 1 container</summary>
    public const int CONTAINER_PLAYER1 = 1;

    public const int PLAYER_THIS_USER = 0;
    public const int PLAYER_OTHER_USER = 1;

    public const int LANDING_PAD_GROUP_1 = 0;
    public const int LANDING_PAD_GROUP_2 = 1;

    public const string KB_COMPONENT_ID_SITE = "site";
    public const string KB_COMPONENT_ID_TABLEAU_CommonCardZone = "tableau_CommonCardZone";
    public const string KB_COMPONENT_ID_STOCK_PILE = "stock_pile";
    public const string KB_COMPONENT_ID_WON_PILE = "won_pile";
    public const int WIN_PILE_COUNT = 2;
    public const string KB_COMPONENT_ID_LABEL = "label";

    public const string KB_COMPONENT_ID_CONTAINER_COMMON = "container_common";
    public const string KB_COMPONENT_ID_LANDING_PAD_1 = "landing_pad_1";
    public const string KB_COMPONENT_ID_LANDING_PAD_2 = "landing_pad_2";
    public const string KB_COMPONENT_ID_PLAYER_HAND = "player_hand";
}
