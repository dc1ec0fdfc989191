using System;
using System.Linq;

namespace BRASATEC
{
    /// <summary>
    /// Readable time spans for progress messages.
    /// </summary>
    public static class TimeExtensions
    {
        /// <summary>
        /// The two largest units of the span, for example "2 hours, 5 minutes" or "1 second".
        /// </summary>
        public static string ToFriendlyTimeString(this TimeSpan span)
        {
            var parts = new[] { (span.Days, "day"), (span.Hours, "hour"), (span.Minutes, "minute"), (span.Seconds, "second") }
                .SkipWhile(p => p.Item1 == 0)
                .Take(2)
                .Where(p => p.Item1 != 0)
                .Select(p => $"{p.Item1} {p.Item2}{(p.Item1 == 1 ? "" : "s")}")
                .ToArray();
            return parts.Length == 0 ? "0 seconds" : string.Join(", ", parts);
        }
    }
}
