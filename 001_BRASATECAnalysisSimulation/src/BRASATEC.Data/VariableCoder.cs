using System;

namespace BRASATEC.Data
{
    /// <summary>
    /// Codes level codes as parameter columns.
    /// </summary>
    public static class VariableCoder
    {
        /// <summary>
        /// One column per level. A whole code sets its level's column to 1; a fractional code
        /// shares the weight between the two neighbouring levels (2.25 gives 0, 0.75, 0.25). A code
        /// outside 1 to levelcount gives zeros.
        /// </summary>
        public static double[] DummyFull(int levelcount, double levelcode)
        {
            double[] coded = new double[levelcount];
            if (levelcode >= 1 && levelcode <= levelcount)
            {
                Interpolate(coded, levelcode);
            }
            return coded;
        }

        /// <summary>
        /// Writes the weights of the two levels around the code, extending the end segments for a
        /// code outside the levels.
        /// </summary>
        internal static void Interpolate(double[] coded, double levelcode)
        {
            if (coded.Length == 1)
            {
                coded[0] = 1;
                return;
            }
            int lower = Math.Min(Math.Max((int)Math.Floor(levelcode), 1), coded.Length - 1);
            coded[lower - 1] = lower + 1 - levelcode;
            coded[lower] = levelcode - lower;
        }
    }

    /// <summary>
    /// Piecewise-linear coding with a break point at each level value.
    /// </summary>
    public static class PiecewiseCoding
    {
        /// <summary>
        /// One column per level value: the value's weight on the two break points around it, so the
        /// coded utility is linear between break points. Outside the level values the end segment
        /// is extended when extrapolate is set, otherwise the value is held at the end level.
        /// </summary>
        public static double[] Code(double[] levelvalues, double value, bool extrapolate)
        {
            double levelcode = value.ToLevelCode(levelvalues);
            if (!extrapolate)
            {
                levelcode = Math.Min(Math.Max(levelcode, 1), levelvalues.Length);
            }
            double[] coded = new double[levelvalues.Length];
            VariableCoder.Interpolate(coded, levelcode);
            return coded;
        }
    }
}
