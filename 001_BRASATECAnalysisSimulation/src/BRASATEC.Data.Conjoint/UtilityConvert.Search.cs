using System;
using System.Linq;

namespace BRASATEC.Data.Conjoint
{
    public partial class UtilityConvert
    {
        /// <summary>
        /// A copy of the option set with each value put on a points scale of its attribute's level
        /// codes, PointsPerAttribute from the first level to the last: counted from the lowest level for
        /// UZeroBased, from the middle one for Zero; rounded to decimalround decimals. Blank
        /// (double.Epsilon) and unset (NaN) cells are kept.
        /// </summary>
        public static double[][] Convert(double[][] options, IAttributeModel model, UtilityConversionType type, int decimalround)
        {
            return options.Select(option => option.Select((value, attidx) =>
            {
                if (value == double.Epsilon || double.IsNaN(value))
                    return value;
                double[] levels = model.GetAttributeLevelValues(attidx);
                double origin = type == UtilityConversionType.Zero ? (levels.Length + 1) / 2.0 : 1;
                return Math.Round((value.ToLevelCode(levels) - origin) * PointsPerAttribute / Math.Max(1, levels.Length - 1), decimalround);
            }).ToArray()).ToArray();
        }
    }
}
