/*
 * Selects one of three sensitivity modes; the values follow declaration order, starting at zero.
 */
namespace BRASATEC.Analysis.Simulation.Conjoint
{

    public enum SensitivityMethod
    {
        Sequential,

        Parallel,

        Exhaustive
    }
}
