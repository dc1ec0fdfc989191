/*
 * Declares a list of conditional price tables that also reports which attributes serve as prices
 * and which of those are enabled.
 */
namespace BRASATEC.Analysis.Simulation.Conjoint
{

    public interface IConditionalPriceInfo : System.Collections.Generic.IList<ConditionalPriceTable>
    {
        System.Collections.Generic.IEnumerable<int> PriceAttributes { get; }

        System.Collections.Generic.IEnumerable<int> EnabledPriceAttributes { get; }



        /// <summary>
        /// Takes a price attribute index and returns the array of attribute indexes linked to it.
        /// </summary>
        int[] GetParticipatingAttributesByPrice(int priceattribute);
    }

}
