using System;
using System.Collections.Generic;
using System.Linq;

namespace BRASATEC.Data.Conjoint
{
    /// <summary>
    /// Weighted counts of values per bin, for one or more named series sharing the same bins.
    /// </summary>
    public class Histogram
    {
        /// <summary>
        /// How the bins are laid out.
        /// </summary>
        public enum BinCreationMethod
        {
            Automatic,
            FixedWidth,
            FixedCount
        }

        /// <summary>
        /// A bin from Min (included) to Max (excluded, except in the last bin).
        /// </summary>
        public class Bin
        {
            public Bin(double min, double max)
            {
                Min = min;
                Max = max;
            }

            /// <summary>
            /// Lower edge.
            /// </summary>
            public double Min { get; private set; }

            /// <summary>
            /// Upper edge.
            /// </summary>
            public double Max { get; private set; }
        }

        private Dictionary<string, double[]> _series = new Dictionary<string, double[]>();

        private Histogram() { }

        /// <summary>
        /// The bins, in ascending order.
        /// </summary>
        public Bin[] Bins { get; private set; }

        /// <summary>
        /// One label per bin.
        /// </summary>
        public string[] BinLabels { get; private set; }

        /// <summary>
        /// Weighted count per bin of each series, by series name.
        /// </summary>
        public IReadOnlyDictionary<string, double[]> Series
        {
            get { return _series; }
        }

        /// <summary>
        /// Bins of a "nice" width (1, 2 or 5 times a power of ten) covering minimum to maximum, their
        /// number near Sturges' rule for count values.
        /// </summary>
        public static Bin[] ComputeBins(int count, double minimum, double maximum)
        {
            if (maximum <= minimum)
                return new[] { new Bin(minimum, maximum) };
            double rough = (maximum - minimum) / Math.Ceiling(Math.Log(Math.Max(count, 1), 2) + 1);
            double power = Math.Pow(10, Math.Floor(Math.Log10(rough)));
            double width = new[] { 1d, 2d, 5d, 10d }.Select(f => f * power).First(w => w >= rough);
            return ComputeFixedWidthBins(minimum, maximum, width);
        }

        /// <summary>
        /// Bins of the given width, starting at the multiple of width at or below minimum.
        /// </summary>
        public static Bin[] ComputeFixedWidthBins(double minimum, double maximum, double width)
        {
            double start = Math.Min(minimum, Math.Floor(minimum / width) * width);
            int count = Math.Max(1, (int)Math.Ceiling((maximum - start) / width));
            Bin[] bins = Enumerable.Range(0, count).Select(i => new Bin(start + i * width, start + (i + 1) * width)).ToArray();
            bins[count - 1] = new Bin(bins[count - 1].Min, Math.Max(bins[count - 1].Max, maximum));
            return bins;
        }

        /// <summary>
        /// The given number of equal-width bins from minimum to maximum.
        /// </summary>
        public static Bin[] ComputeFixedCountBins(double minimum, double maximum, int count)
        {
            double width = (maximum - minimum) / count;
            return Enumerable.Range(0, count).Select(i => new Bin(minimum + i * width, i == count - 1 ? maximum : minimum + (i + 1) * width)).ToArray();
        }

        /// <summary>
        /// Creates a histogram with the given bins and labels, and an empty count for each series.
        /// </summary>
        public static Histogram Create(Bin[] bins, IEnumerable<string> binlabels, params string[] series)
        {
            Histogram histogram = new Histogram() { Bins = bins, BinLabels = binlabels.ToArray() };
            foreach (string name in series)
                histogram._series[name] = new double[bins.Length];
            return histogram;
        }

        /// <summary>
        /// Adds each value's weight to the count of its bin in the series; values outside the bins are
        /// not counted.
        /// </summary>
        public void AddValuesToSeries(string series, IEnumerable<double> values, IEnumerable<double> weights)
        {
            double[] counts = _series[series];
            foreach (var pair in values.Zip(weights, (value, weight) => new { value, weight }))
            {
                int binidx = Array.FindLastIndex(Bins, b => pair.value >= b.Min);
                if (binidx >= 0 && (pair.value < Bins[binidx].Max || binidx == Bins.Length - 1 && pair.value <= Bins[binidx].Max))
                    counts[binidx] += pair.weight;
            }
        }
    }
}
