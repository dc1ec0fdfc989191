/*
 * Marks a pricing table as holding either costs or incremental prices.
 */
namespace BRASATEC.Analysis.Simulation
{

    public enum PricingTableType
    {
        Cost,

        IncrementalPrice
    }

}
