/*
 * Looks up a respondent's weight by ID; the bool return reports whether a weight was found, and
 * the weight comes back by ref.
 */
namespace BRASATEC.Analysis.Simulation
{

    public interface IRespondentWeightingProvider
    {
        bool GetWeight(string id, ref double weight);
    }

}
