namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Discriminant of <see cref="ExpressionValue"/>. Null is the default so a zero-initialized
    /// value is safe.
    /// </summary>
    public enum ExpressionValueKind
    {
        Null = 0,
        Number,
        String,
        Boolean,
        /// <summary>A <see cref="KeywordValue"/> kept whole so its Color/Image/Symbol flags survive.</summary>
        KeywordValue,
        Error
    }
}
