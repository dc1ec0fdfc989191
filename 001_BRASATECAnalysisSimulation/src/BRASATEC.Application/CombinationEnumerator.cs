using System.Collections.Generic;
using System.Linq;

namespace BRASATEC.Application
{
    /// <summary>
    /// Enumerates the cartesian product of value arrays, the last position changing fastest.
    /// </summary>
    public class CombinationEnumerator<T>
    {
        private readonly T[][] _values;

        private CombinationEnumerator(T[][] values)
        {
            _values = values;
        }

        /// <summary>
        /// Combinations taking one value from each array.
        /// </summary>
        public static CombinationEnumerator<T> Create(params T[][] values)
        {
            return new CombinationEnumerator<T>(values);
        }

        /// <summary>
        /// Index tuples: position i runs from 0 to levelcounts[i]-1. For T = int.
        /// </summary>
        public static CombinationEnumerator<T> Create(int[] levelcounts)
        {
            return new CombinationEnumerator<T>(levelcounts.Select(count => Enumerable.Range(0, count).Cast<T>().ToArray()).ToArray());
        }

        /// <summary>
        /// The product of the counts, as a double so that it cannot overflow.
        /// </summary>
        public static double GetTotalCombinations(int[] levelcounts)
        {
            return levelcounts.Aggregate(1.0, (total, count) => total * count);
        }

        /// <summary>
        /// Every combination as a new array; none when an array is empty.
        /// </summary>
        public IEnumerable<T[]> GetCombinations()
        {
            if (_values.Any(v => v.Length == 0))
            {
                yield break;
            }
            var indices = new int[_values.Length];
            int position;
            do
            {
                yield return indices.Select((index, i) => _values[i][index]).ToArray();
                position = _values.Length - 1;
                while (position >= 0 && ++indices[position] == _values[position].Length)
                {
                    indices[position] = 0;
                    position--;
                }
            }
            while (position >= 0);
        }
    }
}
