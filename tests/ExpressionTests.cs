/*
 * Checks the two formula evaluators, comparing parsed values, ranges, defaults and error text with
 * expected results in both en-US and de-DE. Scenario specs go to ScenarioSpecExpressionEvaluator
 * along with a small label table, and pricing formulas go to ExcelScriptExpressionEvaluator along
 * with a variable table. Errors are read from the returned result, so each failure case compares
 * message text exactly, including the double spaces.
 */
using System.Collections.Generic;
using System.Globalization;
using BRASATEC.Analysis.Simulation.Expressions;
using Xunit;

namespace BRASATEC.Analysis.Simulation.Tests
{
    public class ExpressionTests
    {
        /// <summary>
        /// Label names that scenario specs can use in place of numbers, for example "Low-High"
        /// stands for 10 to 20.
        /// </summary>
        private static readonly Dictionary<string, double> Labels = new Dictionary<string, double> { { "Low", 10 }, { "Mid", 15 }, { "High", 20 } };

        // Formulas are written for en-US; de-DE uses ';' between arguments and ',' for decimals.
        private static string Localize(string formula, string culture)
        {
            // Commas must be swapped before points: "1,2.5" becomes "1;2.5" and then "1;2,5". The
            // other order would give "1;2;5".
            return culture == "de-DE" ? formula.Replace(',', ';').Replace('.', ',') : formula;
        }

        [Theory]
        [InlineData("5", "en-US", 5.0)]
        [InlineData("2.5", "en-US", 2.5)]
        [InlineData("2,5", "de-DE", 2.5)]
        [InlineData("Mid", "en-US", 15.0)]
        [InlineData("High", "de-DE", 20.0)]
        [InlineData("N/A", "en-US", double.Epsilon)]
        public void ScenarioPlainValuesLabelsAndNotAvailable(string spec, string culture, double expected)
        {
            // The "N/A" row expects no error and a value of double.Epsilon.
            var result = ScenarioSpecExpressionEvaluator.Evaluate(spec, Labels, new CultureInfo(culture));
            Assert.Null(result.Error);
            Assert.Equal(expected, result.Value);
        }

        [Theory]
        [InlineData("en-US")]
        [InlineData("de-DE")]
        public void ScenarioRangesAndFunctions(string culture)
        {
            var locale = new CultureInfo(culture);
            // Every spec is written once in en-US form and localized here, so both culture rows
            // run the same cases.
            ScenarioSpecExpressionResult Eval(string spec) => ScenarioSpecExpressionEvaluator.Evaluate(Localize(spec, culture), Labels, locale);

            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, Eval("1,2,3").Values);
            // A null label table still lets plain number lists parse.
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, ScenarioSpecExpressionEvaluator.Evaluate(Localize("1,2,3", culture), null, locale).Values);
            // The expected values show a two-endpoint range coming back ascending with its
            // midpoint, even when the high end is written first.
            Assert.Equal(new[] { 10.0, 15.0, 20.0 }, Eval("20-10").Values);
            Assert.Equal(new[] { 10.0, 15.0, 20.0 }, Eval("Low-High").Values);

            var withdefault = Eval("=range(10,20),defaultvalue(15)");
            Assert.Equal(new[] { 10.0, 15.0, 20.0 }, withdefault.Values);
            Assert.Equal(15.0, withdefault.Default);
            Assert.False(withdefault.IsInferredDefault);

            // Steps of 0.3 give 1, 1.3, 1.6 and 1.9, and the end value 2.0 is still added although
            // it is not a whole step away.
            var stepped = Eval("=range(1,2,0.3)");
            Assert.Equal(new[] { 1.0, 1.3, 1.6, 1.9, 2.0 }, stepped.Values);
            Assert.Equal(0.3, stepped.Increment);
            Assert.Equal(10.0, stepped.Default);
            Assert.True(stepped.IsInferredDefault);

            Assert.Equal(new[] { 1.0, 5.0, 10.0, 15.0, 20.0 }, Eval("=1-5,Low-High").Values);
            // PercentRange(200,10) is expected to give 200 minus and plus 10 percent: 180, 200 and
            // 220.
            Assert.Equal(new[] { 180.0, 200.0, 220.0 }, Eval("=PercentRange(200,10)").Values);

