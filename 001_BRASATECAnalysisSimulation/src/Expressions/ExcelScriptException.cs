/*
 * Carries a script error message plus the source span it refers to, so callers can point at the
 * failing part of an expression. Positions come from a parse-tree node or a single lexer column,
 * or are -1 when unknown.
 */
using System;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;

namespace BRASATEC.Analysis.Simulation.Expressions
{
    internal class ExcelScriptException : Exception
    {

        public static readonly string NotExpressionTypeCheckResultTypeMessage = "A valid expression was expected.";

        public static readonly string NotExpressionListTypeCheckResultTypeMessage = "A valid expression list was expected.";

        public static readonly string TypeCheckResultIsEmptyMessage = "Not able to determine the data type of the expression.";

        public int StartLine { get; }

        public int StartColumn { get; }

        public int StopLine { get; }

        public int StopColumn { get; }

        public ExcelScriptException(string message, IParseTree tree, Exception ex) : base(message, ex)
        {
            var context = tree as ParserRuleContext;
            if (context != null)
            {
                StartLine = context.Start.Line;
                // StartIndex and StopIndex are character offsets into the input stream, not
                // columns within the line; for single-line scripts the two coincide.
                StartColumn = context.Start.StartIndex;
                StopLine = context.Stop.Line;
                StopColumn = context.Stop.StopIndex;
            }
            else
            {
                // Any tree that is not a ParserRuleContext marks all four positions as -1. That
                // includes the null passed by the evaluator and the symbol table.
                StartLine = -1;
                StartColumn = -1;
                StopLine = -1;
                StopColumn = -1;
            }
        }

        public ExcelScriptException(string message, IParseTree tree) : 
            this(message, tree, null)
        { }

        public ExcelScriptException(string message, int startcolumn) : base(message)
        {
            StartLine = 1;
            StartColumn = startcolumn;
            StopLine = 1;
            StopColumn = startcolumn;
        }

    }
}
