namespace BRASATEC.AnalysisInterface.ConjointSimulation
{
    /// <summary>
    /// A candidate of the targeted search: up to two option sets with their simulation results, and
    /// its Utility, an error or distance (lower is better).
    /// </summary>
    public class Solution
    {
        public double[][] OptionSet1 { get; set; }

        public double[][] OptionSet2 { get; set; }

        public object SimResult1 { get; set; }

        public object SimResult2 { get; set; }

        public double Utility { get; set; }
    }

    /// <summary>
    /// The starting option set of a targeted search for the dynamic products, with the respondent
    /// that seeds it.
    /// </summary>
    public class OptionSetGenerator
    {
        public OptionSetGenerator(double[][] baseoptions, int[] dynamicproducts)
        {
            OptionSet1 = baseoptions;
            DynamicProducts = dynamicproducts;
        }

        public double[][] OptionSet1 { get; set; }

        public int[] DynamicProducts { get; }

        /// <summary>
        /// Index of the respondent whose utilities the search targets.
        /// </summary>
        public int SeedIndex1 { get; set; }
    }
}
