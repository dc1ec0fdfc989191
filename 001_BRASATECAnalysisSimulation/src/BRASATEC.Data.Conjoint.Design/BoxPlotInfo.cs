using System;
using System.Collections.Generic;
using System.Linq;

namespace BRASATEC.Data.Conjoint.Design
{
    /// <summary>
    /// The five-number summary of a set of values for a box plot; all NaN for no values.
    /// </summary>
    public class BoxPlotInfo
    {
        private BoxPlotInfo() { }

        /// <summary>
        /// Number of values.
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// Smallest value.
        /// </summary>
        public double Minimum { get; private set; }

        /// <summary>
        /// First quartile.
        /// </summary>
        public double LowerQuartile { get; private set; }

        /// <summary>
        /// Median.
        /// </summary>
        public double Median { get; private set; }

        /// <summary>
        /// Third quartile.
        /// </summary>
        public double UpperQuartile { get; private set; }

        /// <summary>
        /// Largest value.
        /// </summary>
        public double Maximum { get; private set; }

        /// <summary>
        /// Summarises the values; quartiles interpolate linearly between the sorted values.
        /// </summary>
        public static BoxPlotInfo Create(IEnumerable<double> values)
        {
            double[] sorted = values.OrderBy(v => v).ToArray();
            Func<double, double> quantile = p =>
            {
                if (sorted.Length == 0)
                    return double.NaN;
                double position = p * (sorted.Length - 1);
                int lower = (int)Math.Floor(position);
                int upper = Math.Min(lower + 1, sorted.Length - 1);
                return sorted[lower] + (position - lower) * (sorted[upper] - sorted[lower]);
            };
            return new BoxPlotInfo()
            {
                Count = sorted.Length,
                Minimum = quantile(0),
                LowerQuartile = quantile(0.25),
                Median = quantile(0.5),
                UpperQuartile = quantile(0.75),
                Maximum = quantile(1)
            };
        }
    }
}
