/*
 * Holds the outcome of one formula evaluation. On success HasValue is true and Error is null; on
 * failure HasValue is false, Value is zero and Error holds the message. The private setters mean
 * instances come only from the two internal factory methods.
 */
namespace BRASATEC.Analysis.Simulation.Expressions
{
    public class ExcelScriptExpressionResult
    {
        public bool HasValue { get; private set; }

        public double Value { get; private set; }

        public string Error { get; private set; }

        internal static ExcelScriptExpressionResult Create(double value)
        {
            return new ExcelScriptExpressionResult()
            {
                HasValue = true,
                Value = value,
                Error = null
            };
        }

        internal static ExcelScriptExpressionResult Create(string error)
        {
            return new ExcelScriptExpressionResult()
            {
                HasValue = false,
                Value = 0.0,
                Error = error
            };
        }
    }
}
