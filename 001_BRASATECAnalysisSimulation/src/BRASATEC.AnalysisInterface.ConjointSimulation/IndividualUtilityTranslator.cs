using System;
using System.Linq;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.AnalysisInterface.ConjointSimulation
{
    /// <summary>
    /// Reads a utility vector as the product it prefers.
    /// </summary>
    public static class IndividualUtilityTranslator
    {
        /// <summary>
        /// For each attribute, the level value with the highest utility; for a linear attribute the
        /// highest level value when its coefficient is not negative, else the lowest; double.Epsilon
        /// (no value) for an attribute without utilities.
        /// </summary>
        public static double[] UtilityToResponse(IAttributeModel model, double[] utilities)
        {
            UtilitySet set = UtilitySet.Create(model, utilities);
            return Enumerable.Range(0, model.AttributeCount).Select(attidx =>
            {
                double[] levels = model.GetAttributeLevelValues(attidx);
                double[] values = set.GetAttributeValues(attidx);
                if (values.Length == 0)
                    return double.Epsilon;
                if (values.Length == levels.Length)
                    return levels[Array.IndexOf(values, values.Max())];
                return values[0] >= 0 ? levels.Max() : levels.Min();
            }).ToArray();
        }
    }
}