            // SolveForShare yields the solver expression type, and its argument is the value.
            var solve = Eval("=SolveForShare(25)");
            Assert.Equal(ScenarioSpecExpressionResult.SolverExpressionType, solve.ExpressionType);
            Assert.Equal(25.0, solve.Value);
        }

        [Theory]
        [InlineData("=range(1,)", "The formula '=range(1,)' has a blank value as an argument.")]
        [InlineData("range(1,2)", "'range(1,2)' could not be recognized.  Function names must be preceded by '='.")]
        [InlineData("=range(1,x)", "The formula '=range(1,x)' has an invalid value as an argument.")]
        [InlineData("1-3,5", "'1-3,5' could not be recognized.  Complex search ranges must be preceded by '='.")]
        [InlineData("1,2-3", "'1,2-3' could not be recognized.  Complex search ranges must be preceded by '='.")]
        [InlineData("Unknown", "'Unknown' could not be recognized as a label, value or function.  Function names must be preceded by '='.")]
        [InlineData("=range(1,2", "The formula '=range(1,2' has a missing closing paren.")]
        [InlineData("=range(5)", "The Range function requires at least 2 arguments.")]
        [InlineData("=SolveForShare(5),1", "The SolveForShare function cannot be used with any other functions.")]
        public void ScenarioErrorsExplainTheFormula(string spec, string expected)
        {
            Assert.Equal(expected, ScenarioSpecExpressionEvaluator.Evaluate(spec, Labels, new CultureInfo("en-US")).Error);
        }

        [Theory]
        [InlineData("=range(1,2", "en-US", 1)]
        [InlineData("=range(1;2", "de-DE", 1)]
        [InlineData("=range(1", "en-US", 0)]
        [InlineData("=range(1,2)", "en-US", -1)]
        public void ScenarioSyntaxHighlightingFindsOpenArgument(string spec, string culture, int expected)
        {
            // The result is the zero-based index of the argument still open when the paren is
            // missing, and -1 once the paren closes. So "=range(1,2" gives 1 and "=range(1" gives
            // 0.
            Assert.Equal(expected, ScenarioSpecExpressionEvaluator.ParseSyntaxHighlighting(spec, Labels, new CultureInfo(culture)));
        }

        [Theory]
        [InlineData("en-US")]
        [InlineData("de-DE")]
        public void PricingFormulasFollowPrecedenceAndCulture(string culture)
        {
            var locale = new CultureInfo(culture);
            var variables = new Dictionary<string, double> { { "Price", 10 } };
            double Eval(string formula)
            {
                // The HasValue assertion passes result.Error as its message, so a failing case
                // shows the evaluator's own text.
                var result = ExcelScriptExpressionEvaluator.Evaluate(Localize(formula, culture), variables, locale);
                Assert.True(result.HasValue, result.Error);
                return result.Value;
            }

            // Multiplication binds tighter than addition, so 1+2*3 is 7. Power binds tighter than
            // multiplication, so 2*3^2 is 18.
            Assert.Equal(7.0, Eval("1+2*3"));
            Assert.Equal(9.0, Eval("(1+2)*3"));
            Assert.Equal(18.0, Eval("2*3^2"));
            // Subtraction groups left to right: (10-4)-3 = 3.
            Assert.Equal(3.0, Eval("10-4-3"));
            Assert.Equal(-1.5, Eval("-0.5*3"));
            // Comparisons, including "=" and "<>", yield 1 for true and 0 for false.
            Assert.Equal(1.0, Eval("1+1=2"));
            Assert.Equal(0.0, Eval("2>=3"));
            Assert.Equal(1.0, Eval("3<>2"));
            // "price" matches the variable "Price", so name lookup ignores case: Max(10, 2.5)*2.5
            // = 25.
            Assert.Equal(25.0, Eval("Max(price, 2.5)*2.5"));
            Assert.Equal(1.5, Eval("If(Price>5, 1.5, 0)"));
        }

        [Fact]
        public void PricingFormulaErrorsAreResults()
        {
            var locale = new CultureInfo("en-US");
            var variables = new Dictionary<string, double> { { "Price", 10 } };

            // Malformed input, unknown names and bad characters come back as Error text on the
            // result instead of being thrown.
            var bad = ExcelScriptExpressionEvaluator.Evaluate("Max(1 2)", variables, locale);
            Assert.False(bad.HasValue);
            Assert.Equal("The expression 'Max(1 2)' could not be evaluated.  Please check the expression and locale settings.", bad.Error);
            Assert.Equal("cost is not a recognized variable.", ExcelScriptExpressionEvaluator.Evaluate("cost*2", variables, locale).Error);
            Assert.Equal("'#' is invalid.", ExcelScriptExpressionEvaluator.Evaluate("1+#", variables, locale).Error);
        }
    }
}
