/*
 * Declares a conjoint scenario with a fixed ID, an editable label, an array of options, a
 * none-option switch and read-only settings.
 */
namespace BRASATEC.Analysis.Simulation.Conjoint
{

    public interface IConjointScenario
    {
        string ID { get; }

        string Label { get; set; }



        ScenarioOption[] Options { get; set; }

        bool IncludeNoneOption { get; set; }



        ConjointScenarioSettings Settings { get; }
    }

}
