/*
 * Holds one lexer token: its kind, its text, and where it sits in the formula.
 */
namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// A single token produced by the expression lexer.
    /// </summary>
    public struct ExpressionToken
    {
        public TokenType Type;
        public string Value;
        /// <summary>
        /// Offsets into the formula text; the parser's synthetic end-of-input token uses 0 for
        /// both.
        /// </summary>
        public int Position;
        public int Length;

        public ExpressionToken(TokenType type, string value, int position, int length)
        {
            Type = type;
            Value = value;
            Position = position;
            Length = length;
        }

        public override string ToString() => $"{Type}({Value}) @{Position}";
    }
}
