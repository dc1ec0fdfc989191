/*
 * Internal value kinds for expression results: a single number or boolean, or a list of either.
 */
namespace BRASATEC.Analysis.Simulation.Expressions
{
    enum ExcelScriptValueType
    {
        Number,
        NumberList,
        Boolean,
        BooleanList
    }
}
