using System;
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using ParserRuleContext = Antlr4.Runtime.ParserRuleContext;
using IToken = Antlr4.Runtime.IToken;

namespace BRASATEC.Analysis.Simulation.Expressions {
    using Antlr4.Runtime.Misc;
    using IParseTreeVisitor = Antlr4.Runtime.Tree.IParseTreeVisitor<object>;
    using IToken = Antlr4.Runtime.IToken;

    /// <summary>
    /// This interface defines a complete generic visitor for a parse tree produced
    /// by <see cref="ExcelScriptParser"/>.
    /// </summary>
    /// <typeparam name="Result">The return type of the visit operation.</typeparam>
    [System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.4")]
    [System.CLSCompliant(false)]
    public interface IExcelScriptVisitor<Result> : Antlr4.Runtime.Tree.IParseTreeVisitor<Result> {
        /// <summary>
        /// Visit a parse tree produced by the <c>EqualCompareExpression</c>
        /// labeled alternative in <see cref="ExcelScriptParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitEqualCompareExpression([NotNull] ExcelScriptParser.EqualCompareExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>FunctionCallExpression</c>
        /// labeled alternative in <see cref="ExcelScriptParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitFunctionCallExpression([NotNull] ExcelScriptParser.FunctionCallExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>PrimaryExpression</c>
        /// labeled alternative in <see cref="ExcelScriptParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitPrimaryExpression([NotNull] ExcelScriptParser.PrimaryExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>CompareExpression</c>
        /// labeled alternative in <see cref="ExcelScriptParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitCompareExpression([NotNull] ExcelScriptParser.CompareExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>MulDivPowModExpression</c>
        /// labeled alternative in <see cref="ExcelScriptParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitMulDivPowModExpression([NotNull] ExcelScriptParser.MulDivPowModExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>AddSubExpression</c>
        /// labeled alternative in <see cref="ExcelScriptParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAddSubExpression([NotNull] ExcelScriptParser.AddSubExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>UnarySignExpression</c>
        /// labeled alternative in <see cref="ExcelScriptParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitUnarySignExpression([NotNull] ExcelScriptParser.UnarySignExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>ParenExpression</c>
        /// labeled alternative in <see cref="ExcelScriptParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitParenExpression([NotNull] ExcelScriptParser.ParenExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>IdentifierExpression</c>
        /// labeled alternative in <see cref="ExcelScriptParser.primary"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitIdentifierExpression([NotNull] ExcelScriptParser.IdentifierExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>BooleanLiteralRule</c>
        /// labeled alternative in <see cref="ExcelScriptParser.primary"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitBooleanLiteralRule([NotNull] ExcelScriptParser.BooleanLiteralRuleContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>NumberLiteralRule</c>
        /// labeled alternative in <see cref="ExcelScriptParser.primary"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitNumberLiteralRule([NotNull] ExcelScriptParser.NumberLiteralRuleContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>SingleIdentifier</c>
        /// labeled alternative in <see cref="ExcelScriptParser.identifier"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSingleIdentifier([NotNull] ExcelScriptParser.SingleIdentifierContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>SingleNumberLiteral</c>
        /// labeled alternative in <see cref="ExcelScriptParser.numberliteral"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSingleNumberLiteral([NotNull] ExcelScriptParser.SingleNumberLiteralContext context);

        /// <summary>
        /// Visit a parse tree produced by <see cref="ExcelScriptParser.main"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitMainExpression([NotNull] ExcelScriptParser.MainExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by <see cref="ExcelScriptParser.formula"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitFormula([NotNull] ExcelScriptParser.FormulaContext context);

        /// <summary>
        /// Visit a parse tree produced by <see cref="ExcelScriptParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitExpression([NotNull] ExcelScriptParser.ExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by <see cref="ExcelScriptParser.primary"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitPrimary([NotNull] ExcelScriptParser.PrimaryContext context);

        /// <summary>
        /// Visit a parse tree produced by <see cref="ExcelScriptParser.numberliteral"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitNumberLiteral([NotNull] ExcelScriptParser.NumberLiteralContext context);

        /// <summary>
        /// Visit a parse tree produced by <see cref="ExcelScriptParser.booleanliteral"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitBooleanLiteral([NotNull] ExcelScriptParser.BooleanLiteralContext context);

        /// <summary>
        /// Visit a parse tree produced by <see cref="ExcelScriptParser.arguments"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitArguments([NotNull] ExcelScriptParser.ArgumentsContext context);

        /// <summary>
        /// Visit a parse tree produced by <see cref="ExcelScriptParser.expressionList"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitExpressionList([NotNull] ExcelScriptParser.ExpressionListContext context);
    }
} // namespace BRASATEC.Analysis.Simulation.Expressions
