/*
 * Holds the names and signatures the evaluator checks against: a process-wide table of built-in
 * functions, built once and matched case-insensitively, and a per-instance table of variable
 * symbols. Each function name maps to a set of signatures, each a return type followed by argument
 * types. Lookups on the instance throw ExcelScriptException for unknown variable or function
 * names, which is how the evaluator rejects them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;

namespace BRASATEC.Analysis.Simulation.Expressions
{
    internal static class ExcelScriptFunctionSymbolTable
    {
        public static IReadOnlyDictionary<string, ISet<ExcelScriptFunctionSymbol>> Functions { get; private set; }

        /// <summary>
        /// The static constructor runs once before first use, so Functions is filled before any
        /// ExcelScriptSymbolTable reads it.
        /// </summary>
        static ExcelScriptFunctionSymbolTable()
        {
            InitializeFunctionSymbolTable();
        }

        private static void InitializeFunctionSymbolTable()
        {
            // The case-insensitive comparer lets scripts write 'sum', 'SUM' or 'Sum'.
            Dictionary<string, ISet<ExcelScriptFunctionSymbol>> functions = new Dictionary<string, ISet<ExcelScriptFunctionSymbol>>(StringComparer.InvariantCultureIgnoreCase);

            AddFunctionSymbol(functions, "Abs", ExcelScriptValueType.Number, ExcelScriptValueType.Number);
            // A NumberList signature stands for a variable-length argument list; fixed-arity
            // functions such as Log list one type per argument.
            AddFunctionSymbol(functions, "Average", ExcelScriptValueType.Number, ExcelScriptValueType.NumberList);
            AddFunctionSymbol(functions, "E", ExcelScriptValueType.Number);
            AddFunctionSymbol(functions, "Exp", ExcelScriptValueType.Number, ExcelScriptValueType.Number);
            AddFunctionSymbol(functions, "Log", ExcelScriptValueType.Number, ExcelScriptValueType.Number, ExcelScriptValueType.Number);
            AddFunctionSymbol(functions, "Ln", ExcelScriptValueType.Number, ExcelScriptValueType.Number);
            AddFunctionSymbol(functions, "Max", ExcelScriptValueType.Number, ExcelScriptValueType.NumberList);
            AddFunctionSymbol(functions, "Min", ExcelScriptValueType.Number, ExcelScriptValueType.NumberList);
            AddFunctionSymbol(functions, "Pi", ExcelScriptValueType.Number);
            AddFunctionSymbol(functions, "Product", ExcelScriptValueType.Number, ExcelScriptValueType.NumberList);
            AddFunctionSymbol(functions, "Sum", ExcelScriptValueType.Number, ExcelScriptValueType.NumberList);
            AddFunctionSymbol(functions, "Sqrt", ExcelScriptValueType.Number, ExcelScriptValueType.Number);

            // And, Or and Not are typed Boolean here, while the evaluator represents booleans as
            // 1.0 and 0.0. If takes a Boolean condition and two Number branches.
            AddFunctionSymbol(functions, "And", ExcelScriptValueType.Boolean, ExcelScriptValueType.BooleanList);
            AddFunctionSymbol(functions, "Or", ExcelScriptValueType.Boolean, ExcelScriptValueType.BooleanList);
            AddFunctionSymbol(functions, "Not", ExcelScriptValueType.Boolean, ExcelScriptValueType.Boolean);
            AddFunctionSymbol(functions, "If", ExcelScriptValueType.Number, ExcelScriptValueType.Boolean, ExcelScriptValueType.Number, ExcelScriptValueType.Number);

            // These four take no arguments and resolve at evaluation time to reserved entries in
            // the user-defined variables.
            AddFunctionSymbol(functions, "Share", ExcelScriptValueType.Number);
            AddFunctionSymbol(functions, "MarketSize", ExcelScriptValueType.Number);
            AddFunctionSymbol(functions, "RespCount", ExcelScriptValueType.Number);
            AddFunctionSymbol(functions, "NetShare", ExcelScriptValueType.Number);

            Functions = functions;
        }

        /// <summary>
        /// Registering a name again adds another signature to its existing set instead of replacing
        /// it, which allows overloads.
        /// </summary>
        private static void AddFunctionSymbol(Dictionary<string, ISet<ExcelScriptFunctionSymbol>> functions, 
            string name, ExcelScriptValueType returntype, params ExcelScriptValueType[] argumenttypes)
        {
            ISet<ExcelScriptFunctionSymbol> symbols = null;

            if (functions.ContainsKey(name))
            {
                symbols = functions[name];
            }
            else
            {
                symbols = new HashSet<ExcelScriptFunctionSymbol>();
                functions[name] = symbols;
            }

            symbols.Add(new ExcelScriptFunctionSymbol(name, returntype, argumenttypes));
        }
    }

    internal class ExcelScriptSymbolTable
    {
        protected IDictionary<string, ExcelScriptVariableSymbol> _variablesymbols;
        /// <summary>
        /// Every instance refers to the same static function table.
        /// </summary>
        protected IReadOnlyDictionary<string, ISet<ExcelScriptFunctionSymbol>> _functionsymbols = ExcelScriptFunctionSymbolTable.Functions;

        public ExcelScriptSymbolTable(IEnumerable<ExcelScriptVariableSymbol> symbols = null)
        {
            // Names are keyed case-insensitively, and two symbols whose names differ only by case
            // make ToDictionary throw ArgumentException. A null argument gives an empty table.
            _variablesymbols = symbols?.ToDictionary(k => k.Name, v => v, StringComparer.InvariantCultureIgnoreCase) ?? new Dictionary<string, ExcelScriptVariableSymbol>();
        }

        public ExcelScriptSymbolTable(IEnumerable<string> symbols)
        {
            // Each plain name becomes a Number variable.
            _variablesymbols = symbols.ToDictionary(k => k, v => new ExcelScriptVariableSymbol(v, ExcelScriptValueType.Number), StringComparer.InvariantCultureIgnoreCase);
        }

        public void AddVariableSymbol(string name, ExcelScriptValueType type)
        {
            // Assigning through the indexer replaces an existing symbol of the same name rather
            // than throwing.
            _variablesymbols[name] = new ExcelScriptVariableSymbol(name, type);
        }

        public ExcelScriptVariableSymbol GetVariableSymbol(string name)
        {
            if (!_variablesymbols.ContainsKey(name))
            {
                // Thrown with a null tree, so the exception positions are -1.
                throw new ExcelScriptException($"{name} is not a recognized variable.", null);
            }

            return _variablesymbols[name];
        }

        public IEnumerable<ExcelScriptFunctionSymbol> GetFunctionSymbols(string name)
        {
            if (!_functionsymbols.ContainsKey(name))
            {
                throw new ExcelScriptException($"{name} is not a recognized function.", null);
            }

            return _functionsymbols[name];
        }

    }
}
