using BRASATEC.Analysis.Simulation.Conjoint;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation
{
    internal partial class UtilityRunRespondentWeighting : IRespondentWeightingProvider
    {
        private readonly IIndividualUtilities _utilities;

        public UtilityRunRespondentWeighting(IIndividualUtilities utilities)
        {
            _utilities = utilities;
        }

        /// <summary>
        /// A utility run stores each respondent's weight on its record; returns false when no
        /// record has the id.
        /// </summary>
        public bool GetWeight(string id, ref double weight)
        {
            for (int i = 0; i < _utilities.RespondentCount; i++)
            {
                UtilityRecord rec = _utilities.GetRespondent(i);
                if (rec.ID == id)
                {
                    weight = rec.Weight;
                    return true;
                }
            }
            return false;
        }
    }
}
