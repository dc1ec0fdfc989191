using System;
using System.Collections.Generic;
using System.Linq;

namespace BRASATEC.Data.Conjoint
{
    /// <summary>
    /// Rescales respondent utilities, and averages the weighted utilities of a group of respondents.
    /// </summary>
    /// <remarks>
    /// Utilities are laid out as Simulator.OptionCoder.Code writes options: the attributes in model
    /// order (one value per level for level-coded attributes, one for linear ones, none for calculated
    /// ones), then the interaction terms, then the none parameter.
    /// </remarks>
    public partial class UtilityConvert
    {
        /// <summary>
        /// Under the zero-centred scalings, the attribute ranges of a respondent sum to this many points
        /// per attribute.
        /// </summary>
        private const double PointsPerAttribute = 100;

        private IAttributeModel _model;
        private bool _hasnone;
        private double[] _sums;
        private Dictionary<UtilityConversionType, double[]> _convertedsums = new Dictionary<UtilityConversionType, double[]>();
        private double _totalweight;

        private UtilityConvert() { }

        /// <summary>
        /// Weighted average of each raw utility (empty before any record).
        /// </summary>
        public double[] Averages
        {
            get { return Average(_sums); }
        }

        /// <summary>
        /// Creates an empty average for utilities of the given model.
        /// </summary>
        public static UtilityConvert Create(IAttributeModel model, bool hasnone)
        {
            return new UtilityConvert() { _model = model, _hasnone = hasnone };
        }

        /// <summary>
        /// Adds one respondent's utilities with its weight, raw and in every conversion type.
        /// </summary>
        public void AddRecord(double[] utilities, double weight)
        {
            _sums = Accumulate(_sums, utilities, weight);
            foreach (UtilityConversionType type in Enum.GetValues(typeof(UtilityConversionType)))
            {
                _convertedsums.TryGetValue(type, out double[] sums);
                _convertedsums[type] = Accumulate(sums, Rescale(type, _model, _hasnone, utilities), weight);
            }
            _totalweight += weight;
        }

        /// <summary>
        /// Weighted average of each utility after rescaling each record with the given type.
        /// </summary>
        public double[] GetAverages(UtilityConversionType type)
        {
            _convertedsums.TryGetValue(type, out double[] sums);
            return Average(sums);
        }

        /// <summary>
        /// Returns a rescaled copy of one respondent's utilities. Zero: zero-centred differences, each
        /// level-coded attribute centred to mean zero. UZeroBased: the same scale, with each level-coded
        /// attribute's lowest level at zero.
        /// </summary>
        public static double[] Rescale(UtilityConversionType type, IAttributeModel model, bool hasnone, double[] utilities)
        {
            double[] result = (double[])utilities.Clone();
            // The scale makes the attribute ranges sum to PointsPerAttribute per attribute; the
            // interaction terms and the none parameter take the same multiplier.
            int[] widths = Enumerable.Range(0, model.AttributeCount).Select(attidx => ParameterCount(model, attidx)).ToArray();
            double rangesum = 0;
            for (int attidx = 0, offset = 0; attidx < widths.Length; offset += widths[attidx], attidx++)
            {
                if (widths[attidx] == 0)
                    continue;
                var levels = new ArraySegment<double>(result, offset, widths[attidx]);
                if (IsLevelCoded(model.GetAttributeCodingMethod(attidx)))
                    rangesum += levels.Max() - levels.Min();
                else
                    rangesum += Math.Abs(result[offset]) * LevelSpan(model, attidx);
            }
            double multiplier = rangesum > 0 ? PointsPerAttribute * widths.Count(w => w > 0) / rangesum : 0;
            for (int i = 0; i < result.Length; i++)
                result[i] *= multiplier;

            for (int attidx = 0, offset = 0; attidx < widths.Length; offset += widths[attidx], attidx++)
            {
                if (widths[attidx] == 0 || !IsLevelCoded(model.GetAttributeCodingMethod(attidx)))
                    continue;
                var levels = new ArraySegment<double>(result, offset, widths[attidx]);
                double shift = type == UtilityConversionType.Zero ? levels.Average() : levels.Min();
                for (int i = offset; i < offset + widths[attidx]; i++)
                    result[i] -= shift;
            }
            return result;
        }

        /// <summary>
        /// Codings with one utility per level; the other non-calculated codings have one coefficient.
        /// </summary>
        private static bool IsLevelCoded(AttributeCodingMethod method)
        {
            switch (method)
            {
                case AttributeCodingMethod.CategoricalWithLevelNumbers:
                case AttributeCodingMethod.PiecewiseLinear:
                case AttributeCodingMethod.SeparateCoding:
                case AttributeCodingMethod.Effects:
                case AttributeCodingMethod.Dummy:
                case AttributeCodingMethod.Single:
                case AttributeCodingMethod.FullProfile:
                    return true;
                default:
                    return false;
            }
        }

        private static int ParameterCount(IAttributeModel model, int attidx)
        {
            AttributeCodingMethod method = model.GetAttributeCodingMethod(attidx);
            if (method == AttributeCodingMethod.Calculated_Attribute)
                return 0;
            return IsLevelCoded(method) ? model.GetAttributeLevelCount(attidx) : 1;
        }

        /// <summary>
        /// Span of the coded level values of a one-coefficient attribute (in logs for Log_MeanDiff),
        /// so that coefficient times span is the attribute's utility range.
        /// </summary>
        private static double LevelSpan(IAttributeModel model, int attidx)
        {
            IEnumerable<double> values = model.GetAttributeLevelValues(attidx);
            if (model.GetAttributeCodingMethod(attidx) == AttributeCodingMethod.Log_MeanDiff)
                values = values.Select(v => Math.Log(v));
            return values.Max() - values.Min();
        }

        private static double[] Accumulate(double[] sums, double[] values, double weight)
        {
            sums = sums ?? new double[values.Length];
            for (int i = 0; i < values.Length; i++)
                sums[i] += values[i] * weight;
            return sums;
        }

        private double[] Average(double[] sums)
        {
            return sums == null ? new double[0] : sums.Select(s => s / _totalweight).ToArray();
        }
    }
}
