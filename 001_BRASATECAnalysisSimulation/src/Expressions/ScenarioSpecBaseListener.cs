#pragma warning disable 0162
namespace BRASATEC.Analysis.Simulation.Expressions {

using Antlr4.Runtime.Misc;
using IErrorNode = Antlr4.Runtime.Tree.IErrorNode;
using ITerminalNode = Antlr4.Runtime.Tree.ITerminalNode;
using IToken = Antlr4.Runtime.IToken;
using ParserRuleContext = Antlr4.Runtime.ParserRuleContext;

/// <summary>
/// This class provides an empty implementation of <see cref="IScenarioSpecListener"/>,
/// which can be extended to create a listener which only needs to handle a subset
/// of the available methods.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.4")]
[System.CLSCompliant(false)]
public class ScenarioSpecBaseListener : IScenarioSpecListener {
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioSpecParser.simpleRangeExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSimpleRangeExpression([NotNull] ScenarioSpecParser.SimpleRangeExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioSpecParser.simpleRangeExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSimpleRangeExpression([NotNull] ScenarioSpecParser.SimpleRangeExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioSpecParser.FunctionExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFunctionExpression([NotNull] ScenarioSpecParser.FunctionExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioSpecParser.FunctionExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFunctionExpression([NotNull] ScenarioSpecParser.FunctionExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioSpecParser.simpleRangeExpressionInExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSimpleRangeExpressionInExpression([NotNull] ScenarioSpecParser.SimpleRangeExpressionInExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioSpecParser.simpleRangeExpressionInExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSimpleRangeExpressionInExpression([NotNull] ScenarioSpecParser.SimpleRangeExpressionInExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioSpecParser.levelValueExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterLevelValueExpression([NotNull] ScenarioSpecParser.LevelValueExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioSpecParser.levelValueExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitLevelValueExpression([NotNull] ScenarioSpecParser.LevelValueExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioSpecParser.FormulaExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFormulaExpression([NotNull] ScenarioSpecParser.FormulaExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioSpecParser.FormulaExpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFormulaExpression([NotNull] ScenarioSpecParser.FormulaExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioSpecParser.levelValueList"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterLevelValueList([NotNull] ScenarioSpecParser.LevelValueListContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioSpecParser.levelValueList"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitLevelValueList([NotNull] ScenarioSpecParser.LevelValueListContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioSpecParser.NotAvailable"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterNotAvailable([NotNull] ScenarioSpecParser.NotAvailableContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioSpecParser.NotAvailable"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitNotAvailable([NotNull] ScenarioSpecParser.NotAvailableContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioSpecParser.simpleRangeExpressionInSpec"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSimpleRangeExpressionInSpec([NotNull] ScenarioSpecParser.SimpleRangeExpressionInSpecContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioSpecParser.simpleRangeExpressionInSpec"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSimpleRangeExpressionInSpec([NotNull] ScenarioSpecParser.SimpleRangeExpressionInSpecContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioSpecParser.spec"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSpec([NotNull] ScenarioSpecParser.SpecContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioSpecParser.spec"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSpec([NotNull] ScenarioSpecParser.SpecContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioSpecParser.expressionlist"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterExpressionlist([NotNull] ScenarioSpecParser.ExpressionlistContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioSpecParser.expressionlist"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitExpressionlist([NotNull] ScenarioSpecParser.ExpressionlistContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioSpecParser.expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterExpression([NotNull] ScenarioSpecParser.ExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioSpecParser.expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitExpression([NotNull] ScenarioSpecParser.ExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioSpecParser.simplerangeexpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSimplerangeexpression([NotNull] ScenarioSpecParser.SimplerangeexpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioSpecParser.simplerangeexpression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSimplerangeexpression([NotNull] ScenarioSpecParser.SimplerangeexpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioSpecParser.numberliteral"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterNumberliteral([NotNull] ScenarioSpecParser.NumberliteralContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioSpecParser.numberliteral"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitNumberliteral([NotNull] ScenarioSpecParser.NumberliteralContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioSpecParser.arguments"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterArguments([NotNull] ScenarioSpecParser.ArgumentsContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioSpecParser.arguments"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitArguments([NotNull] ScenarioSpecParser.ArgumentsContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioSpecParser.argumentlist"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterArgumentlist([NotNull] ScenarioSpecParser.ArgumentlistContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioSpecParser.argumentlist"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitArgumentlist([NotNull] ScenarioSpecParser.ArgumentlistContext context) { }

	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void EnterEveryRule([NotNull] ParserRuleContext context) { }
	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void ExitEveryRule([NotNull] ParserRuleContext context) { }
	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void VisitTerminal([NotNull] ITerminalNode node) { }
	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void VisitErrorNode([NotNull] IErrorNode node) { }
}
} // namespace BRASATEC.Analysis.Simulation.Expressions
