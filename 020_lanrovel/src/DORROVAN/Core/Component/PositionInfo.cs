/*
 * A named point whose Name starts as an empty string rather than null.
 */
namespace DORROVAN.Core.Component;

internal class PositionInfo
{
    public string Name { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
}
