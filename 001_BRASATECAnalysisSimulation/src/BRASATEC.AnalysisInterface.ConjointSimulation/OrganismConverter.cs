using System;
using System.Linq;
using BRASATEC.Analysis.Simulation.Conjoint;

namespace BRASATEC.AnalysisInterface.ConjointSimulation
{
    /// <summary>
    /// Converts between search organisms (one gene per dynamic field, in the fields' key order) and
    /// option sets.
    /// </summary>
    public static class OrganismConverter
    {
        /// <summary>
        /// Copies baseoptions and fills each field from the chromosomes. They hold either one value per
        /// field, or one preference per allowed value of each field in turn (extra trailing genes, such as
        /// a none utility, are ignored); then each field takes its most preferred value.
        /// </summary>
        public static double[][] OrganismToOptionSet(double[] chromosomes, double[][] baseoptions, MultikeyDictionary<int, ScenarioOptionValue> fields)
        {
            double[][] options = baseoptions.Copy();
            bool preferences = chromosomes.Length >= fields.Values.Sum(f => f.Values.Length);
            int gene = 0;
            foreach (int[] key in fields.Keys)
            {
                double[] values = fields[key].Values;
                if (preferences)
                {
                    double[] prefs = chromosomes.Skip(gene).Take(values.Length).ToArray();
                    options[key[0]][key[1]] = values[Array.IndexOf(prefs, prefs.Max())];
                    gene += values.Length;
                }
                else
                {
                    options[key[0]][key[1]] = chromosomes[gene++];
                }
            }
            return options;
        }

        /// <summary>
        /// The chromosomes of an option set: each field's value. With replaceNoneValues, a field left
        /// without a value (double.Epsilon) takes its default, or else its first value.
        /// </summary>
        public static double[] OptionSetToOrganism(double[][] optionset, MultikeyDictionary<int, ScenarioOptionValue> fields, bool replaceNoneValues)
        {
            return fields.Keys.Select(key =>
            {
                double value = optionset[key[0]][key[1]];
                return replaceNoneValues && value == double.Epsilon ? fields[key].Default ?? fields[key].Values[0] : value;
            }).ToArray();
        }
    }
}
