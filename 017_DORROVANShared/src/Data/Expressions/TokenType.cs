namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Kind of an <see cref="ExpressionToken"/> produced by <see cref="ExpressionTokenizer"/>.
    /// </summary>
    public enum TokenType
    {
        Number,
        String,
        Identifier,
        /// <summary>A `backtick` reference; the value is the name without backticks.</summary>
        BacktickId,
        Dollar,
        Plus,
        Minus,
        Star,
        Slash,
        Ampersand,
        Equals,
        NotEqual,
        LessThan,
        LessEqual,
        GreaterThan,
        GreaterEqual,
        LeftParen,
        RightParen,
        Comma,
        Dot,
        EOF
    }
}
