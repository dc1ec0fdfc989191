using System;
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Data
{
    public static partial class LevelValues
    {
        /// <summary>
        /// levelcount level codes spread evenly from 1 to definedlevelcount, or to levelcount when that
        /// is smaller. For example 5 codes over 3 levels give 1, 1.5, 2, 2.5, 3.
        /// </summary>
        public static double[] PopulateLevelCodes(int levelcount, int definedlevelcount)
        {
            double last = Math.Min(levelcount, definedlevelcount);
            return Enumerable.Range(0, levelcount).Select(i => levelcount == 1 ? 1 : 1 + i * (last - 1) / (levelcount - 1)).ToArray();
        }

        /// <summary>
        /// The utilities of levelcount levels followed by extrapolatedlevels more (fewer when negative),
        /// with their 1-based level codes. A single utility for a single level is a linear coefficient:
        /// the levels then start at 0 and rise by it. Added levels continue the last step when linear,
        /// else repeat the last level.
        /// </summary>
        public static double[] PopulateAttributeValues(double[] utilities, int levelcount, bool linear, out double[] levelcodes, int extrapolatedlevels)
        {
            List<double> values = levelcount == 1 ? new List<double> { 0 } : utilities.Take(levelcount).ToList();
            double step = levelcount == 1 ? utilities[0] : values[levelcount - 1] - values[levelcount - 2];
            int count = Math.Max(1, levelcount + extrapolatedlevels);
            while (values.Count < count)
            {
                values.Add(values[values.Count - 1] + (linear ? step : 0));
            }
            levelcodes = Enumerable.Range(1, count).Select(code => (double)code).ToArray();
            return values.Take(count).ToArray();
        }

        /// <summary>
        /// A width in attribute units as a width in level codes, at the average spacing of the levels.
        /// </summary>
        public static double ConvertToCodeWidth(double width, double[] levelvalues)
        {
            return levelvalues.Length < 2 ? 0 : width * (levelvalues.Length - 1) / (levelvalues.Max() - levelvalues.Min());
        }

        /// <summary>
        /// A copy of the option set with each value beyond its attribute's level values moved to the
        /// nearer end value. Blank (double.Epsilon) and unset (NaN) cells are kept.
        /// </summary>
        public static double[][] CollapseExtrapolatedOptions(double[][] options, IAttributeModel model)
        {
            return options.Select(option => option.Select((value, attidx) =>
            {
                double[] levels = model.GetAttributeLevelValues(attidx);
                return value == double.Epsilon ? value : value.Bound(levels.Min(), levels.Max());
            }).ToArray()).ToArray();
        }
    }
}
