/*
 * Tests a respondent's demographic values against a logic expression. IsMatch loads every value
 * into a symbol table, then runs the library's logic evaluator with a fixed configuration and
 * returns its verdict.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SawtoothScript.Tools.Evaluator.Processor;
using SawtoothScript.Tools.Evaluator.Visitors;
using SawtoothScript.Tools.Visitors;

namespace BRASATEC.Analysis.Simulation
{
    internal static class ScriptLogicEvaluator
    {
        public static bool IsMatch(IDictionary<string, string> demographics, string logic, CultureInfo locale)
        {
            var symboltable = new SymbolValueTable();

            foreach (var name in demographics.Keys)
            {
                // A value that parses as a number under the locale is stored as a number, and
                // otherwise it is stored as text. For example, "3" becomes 3.0 while "abc" stays a
                // string, so numeric comparisons in the logic see numbers.
                double number;
                if (double.TryParse(
                        demographics[name],
                        NumberStyles.Number,
                        locale,
                        out number))
                {
                    symboltable.AddVariableValue(name, number);
                }
                else
                {
                    symboltable.AddVariableValue(name, demographics[name]);
                }
            }

            // A new table and evaluator are built on every call, so nothing carries over from one
            // respondent to the next.
            var evaluator = new LogicEvaluator(symboltable, new Configuration(), locale);

            return evaluator.Evaluate(logic);
        }

        /// <summary>
        /// The four flags with private setters are never assigned in this class, so they stay
        /// false. Expanded variable names are on, and the enabled operator sets are fixed masks.
        /// </summary>
        private class Configuration : ISawtoothScriptConfiguration
        {
            public Boolean EnableUnverifiedPerl
            {
                get;
                private set;
            }

            public Boolean EnableFunctionCalls
            {
                get;
                private set;
            }

            public Boolean EnableIfStatements
            {
                get;
                private set;
            }

            public Boolean EnableHtmlBlocks
            {
                get;
                private set;
            }

            public Boolean EnableExpandedVariableNames
            {
                get { return true; }
            }

            public OperatorToken EnabledUnaryOperators
            {
                get { return (OperatorToken)7; }
            }

            public OperatorToken EnabledBinaryOperators
            {
                get { return (OperatorToken)65533; }
            }
        }
    }
}
