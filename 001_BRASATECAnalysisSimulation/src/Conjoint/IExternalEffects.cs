/*
 * Internal hook that adjusts shares by ref, either on an aggregate share bucket or on one
 * respondent's share array.
 */
namespace BRASATEC.Analysis.Simulation.Conjoint
{

    internal interface IExternalEffects
    {
        void ApplyAggregateAdjustment(ref SimulationShareInfo sharebucket);

        void ApplyIndividualAdjustment(string id, ref double[] shares);
    }

}
