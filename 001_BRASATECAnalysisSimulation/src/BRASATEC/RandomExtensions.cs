using System;
using System.Collections.Generic;
using System.Linq;

namespace BRASATEC
{
    /// <summary>
    /// Draws of permutations, booleans and integer ranges from a Random.
    /// </summary>
    public static class RandomExtensions
    {
        /// <summary>
        /// The numbers 0..count-1 in random order (Fisher-Yates shuffle).
        /// </summary>
        public static IEnumerable<int> GenerateRandomSequence(this Random random, int count)
        {
            var sequence = Enumerable.Range(0, count).ToArray();
            for (int i = count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (sequence[i], sequence[j]) = (sequence[j], sequence[i]);
            }
            return sequence;
        }

        public static bool NextBoolean(this Random random)
        {
            return random.Next(2) == 1;
        }

        /// <summary>
        /// A whole number from minimum to maximum, both included.
        /// </summary>
        public static int RangeInt(this Random random, int minimum, int maximum)
        {
            return random.Next(minimum, maximum + 1);
        }
    }
}
