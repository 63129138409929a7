namespace DORROVAN.Shared.ViewModels
{
    /// <summary>Kind of a spreadsheet column.</summary>
    public enum SpreadsheetColumnType
    {
        /// <summary>
        /// Only Attribute holds free card data; the other kinds have fixed roles.
        /// </summary>
        Attribute,
        CardNumber,
        /// <summary>
        /// Output column derived by multiplication rather than typed in.
        /// </summary>
        MultiplicationOutput,
        Quantity
    }
}
