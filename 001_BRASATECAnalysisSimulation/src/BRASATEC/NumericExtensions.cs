using System;
using System.Globalization;

namespace BRASATEC
{
    /// <summary>
    /// Comparisons, bounds and rounding of doubles.
    /// </summary>
    public static class NumericExtensions
    {
        /// <summary>
        /// True when the two values differ by no more than tolerance.
        /// </summary>
        public static bool AlmostEquals(this double value, double other, double tolerance = 1e-05)
        {
            return Math.Abs(value - other) <= tolerance;
        }

        /// <summary>
        /// True when value lies between the two bounds, inclusive, in either order.
        /// </summary>
        public static bool IsBetween(this double value, double bound1, double bound2)
        {
            return value >= Math.Min(bound1, bound2) && value <= Math.Max(bound1, bound2);
        }

        /// <summary>
        /// The value clamped to minimum..maximum.
        /// </summary>
        public static double Bound(this double value, double minimum, double maximum)
        {
            return Math.Min(Math.Max(value, minimum), maximum);
        }

        /// <summary>
        /// True unless the value is NaN or infinite.
        /// </summary>
        public static bool IsValid(this double value)
        {
            return double.IsFinite(value);
        }

        /// <summary>
        /// Rounds through decimal, so a value like 2.675 stored as 2.67499... still rounds up;
        /// NaN, infinities and values beyond 1e15 come back unchanged.
        /// </summary>
        public static double ToStableRound(this double value, int decimals)
        {
            if (!value.IsValid() || Math.Abs(value) >= 1e15)
            {
                return value;
            }
            return (double)Math.Round((decimal)value, decimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The number of decimals the value needs, at most 15. For example 0.25 gives 2.
        /// </summary>
        public static int GetPrecision(this double value)
        {
            var text = Math.Abs(value).ToString("0.###############", CultureInfo.InvariantCulture);
            int point = text.IndexOf('.');
            return point < 0 ? 0 : text.Length - point - 1;
        }
    }
}
