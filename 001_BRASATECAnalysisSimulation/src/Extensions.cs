/*
 * Vector helpers for double arrays (scaling, exponentials, normalizing to unit sum, rounding,
 * arg-max and distances or norms), plus equality and ordering comparers so that string, int and
 * double arrays and double matrices can serve as collection keys or be sorted. Every helper is a
 * standalone static or instance method with no shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation
{
    static class Extensions
    {
        /// <summary>
        /// The smallest difference the search treats as real.
        /// </summary>
        public const double GRANULARITY = 0.0001;

        /// <summary>
        /// The range two values span, whichever is larger.
        /// </summary>
        public static double AbsoluteDifference(double a, double b)
        {
            return Math.Abs(a - b);
        }

        /// <summary>
        /// Returns a new array and leaves the input untouched; Exp below works the same way.
        /// </summary>
        public static double[] Multiply(this double[] ad, double val)
        {
            return ad.Select(d => d*val).ToArray();
        }
        public static double[] Exp(this double[] ad)
        {
            return ad.Select(d => Math.Exp(d)).ToArray();
        }
        /// <summary>
        /// Arrays of zero or one element, and arrays summing to zero, come back as the same
        /// instance rather than a copy. Otherwise each value is divided by the sum, so {1, 3}
        /// becomes {0.25, 0.75}.
        /// </summary>
        public static double[] Normalize(this double[] values)
        {
            if (values.Count() <= 1)
                return values;
            var sum = values.Sum();
            if (sum == 0)
                return values;
            return values.Select(d => d / sum).ToArray();
        }

        /// <summary>
        /// Same rules as the array overload, but the result is a lazy sequence, and the input is
        /// enumerated once for Count and again for Sum.
        /// </summary>
        public static IEnumerable<double> Normalize(this IEnumerable<double> values)
        {
            if (values.Count() <= 1)
                return values;
            var sum = values.Sum();
            if (sum == 0)
                return values;
            return values.Select(d => d / sum);
        }

        /// <summary>
        /// Midpoints round away from zero, so 2.5 gives 3 and -2.5 gives -3, rather than the
        /// default to-even rounding.
        /// </summary>
        public static int[] Round(this double[] ad)
        {
            return ad.Select(d => Convert.ToInt32(Math.Round(d,MidpointRounding.AwayFromZero))).ToArray();
        }

        /// <summary>
        /// Returns the position of the largest value, taking the lowest index on ties: {0.2, 0.5,
        /// 0.5} gives 1. Max throws InvalidOperationException on an empty array.
        /// </summary>
        public static int FirstChoice(this double[] ad)
        {
            return new List<double>(ad).IndexOf(ad.Max());
        }

        // Euclidean Distance = Minkowski Distance with exponent of 2
        public static double EuclideanDistance(this double[] pointa, double[] pointb)
        {
            if (pointa == null || pointb == null)
            {
                throw new NullReferenceException();
            }
            if (pointa.Length != pointb.Length)
            {
                throw new Exception("The vectors are not the same length");
            }
            double sum = 0;
            for (int i = 0; i < pointa.Length; i++)
            {
                var sub = pointa[i] - pointb[i];
                sum += sub * sub;
            }
            return Math.Sqrt(sum);
        }
        // Euclidean Distance = Minkowski Distance with exponent of 2

        public static double EuclideanDistance(this double[] pointa)
        {
            if (pointa == null)
            {
                throw new NullReferenceException();
            }
            return Math.Sqrt(pointa.Sum(x => x * x));
        }

        /// <summary>
        /// Raises each element to the power, sums, then takes the power-th root: {3, 4} with power
        /// 2 gives 5.
        /// </summary>
        public static double MinkowskiNorm(this double[] pointa, int power)
        {
            if (pointa == null )
            {
                throw new NullReferenceException();
            }
            return Math.Pow(pointa.Sum(x => Math.Pow(x, power)),(1.0/power));
        }

        public static double ManhattanDistance(this double[] pointa, double[] pointb)
        {
            if (pointa == null || pointb == null)
            {
                throw new NullReferenceException();
            }
            if (pointa.Length != pointb.Length)
            {
                throw new Exception("The vectors are not the same length");
            }
            // Sums the absolute per-element differences: {1, 5} and {4, 1} give 3 + 4 = 7.
            return pointa.Select((x, i) => Math.Abs(x - pointb[i])).Sum();
        }


        /// <summary>
        /// Same loop as EuclideanDistance without the final square root, so {0, 0} and {3, 4} give
        /// 25.
        /// </summary>
        public static double SquaredDistance(this double[] pointa, double[] pointb)
        {
            if (pointa == null || pointb == null)
            {
                throw new NullReferenceException();
            }
            if (pointa.Length != pointb.Length)
            {
                throw new Exception("The vectors are not the same length");
            }
            double sum = 0;
            for (int i = 0; i < pointa.Length; i++)
            {
                var sub = pointa[i] - pointb[i];
                sum += sub * sub;
            }
            return sum;
        }
    }

    class StringArrayComparer : IEqualityComparer<string[]>
    {
        public bool Equals(string[] x, string[] y)
        {
            return x.Compare(y);
        }

        public int GetHashCode(string[] obj)
        {
            // Each element's hash, with 0 standing in for null elements, is combined by Xor().
            return obj.Select(k => k != null ? k.GetHashCode() : 0).Xor();
        }
    }

    class Int32ArrayComparer : IEqualityComparer<Int32[]>, IComparer<int[]>
    {
        #region IComparer<int[]> Members

        /// <summary>
        /// Compares element by element over x's length only, so y must be at least as long as x.
        /// {1, 2} against {1, 3} gives -1, and a shorter x that is a prefix of y gives 0.
        /// </summary>
        public int Compare(int[] x, int[] y)
        {
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] > y[i]) return 1;
                if (x[i] < y[i]) return -1;
            }
            return 0;
        }

        #endregion

        public bool Equals(int[] x, int[] y)
        {
            return x.CompareTo(y);
        }

        /// <summary>
        /// Order-blind: {1, 2} and {2, 1} hash alike. The checked int Sum throws OverflowException
        /// if the total leaves Int32 range.
        /// </summary>
        public int GetHashCode(Int32[] obj)
        {
            return obj.Sum();
        }
    }

    class DoubleArrayComparer : IEqualityComparer<double[]>,IComparer<double[]>
    {
        #region IComparer<double[]> Members

        /// <summary>
        /// Length decides first, so {5} sorts before {1, 2} whatever the values are. Only
        /// equal-length arrays are compared element by element.
        /// </summary>
        public int Compare(double[] x, double[] y)
        {
            if (x.Length < y.Length) return -1;
            if (x.Length > y.Length) return 1;
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] > y[i]) return 1;
                if (x[i] < y[i]) return -1;
            }
            return 0;
        }

        #endregion

        public bool Equals(double[] x, double[] y)
        {
            return x.CompareTo(y);
        }

        /// <summary>
        /// Convert.ToInt32 rounds the sum to the nearest integer, with midpoints going to even (a
        /// sum of 2.5 gives 2), and throws OverflowException outside Int32 range.
        /// </summary>
        public int GetHashCode(double[] obj)
        {
            return Convert.ToInt32(obj.Sum());
        }
    }

    class DoubleMatrixComparer : IEqualityComparer<double[][]>
    {
        #region IEqualityComparer<double[][]> Members

        /// <summary>
        /// Rows must match exactly, element for element and in the same row order.
        /// </summary>
        public bool Equals(double[][] x, double[][] y)
        {
            if (x.RowCount() != y.RowCount()) return false;
            for (int i = 0; i < x.RowCount(); i++)
            {
                if(!x[i].SequenceEqual(y[i])) return false;
            }
            return true;
        }

        public int GetHashCode(double[][] obj)
        {
            // Hashes the grand total of all elements, rounded the same way as DoubleArrayComparer.
            return Convert.ToInt32(obj.Select(x => x.Sum()).Sum());
        }

        #endregion
    }
}
