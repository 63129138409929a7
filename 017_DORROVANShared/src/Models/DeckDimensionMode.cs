namespace DORROVAN.Shared.Models;

/// <summary>How the deck settings enter a card's size: width and height, or one edge, radius or diameter.</summary>
public enum DeckDimensionMode
{
    WidthHeight,
    EdgeLength,
    Radius,
    Diameter,
}
