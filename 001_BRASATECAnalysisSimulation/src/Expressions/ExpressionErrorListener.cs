/*
 * Two ANTLR error listeners. The parser listener traces each syntax error and keeps the latest
 * message and column, which callers check through DidParseError. The lexer listener stops lexing
 * at once by throwing ExcelScriptException for the offending character.
 */
using System.Linq;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;

namespace BRASATEC.Analysis.Simulation.Expressions
{
	internal class ExcelScriptErrorListener : BaseErrorListener
	{
		public string ErrorMessage { get; private set; }

		public int ErrorCharacterIndex { get; private set; }

		public bool DidParseError => !string.IsNullOrEmpty(ErrorMessage);

		public override void SyntaxError(IRecognizer recognizer, IToken offendingsymbol, int line, int charpositioninline, string msg, RecognitionException ex)
		{
			var stack = ((Parser)recognizer).GetRuleInvocationStack();
			System.Diagnostics.Trace.WriteLine($"rule stack: {stack.Reverse()}");
			System.Diagnostics.Trace.WriteLine($"line {line}:{charpositioninline} at {offendingsymbol}: {msg}");

			// Each later error overwrites the previous one, so only the last reported error
			// remains.
			ErrorCharacterIndex = charpositioninline;
			ErrorMessage = msg;
		}
	}

    internal class ExcelScriptLexerErrorListener : IAntlrErrorListener<int>
    {

        public void SyntaxError(IRecognizer recognizer, int offendingsymbol, int line, int charpositioninline, string msg, RecognitionException ex)
        {
            // charpositioninline is used as an index into the whole input text, which picks the
            // offending character when the script is a single line.
            var text = ex.InputStream.ToString();
            var character = text[charpositioninline];

            throw new ExcelScriptException($"'{character}' is invalid.", charpositioninline);
        }

    }
}
