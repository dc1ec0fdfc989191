/*
 * Describes a function of the formula language by its name, its return type and the ordered types
 * of its arguments.
 */
namespace BRASATEC.Analysis.Simulation.Expressions
{
    internal class ExcelScriptFunctionSymbol
    {
        public string Name { get; private set; }

        public ExcelScriptValueType ReturnType { get; private set; }

        public ExcelScriptValueType[] ArgumentTypes { get; private set; }

        public ExcelScriptFunctionSymbol(string name, ExcelScriptValueType returntype, params ExcelScriptValueType[] argumenttypes)
        {
            this.Name = name;
            this.ReturnType = returntype;
            // The params array is stored as passed, with no copy made.
            this.ArgumentTypes = argumenttypes;
        }
    }
}
