/*
 * Evaluates a parsed ExcelScript tree to numbers by walking it with an ANTLR visitor. Arithmetic,
 * comparison and function results are boxed doubles, and booleans are 1.0 or 0.0. Literals are
 * parsed with the supplied culture, and identifiers are read from a case-insensitive copy of the
 * caller's variable values. The symbol table confirms variable types and function names before
 * values are used. Argument lists come back from VisitExpressionList as List<object>, and the
 * private function helpers convert them through ObjectToDouble and ObjectToList, so a one-element
 * list is accepted wherever a single number is expected. Failures surface as ExcelScriptException
 * without tree positions, while division or modulo by zero yields NaN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;

namespace BRASATEC.Analysis.Simulation.Expressions
{
    internal class ExcelScriptEvalVisitor : ExcelScriptBaseVisitor<object>
    {
        /// <summary>
        /// Used to confirm that identifiers have Number type and that called function names exist;
        /// nothing here modifies it.
        /// </summary>
        private ExcelScriptSymbolTable _symboltable;
        /// <summary>
        /// Values looked up by identifiers and by the reserved-name functions, held as a separate
        /// copy so that lookups here ignore case.
        /// </summary>
        private IDictionary<string, double> _userdefinedvariables;
        /// <summary>
        /// Culture used to parse numeric literals; the constructor replaces the initializer with
        /// its argument.
        /// </summary>
        private readonly CultureInfo _locale = CultureInfo.InvariantCulture;

        public ExcelScriptEvalVisitor(ExcelScriptSymbolTable symbols, IDictionary<string,double> userdefinedvariables, CultureInfo locale)
        {
            _symboltable = symbols;
            // The copy uses a case-insensitive comparer, so 'Rate' and 'RATE' read the same value;
            // input keys that differ only by case make this constructor throw ArgumentException.
            _userdefinedvariables = new Dictionary<string, double>(userdefinedvariables, StringComparer.InvariantCultureIgnoreCase);
            _locale = locale;
        }

        public override object VisitSingleNumberLiteral([NotNull] ExcelScriptParser.SingleNumberLiteralContext context)
        {
            // NumberStyles.Number permits a leading sign, thousands separators and a decimal point
            // as _locale defines them. With the invariant culture '1,000.5' parses to 1000.5,
            // while a culture that uses a comma as decimal separator reads '1,5' as 1.5. Text that
            // does not fit throws FormatException.
            return Double.Parse(context.GetChild(0).GetText(), NumberStyles.Number, _locale);
        }

        public override object VisitNumberLiteral(ExcelScriptParser.NumberLiteralContext context)
        {
            // Same parsing rules as VisitSingleNumberLiteral, applied to the whole node text.
            return Double.Parse(context.GetText(), NumberStyles.Number, _locale);
        }

        public override object VisitBooleanLiteral(ExcelScriptParser.BooleanLiteralContext context)
        {
            // Matching ignores case and surrounding whitespace, so 'TRUE' gives 1.0; any other
            // text gives 0.0.
            return context.GetText().Trim().ToLower() == "true" ? 1.0 : 0.0;
        }

        public override object VisitSingleIdentifier([NotNull] ExcelScriptParser.SingleIdentifierContext context)
        {
            string text = context.GetChild(0).GetText();

            // A user-defined value wins; any other identifier goes to the base visitor's default
            // handling.
            if (_userdefinedvariables.ContainsKey(text))
            {
                return _userdefinedvariables[text];
            }

            return base.VisitSingleIdentifier(context);
        }

        public override object VisitIdentifierExpression(ExcelScriptParser.IdentifierExpressionContext context)
        {
            string text = context.GetText();

            // The name must be registered in the symbol table as Number, or GetVariableSymbol or
            // this check throws. It must also have a value in the user-defined variables for the
            // lookup below to succeed.
            if (_symboltable.GetVariableSymbol(text).Type != ExcelScriptValueType.Number)
            {
                throw new ExcelScriptException($"{text} does not evaluate to a number.", null);
            }

            return _userdefinedvariables[text];
        }

        public override object VisitParenExpression(ExcelScriptParser.ParenExpressionContext context)
        {
            return Visit(context.GetChild(1));
        }

        public override object VisitArguments(ExcelScriptParser.ArgumentsContext context)
        {
            // An empty argument node evaluates to null, which ObjectToDouble and ObjectToList
            // reject with a message naming '()'.
            if (context.ChildCount == 0)
            {
                return null;
            }

            return Visit(context.GetChild(1));
        }

        public override object VisitExpressionList(ExcelScriptParser.ExpressionListContext context)
        {
            List<object> children = new List<object>();

            // Children alternate between expression and separator, so only even indices are
            // visited. For 'a, b, c' the children are a , b , c, and indices 0, 2 and 4 are
            // evaluated.
            for (int i = 0, c = context.ChildCount; i < c; i += 2)
            {
                children.Add(Visit(context.GetChild(i)));
            }

            return children;
        }

        public override object VisitUnarySignExpression(ExcelScriptParser.UnarySignExpressionContext context)
        {
            // Child 0 is the sign token and child 1 the operand.
            object result = Visit(context.GetChild(1));

            if (!(result is double))
            {
                throw new ExcelScriptException($"{result.ToString()} is not a number.", null);
            }

            // Only '-' negates; any other sign leaves the value unchanged, so -(3) gives -3.0 and
            // +(3) gives 3.0.
            if (((ITerminalNode)context.GetChild(0)).Symbol.Text == "-")
            {
                return ((double)result) * -1;
            }

            return result;

        }

        public override object VisitMulDivPowModExpression(ExcelScriptParser.MulDivPowModExpressionContext context)
        {
            // Both operands are evaluated before either is type-checked, so an error inside the
            // right operand surfaces even when the left one is not a number.
            object left = Visit(context.GetChild(0));
            object right = Visit(context.GetChild(2));
            string op = ((ITerminalNode)context.GetChild(1)).Symbol.Text;

            if (!(left is double))
            {
                throw new ExcelScriptException($"{left.ToString()} is not a number.", null);
            }

            if (!(right is double))
            {
                throw new ExcelScriptException($"{right.ToString()} is not a number.", null);
            }

            double ldbl = (double)left;
            double rdbl = (double)right;

            // Division or modulo by zero becomes NaN rather than the infinity IEEE division would
            // give: 5/0 and 5%0 both return NaN, while 0^0 still reaches Math.Pow and returns 1.
            if (rdbl == 0 && (op == "/" || op == "%"))
            {
                return Double.NaN;
            }

            switch (op)
            {
                case "*":
                    return ldbl * rdbl;
                case "/":
                    return ldbl / rdbl;
                case "^":
                    // '^' means exponentiation here, not XOR: 2^3 gives 8.0.
                    return Math.Pow(ldbl, rdbl);
                case "%":
                    return ldbl % rdbl;
            }

            // Reached only for an operator token that is not listed above.
            return Double.NaN;
        }

        public override object VisitAddSubExpression(ExcelScriptParser.AddSubExpressionContext context)
        {
            object left = Visit(context.GetChild(0));
            object right = Visit(context.GetChild(2));
            string op = ((ITerminalNode)context.GetChild(1)).Symbol.Text;

            if (!(left is double))
            {
                throw new ExcelScriptException($"{left.ToString()} is not a number.", null);
            }

            if (!(right is double))
            {
                throw new ExcelScriptException($"{right.ToString()} is not a number.", null);
            }

            double ldbl = (double)left;
            double rdbl = (double)right;

            switch (op)
            {
                case "+":
                    return ldbl + rdbl;
                case "-":
                    return ldbl - rdbl;
            }

            return Double.NaN;
        }

        public override object VisitCompareExpression(ExcelScriptParser.CompareExpressionContext context)
        {
            object left = Visit(context.GetChild(0));
            object right = Visit(context.GetChild(2));
            string op = ((ITerminalNode)context.GetChild(1)).Symbol.Text;

            if (!(left is double))
            {
                throw new ExcelScriptException($"{left.ToString()} is not a number.", null);
            }

            if (!(right is double))
            {
                throw new ExcelScriptException($"{right.ToString()} is not a number.", null);
            }

            double ldbl = (double)left;
            double rdbl = (double)right;

            // Comparisons return 1.0 for true and 0.0 for false, so they can feed arithmetic or
            // If(). For example, 3 >= 3 gives 1.0 and 2 > 3 gives 0.0.
            switch (op)
            {
                case ">":
                    return ldbl > rdbl ? 1.0 : 0.0;
                case ">=":
                    return ldbl >= rdbl ? 1.0 : 0.0;
                case "<":
                    return ldbl < rdbl ? 1.0 : 0.0;
                case "<=":
                    return ldbl <= rdbl ? 1.0 : 0.0;
            }

            return 0.0;
        }

        public override object VisitEqualCompareExpression(ExcelScriptParser.EqualCompareExpressionContext context)
        {
            object left = Visit(context.GetChild(0));
            object right = Visit(context.GetChild(2));
            string op = ((ITerminalNode)context.GetChild(1)).Symbol.Text;

            if (!(left is double))
            {
                throw new ExcelScriptException($"{left.ToString()} is not a number.", null);
            }

            if (!(right is double))
            {
                throw new ExcelScriptException($"{right.ToString()} is not a number.", null);
            }

            double ldbl = (double)left;
            double rdbl = (double)right;

            switch (op)
            {
                case "=":
                    // Exact double equality, with '<>' as the not-equal operator. So 0.1 + 0.2 =
                    // 0.3 gives 0.0, because the sum is 0.30000000000000004 and not exactly 0.3.
                    return ldbl == rdbl ? 1.0 : 0.0;
                case "<>":
                    return ldbl != rdbl ? 1.0 : 0.0;
            }

            return Double.NaN;
        }

        public override object VisitFunctionCallExpression(ExcelScriptParser.FunctionCallExpressionContext context)
        {
            // The name is lowered with the invariant culture so the switch below matches however
            // the script spells it; 'SUM' and 'Sum' both reach Sum().
            string func = ((ITerminalNode)context.GetChild(0)).Symbol.Text.ToLowerInvariant();

            // Called for its exception only: an unknown name throws here before any argument is
            // evaluated, and the returned signatures are not consulted.
            _symboltable.GetFunctionSymbols(func);

            // Arguments are evaluated eagerly, before dispatch, and passed on as the raw visitor
            // result: a list, a single value or null.
            object arguments = Visit(context.GetChild(1));

            switch (func)
            {
                case "abs":
                    return Abs(arguments);
                case "average":
                    return Average(arguments);
                // E and Pi ignore whatever arguments were evaluated and return the constant.
                case "e":
                    return Math.E;
                case "exp":
                    return Exp(arguments);
                case "log":
                    return Log(arguments);
                case "ln":
                    return Ln(arguments);
                case "max":
                    return Max(arguments);
                case "min":
                    return Min(arguments);
                case "pi":
                    return Math.PI;
                case "product":
                    return Product(arguments);
                case "sum":
                    return Sum(arguments);
                case "sqrt":
                    return Sqrt(arguments);
                case "and":
                    return And(arguments);
                case "or":
                    return Or(arguments);
                case "not":
                    return Not(arguments);
                case "if":
                    return If(arguments);
                // These names use no argument value; they read reserved entries from the
                // user-defined variables.
                case "share":
                case "marketsize":
                case "respcount":
                case "netshare":
                    return Reference(func);

            }

            return Double.NaN;
        }

        /// <summary>
        /// ObjectToDouble unwraps a single-element list, so Abs(-2) gives 2.0 while Abs(1, 2)
        /// throws.
        /// </summary>
        private double Abs(object arguments)
        {
            return Math.Abs(ObjectToDouble(arguments));
        }

        private double Average(object arguments)
        {
            // No minimum count is enforced here, unlike Max or Sum; Average(2, 4) gives 3.0.
            return ObjectToList(arguments).Select(a => ObjectToDouble(a)).Average();
        }

        private double Exp(object arguments)
        {
            return Math.Exp(ObjectToDouble(arguments));
        }

        private double Log(object arguments)
        {
            var values = ObjectToList(arguments).Select(a => ObjectToDouble(a)).ToList();

            if (values.Count() != 2)
            {
                throw new ExcelScriptException($"The Log() function requires two parameters.", null);
            }

            // Math.Log takes the value first and the base second, so Log(8, 2) gives 3.0.
            return Math.Log(values[0], values[1]);
        }

        private double Ln(object arguments)
        {
            // Natural logarithm; a non-positive argument yields NaN or negative infinity from
            // Math.Log rather than an exception.
            return Math.Log(ObjectToDouble(arguments));
        }

        private double Max(object arguments)
        {
            // The projection is lazy, so a non-number element throws during Count(). Max, Min,
            // Product, Sum, And and Or all reject fewer than two values, so a call such as Max(5)
            // throws.
            var values = ObjectToList(arguments).Select(a => ObjectToDouble(a));

            if (values.Count() < 2)
            {
                throw new ExcelScriptException($"The Max() function requires at least two parameters.", null);
            }

            return values.Max();
        }

        private double Min(object arguments)
        {
            var values = ObjectToList(arguments).Select(a => ObjectToDouble(a));

            if (values.Count() < 2)
            {
                throw new ExcelScriptException($"The Min() function requires at least two parameters.", null);
            }

            return values.Min();
        }

        private double Product(object arguments)
        {
            var values = ObjectToList(arguments).Select(a => ObjectToDouble(a));

            if (values.Count() < 2)
            {
                throw new ExcelScriptException($"The Product() function requires at least two parameters.", null);
            }

            // Aggregate multiplies left to right, starting from the first element: Product(2, 3,
            // 4) gives 24.0.
            return values.Aggregate((acc, val) => acc * val);
        }

        private double Sum(object arguments)
        {
            var values = ObjectToList(arguments).Select(a => ObjectToDouble(a));

            if (values.Count() < 2)
            {
                throw new ExcelScriptException($"The Sum() function requires at least two parameters.", null);
            }

            return values.Sum();
        }

        private double Sqrt(object arguments)
        {
            return Math.Sqrt(ObjectToDouble(arguments));
        }

        private double And(object arguments)
        {
            var values = ObjectToList(arguments).Select(a => ObjectToDouble(a));

            if (values.Count() < 2)
            {
                throw new ExcelScriptException($"The And() function requires at least two parameters.", null);
            }

            // Any non-zero value counts as true: And(1, 2) gives 1.0 and And(1, 0) gives 0.0.
            return values.All(b => b != 0) ? 1.0 : 0.0;
        }

        private double Or(object arguments)
        {
            var values = ObjectToList(arguments).Select(a => ObjectToDouble(a));

            if (values.Count() < 2)
            {
                throw new ExcelScriptException($"The Or() function requires at least two parameters.", null);
            }

            // Or(0, 0.5) gives 1.0, because only exact zero is false.
            return values.Any(b => b != 0) ? 1.0 : 0.0;
        }

        private double Not(object arguments)
        {
            // Not(0) gives 1.0, and any non-zero value gives 0.0.
            return ObjectToDouble(arguments) == 0 ? 1.0 : 0.0;
        }

        private double If(object arguments)
        {
            // All three arguments are already evaluated and each must be a number, so the branch
            // that is not chosen can still raise an error.
            var values = ObjectToList(arguments).ToList();

            if (values.Count() != 3)
            {
                throw new ExcelScriptException($"The If() function requires three parameters.", null);
            }

            double condition = ObjectToDouble(values[0]);
            double ifTrue = ObjectToDouble(values[1]);
            double ifFalse = ObjectToDouble(values[2]);

            // Only exact zero selects the false branch: If(0, 1, 2) gives 2.0 and If(-1, 1, 2)
            // gives 1.0.
            return condition == 0 ? ifFalse : ifTrue;
        }

        /// <summary>
        /// Accepts a double, or a one-element list holding a double; this is how single-argument
        /// functions unwrap the List&lt;object&gt; produced by VisitExpressionList.
        /// </summary>
        private double ObjectToDouble(object value)
        {
            if (value is double)
            {
                return (double)value;
            }
            else if (value is List<object> list && list.Count() == 1 && list[0] is double)
            {
                return (double)(list[0]);
            }

            // A null value, which comes from an empty argument node, prints as '()' in the
            // message.
            throw new ExcelScriptException($"{value ?? "()"} is not a number.", null);
        }

        /// <summary>
        /// Only a List&lt;object&gt; passes; a single scalar is not wrapped into a list.
        /// </summary>
        private List<object> ObjectToList(object value)
        {
            if (!(value is List<object>))
            {
                throw new ExcelScriptException($"{value ?? "()"} is not a list.", null);
            }

            return (List<object>)value;
        }

        //These functions here are used as a pass through to reference these variables from the user
        //defined variables hard-coded in the DLL as a hardcoded part of the script
        private double Reference(string function)
        {
            // Reference is called only for the four names in this switch, so variable is always
            // set before the lookup.
            string variable = null;

            switch (function)
            {
                case "share":
                    variable = "Reserved_Share_Value";
                    break;
                case "netshare":
                    variable = "Reserved_Netted_Share_Value";
                    break;
                case "respcount":
                    variable = "Reserved_Respcount_Value";
                    break;
                case "marketsize":
                    variable = "Reserved_Market_Size";
                    break;
            }

            // The lookup ignores case because _userdefinedvariables uses a case-insensitive
            // comparer. The caller must supply these reserved keys for the matching functions to
            // work.
            if (!_userdefinedvariables.ContainsKey(variable))
            {
                throw new ExcelScriptException($"An expected reserved word was not found in the symbol table.", null);
            }

            return _userdefinedvariables[variable];
        }
    }
}
