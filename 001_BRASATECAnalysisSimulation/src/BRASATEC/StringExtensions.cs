using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BRASATEC
{
    /// <summary>
    /// Word replacement, number parsing and splitting of strings.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Replaces every whole-word occurrence of word (case-sensitive). A word is bounded by the
        /// start or end of the text, white space, a double quote, the locale's list separator or
        /// one of extraseparators.
        /// </summary>
        public static string ReplaceWord(this string source, string word, string replacement, CultureInfo locale, char[] extraseparators)
        {
            var separators = extraseparators.Select(c => c.ToString()).Append("\"").Append(locale.TextInfo.ListSeparator).Select(Regex.Escape);
            var boundary = string.Join("|", separators.Prepend(@"\s"));
            var pattern = $"(?<=^|{boundary}){Regex.Escape(word)}(?=$|{boundary})";
            return Regex.Replace(source, pattern, match => replacement);
        }

        /// <summary>
        /// True when the text parses as a number in the locale; thousands separators are accepted
        /// only when allowthousands is set.
        /// </summary>
        public static bool IsNumber(this string source, CultureInfo locale, bool allowthousands = true)
        {
            var styles = allowthousands ? NumberStyles.Float | NumberStyles.AllowThousands : NumberStyles.Float;
            return double.TryParse(source, styles, locale, out _);
        }

        /// <summary>
        /// The number in the text, or a FormatException with errormessage when it does not parse.
        /// </summary>
        public static double ToDoubleOrError(this string source, CultureInfo locale, string errormessage)
        {
            if (!double.TryParse(source, NumberStyles.Float | NumberStyles.AllowThousands, locale, out var value))
            {
                throw new FormatException(errormessage);
            }
            return value;
        }

        /// <summary>
        /// The non-empty pieces between separators.
        /// </summary>
        public static IEnumerable<string> Tokenize(this string source, params char[] separators)
        {
            return source.Split(separators, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The text converted to T: enum names are parsed, other types converted invariantly.
        /// </summary>
        public static T FromString<T>(this string source)
        {
            if (typeof(T).IsEnum)
            {
                return (T)Enum.Parse(typeof(T), source);
            }
            return (T)Convert.ChangeType(source, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
