namespace DORROVAN.Shared.Data
{
    /// <summary>Edit action for a click sequence on a text block (<see cref="TextBlockClickContract"/>).</summary>
    public enum TextBlockClickAction
    {
        None,
        Native,
        EnterEditCaretAtPoint,
        SelectThenCaretAtPoint,
        SelectThenWordAtPoint,
        SelectThenAll,
        SelectWordAtPoint,
        SelectAll
    }
}
