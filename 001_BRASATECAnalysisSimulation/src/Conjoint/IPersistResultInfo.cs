/*
 * Checks for, saves, loads and removes raw result bytes, each addressed by the pair of a scenario
 * key and an item key.
 */
namespace BRASATEC.Analysis.Simulation.Conjoint
{

    public interface IPersistResultInfo
    {
        bool DoResultsExist(string scenariokey, string itemkey);

        void RemoveResults(string scenariokey, string itemkey);

        byte[] LoadResults(string scenariokey, string itemkey);

        void SaveResults(string scenariokey, string itemkey, byte[] results);
    }

}
