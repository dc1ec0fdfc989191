// A small stand-in for the outside script library's symbol table: the variable values that its
// logic evaluator reads by name.
using System.Collections.Generic;

namespace SawtoothScript.Tools.Evaluator.Visitors
{
    /// <summary>
    /// Named variable values, each a number or text.
    /// </summary>
    public class SymbolValueTable
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        /// <summary>
        /// Sets a variable to a number.
        /// </summary>
        public void AddVariableValue(string name, double value)
        {
            _values[name] = value;
        }

        /// <summary>
        /// Sets a variable to text.
        /// </summary>
        public void AddVariableValue(string name, string value)
        {
            _values[name] = value;
        }

        internal bool TryGetValue(string name, out object value)
        {
            return _values.TryGetValue(name, out value);
        }
    }
}
