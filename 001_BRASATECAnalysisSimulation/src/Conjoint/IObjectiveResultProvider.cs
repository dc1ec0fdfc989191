/*
 * Stores ObjectivesResultItem values under composite keys made of several strings, passed either
 * as an array or as params arguments.
 */
namespace BRASATEC.Analysis.Simulation.Conjoint
{

    public interface IObjectiveResultProvider
    {
        void Add(string[] key, ObjectivesResultItem value);

        ObjectivesResultItem this[params string[] key] { get; set; }

        bool ContainsKey(params string[] key);
    }

}
