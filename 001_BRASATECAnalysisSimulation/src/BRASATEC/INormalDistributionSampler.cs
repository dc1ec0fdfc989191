namespace BRASATEC
{
    /// <summary>
    /// A source of standard normal draws.
    /// </summary>
    public interface INormalDistributionSampler
    {
        /// <summary>
        /// A draw with mean 0 and standard deviation 1.
        /// </summary>
        double DrawNormal();
    }
}
