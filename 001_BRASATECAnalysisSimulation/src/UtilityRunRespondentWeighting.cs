namespace BRASATEC.Analysis.Simulation
{
    internal partial class UtilityRunRespondentWeighting : IRespondentWeightingProvider
    {
    }
}
