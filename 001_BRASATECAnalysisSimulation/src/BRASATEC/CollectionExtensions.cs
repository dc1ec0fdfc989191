using System;
using System.Collections.Generic;
using System.Linq;

namespace BRASATEC
{
    /// <summary>
    /// Helpers for arrays, jagged matrices, sequences and dictionaries.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>
        /// A new jagged matrix of rows by columns default values.
        /// </summary>
        public static T[][] AllocateMatrix<T>(int rows, int columns)
        {
            var matrix = new T[rows][];
            for (int r = 0; r < rows; r++)
            {
                matrix[r] = new T[columns];
            }
            return matrix;
        }

        /// <summary>
        /// A new matrix of the template's element type; the template's contents are not used.
        /// </summary>
        public static T[][] AllocateMatrix<T>(this T[][] template, int rows, int columns)
        {
            return AllocateMatrix<T>(rows, columns);
        }

        /// <summary>
        /// A shallow copy of the array; null stays null.
        /// </summary>
        public static T[] Copy<T>(this T[] source)
        {
            return source == null ? null : (T[])source.Clone();
        }

        /// <summary>
        /// A copy of the matrix with each row copied; null stays null.
        /// </summary>
        public static T[][] Copy<T>(this T[][] source)
        {
            return source?.Select(row => row.Copy()).ToArray();
        }

        /// <summary>
        /// A new string instance with the same text; null stays null.
        /// </summary>
        public static string Copy(this string source)
        {
            return source == null ? null : new string(source.AsSpan());
        }

        /// <summary>
        /// Sets every element to value and returns the same array.
        /// </summary>
        public static T[] Initialize<T>(this T[] array, T value)
        {
            Array.Fill(array, value);
            return array;
        }

        /// <summary>
        /// Sets every element of every row to value and returns the same matrix.
        /// </summary>
        public static T[][] Initialize<T>(this T[][] matrix, T value)
        {
            foreach (var row in matrix)
            {
                row.Initialize(value);
            }
            return matrix;
        }

        public static void InitializeZero(this double[] array)
        {
            Array.Clear(array);
        }

        public static void InitializeZero(this double[][] matrix)
        {
            foreach (var row in matrix)
            {
                Array.Clear(row);
            }
        }

        public static int RowCount<T>(this T[][] matrix)
        {
            return matrix.Length;
        }

        /// <summary>
        /// The length of the first row, or 0 for a matrix without rows.
        /// </summary>
        public static int ColumnCount<T>(this T[][] matrix)
        {
            return matrix.Length == 0 ? 0 : matrix[0].Length;
        }

        public static T[][] Transpose<T>(this T[][] matrix)
        {
            var result = AllocateMatrix<T>(matrix.ColumnCount(), matrix.RowCount());
            for (int r = 0; r < matrix.Length; r++)
            {
                for (int c = 0; c < matrix[r].Length; c++)
                {
                    result[c][r] = matrix[r][c];
                }
            }
            return result;
        }

        /// <summary>
        /// The rows joined one after another into one array.
        /// </summary>
        public static T[] Flatten<T>(this T[][] matrix)
        {
            return matrix.SelectMany(row => row).ToArray();
        }

        public static T[] AsArray<T>(this IEnumerable<T> source)
        {
            return source.ToArray();
        }

        public static List<T> AsList<T>(this IEnumerable<T> source)
        {
            return source.ToList();
        }

        /// <summary>
        /// The index of the first element that matches, or -1.
        /// </summary>
        public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            int index = 0;
            foreach (var item in source)
            {
                if (predicate(item))
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        /// <summary>
        /// The indices of every element that matches, in order.
        /// </summary>
        public static IEnumerable<int> IndicesOf<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return source.Select((item, index) => predicate(item) ? index : -1).Where(index => index >= 0);
        }

        public static bool ContainsAny<T>(this IEnumerable<T> source, IEnumerable<T> values)
        {
            return source.Intersect(values).Any();
        }

        public static bool IsOneOf<T>(this T value, params T[] values)
        {
            return values.Contains(value);
        }

        /// <summary>
        /// True when both arrays hold equal elements in the same order.
        /// </summary>
        public static bool Compare<T>(this T[] x, T[] y)
        {
            return x.SequenceEqual(y);
        }

        /// <summary>
        /// True when both sequences hold equal elements in the same order.
        /// </summary>
        public static bool CompareTo<T>(this IEnumerable<T> x, IEnumerable<T> y)
        {
            return x.SequenceEqual(y);
        }

        /// <summary>
        /// All values combined with exclusive or.
        /// </summary>
        public static int Xor(this IEnumerable<int> values)
        {
            return values.Aggregate(0, (result, value) => result ^ value);
        }

        public static void AddRange<T>(this ICollection<T> target, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                target.Add(item);
            }
        }

        /// <summary>
        /// The first sequence followed by the second, without repeats when distinct is set.
        /// </summary>
        public static IEnumerable<T> Join<T>(this IEnumerable<T> first, IEnumerable<T> second, bool distinct)
        {
            var joined = first.Concat(second);
            return distinct ? joined.Distinct() : joined;
        }

        /// <summary>
        /// The values separated by commas, for trace output.
        /// </summary>
        public static string FormatString<T>(this IEnumerable<T> values)
        {
            return string.Join(", ", values);
        }

        /// <summary>
        /// The values of keys in the order given; a missing key throws when throwifmissing is set
        /// and gives the default value otherwise.
        /// </summary>
        public static TValue[] GetValuesAsOrderedArray<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<TKey> keys, bool throwifmissing)
        {
            return keys.Select(key => throwifmissing ? dictionary[key] : dictionary.TryGetValue(key, out var value) ? value : default(TValue)).ToArray();
        }

        /// <summary>
        /// The value of key converted to T, or defaultvalue when the key is missing.
        /// </summary>
        public static T GetValueAsType<T>(this IDictionary<string, string> dictionary, string key, T defaultvalue)
        {
            return dictionary.TryGetValue(key, out var text) ? text.FromString<T>() : defaultvalue;
        }

        /// <summary>
        /// The product of the matrix and the column vector: one sum per row.
        /// </summary>
        public static double[] Multiply(this double[][] matrix, double[] vector)
        {
            return matrix.Select(row => row.Select((value, c) => value * vector[c]).Sum()).ToArray();
        }

        /// <summary>
        /// Kish's effective sample size of the weights: the squared sum over the sum of squares.
        /// </summary>
        public static double EffectiveSampleSize(this IEnumerable<double> weights)
        {
            double sum = 0.0, sumsquares = 0.0;
            foreach (var weight in weights)
            {
                sum += weight;
                sumsquares += weight * weight;
            }
            return sum * sum / sumsquares;
        }
    }
}
