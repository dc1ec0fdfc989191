using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BRASATEC.Data;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    /// <summary>
    /// Parses scenario options and checks option values against the levels of the exercise.
    /// </summary>
    public static class ScenarioOptionExtensions
    {
        /// <summary>
        /// Parses each variable of the option, in attribute order, with the attribute's level
        /// labels standing for their level values. A blank variable is N/A when blankisna is set,
        /// and an error otherwise.
        /// </summary>
        public static IEnumerable<ScenarioOptionValue> ToOptionValues(this ScenarioOption option, IConjointExerciseInfo exercise, CultureInfo locale, bool blankisna = true)
        {
            return option.Variables
                .Select((field, att) => ScenarioOptionValue.Parse(field, exercise.AttributeInfo.GetAttributeLevelLabelValueMapping(att), locale, blankisna))
                .ToArray();
        }

        /// <summary>
        /// True when the option's value of the attribute lies outside the values it can take.
        /// </summary>
        public static bool IsExtrapolated(this double[] option, int attribute, IConjointExerciseInfo exercise)
        {
            return LevelValues.IsExtrapolatedValue(option[attribute], option.GetLevelValues(attribute, exercise).ToArray());
        }

        /// <summary>
        /// The values the attribute can take in this option: its level values or, for a conditional
        /// price attribute, the table prices for the option's levels of the other participating
        /// attributes (matched as ConditionalPriceCoder.GetPriceValue matches them).
        /// </summary>
        public static IEnumerable<double> GetLevelValues(this double[] option, int attribute, IConjointExerciseInfo exercise)
        {
            var attinfo = exercise.AttributeInfo;
            var table = new[] { exercise.ReadOnlyConditionalPriceInfo, exercise.ConditionalPriceInfo }
                .Where(info => info != null)
                .SelectMany(info => info)
                .FirstOrDefault(t => t.Enabled && t.PriceAttribute == attribute);
            if (table == null)
            {
                return attinfo.GetAttributeLevelValues(attribute);
            }
            int[] atts = table.ParticipatingAttributes;
            int[] levels = atts.Select(a => a == attribute || option[a] == double.Epsilon ? 0
                : (int)Math.Round(Math.Min(Math.Max(option[a].ToLevelCode(attinfo.GetAttributeLevelValues(a)), 1), attinfo.GetAttributeLevelCount(a)))).ToArray();
            double[] prices = table.Tuples
                .Where(t => t.Select((level, i) => atts[i] == attribute || level == levels[i]).All(match => match))
                .Select(t => table[t].ActualValue)
                .Where(price => price != double.Epsilon)
                .ToArray();
            // With fewer than two prices GetPriceValue does not map through the prices either.
            return prices.Length > 1 ? prices : attinfo.GetAttributeLevelValues(attribute);
        }
    }
}
