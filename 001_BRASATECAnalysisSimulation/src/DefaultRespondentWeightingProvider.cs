/*
 * Weighting provider that sets every respondent's weight to 1 and reports success.
 */
namespace BRASATEC.Analysis.Simulation
{
    internal class DefaultRespondentWeightingProvider : IRespondentWeightingProvider
    {
        public bool GetWeight(string id, ref double weight)
        {
            weight = 1;
            return true;
        }
    }
}
