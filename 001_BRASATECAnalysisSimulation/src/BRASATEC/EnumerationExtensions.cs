using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace BRASATEC
{
    /// <summary>
    /// Enum values and their display texts.
    /// </summary>
    public static class EnumerationExtensions
    {
        /// <summary>
        /// Every value of the enum, in ascending order.
        /// </summary>
        public static IEnumerable<T> GetValues<T>() where T : struct, Enum
        {
            return Enum.GetValues<T>();
        }

        /// <summary>
        /// The value's Description attribute text, or its name when it has none.
        /// </summary>
        public static string ToDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }
}
