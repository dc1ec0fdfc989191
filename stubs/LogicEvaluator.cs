// A small stand-in for the outside script library's logic evaluator: comparisons
// (= <> != < <= > >=), AND/OR/NOT in any case, parentheses, numbers in the given culture,
// quoted text and variables from a SymbolValueTable.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SawtoothScript.Tools.Evaluator.Visitors;
using SawtoothScript.Tools.Visitors;

namespace SawtoothScript.Tools.Evaluator.Processor
{
    /// <summary>
    /// Evaluates logic such as <c>Age &gt; 30 AND Region = "North"</c>. Unknown variables and
    /// syntax errors throw.
    /// </summary>
    public class LogicEvaluator
    {
        private static readonly string[] TokenKinds = { "n", "s", "v", "p", "o" };

        private readonly SymbolValueTable _symbols;
        private readonly CultureInfo _locale;
        private readonly Regex _tokenpattern;
        private string _logic;
        private List<(char Kind, string Text)> _tokens;
        private int _index;

        /// <summary>
        /// Reads numbers in the locale's decimal format; the configuration is accepted but not read.
        /// </summary>
        public LogicEvaluator(SymbolValueTable symbols, ISawtoothScriptConfiguration configuration, CultureInfo locale)
        {
            _symbols = symbols;
            _locale = locale;
            // Numbers, "text" or 'text', variables, parentheses and comparison operators.
            _tokenpattern = new Regex(@"\G\s*(?:(?<n>-?[0-9]+(?:" + Regex.Escape(locale.NumberFormat.NumberDecimalSeparator)
                + @"[0-9]+)?)|""(?<s>[^""]*)""|'(?<s>[^']*)'|(?<v>[^\W\d][\w.]*)|(?<p>[()])|(?<o><>|!=|<=|>=|[=<>]))");
        }

        /// <summary>
        /// Returns whether the logic holds for the variables in the table.
        /// </summary>
        public bool Evaluate(string logic)
        {
            _logic = logic;
            _tokens = new List<(char Kind, string Text)>();
            _index = 0;

            int end = 0;
            for (var m = _tokenpattern.Match(logic); m.Success; m = m.NextMatch())
            {
                var kind = TokenKinds.First(k => m.Groups[k].Success);
                _tokens.Add((kind[0], m.Groups[kind].Value));
                end = m.Index + m.Length;
            }

            if (!string.IsNullOrWhiteSpace(logic.Substring(end)))
            {
                throw SyntaxError(logic.Substring(end).Trim());
            }

            bool result = AsBool(ParseOr());
            if (_index < _tokens.Count)
            {
                throw SyntaxError(_tokens[_index].Text);
            }

            return result;
        }

        private object ParseOr()
        {
            object left = ParseAnd();
            while (Take("OR"))
            {
                bool right = AsBool(ParseAnd());
                left = AsBool(left) | right;
            }

            return left;
        }

        private object ParseAnd()
        {
            object left = ParseNot();
            while (Take("AND"))
            {
                bool right = AsBool(ParseNot());
                left = AsBool(left) & right;
            }

            return left;
        }

        private object ParseNot()
        {
            return Take("NOT") ? !AsBool(ParseNot()) : ParseComparison();
        }

        private object ParseComparison()
        {
            object left = ParseOperand();
            if (_index == _tokens.Count || _tokens[_index].Kind != 'o')
            {
                return left;
            }

            string op = _tokens[_index++].Text;
            int c = Compare(left, ParseOperand());
            switch (op)
            {
                case "=": return c == 0;
                case "<": return c < 0;
                case "<=": return c <= 0;
                case ">": return c > 0;
                case ">=": return c >= 0;
                default: return c != 0;
            }
        }

        private object ParseOperand()
        {
            if (_index == _tokens.Count)
            {
                throw SyntaxError("the end");
            }

            var token = _tokens[_index++];
            object value;
            switch (token.Kind)
            {
                case 'n':
                    return double.Parse(token.Text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, _locale);
                case 's':
                    return token.Text;
                case 'v':
                    if (!_symbols.TryGetValue(token.Text, out value))
                    {
                        throw new Exception(string.Format("Unknown variable '{0}' in logic: {1}", token.Text, _logic));
                    }
                    return value;
                default:
                    if (token.Text != "(")
                    {
                        throw SyntaxError(token.Text);
                    }
                    value = ParseOr();
                    if (!Take(")"))
                    {
                        throw SyntaxError(_index < _tokens.Count ? _tokens[_index].Text : "the end");
                    }
                    return value;
            }
        }

        /// <summary>
        /// Both sides compare as numbers when both are or parse as numbers under the locale, else
        /// as text.
        /// </summary>
        private int Compare(object left, object right)
        {
            double x, y;
            if (TryNumber(left, out x) && TryNumber(right, out y))
            {
                return x.CompareTo(y);
            }

            return string.CompareOrdinal(Convert.ToString(left, _locale), Convert.ToString(right, _locale));
        }

        private bool TryNumber(object value, out double number)
        {
            if (value is double)
            {
                number = (double)value;
                return true;
            }

            return double.TryParse(value as string, NumberStyles.Number, _locale, out number);
        }

        private bool Take(string text)
        {
            if (_index < _tokens.Count && _tokens[_index].Kind != 's' && string.Equals(_tokens[_index].Text, text, StringComparison.OrdinalIgnoreCase))
            {
                _index++;
                return true;
            }

            return false;
        }

        private bool AsBool(object value)
        {
            if (value is bool)
            {
                return (bool)value;
            }

            throw new Exception(string.Format("{0} is not a condition in logic: {1}", value, _logic));
        }

        private Exception SyntaxError(string at)
        {
            return new Exception(string.Format("Syntax error at {0} in logic: {1}", at, _logic));
        }
    }
}
