using System;
using System.Collections.Generic;
using System.Linq;

namespace BRASATEC.Data
{
    /// <summary>
    /// Converts between attribute values and 1-based level codes. Between two defined level values
    /// the code is interpolated; outside them the nearer end segment is extended.
    /// </summary>
    public static partial class LevelValues
    {
        /// <summary>
        /// Returns the level code of a value, for example 2.5 for 25 with levels 10, 20, 30.
        /// double.Epsilon (no value) is returned unchanged.
        /// </summary>
        public static double ToLevelCode(this double value, IList<double> levelvalues)
        {
            if (value == double.Epsilon)
            {
                return double.Epsilon;
            }
            int last = levelvalues.Count - 1;
            if (last == 0)
            {
                return 1;
            }
            for (int i = 0; i < last; i++)
            {
                if (value == levelvalues[i])
                {
                    return i + 1;
                }
                if ((value - levelvalues[i]) * (value - levelvalues[i + 1]) < 0)
                {
                    return i + 1 + (value - levelvalues[i]) / (levelvalues[i + 1] - levelvalues[i]);
                }
            }
            if (value == levelvalues[last])
            {
                return last + 1;
            }
            int segment = Math.Abs(value - levelvalues[0]) <= Math.Abs(value - levelvalues[last]) ? 0 : last - 1;
            return segment + 1 + (value - levelvalues[segment]) / (levelvalues[segment + 1] - levelvalues[segment]);
        }

        /// <summary>
        /// Returns the value of a level code, the inverse of ToLevelCode.
        /// </summary>
        public static double ToLevelValue(double levelcode, IList<double> levelvalues)
        {
            if (levelvalues.Count == 1)
            {
                return levelvalues[0];
            }
            int segment = Math.Min(Math.Max((int)Math.Floor(levelcode) - 1, 0), levelvalues.Count - 2);
            return levelvalues[segment] + (levelcode - segment - 1) * (levelvalues[segment + 1] - levelvalues[segment]);
        }

        /// <summary>
        /// True when the value lies outside the range of the level values. double.Epsilon (no value)
        /// is never extrapolated.
        /// </summary>
        public static bool IsExtrapolatedValue(double value, IList<double> levelvalues)
        {
            return value != double.Epsilon && (value < levelvalues.Min() || value > levelvalues.Max());
        }
    }
}
