/*
 * Internal contract that pairs a string ID with an array of double objective scores.
 */
namespace BRASATEC.Analysis.Simulation.Conjoint
{

    internal interface IDominationRankObjectivesProvider
    {
        string ID { get; }

        double[] ObjectiveScores { get; }
    }

}
