/*
 * Enumerates share simulation methods, each tagged with a Description for display.
 * ISimulationMethod.Type reports which of these an implementation uses, and the values run from
 * zero in declaration order.
 */
using System.ComponentModel;



namespace BRASATEC.Analysis.Simulation.Conjoint
{

    public enum SimulationMethod
    {
        [Description("Randomized First Choice")]
        RandomizedFirstChoice,

        [Description("Share of Preference")]
        ShareOfPreference,

        [Description("First Choice")]
        FirstChoice,

        [Description("Purchase Likelihood")]
        PurchaseLikelihood,

        [Description("Total Utility")]
        TotalUtility

    }

}
