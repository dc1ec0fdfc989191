/*
 * Flags enum of objectives. Each member has its own bit, so several can be combined; for example,
 * Revenue | Profit is 0x06.
 */
using System.ComponentModel;



namespace BRASATEC.Analysis.Simulation.Conjoint
{

    [System.Flags]
    public enum ObjectiveFunction
    {
        [Description("Share")]
        Share = 0x01,

        [Description("Revenue")]
        Revenue = 0x02,

        [Description("Profit")]
        Profit = 0x04,

        [Description("Cost")]
        Cost = 0x08,

        [Description("Volume")]
        Volume = 0x10

    }

}
