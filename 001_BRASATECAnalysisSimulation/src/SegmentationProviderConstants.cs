/*
 * Holds the internal labels of the total and other segment columns, and lists them through
 * reflection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BRASATEC.Analysis.Simulation
{
    public sealed class SegmentationProviderConstants
    {
        public const string TotalColumnLabel = "Total@INTERNAL";
        public const string OtherColumnLabel = "Other@INTERNAL";

        /// <summary>
        /// Public static literal fields are exactly the const members, so any const added here is
        /// listed too; a non-string const would come back as null.
        /// </summary>
        public static IEnumerable<string> GetConstants()
        {
            return typeof(SegmentationProviderConstants)
                .GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(fi => fi.IsLiteral && !fi.IsInitOnly)
                .Select(fi => fi.GetRawConstantValue() as string);
        }
    }
}
