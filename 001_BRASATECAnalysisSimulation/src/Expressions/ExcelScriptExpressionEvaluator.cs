/*
 * Evaluates a formula in two steps. Parse builds a tree with the grammar's lexer and parser under
 * the given locale. Evaluate then walks that tree with a visitor that holds the caller's
 * variables. Parse throws on parser errors, while Evaluate catches every exception raised inside
 * it and returns the message as an error result. A null or empty formula yields zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;

namespace BRASATEC.Analysis.Simulation.Expressions
{
    public static class ExcelScriptExpressionEvaluator
    {
        internal static IParseTree Parse(string formula, CultureInfo locale)
        {
            var inputstream = new AntlrInputStream(formula);
            var lexer = new ExcelScriptLexer(inputstream, locale);
            var commonTokenStream = new CommonTokenStream(lexer);
            var parser = new ExcelScriptParser(commonTokenStream);

            // For error handling
            parser.RemoveErrorListeners();
            // Parser errors are gathered in this holder and checked only after parsing ends. The
            // lexer keeps its other listeners and gets this one added to them.
            var errorholder = new ExcelScriptErrorListener();
            parser.AddErrorListener(errorholder);
            var lexerErrorListener = new ExcelScriptLexerErrorListener();
            lexer.AddErrorListener(lexerErrorListener);

            // formula is the grammar's start rule, so the whole input is parsed before any error
            // is looked at.
            var tree = parser.formula();

            // The exception carries the character index of the error, but Evaluate keeps only its
            // message.
            if (errorholder.DidParseError)
            {
                throw new ExcelScriptException(errorholder.ErrorMessage, errorholder.ErrorCharacterIndex);
            }

            return tree;
        }

        public static ExcelScriptExpressionResult Evaluate(string formula, IDictionary<string, double> userdefinedvariables, CultureInfo locale)
        {
            try
            {
                // Null or empty input counts as a valid zero rather than as an error.
                if (string.IsNullOrEmpty(formula))
                {
                    return ExcelScriptExpressionResult.Create(0.0);
                }
                var tree = Parse(formula, locale);

                // The symbol table gets only the variable names; the values go to the visitor as a
                // separate argument.
                var visitor = new ExcelScriptEvalVisitor(
                    new ExcelScriptSymbolTable(userdefinedvariables.Keys),
                    userdefinedvariables,
                    locale);

                var result = visitor.Visit(tree);

                // The visitor returns an object: a double is the result, a string is read as an
                // error text, and anything else, null included, becomes a generic error.
                if (result is double)
                {
                    return ExcelScriptExpressionResult.Create((double)result);
                }

                if (result is string)
                {
                    throw new Exception((string)result);
                }

                throw new Exception(result?.ToString() ?? "The symbol could not be found, or the expression could not be evaluated.");
            }
            catch (Exception e)
            {
                string msg = e.Message;
                // Raw parser texts that begin with these phrases are replaced by a message naming
                // the formula and pointing at the locale settings.
                if (msg.StartsWith("extraneous input") || msg.StartsWith("mismatched input"))
                {
                    msg = string.Format("The expression '{0}' could not be evaluated.  Please check the expression and locale settings.", formula);
                }
                return ExcelScriptExpressionResult.Create(msg);
            }
        }
    }
}
