/*
 * Maps each netted share name to the indexes of the scenario options it groups.
 * NettedShareInfoConverter matches the configured product labels to the option labels.
 * DefaultNettedShareInfo holds the result and answers the reverse lookup, from option index to
 * group name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    class DefaultNettedShareInfo : Dictionary<string, int[]>, INettedShareInfo
    {
        /// <summary>
        /// Returns the first key, in dictionary order, whose indexes contain idx, or null when no
        /// group holds it; an index in several groups yields only one name.
        /// </summary>
        public string GetNettedShareFromOptionIndex(int idx)
        {
            foreach (var key in this.Keys)
            {
                if (this[key].Contains(idx))
                    return key;
            }
            return null;
        }

        public static DefaultNettedShareInfo FromDictionary(IDictionary<string, int[]> keyvaluepairs)
        {
            var result = new DefaultNettedShareInfo();
            if (keyvaluepairs != null)
            {
                foreach (var key in keyvaluepairs.Keys)
                {
                    result[key] = keyvaluepairs[key];
                }
            }
            return result;
        }
    }

    static class NettedShareInfoConverter
    {
        public static INettedShareInfo CreateInfo(IConjointScenario scenario)
        {
            // Returns null rather than an empty map when no netted shares are configured; groups
            // with no labels are skipped.
            if (scenario.Settings.NettedShareVariables.Count() == 0)
                return null;
            var optionlabels = scenario.Options.Select(o => o.Label).ToArray();

            var result = new DefaultNettedShareInfo();

            foreach (var key in scenario.Settings.NettedShareVariables.Keys)
            {
                var value = scenario.Settings.NettedShareVariables[key];
                if (value.Count() == 0)
                    continue;
                if (!value.All(l => optionlabels.Contains(l)))
                    throw new Exception($"Scenario '{scenario.Label}' has a netted share '{key}' which contains a product label that does not exist.");

                // Each label resolves to the first option that carries it, so duplicate option
                // labels map to the lowest index.
                result[key] = value.Select(l => optionlabels.IndexOf(o => o == l)).ToArray();
            }

            return result;
        }
    }
}
