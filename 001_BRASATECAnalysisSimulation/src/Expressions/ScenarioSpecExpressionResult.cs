/*
 * Packages the outcome of evaluating a scenario specification expression for callers: either an
 * error message, or an expression type with an optional default, increment and values.
 * Create(visitorresult) copies the visitor's output and splits the values into a single Value or
 * grouped ValueGroups. Values flattens those groups into one sorted array of distinct numbers.
 */
using System;
using System.Linq;

namespace BRASATEC.Analysis.Simulation.Expressions
{
    public class ScenarioSpecExpressionResult
    {
        public const string RangeExpressionType = "RANGE";

        public const string SolverExpressionType = "SOLVE";

        /// <summary>
        /// Defaults to RANGE, and the error factory leaves it at that value.
        /// </summary>
        public string ExpressionType { get; private set; } = RangeExpressionType;

		public double? Default { get; private set; }

        public bool IsInferredDefault { get; private set; }

        public double? Increment { get; private set; }

        public double? Value { get; private set; }

        public double[][] ValueGroups { get; private set; }

        public double[] Values
        {
            get
            {
                if (ValueGroups == null)
                {
                    return null;
                }

                var result = new System.Collections.Generic.List<double>();

                foreach (double[] values in ValueGroups)
                {
                    result.AddRange(values);
                }

                // For example, groups [[3, 1], [1, 2]] give [1, 2, 3]. The property is null when
                // there are no groups, including when the result holds a single Value.
                return result.Distinct().OrderBy(x => x).ToArray();
            }
        }

        public string Error { get; private set; }

        internal static ScenarioSpecExpressionResult Create(ScenarioSpecVisitorResult visitorresult)
        {
            var result = new ScenarioSpecExpressionResult()
            {
                ExpressionType = visitorresult.ExpressionType
            };

            // IsInferredDefault is copied only together with a default value, so it stays false
            // when none was given.
            if (visitorresult.DefaultValue.HasValue)
            {
                result.Default = visitorresult.DefaultValue;
                result.IsInferredDefault = visitorresult.IsInferredDefault;
            }

            if (visitorresult.Increment.HasValue)
            {
                result.Increment = visitorresult.Increment;
            }

			if (visitorresult.Values != null)
			{
				// Exactly one group holding exactly one value is exposed as Value and leaves
				// ValueGroups null. Anything else, such as [[1, 2]] or [[1], [2]], keeps the
				// groups.
				if (visitorresult.Values.Count() == 1 && visitorresult.Values[0].Count() == 1)
				{
					result.Value = visitorresult.Values[0][0];
				}
				else
				{
					result.ValueGroups = visitorresult.Values;
				}
			}

            return result;
        }

        internal static ScenarioSpecExpressionResult Create(string error)
        {
            return new ScenarioSpecExpressionResult()
            {
                Error = error
            };
        }

    }
}
