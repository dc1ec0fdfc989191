/*
 * Gives every ExcelScript parse-tree visit method the same default: the node goes to
 * AbstractParseTreeVisitor.VisitChildren, which visits each child in order and, with the default
 * AggregateResult, returns the last child's result, or DefaultResult (default(Result)) when the
 * node has no children. A token child goes to VisitTerminal, which also gives DefaultResult unless
 * a derived class overrides it. A derived visitor overrides only the nodes it evaluates. Any other
 * node passes through, so a node with one child hands back that child's result unchanged. Any
 * method added to IExcelScriptVisitor needs a body here too, or this class no longer compiles.
 */
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;

namespace BRASATEC.Analysis.Simulation.Expressions
{
    /// <summary>
    /// Visitor of ExcelScript parse trees whose every method visits the children of the node,
    /// as an ANTLR-generated base visitor does; derived visitors override what they evaluate.
    /// </summary>
    [System.CLSCompliant(false)]
    public class ExcelScriptBaseVisitor<Result> : AbstractParseTreeVisitor<Result>, IExcelScriptVisitor<Result>
    {
        /// <summary>
        /// The NotNull marks are annotations and do no check of their own: a null context fails
        /// inside VisitChildren when it reads the child count.
        /// </summary>
        public virtual Result VisitEqualCompareExpression([NotNull] ExcelScriptParser.EqualCompareExpressionContext context) { return VisitChildren(context); }
        public virtual Result VisitFunctionCallExpression([NotNull] ExcelScriptParser.FunctionCallExpressionContext context) { return VisitChildren(context); }
        public virtual Result VisitPrimaryExpression([NotNull] ExcelScriptParser.PrimaryExpressionContext context) { return VisitChildren(context); }
        public virtual Result VisitCompareExpression([NotNull] ExcelScriptParser.CompareExpressionContext context) { return VisitChildren(context); }
        public virtual Result VisitMulDivPowModExpression([NotNull] ExcelScriptParser.MulDivPowModExpressionContext context) { return VisitChildren(context); }
        public virtual Result VisitAddSubExpression([NotNull] ExcelScriptParser.AddSubExpressionContext context) { return VisitChildren(context); }
        public virtual Result VisitUnarySignExpression([NotNull] ExcelScriptParser.UnarySignExpressionContext context) { return VisitChildren(context); }
        public virtual Result VisitParenExpression([NotNull] ExcelScriptParser.ParenExpressionContext context) { return VisitChildren(context); }
        public virtual Result VisitIdentifierExpression([NotNull] ExcelScriptParser.IdentifierExpressionContext context) { return VisitChildren(context); }
        public virtual Result VisitBooleanLiteralRule([NotNull] ExcelScriptParser.BooleanLiteralRuleContext context) { return VisitChildren(context); }
        public virtual Result VisitNumberLiteralRule([NotNull] ExcelScriptParser.NumberLiteralRuleContext context) { return VisitChildren(context); }
        public virtual Result VisitSingleIdentifier([NotNull] ExcelScriptParser.SingleIdentifierContext context) { return VisitChildren(context); }
        public virtual Result VisitSingleNumberLiteral([NotNull] ExcelScriptParser.SingleNumberLiteralContext context) { return VisitChildren(context); }
        public virtual Result VisitMainExpression([NotNull] ExcelScriptParser.MainExpressionContext context) { return VisitChildren(context); }
        public virtual Result VisitFormula([NotNull] ExcelScriptParser.FormulaContext context) { return VisitChildren(context); }
        public virtual Result VisitExpression([NotNull] ExcelScriptParser.ExpressionContext context) { return VisitChildren(context); }
        public virtual Result VisitPrimary([NotNull] ExcelScriptParser.PrimaryContext context) { return VisitChildren(context); }
        public virtual Result VisitNumberLiteral([NotNull] ExcelScriptParser.NumberLiteralContext context) { return VisitChildren(context); }
        public virtual Result VisitBooleanLiteral([NotNull] ExcelScriptParser.BooleanLiteralContext context) { return VisitChildren(context); }
        public virtual Result VisitArguments([NotNull] ExcelScriptParser.ArgumentsContext context) { return VisitChildren(context); }
        public virtual Result VisitExpressionList([NotNull] ExcelScriptParser.ExpressionListContext context) { return VisitChildren(context); }
    }
}
