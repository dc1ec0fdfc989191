using System.Globalization;
using Antlr4.Runtime;

namespace BRASATEC.Analysis.Simulation.Expressions
{
    public partial class ScenarioSpecLexer
    {
        // Read by the lexer predicates of FloatingPointLiteral and ListSeparator.
        private readonly char _decimalseparator = '.';
        private readonly char _listseparator = ',';

        /// <summary>
        /// Creates a lexer that reads numbers and lists with the separators of the culture.
        /// </summary>
        public ScenarioSpecLexer(ICharStream input, CultureInfo locale) : this(input)
        {
            GetSeparators(locale, out _decimalseparator, out _listseparator);
        }

        /// <summary>
        /// Gives the culture's decimal and list separators; ';' separates lists when both are ','.
        /// </summary>
        internal static void GetSeparators(CultureInfo locale, out char decimalseparator, out char listseparator)
        {
            decimalseparator = locale.NumberFormat.NumberDecimalSeparator[0];
            listseparator = locale.TextInfo.ListSeparator[0];
            if (listseparator == ',' && decimalseparator == ',')
                listseparator = ';';
        }
    }
}
