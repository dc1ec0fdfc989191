/*
 * Chooses whether share adjustments are applied as a multiplier or through utility.
 */
namespace BRASATEC.Analysis.Simulation.Conjoint
{

    public enum ShareAdjustmentMethod
    {
        Multiplier,

        Utility
    }

}
