/*
 * Extension methods over IAttributeInfo that walk an attribute table level by level. They build
 * label-to-value dictionaries, merge a base table with another model's coding methods and
 * interactions, and check whether two tables line up. Tables are compatible only when attribute
 * counts and per-attribute level counts agree. Label or value differences do not break
 * compatibility; they are reported as attribute indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public static class AttributeTableExtensions
    {
        /// <summary>
        /// Levels that share a label collapse to one key, and the indexer overwrites, so the later
        /// level's value wins.
        /// </summary>
        public static IDictionary<string, double> GetAttributeLevelLabelValueMapping(this IAttributeInfo attinfo, int att)
        {
            var mapping = new Dictionary<string, double>();
            for (int lvl = 0; lvl < attinfo.GetAttributeLevelCount(att); lvl++)
            {
                mapping[attinfo.GetAttributeLevelLabel(att, lvl)] = attinfo.GetAttributeLevelValue(att, lvl, false);
            }
            return mapping;
        }

        /// <summary>
        /// Builds the same mapping as GetAttributeLevelLabelValueMapping for every attribute in
        /// index order, so element i of the result describes attribute i.
        /// </summary>
        public static IEnumerable<IDictionary<string, double>> GetAttributeLevelLabelValueMappings(this IAttributeInfo attinfo)
        {
            var mappings = new List<IDictionary<string, double>>();
            for (int att = 0; att < attinfo.AttributeCount; att++)
            {
                var mapping = new Dictionary<string, double>();
                for (int lvl = 0; lvl < attinfo.GetAttributeLevelCount(att); lvl++)
                {
                    mapping[attinfo.GetAttributeLevelLabel(att, lvl)] = attinfo.GetAttributeLevelValue(att, lvl, false);
                }
                mappings.Add(mapping);
            }
            return mappings;
        }

        //the contributions from mergemodel override those of basemodel where required (same attributes but different coding method -- main or interaction effects). 
        public static IAttributeModel MergeModels(this IAttributeInfo basemodel, IAttributeModel mergemodel)
        {
            if (basemodel.AttributeCount != mergemodel.AttributeCount)
                throw new Exception("The attribute tables are not compatible.");

            // The merged model is created from basemodel, and each coding method is then replaced
            // by mergemodel's, matched by attribute index. This pairing by index is why the
            // attribute counts must agree.
            AttributeModel merged = AttributeModel.Create(basemodel);
            for (int att = 0; att < merged.AttributeCount; att++)
            {
                merged.SetAttributeCodingMethod(att, mergemodel.GetAttributeCodingMethod(att));
            }
            // Each of mergemodel's interactions is copied as a pair of attribute indices, which
            // GetInteraction writes into a1 and a2 through ref.
            for (int intr = 0; intr < mergemodel.InteractionCount; intr++)
            {
                int a1 = 0;
                int a2 = 0;
                mergemodel.GetInteraction(intr, ref a1, ref a2);
                merged.AddInteraction(a1, a2);
            }
            return merged;
        }

        public static bool AreCompatible(this IAttributeInfo baseinfo, IAttributeInfo newinfo)
        {
            int[] labelmismatches = null;
            int[] valuemismatches = null;
            // The mismatch arrays filled by the full overload are discarded, so only the yes/no
            // result reaches the caller.
            return AreCompatible(baseinfo, newinfo, ref labelmismatches, ref valuemismatches);
        }
        /// <summary>
        /// Returns false at the first attribute or level count difference and leaves both ref
        /// arrays unchanged. Otherwise it returns true, and each array holds distinct attribute
        /// indices in ascending order. For example, labels that differ at levels 0 and 3 of
        /// attribute 2 add 2 twice, but 2 appears once.
        /// </summary>
        public static bool AreCompatible(this IAttributeInfo baseinfo, IAttributeInfo newinfo, ref int[] labelmismatches, ref int[] valuemismatches)
        {
            if (baseinfo.AttributeCount != newinfo.AttributeCount)
            {
                return false;
            }
            var labeldifferences = new List<int>();
            var valuedifferences = new List<int>();
            for (int a = 0; a < baseinfo.AttributeCount; a++)
            {
                if (baseinfo.GetAttributeLevelCount(a) != newinfo.GetAttributeLevelCount(a))
                {
                    return false;
                }
                for (int l = 0; l < baseinfo.GetAttributeLevelCount(a); l++)
                {
                    // This comparison is case-sensitive and uses the current culture.
                    if (string.Compare(
                            baseinfo.GetAttributeLevelLabel(a, l),
                            newinfo.GetAttributeLevelLabel(a, l)) != 0)
                        labeldifferences.Add(a);
                    // Values are compared with exact double equality, so tiny rounding differences
                    // count as mismatches.
                    if (baseinfo.GetAttributeLevelValue(a, l, false) !=
                        newinfo.GetAttributeLevelValue(a, l, false))
                        valuedifferences.Add(a);
                }
            }

            labelmismatches = labeldifferences.Distinct().OrderBy(x => x).ToArray();
            valuemismatches = valuedifferences.Distinct().OrderBy(x => x).ToArray();
            return true;
        }
    }
}
