namespace BRASATEC
{
    /// <summary>
    /// A seedable source of uniform random numbers.
    /// </summary>
    public interface IRandomNumberGenerator
    {
        /// <summary>
        /// Restarts the sequence; the same seed gives the same sequence.
        /// </summary>
        void Seed(int seed);

        /// <summary>
        /// A uniform draw from 0 (included) to maximum (excluded).
        /// </summary>
        double NextDouble(double maximum);
    }
}
