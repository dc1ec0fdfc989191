/*
 * Turns a scenario spec string into a ScenarioSpecExpressionResult. Evaluate first swaps mapped
 * labels for their numeric values, then parses the text with the generated ScenarioSpec lexer and
 * parser. ScenarioSpecEvalVisitor walks the tree, building value rows and merging sibling results
 * in AggregateResult. Parser errors are recorded by one listener and raised after parsing, while
 * lexer errors are thrown at once; Evaluate turns any exception into a message result, rewriting
 * common ANTLR messages into user wording. ParseSyntaxHighlighting repeats the same substitution
 * but only lexes, using a small state machine to find which function argument the text ends in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using BRASATEC;

namespace BRASATEC.Analysis.Simulation.Expressions
{
    public static class ScenarioSpecExpressionEvaluator
    {
        /// <summary>
        /// Substitutes mapped labels, then lexes and parses the spec with the locale and returns
        /// the tree from the spec rule. A parser error raises ScenarioSpecException carrying the
        /// recorded message and position, while a lexer error is thrown from inside the lexer
        /// listener during parsing.
        /// </summary>
        private static IParseTree Parse(string spec, IDictionary<string, double> valuemappings, CultureInfo locale)
        {
            ScenarioSpecLexer lexer;
            ScenarioSpecErrorListener errorlistener;
            ScenarioSpecLexerErrorListener lexererrorlistener;
            if(valuemappings != null)
            {
                var tempreplacements = new Dictionary<string, string>();
                var resultreplacements = new Dictionary<string, double>();
                foreach(var key in valuemappings.Keys)
                {
                    // Each label first becomes a fresh GUID string, so numeric text written in the
                    // second pass cannot be matched again by another label's replacement.
                    var token = Guid.NewGuid().ToString();
                    tempreplacements[key] = token;
                    resultreplacements[token] = valuemappings[key];
                }
                // Longest labels go first, so a label that contains a shorter label is consumed
                // whole before the shorter one can match inside it; '=', '-', '(' and ')' are
                // passed to ReplaceWord as extra separator characters.
                foreach(var key in tempreplacements.Keys.OrderByDescending(k => k.Length))
                {
                    spec = spec.ReplaceWord(key, tempreplacements[key], locale, new char[] { '=','-','(',')' });
                }
                // Quotes are removed only after labels have become tokens, so labels are matched
                // against the text with its quotes still present.
                spec = spec.Replace("\"", "");
                foreach(var key in resultreplacements.Keys)
                {
                    // Values are written in the locale's number format, the same format
                    // VisitNumberliteral reads back, so 2.5 becomes '2,5' under a comma-decimal
                    // culture.
                    spec = spec.ReplaceWord(key, resultreplacements[key].ToString(locale), locale, new char[] { '=', '-', '(', ')' });
                }
            }

            lexer = new ScenarioSpecLexer(new AntlrInputStream(spec),locale);
            var parser = new ScenarioSpecParser(new CommonTokenStream(lexer));
            // The default listeners are removed so parser syntax errors reach only
            // ScenarioSpecErrorListener, which records them rather than throwing.
            parser.RemoveErrorListeners();
            errorlistener = new ScenarioSpecErrorListener();
            parser.AddErrorListener(errorlistener);
            lexererrorlistener = new ScenarioSpecLexerErrorListener();
            lexer.AddErrorListener(lexererrorlistener);
            // Parsing runs to the end with ANTLR's error recovery, and only then is the recorded
            // error checked, so the last reported syntax error is the one raised.
            var tree = parser.spec();
            if(errorlistener.DidParseError)
                throw new ScenarioSpecException(errorlistener.ErrorMessage, errorlistener.ErrorCharacterIndex);
            return tree;
        }

        /// <summary>
        /// Does not let exceptions escape: success yields a result built from the visitor output,
        /// and any exception, including ScenarioSpecException from parsing or evaluation, yields a
        /// result built from a message string.
        /// </summary>
        public static ScenarioSpecExpressionResult Evaluate(string spec, IDictionary<string, double> valuemappings, CultureInfo locale)
        {
            try
            {
                var tree = Parse(spec.Copy(), valuemappings, locale);
                var visitor = new ScenarioSpecEvalVisitor(locale, valuemappings);
                return ScenarioSpecExpressionResult.Create(visitor.Visit(tree));
            }
            catch(Exception ex)
            {
                string msg = ex.Message;
                // ANTLR reports a missing number directly before ')' with this exact text; it is
                // shown as a blank argument.
                if(msg == "missing {IntegerLiteral, FloatingPointLiteral} at ')'")
                    msg = String.Format("The formula '{0}' has a blank value as an argument.", spec);
                // These prefixes are ANTLR's generic parser messages. They are replaced by text
                // chosen from how the spec begins, compared in lower case, so a bare 'range' or
                // 'defaultvalue' is reported as lacking its '='.
                if(msg.StartsWith("extraneous input") || msg.StartsWith("mismatched input") || msg.StartsWith("no viable"))
                {
                    if(spec.ToLower().StartsWith("range") || spec.ToLower().StartsWith("defaultvalue"))
                        msg = String.Format("'{0}' could not be recognized.  Function names must be preceded by '='.", spec);
                    else if(spec.ToLower().StartsWith("=range") || spec.ToLower().StartsWith("=defaultvalue"))
                        msg = String.Format("The formula '{0}' has an invalid value as an argument.", spec);
                    else if(msg.StartsWith("mismatched input ','") || msg.StartsWith("extraneous input '-' expecting {<EOF>, ListSeparator}"))
                        msg = "'" + spec + "' could not be recognized.  Complex search ranges must be preceded by '='.";
                    else
                        msg = "'" + spec + "' could not be recognized as a label, value or function.  Function names must be preceded by '='.";
                }
                // Runs after the prefix rewrites, which all produce text starting with a quote, so
                // only an untouched ANTLR message can match here.
                if(msg == "missing ')' at '<EOF>'") {
                    msg = String.Format("The formula '{0}' has a missing closing paren.", spec);
                }
                return ScenarioSpecExpressionResult.Create(msg);
            }
        }

        /// <summary>
        /// Returns the zero-based index of the Range or DefaultValue argument the text ends inside,
        /// or -1 when no argument list is open or a token is not accepted. For '=range(1,5' the
        /// tokens '=', 'range', '(', '1', ',', '5' move argumentindex from -1 to 0 at '(' and to 1
        /// at ',', so 1 is returned; a following ')' resets it to -1.
        /// </summary>
        public static int ParseSyntaxHighlighting(string spec, IDictionary<string, double> valuemappings, CultureInfo locale)
        {
            if(valuemappings != null)
            {
                // Labels go through GUID tokens, longest first, as in Parse, so highlighting reads
                // the same text that evaluation parses.
                var tokens = valuemappings.Keys.ToDictionary(k => k, k => Guid.NewGuid().ToString());
                foreach(var key in tokens.Keys.OrderByDescending(k => k.Length))
                {
                    spec = spec.ReplaceWord(key, tokens[key], locale, new char[] { '=', '-', '(', ')' });
                }
                spec = spec.Replace("\"", "");
                foreach(var key in tokens.Keys)
                {
                    spec = spec.ReplaceWord(tokens[key], valuemappings[key].ToString(locale), locale, new char[] { '=', '-', '(', ')' });
                }
            }
            var inputStream = new AntlrInputStream(spec);
            ScenarioSpecLexer lexer = new ScenarioSpecLexer(inputStream,locale);
            var tokenStream = new CommonTokenStream(lexer);
            // Fill lexes the whole input, including the EOF token, so every token's text can be
            // read up front; no parser runs, so an unfinished formula still tokenizes.
            tokenStream.Fill();
            var tokentexts = new List<string>();
            for(int i = 0; i < tokenStream.Size; i++)
                tokentexts.Add(tokenStream.Get(i).Text.ToLower());

            var listseparator = locale.TextInfo.ListSeparator;
            var decimalseparator = locale.NumberFormat.NumberDecimalSeparator;
            // When a locale uses a comma for both separators, ';' is the argument separator
            // instead.
            if(listseparator == "," && decimalseparator == ",")
                listseparator = ";";

            int argumentindex = -1;
            var current = "notinfunction";
            try
            {
                for(int i = 0; i < tokentexts.Count(); i++)
                {
                    var t = tokentexts[i].Trim();
                    if(String.IsNullOrWhiteSpace(t)) continue;
                    // Every non-blank token must be accepted by the current state; anything else
                    // throws, and the whole result becomes -1.
                    if(current == "notinfunction" && t == "=")
                        current = "functionstart";
                    else if(current == "functionstart" && t == "range")
                        current = "rangefunctionstart";
                    else if(current == "rangefunctionstart" && t == "(")
                    {
                        current = "rangefunctionstartparen";
                        // The opening paren starts the first argument, index 0.
                        argumentindex++;
                    }
                    else if(current == "rangefunctionstartparen" && t.IsNumber(locale,false))
                        current = "rangefunctionargument";
                    else if(current == "rangefunctionargument" && t == listseparator)
                    {
                        current = "rangefunctionargumentseparator";
                        // Each separator after a numeric argument moves to the next argument
                        // index; a separator must follow a number, so '(1,,' is rejected.
                        argumentindex++;
                    }
                    else if(current == "rangefunctionargumentseparator" && t.IsNumber(locale,false))
                        current = "rangefunctionargument";
                    else if(current == "rangefunctionargument" && t == ")")
                    {
                        current = "rangefunctionend";
                        // A closed call is no longer an argument position.
                        argumentindex = -1;
                    }
                    else if(current == "rangefunctionend")
                        current = "notinfunction";

                    else if(current == "functionstart" && t == "defaultvalue")
                        current = "defaultvaluefunctionstart";
                    else if(current == "defaultvaluefunctionstart" && t == "(")
                    {
                        current = "defaultvaluefunctionstartparen";
                        argumentindex++;
                    }
                    else if(current == "defaultvaluefunctionstartparen" && t.IsNumber(locale,false))
                        current = "defaultvaluefunctionargument";
                    else if(current == "defaultvaluefunctionargument" && t == ")")
                    {
                        current = "defaultvaluefunctionend";
                        argumentindex = -1;
                    }
                    else if(current == "defaultvaluefunctionend")
                        current = "notinfunction";

                    else if(t == "<eof>")
                    { }
                    else
                        throw new Exception("invalid input");
                }
            }
            catch(Exception ex)
            {
                // Rejected input is only written to trace output; the caller sees -1.
                Trace.WriteLine(ex.Message);
                argumentindex = -1;
            }

            return argumentindex;
        }

    }

    /// <summary>
    /// Holds one node's evaluation. Values has one row per argument or expression, joined row by
    /// row in AggregateResult, and the Range and DefaultValue functions set DefaultValue, Increment
    /// and IsInferredDefault.
    /// </summary>
    internal class ScenarioSpecVisitorResult
    {
        public string ExpressionType { get; set; }
        public double[][] Values { get; set; }
        public double? DefaultValue {get;set;}
        public bool IsInferredDefault { get; set; }
        public double? Increment{get;set;}

        public ScenarioSpecVisitorResult()
        {
            // Stays 'RANGE' unless SolveForShare sets 'SOLVE', which AggregateResult refuses to
            // merge with another result.
            ExpressionType = "RANGE";
        }
    }

    /// <summary>
    /// Evaluates the parse tree bottom-up: literals and simple ranges yield one-row results,
    /// AggregateResult concatenates sibling results into multi-row argument lists, and
    /// VisitFunctionExpression interprets those rows by function name.
    /// </summary>
    internal class ScenarioSpecEvalVisitor : ScenarioSpecBaseVisitor<ScenarioSpecVisitorResult>
    {
        private readonly CultureInfo _locale = CultureInfo.InvariantCulture;
        private readonly char _listseparator = ',';
        private readonly char _decimalseparator = '.';
        private readonly Dictionary<string, double> _valuemappings = new Dictionary<string, double>();

        public ScenarioSpecEvalVisitor(CultureInfo locale, IDictionary<string,double> valuemappings)
        {
            _locale = locale;
            _listseparator = locale.TextInfo.ListSeparator[0];
            _decimalseparator = locale.NumberFormat.NumberDecimalSeparator[0];
            // A private copy of the mappings; a null argument gives an empty dictionary, so the
            // range cases add no mapped values.
            _valuemappings = new Dictionary<string, double>(valuemappings ?? new Dictionary<string, double>());

            if(_listseparator == ',' && _decimalseparator == ',')
                _listseparator = ';';
        }

        public override ScenarioSpecVisitorResult VisitNotAvailable([NotNull] ScenarioSpecParser.NotAvailableContext context)
        {
            // The result is a single value of double.Epsilon, the smallest positive double, rather
            // than an empty row.
            return new ScenarioSpecVisitorResult(){Values = new double[][]{new double[]{double.Epsilon}}};
        }

        public override ScenarioSpecVisitorResult VisitNumberliteral([NotNull] ScenarioSpecParser.NumberliteralContext context)
        {
            // Text is converted with the visitor's locale, so '2,5' reads as 2.5 under a
            // comma-decimal culture.
            return new ScenarioSpecVisitorResult() { Values = new double[][] { new double[] { Convert.ToDouble(context.GetText(), _locale) } } };
        }

        /// <summary>
        /// Children 0 and 2 are the operands, and each must yield exactly one value in its first
        /// row or Single throws. The endpoints may come in either order, and mapped values strictly
        /// between them are added: for 8 and 2 with mappings {a: 5, b: 9} the row is [2, 5, 8].
        /// </summary>
        public override ScenarioSpecVisitorResult VisitSimpleRangeExpression([NotNull] ScenarioSpecParser.SimpleRangeExpressionContext context)
        {
            var leftvalueresult = Visit(context.GetChild(0));
            var rightvalueresult = Visit(context.GetChild(2));
            var min = Math.Min(leftvalueresult.Values[0].Single(), rightvalueresult.Values[0].Single());
            var max = Math.Max(leftvalueresult.Values[0].Single(), rightvalueresult.Values[0].Single());
            // SortedSet keeps the row ascending and drops duplicates, so equal endpoints give a
            // one-value row.
            var sortedset = new SortedSet<double>{min, max};
            foreach(var value in _valuemappings)
            {
                if(value.Value > min && value.Value < max)
                    sortedset.Add(value.Value);
            }
            return new ScenarioSpecVisitorResult(){Values = new double[][]{sortedset.ToArray()}};
        }

        /// <summary>
        /// Child 0 is the function-name token and child 1 the argument subtree, whose results
        /// arrive already merged into one row per argument. argumentcount is that row count, or 0
        /// when no values came back, and each case reads only the first value of a row.
        /// </summary>
        public override ScenarioSpecVisitorResult VisitFunctionExpression([NotNull] ScenarioSpecParser.FunctionExpressionContext context)
        {
            var methodname = ((ITerminalNode)context.GetChild(0)).Symbol.Text.ToLower();
            var argumentresult = base.Visit(context.GetChild(1));
            var argumentcount = argumentresult.Values?.Count() ?? 0;
            switch(methodname)
            {
                case "range":
                    if(argumentcount <= 1)
                        throw new ScenarioSpecException("The Range function requires at least 2 arguments.", context);
                    else if(argumentcount == 2)
                    {
                        // The two-argument form keeps the given order, rejects a min above max,
                        // then inserts mapped values strictly between them; Range(2,8) with
                        // mappings {a: 5} gives [2, 5, 8] with no DefaultValue, flagged as an
                        // inferred default.
                        var min = argumentresult.Values[0][0];
                        var max = argumentresult.Values[1][0];
                        if(min > max)
                            throw new ScenarioSpecException("The Range function requires that the minimum is less than the maximum.", context);
                        var sortedset = new SortedSet<double>{min,max};
                        foreach(var value in _valuemappings)
                        {
                            if(value.Value > min && value.Value < max)
                                sortedset.Add(value.Value);
                        }
                        return new ScenarioSpecVisitorResult(){Values = new double[][]{sortedset.ToArray()},IsInferredDefault = true};
                    }
                    else if(argumentcount == 3 || argumentcount == 4)
                    {
                        // The three- and four-argument forms accept the bounds in either order and
                        // step from min by the increment; mapped values are not inserted here.
                        var min = Math.Min(argumentresult.Values[0][0],argumentresult.Values[1][0]);
                        var max = Math.Max(argumentresult.Values[0][0],argumentresult.Values[1][0]);
                        var increment = argumentresult.Values[2][0];
                        // With three arguments the default is the smallest mapped value, and Min
                        // throws when there are none; a fourth argument gives the default
                        // explicitly.
                        var defaultvalue = (argumentcount == 3) ? _valuemappings.Values.Min() : argumentresult.Values[3][0];
                        // Stepped values are rounded with Math.Round to the largest GetPrecision
                        // result among min, max and increment, since repeated addition of the
                        // increment accumulates floating error.
                        var precision = new int[]{min.GetPrecision(),max.GetPrecision(),increment.GetPrecision()}.Max();
                        // Checked before the loop, which would never end for a zero or negative
                        // increment.
                        if(increment <= 0.0)
                            throw new ScenarioSpecException(String.Format("The Range function requires that the increment ({0}) be greater than zero.",increment), context);
                        // max is added up front, so it appears even when the steps pass it:
                        // Range(1,2,0.4) gives 1, 1.4, 1.8, 2.
                        var sortedset = new SortedSet<double>{min,max};
                        for(var i = min; i <= max; i += increment)
                            sortedset.Add(Math.Round(i,precision));
                        return new ScenarioSpecVisitorResult(){Values = new double[][]{sortedset.ToArray()}, Increment = increment, DefaultValue = defaultvalue, IsInferredDefault = argumentcount == 3};
                    }
                    else
                        throw new ScenarioSpecException("The Range function cannot have more than 4 arguments.", context);
                case "defaultvalue":
                    if(argumentcount != 1)
                        throw new ScenarioSpecException("The DefaultValue function requires exactly 1 argument.", context);
                    // The result carries no Values, only a default, which AggregateResult can
                    // merge into a sibling's result.
                    return new ScenarioSpecVisitorResult(){DefaultValue = argumentresult.Values[0][0]};
                case "percentrange":
                    if(argumentcount != 2)
                        throw new ScenarioSpecException("The PercentRange function requires exactly 2 arguments.", context);
                    var centre = argumentresult.Values[0][0];
                    // The second argument is a percentage of the centre, so PercentRange(100, 10)
                    // gives [90, 100, 110]. Because a List is used, a zero centre or zero percent
                    // leaves repeated values.
                    var spread = centre * (argumentresult.Values[1][0] / 100.0);
                    var levels = new List<double>{centre - spread, centre, centre + spread};
                    return new ScenarioSpecVisitorResult(){Values = new double[][]{levels.ToArray()}};
                case "solveforshare":
                    if(argumentcount != 1)
                        throw new ScenarioSpecException("The SolveForShare function requires exactly 1 argument.", context);
                    // Marked SOLVE with the single argument as its only value; AggregateResult
                    // rejects combining this with any other result.
                    return new ScenarioSpecVisitorResult(){ExpressionType="SOLVE", Values = new double[][]{new double[]{argumentresult.Values[0][0]}}};
                case "deranged":
                    if(argumentcount != 1)
                        throw new ScenarioSpecException("The Deranged function requires exactly 1 argument.", context);
                    var set = new SortedSet<double>();
                    // A new Random is created on each call, so the draws can differ between
                    // evaluations.
                    var rand = new Random();
                    var values = _valuemappings.Values.ToArray();
                    // The argument is the number of draws from the mapped values, with
                    // replacement. The loop compares an int to the double, so 2.5 gives three
                    // draws. The SortedSet drops repeats, so the row can hold fewer values than
                    // draws, in ascending order.
                    for(int i = 0; i < argumentresult.Values[0][0]; i++)
                        set.Add(values[rand.Next(values.Count())]);
                    return new ScenarioSpecVisitorResult(){Values = new double[][]{set.ToArray()}};
                default:
                    throw new ScenarioSpecException("The function '" + ((ITerminalNode)context.GetChild(0)).Symbol.Text + "' does not exist.", context);
            }
        }

        /// <summary>
        /// Called by the base visitor to combine child results in order, which is how function
        /// arguments become separate rows. Rows are concatenated with the earlier result's rows
        /// first, while a later DefaultValue or Increment replaces an earlier one; a null on either
        /// side returns the other unchanged.
        /// </summary>
        protected override ScenarioSpecVisitorResult AggregateResult(ScenarioSpecVisitorResult aggregate, ScenarioSpecVisitorResult nextResult)
        {
            if(aggregate == null)
                return nextResult;
            if(nextResult == null)
                return aggregate;
            // Checked only when both sides are non-null, so a lone SolveForShare result passes
            // through the null shortcuts above.
            if(aggregate.ExpressionType == "SOLVE" || nextResult.ExpressionType == "SOLVE")
                throw new ScenarioSpecException("The SolveForShare function cannot be used with any other functions.", null);

            // A new result is built rather than changing either input, and its ExpressionType is
            // the default RANGE.
            var result = new ScenarioSpecVisitorResult();
            if(aggregate.Values != null)
                result.Values = aggregate.Values.Copy();
            if(aggregate.DefaultValue.HasValue)
            {
                result.DefaultValue = aggregate.DefaultValue;
                result.IsInferredDefault = aggregate.IsInferredDefault;
            }
            if(aggregate.Increment.HasValue)
                result.Increment = aggregate.Increment;

            if(nextResult.Values != null)
            {
                if(result.Values == null)
                    result.Values = nextResult.Values.Copy();
                else
                {
                    var list = new List<double[]>();
                    list.AddRange(result.Values);
                    list.AddRange(nextResult.Values);
                    result.Values = list.ToArray();
                }
            }
            if(nextResult.DefaultValue.HasValue)
            {
                result.DefaultValue = nextResult.DefaultValue;
                result.IsInferredDefault = nextResult.IsInferredDefault;
            }
            if(nextResult.Increment.HasValue)
                result.Increment = nextResult.Increment;

            return result;
        }
    }

    /// <summary>
    /// Records a parser error instead of throwing, so ANTLR recovery can continue. Each call
    /// overwrites the previous error, leaving the last one for Parse to raise.
    /// </summary>
    internal class ScenarioSpecErrorListener : BaseErrorListener
    {
        public string ErrorMessage {get;private set;}
        public int ErrorCharacterIndex {get;private set;}
        public bool DidParseError {get {return !String.IsNullOrEmpty(ErrorMessage);}}

        public override void SyntaxError(IRecognizer recognizer, IToken offendingsymbol, int line, int charpositioninline, string msg, RecognitionException ex)
        {
            // The cast relies on the listener being attached to a Parser, as it is in Parse; the
            // rule stack and position go only to trace output.
            var stack = ((Parser)recognizer).GetRuleInvocationStack();
            Trace.WriteLine("rule stack: " + stack.Reverse());
            Trace.WriteLine("line " + line + ":" + charpositioninline + " at " + offendingsymbol + ": " + msg);
            ErrorCharacterIndex = charpositioninline;
            ErrorMessage = msg;
        }
    }

    /// <summary>
    /// Throws on the first lexer error, ending the parse. The message starts with a quote, so none
    /// of Evaluate's rewrites match it and it is shown as written.
    /// </summary>
    internal class ScenarioSpecLexerErrorListener : IAntlrErrorListener<int>
    {
        public void SyntaxError(IRecognizer recognizer, int offendingsymbol, int line, int charpositioninline, string msg, RecognitionException ex)
        {
            throw new ScenarioSpecException(String.Format("'{0}' could not be recognized as a label, value or function.  Function names must be preceded by '='.", ex.InputStream), charpositioninline);
        }
    }

    /// <summary>
    /// Carries a start and stop position for the failing text alongside the message.
    /// </summary>
    internal class ScenarioSpecException : Exception
    {
        public static readonly string NotExpressionTypeCheckResultTypeMessage = "A valid expression was expected.";
        public static readonly string NotExpressionListTypeCheckResultTypeMessage = "A valid expression list was expected.";
        public static readonly string TypeCheckResultIsEmptyMessage = "Not able to determine the data type of the expression.";
        public int StartLine { get; }
        public int StartColumn { get; }
        public int StopLine { get; }
        public int StopColumn { get; }

        /// <summary>
        /// For a rule context, positions come from its first and last tokens. StartColumn and
        /// StopColumn hold those tokens' StartIndex and StopIndex, which are character offsets in
        /// the input. A tree that is not a ParserRuleContext, including null, gives -1 for all
        /// four.
        /// </summary>
        public ScenarioSpecException(string message, IParseTree tree, Exception ex) 
            : base(message, ex)
        {
            var ctx = tree as ParserRuleContext;
            if(ctx != null)
            {
                StartLine = ctx.Start.Line;
                StartColumn = ctx.Start.StartIndex;
                StopLine = ctx.Stop.Line;
                StopColumn = ctx.Stop.StopIndex;
            }
            else
            {
                StartLine = -1;
                StartColumn = -1;
                StopLine = -1;
                StopColumn = -1;
            }
        }

        public ScenarioSpecException(string message, IParseTree tree) 
            : this(message, tree, null)
        {
        }

        /// <summary>
        /// Used with a character position from a listener. The spec is treated as one line, with
        /// start and stop both at that position.
        /// </summary>
        public ScenarioSpecException(string message, int startcolumn) : base(message)
        {
            this.StartLine = 1;
            this.StartColumn = startcolumn;
            this.StopLine = 1;
            this.StopColumn = startcolumn;
        }
    }
}
