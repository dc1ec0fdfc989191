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
    /// by <see cref="ScenarioSpecParser"/>.
    /// </summary>
    /// <typeparam name="Result">The return type of the visit operation.</typeparam>
    [System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.4")]
    [System.CLSCompliant(false)]
    public interface IScenarioSpecVisitor<Result> : Antlr4.Runtime.Tree.IParseTreeVisitor<Result> {
        /// <summary>
        /// Visit a parse tree produced by the <c>SimpleRangeExpression</c>
        /// labeled alternative in <see cref="ScenarioSpecParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSimpleRangeExpression([NotNull] ScenarioSpecParser.SimpleRangeExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>FunctionExpression</c>
        /// labeled alternative in <see cref="ScenarioSpecParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitFunctionExpression([NotNull] ScenarioSpecParser.FunctionExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>SimpleRangeExpressionInExpression</c>
        /// labeled alternative in <see cref="ScenarioSpecParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSimpleRangeExpressionInExpression([NotNull] ScenarioSpecParser.SimpleRangeExpressionInExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>LevelValueExpression</c>
        /// labeled alternative in <see cref="ScenarioSpecParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitLevelValueExpression([NotNull] ScenarioSpecParser.LevelValueExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>FormulaExpression</c>
        /// labeled alternative in <see cref="ScenarioSpecParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitFormulaExpression([NotNull] ScenarioSpecParser.FormulaExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>LevelValueList</c>
        /// labeled alternative in <see cref="ScenarioSpecParser.expressionlist"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitLevelValueList([NotNull] ScenarioSpecParser.LevelValueListContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>NotAvailable</c>
        /// labeled alternative in <see cref="ScenarioSpecParser.expressionlist"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitNotAvailable([NotNull] ScenarioSpecParser.NotAvailableContext context);

        /// <summary>
        /// Visit a parse tree produced by the <c>SimpleRangeExpressionInSpec</c>
        /// labeled alternative in <see cref="ScenarioSpecParser.expressionlist"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSimpleRangeExpressionInSpec([NotNull] ScenarioSpecParser.SimpleRangeExpressionInSpecContext context);

        /// <summary>
        /// Visit a parse tree produced by <see cref="ScenarioSpecParser.spec"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSpec([NotNull] ScenarioSpecParser.SpecContext context);

        /// <summary>
        /// Visit a parse tree produced by <see cref="ScenarioSpecParser.expressionlist"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitExpressionlist([NotNull] ScenarioSpecParser.ExpressionlistContext context);

        /// <summary>
        /// Visit a parse tree produced by <see cref="ScenarioSpecParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitExpression([NotNull] ScenarioSpecParser.ExpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by <see cref="ScenarioSpecParser.simplerangeexpression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSimplerangeexpression([NotNull] ScenarioSpecParser.SimplerangeexpressionContext context);

        /// <summary>
        /// Visit a parse tree produced by <see cref="ScenarioSpecParser.numberliteral"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitNumberliteral([NotNull] ScenarioSpecParser.NumberliteralContext context);

        /// <summary>
        /// Visit a parse tree produced by <see cref="ScenarioSpecParser.arguments"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitArguments([NotNull] ScenarioSpecParser.ArgumentsContext context);

        /// <summary>
        /// Visit a parse tree produced by <see cref="ScenarioSpecParser.argumentlist"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitArgumentlist([NotNull] ScenarioSpecParser.ArgumentlistContext context);
    }
} // namespace BRASATEC.Analysis.Simulation.Expressions
