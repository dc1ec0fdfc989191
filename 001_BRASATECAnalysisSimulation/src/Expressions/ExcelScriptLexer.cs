using System.Globalization;
using Antlr4.Runtime;

namespace BRASATEC.Analysis.Simulation.Expressions
{
    public partial class ExcelScriptLexer
    {
        // Read by the lexer predicates of Number and ListSeparator.
        private readonly char _decimalseparator = '.';
        private readonly char _listseparator = ',';

        /// <summary>
        /// Creates a lexer that reads numbers and argument lists with the separators of the culture.
        /// </summary>
        public ExcelScriptLexer(ICharStream input, CultureInfo locale) : this(input)
        {
            ScenarioSpecLexer.GetSeparators(locale, out _decimalseparator, out _listseparator);
        }
    }
}
