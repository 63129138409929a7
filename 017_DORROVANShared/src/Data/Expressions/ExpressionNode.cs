/*
 * Defines the parsed formula tree: an abstract node with a generic Accept, plus sealed node kinds
 * for literals, keyword references, function calls, binary and unary operators and LET blocks.
 * Each node's Accept calls the single visitor method for its kind, which is how
 * ExpressionEvaluator dispatches without type checks. ParseResult wraps either a root node or an
 * error, plus optional warnings.
 */
using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Base class for all AST nodes produced by the expression parser.
    /// Uses visitor pattern for evaluation dispatch.
    /// </summary>
    public abstract class ExpressionNode
    {
        /// <summary>Accept visitor for evaluation dispatch.</summary>
        public abstract T Accept<T>(IExpressionVisitor<T> visitor);
    }

    public sealed class LiteralNode : ExpressionNode
    {
        /// <summary>
        /// Kind decides which of the three value fields is meaningful; the other two keep their
        /// defaults.
        /// </summary>
        public LiteralKind Kind;
        public double NumberValue;
        public string StringValue;
        public bool BoolValue;

        public static LiteralNode Number(double value) => new LiteralNode { Kind = LiteralKind.Number, NumberValue = value };
        /// <summary>
        /// A null string is stored as empty, so string literals never carry null.
        /// </summary>
        public static LiteralNode String(string value) => new LiteralNode { Kind = LiteralKind.String, StringValue = value ?? "" };
        public static LiteralNode Bool(bool value) => new LiteralNode { Kind = LiteralKind.Boolean, BoolValue = value };

        /// <summary>
        /// Calls VisitLiteral; every node type below overrides Accept the same way with its own
        /// Visit method.
        /// </summary>
        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitLiteral(this);
    }

    public sealed class KeywordRefNode : ExpressionNode
    {
        /// <summary>
        /// Matched against keyword names and LET names during evaluation, ignoring case.
        /// </summary>
        public string Name;
        public string Accessor;      // null=auto, "label", "raw", "index"
        public bool IsAbsolute;      // true if prefixed with @

        public KeywordRefNode(string name, string accessor = null, bool isAbsolute = false)
        {
            Name = name; Accessor = accessor; IsAbsolute = isAbsolute;
        }

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitKeywordRef(this);
    }

    public sealed class FunctionCallNode : ExpressionNode
    {
        public string Name;
        public List<ExpressionNode> Args;

        /// <summary>
        /// A null argument list is replaced with an empty one, so visitors can iterate Args without
        /// a null check.
        /// </summary>
        public FunctionCallNode(string name, List<ExpressionNode> args)
        {
            Name = name; Args = args ?? new List<ExpressionNode>();
        }

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitFunctionCall(this);
    }

    public sealed class BinaryOpNode : ExpressionNode
    {
        public ExpressionNode Left;
        /// <summary>
        /// Stored as its source text, e.g. "+" or "&lt;&gt;", and matched by string in the
        /// evaluator.
        /// </summary>
        public string Operator;
        public ExpressionNode Right;

        public BinaryOpNode(ExpressionNode left, string op, ExpressionNode right)
        {
            Left = left; Operator = op; Right = right;
        }

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitBinaryOp(this);
    }

    public sealed class UnaryOpNode : ExpressionNode
    {
        public string Operator; // "-"
        public ExpressionNode Operand;

        public UnaryOpNode(string op, ExpressionNode operand)
        {
            Operator = op; Operand = operand;
        }

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitUnaryOp(this);
    }

    public sealed class LetNode : ExpressionNode
    {
        public List<LetBinding> Bindings;
        public ExpressionNode Result;

        /// <summary>
        /// Null bindings become an empty list, so a LET with no bindings simply evaluates Result.
        /// </summary>
        public LetNode(List<LetBinding> bindings, ExpressionNode result)
        {
            Bindings = bindings ?? new List<LetBinding>();
            Result = result;
        }

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitLet(this);
    }

    /// <summary>
    /// One name/value pair; its Value is evaluated before any later binding in the same LET.
    /// </summary>
    public sealed class LetBinding
    {
        public string Name;
        public ExpressionNode Value;

        public LetBinding(string name, ExpressionNode value) { Name = name; Value = value; }
    }

    /// <summary>
    /// Result of parsing a formula string. Success with AST or failure with error.
    /// </summary>
    public class ParseResult
    {
        /// <summary>
        /// Success tells which field is set: Ok fills Expression, Fail fills Error, and the other
        /// stays null.
        /// </summary>
        public bool Success;
        public ExpressionNode Expression;
        public ExpressionError Error;
        public List<ExpressionError> Warnings; // e.g., trailing index shorthand

        public static ParseResult Ok(ExpressionNode expr) => new ParseResult { Success = true, Expression = expr };
        public static ParseResult Fail(ExpressionError error) => new ParseResult { Success = false, Error = error };
    }
}
