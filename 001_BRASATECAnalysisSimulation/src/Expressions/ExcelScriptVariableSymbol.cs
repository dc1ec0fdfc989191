/*
 * Pairs a variable name with its value type for the formula language, and defines reserved
 * variable names as string constants.
 */
using System;

namespace BRASATEC.Analysis.Simulation.Expressions
{
    internal class ExcelScriptVariableSymbol
    {
        /// <summary>
        /// Each reserved name is a fixed string that other code can refer to instead of repeating
        /// the text.
        /// </summary>
        public const string RESERVED_SHARE_VALUE = "Reserved_Share_Value";
        public const string RESERVED_NETTED_SHARE_VALUE = "Reserved_Netted_Share_Value";
        public const string RESERVED_RESP_COUNT_VALUE = "Reserved_Respcount_Value";
        public const string RESERVED_MARKET_SIZE_VALUE = "Reserved_Market_Size";


        public string Name { get; private set; }

        public ExcelScriptValueType Type { get; private set; }

        public ExcelScriptVariableSymbol(string name, ExcelScriptValueType type)
        {
            this.Name = name;
            this.Type = type;
        }
    }
}
