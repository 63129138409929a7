/*
 * Plain settable properties for a landing pad: site, group and sequence indices, a card limit, x
 * and y spacing between cards, a tableau layout, default face-up and movable flags, and horizontal
 * and vertical alignment.
 */
using DORROVAN.Shared.Data;
using lanrovel.plugins.models;

namespace DORROVAN.Shared.Scene;

/// <summary>Position layout for a landing pad's cards.</summary>
public class SceneLandingPadAttributes
{
    public int SiteIndex { get; set; }
    public int GroupIndex { get; set; }
    public int SequenceIndex { get; set; }
    public int MaximumNumberOfCards { get; set; }
    public float VectorBetweenCardsX { get; set; }
    public float VectorBetweenCardsY { get; set; }
    public SceneTableauLayout TableauLayout { get; set; }
    public bool FaceUpDefault { get; set; }
    public bool IsMovableDefault { get; set; }
    public LayoutInfo.Alignment HorizontalAlignment { get; set; }
    public LayoutInfo.Alignment VerticalAlignment { get; set; }
}
