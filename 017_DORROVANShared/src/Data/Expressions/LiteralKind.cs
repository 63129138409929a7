namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>Which value a <see cref="LiteralNode"/> carries.</summary>
    public enum LiteralKind
    {
        Number,
        String,
        Boolean
    }
}
