namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Visitor over the expression AST: one Visit per node type (see <see cref="ExpressionNode.Accept{T}"/>).
    /// </summary>
    public interface IExpressionVisitor<T>
    {
        T VisitLiteral(LiteralNode node);
        T VisitKeywordRef(KeywordRefNode node);
        T VisitFunctionCall(FunctionCallNode node);
        T VisitBinaryOp(BinaryOpNode node);
        T VisitUnaryOp(UnaryOpNode node);
        T VisitLet(LetNode node);
    }
}
