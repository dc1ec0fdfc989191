/*
 * Declares a share simulation method. Initialize takes the options, the coded options, a record
 * count, an exponent and a flag for individual results. AdjustShares changes one respondent's
 * shares by ref using a weight, and FinalProcessing can rewrite the bucket array and the summary
 * dictionary.
 */
namespace BRASATEC.Analysis.Simulation.Conjoint
{

    public interface ISimulationMethod
    {
        SimulationMethod Type { get; }



        void Initialize(double[][] options, double[][] codedoptions, int recordcount, double exponent, bool individualresults);

        void AdjustShares(string id, double weight, ref double[] shares);

        void FinalProcessing(ref SimulationShareInfo[] buckets, ref System.Collections.Generic.Dictionary<string, object> summaryinfo);
    }

}
