/*
 * Collects fixed table bounds, card measurements and preset UILayoutProperties positions for
 * placing cards and labels. All values are float constants or shared read-only instances.
 */
namespace DORROVAN.Core.Component;

internal static class LayoutConstants
{
    // Table boundaries (generic regardless of number of cards)
    public const float TABLE_LEFT = -0.576f;
    /// <summary>
    /// IsWithinTable treats the bounds as inclusive: a point exactly on TABLE_RIGHT or TABLE_TOP
    /// counts as inside, and (0, 0) is inside.
    /// </summary>
    public const float TABLE_RIGHT = 0.48f;
    public const float TABLE_BOTTOM = -0.248f;
    public const float TABLE_TOP = 0.33f;
    public const float TABLE_CENTER = 0.0f;

    // Card dimensions and spacing
    public const float CARD_OFFSET = 0.04f;
    public const float BETWEEN_COMPONENT_GAP = 0.02f;
    public const float BETWEEN_COMPONENT_HGAP = 0.002f;
    public const float CARD_WIDTH = 0.064f;
    public const float CARD_HEIGHT = 0.088f;
    public const float CARD_THICKNESS = 0.00034615383f;
    public const float CARD_SPACING = 0.2f;

    // helper methods 
    public static bool IsWithinTable(float x, float y) => 
        x >= TABLE_LEFT && x <= TABLE_RIGHT && 
        y >= TABLE_BOTTOM && y <= TABLE_TOP;

    // Explicit layout property instances
    public static readonly UILayoutProperties OutsideTableTopLeft = new UILayoutProperties(-0.64f, 0.418f, 0.064f, 0.088f, true);
    /// <summary>
    /// Its first value, -0.64, lies left of TABLE_LEFT, so IsWithinTable rejects this point, as it
    /// does the top-left preset above. Its third and fourth values equal CARD_WIDTH and
    /// CARD_HEIGHT.
    /// </summary>
    public static readonly UILayoutProperties OutsideTableBottomLeft = new UILayoutProperties(-0.64f, -0.336f, 0.064f, 0.088f, true);
    /// <summary>
    /// Shares its first two values with TitleLabelPosition.
    /// </summary>
    public static readonly UILayoutProperties TopCenter = new UILayoutProperties(-0.047999993f, 0.286f, 0.064f, 0.088f, true);
    public static readonly UILayoutProperties BottomCenter = new UILayoutProperties(-0.047999993f, -0.204f, 0.064f, 0.088f, true);

    // Label positions
    public static readonly UILayoutProperties TitleLabelPosition = new UILayoutProperties(-0.047999993f, 0.286f, 0.192f, 0.044f, false);
    /// <summary>
    /// Shares its second value, -0.204, with BottomCenter and StatusLabel2Position.
    /// </summary>
    public static readonly UILayoutProperties StatusLabelPosition = new UILayoutProperties(-0.47f, -0.204f, 0.192f, 0.022f, false);
    public static readonly UILayoutProperties StatusLabel2Position = new UILayoutProperties(-0.25599998f, -0.204f, 0.192f, 0.044f, true);
    public static readonly UILayoutProperties VictoryLabelPosition = new UILayoutProperties(-0.047999993f, 0.04100001f, 0.32000002f, 0.088f, true);
}
