/*
 * Describes card-front images as a grid of columns and rows, plus the suits, ranks and size that
 * go with them.
 */
using System.Collections.Generic;

namespace DORROVAN.Core.Component;

internal class UIDeckDetails
{
    public string[] CardFrontURLs { get; set; }
    public int FrontNumOfColumns { get; set; }
    public int FrontNumOfRows { get; set; }
    public List<int> Suits { get; set; }
    public List<int> Ranks { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }

    /// <summary>
    /// Null suits or ranks are stored as they are despite the non-nullable property types, so
    /// readers of Suits and Ranks must allow for null.
    /// </summary>
    public UIDeckDetails(string[] cardFrontURLs, int frontNumOfColumns, int frontNumOfRows, List<int>? suits, List<int>? ranks,
        float width, float height)
    {
        CardFrontURLs = cardFrontURLs;
        FrontNumOfColumns = frontNumOfColumns;
        FrontNumOfRows = frontNumOfRows;
        Suits = suits!;
        Ranks = ranks!;
        Width = width;
        Height = height;
    }
}
