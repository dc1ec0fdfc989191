/*
 * Three attributes that tag a setting property or field with its default value and, for integer
 * and double settings, an allowed minimum and maximum; each keeps its constructor arguments in
 * get-only properties, so the numbers cannot change once the attribute object exists.
 */
using System;

namespace BRASATEC.Application
{
    /// <summary>
    /// Default and allowed range of an integer setting.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class IntegerSettingAttribute : Attribute
    {
        /// <summary>
        /// Attribute arguments must be constant expressions, so the default and both bounds are
        /// fixed where the attribute is applied and are stored exactly as given.
        /// </summary>
        public IntegerSettingAttribute(int defaultvalue, int minimum, int maximum)
        {
            DefaultValue = defaultvalue;
            Minimum = minimum;
            Maximum = maximum;
        }

        public int DefaultValue { get; }

        public int Minimum { get; }

        public int Maximum { get; }
    }

    /// <summary>
    /// Default of a boolean setting.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class BooleanSettingAttribute : Attribute
    {
        /// <summary>
        /// A boolean setting has only two values, so no range is kept, just the default.
        /// </summary>
        public BooleanSettingAttribute(bool defaultvalue)
        {
            DefaultValue = defaultvalue;
        }

        public bool DefaultValue { get; }
    }

    /// <summary>
    /// Default and allowed range of a double setting.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class DoubleSettingAttribute : Attribute
    {
        /// <summary>
        /// Same layout as the integer attribute, with double bounds for settings that take
        /// fractional values.
        /// </summary>
        public DoubleSettingAttribute(double defaultvalue, double minimum, double maximum)
        {
            DefaultValue = defaultvalue;
            Minimum = minimum;
            Maximum = maximum;
        }

        public double DefaultValue { get; }

        public double Minimum { get; }

        public double Maximum { get; }
    }
}
