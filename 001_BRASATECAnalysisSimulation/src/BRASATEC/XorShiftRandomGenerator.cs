using System;

namespace BRASATEC
{
    /// <summary>
    /// A fast xorshift64* generator; the same seed gives the same sequence.
    /// </summary>
    public class XorShiftRandomGenerator : IRandomNumberGenerator
    {
        private ulong _state;

        /// <summary>
        /// Seeded from the clock until Seed is called.
        /// </summary>
        public XorShiftRandomGenerator()
        {
            Seed(Environment.TickCount);
        }

        /// <summary>
        /// Spreads the seed over the 64-bit state (splitmix64); the state is never zero.
        /// </summary>
        public void Seed(int seed)
        {
            ulong z = (ulong)seed + 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            _state = (z ^ (z >> 31)) | 1UL;
        }

        public double NextDouble(double maximum)
        {
            _state ^= _state >> 12;
            _state ^= _state << 25;
            _state ^= _state >> 27;
            ulong bits = (_state * 0x2545F4914F6CDD1DUL) >> 11;
            return bits * (1.0 / (1UL << 53)) * maximum;
        }
    }
}
