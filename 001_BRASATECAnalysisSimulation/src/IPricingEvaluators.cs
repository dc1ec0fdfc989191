/*
 * Declares the pricing contracts. IPricingInfo holds named pricing tables and user variables, and
 * IPricingEvaluator extends it to compute market size, costs, prices and price checks for an
 * exercise, each call taking a CultureInfo locale. IPricingTable stores string values keyed by
 * level tuples over its participating attributes, with one price attribute.
 */
namespace BRASATEC.Analysis.Simulation
{

    public interface IPricingInfo
    {
        int TableCount { get; }

        System.Collections.Generic.IEnumerable<string> TableLabels { get; }



        IPricingTable GetTable(int idx);

        IPricingTable GetTable(string label);



        /// <summary>
        /// includena defaults to null, so callers may leave it out; the table is built from the
        /// participating attribute indexes, the price attribute and the attribute info.
        /// </summary>
        IPricingTable AddTable(string label, int[] participatingattributes, int priceattribute, BRASATEC.Data.Conjoint.IAttributeInfo attinfo, int[] includena = null);



        void RemoveTable(int idx);

        void RemoveTable(string label);



        BRASATEC.Analysis.Simulation.IUserVariableDictionary UserDefinedVariables { get; }

        bool HasIncrementalPricingTables { get; }

        bool HasShareReferenceInTables { get; }



    }

    public interface IPricingEvaluator : BRASATEC.Analysis.Simulation.IPricingInfo
    {
        void Reset(BRASATEC.Analysis.Simulation.Conjoint.IConjointExerciseInfo exercise);



        double EvaluateMarketSize(System.Globalization.CultureInfo locale);

        /// <summary>
        /// The two EvaluateSingle overloads differ only in the referencevalues dictionary; their
        /// results come back through the ref cost and price arguments, not through a return value.
        /// </summary>
        void EvaluateSingle(double[] variablevalues, BRASATEC.Analysis.Simulation.Conjoint.IConjointExerciseInfo exercise, bool addincrementalprices, System.Globalization.CultureInfo locale, ref double cost, ref double price);

        void EvaluateSingle(double[] variablevalues, System.Collections.Generic.Dictionary<string, double> referencevalues, BRASATEC.Analysis.Simulation.Conjoint.IConjointExerciseInfo exercise, bool addincrementalprices, System.Globalization.CultureInfo locale, ref double cost, ref double price);


        System.Collections.Generic.Dictionary<int, double> EvaluatePrices(double[] variablevalues, System.Collections.Generic.Dictionary<string, double> referencevalues, BRASATEC.Analysis.Simulation.Conjoint.IConjointExerciseInfo exercise, System.Globalization.CultureInfo locale);

        System.Collections.Generic.Dictionary<string, double[]> EvaluatePriceCheck(double[] variablevalues, System.Collections.Generic.Dictionary<string, double> referencevalues, double marketsize, BRASATEC.Analysis.Simulation.Conjoint.IConjointExerciseInfo exercise, System.Globalization.CultureInfo locale);

    }

    public interface IPricingTable
    {
        string Label { get; }

        BRASATEC.Analysis.Simulation.PricingTableType Type { get; }

        int AttributeCount { get; }

        int[] ParticipatingAttributes { get; }

        int PriceAttribute { get; }

        int TupleCount { get; }



        int[] GetTuple(int idx);

        /// <summary>
        /// Because of params, levels can be passed as separate ints or as a single array.
        /// </summary>
        int GetTupleIndex(params int[] levels);

        /// <summary>
        /// Cell values are strings, not numbers, and each one is addressed by an array of levels.
        /// </summary>
        string GetValue(int[] levels);

        void SetValue(int[] levels, string value);
    }

}
