using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using BRASATEC.Analysis.Simulation.Expressions;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    /// <summary>
    /// One option value from a scenario field: a single value, or a list or range when Value is
    /// null.
    /// </summary>
    public class ScenarioOptionValue
    {
        public static readonly string NotAvailable = "N/A";

        /// ----------------------
        /// SCALAR Properties 
        /// ----------------------
        public double? Default { get; internal set; }
        /// <summary>
        /// True when Default was not written in the field but supplied by the evaluator or taken
        /// from the lowest value of the list.
        /// </summary>
        public bool IsInferredDefault { get; internal set; }

        public double? Value { get; private set; }
        /// <summary>
        /// Any instance without a single Value counts as a range, including list-based ones.
        /// </summary>
        public bool IsRange { get { return !this.Value.HasValue; } }

        /// ----------------------
        /// LIST Properties 
        /// ----------------------
        public double[][] ValueGroups { get; private set; }
        public double[] Values { get; private set; }

        public double? Increment { get; private set; }
        
        /// -------------
        ///  Year 2 Properties
        /// -------------
        public string ExpressionType { get; private set; } = "RANGE";

        private ScenarioOptionValue() { }

        public static ScenarioOptionValue Create(double value)
        {
            return new ScenarioOptionValue {Value = value};
        }

        /// <summary>
        /// Blank input throws unless blankisna is set; then it yields double.Epsilon as the value
        /// so the result is not a range.
        /// </summary>
        public static ScenarioOptionValue Parse(string field, IDictionary<string, double> labelvalues, CultureInfo locale, bool blankisna = false)
        {
            if (string.IsNullOrWhiteSpace(field))
            {
                if (!blankisna)
                {
                    throw new Exception("A field may not be blank.  A field must contain a valid value or 'N/A'.");
                }
                return ScenarioOptionValue.Create(double.Epsilon);
            }

            ScenarioSpecExpressionResult evaluated = ScenarioSpecExpressionEvaluator.Evaluate(field, labelvalues, locale);

            if (!string.IsNullOrEmpty(evaluated.Error))
            {
                throw new Exception(evaluated.Error);
            }
            if (evaluated.Default.HasValue)
            {
                // A default alone is rejected; it must come with a value or a list.
                if (!evaluated.Value.HasValue && evaluated.Values == null)
                {
                    throw new Exception(string.Format("The field '{0}' contains a default value, but no value or range has been specified.", field));
                }
            }

            ScenarioOptionValue optionval = new ScenarioOptionValue();

            /// -------------
            ///  year 2 -- store the orignal expression as we gbuild it, if we can
            /// -------------
            optionval.ExpressionType = evaluated.ExpressionType;

            if (evaluated.Value.HasValue)
            {
                optionval.Value = evaluated.Value;
            }
            // ValueGroups is copied only when Values is non-empty, so both stay null together.
            if (evaluated.Values != null && evaluated.Values.Count() > 0)
            {
                optionval.ValueGroups = evaluated.ValueGroups;
                optionval.Values = evaluated.Values;
            }
            if (evaluated.Increment.HasValue)
            {
                optionval.Increment = evaluated.Increment;
            }

            if (evaluated.Default.HasValue)
            {
                optionval.Default = evaluated.Default;
                optionval.IsInferredDefault = evaluated.IsInferredDefault;
            }
            else if (optionval.Values != null)
            {
                // For list types, do not default to zero if there is no default specified and zero is 
                // not a valid level, so default to the minimum level.  This is what the choice experiment previously did.
                optionval.Default = optionval.Values.Min();
                optionval.IsInferredDefault = true;
            }

            return optionval;
        }
    }
}
