/*
 * Builds a small three-attribute exercise, three respondents' individual utilities and a
 * share-of-preference scenario with three options, runs it and prints each option's share with its
 * standard error for the total column. Each option names its levels by label, except that one
 * price is given as a plain number. A failed run is reported through the result, not by an
 * exception, and ends the program with exit code 1. Warnings are printed after the shares, and the
 * program still returns 0 when there are any.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BRASATEC;
using BRASATEC.Analysis.Simulation;
using BRASATEC.Analysis.Simulation.Conjoint;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Example
{
    /// <summary>
    /// The attribute table of a small made-up study: brand, size and price.
    /// </summary>
    internal class Attributes : IAttributeInfo
    {
        private readonly string[] _labels = { "Brand", "Size", "Price" };
        /// <summary>
        /// Each option's Variables are matched to these labels per attribute, so "Medium" stands
        /// for size value 20 and "$200" for price value 200.
        /// </summary>
        private readonly string[][] _levellabels = { new[] { "A", "B", "C" }, new[] { "Small", "Medium", "Large" }, new[] { "$100", "$200", "$300" } };
        private readonly double[][] _levelvalues = { new double[] { 1, 2, 3 }, new double[] { 10, 20, 30 }, new double[] { 100, 200, 300 } };

        public int AttributeCount => _labels.Length;
        public string GetAttributeLabel(int attIdx) => _labels[attIdx];
        public int GetAttributeLevelCount(int attIdx) => _levellabels[attIdx].Length;
        public string GetAttributeLevelLabel(int attIdx, int levelIdx) => _levellabels[attIdx][levelIdx];
        /// <summary>
        /// The withprice flag is ignored, so both kinds of level value are the same here.
        /// </summary>
        public double GetAttributeLevelValue(int attIdx, int levelIdx, bool withprice) => _levelvalues[attIdx][levelIdx];
        /// <summary>
        /// ToArray hands out a copy, so a caller that changes the returned array leaves the table
        /// as it was.
        /// </summary>
        public double[] GetAttributeLevelValues(int attIdx, bool withprice = false) => _levelvalues[attIdx].ToArray();
        /// <summary>
        /// Only attribute 2 has this label, so Price is the only price attribute.
        /// </summary>
        public bool GetAttributeIsPrice(int attIdx) => _labels[attIdx] == "Price";
    }

    /// <summary>
    /// The exercise: its attributes and a none parameter, and no prices, constraints or holdouts.
    /// </summary>
    internal class Exercise : IConjointExerciseInfo
    {
        public string ExerciseLabel => "Example";
        public IAttributeInfo AttributeInfo { get; } = new Attributes();
        public bool NoneParameter => true;
        public IConditionalPriceInfo ReadOnlyConditionalPriceInfo => null;
        /// <summary>
        /// With both conditional price tables null, GetLevelValues skips them and every attribute
        /// takes its plain level values.
        /// </summary>
        public IConditionalPriceInfo ConditionalPriceInfo => null;
        public IPricingInfo PricingInfo => null;
        public IDesignConstraintInfo ReadOnlyDesignConstraintInfo => null;
        public IDesignConstraintInfo DesignConstraintInfo => null;
        public IHoldoutTaskInfo ReadOnlyHoldoutTaskInfo => null;
        public IHoldoutTaskInfo HoldoutTaskInfo => null;
        public IUtilityRunManager UtilityManager => null;
        public IEnumerable<ConjointScenario> Scenarios { get; set; } = new List<ConjointScenario>();
        public SerializableDictionary<string, string> AdditionalSettings { get; } = new SerializableDictionary<string, string>();
        /// <summary>
        /// The clone is shallow: it shares the same Attributes, Scenarios list and settings
        /// dictionary with the original.
        /// </summary>
        public object Clone() => MemberwiseClone();
    }

    /// <summary>
    /// Respondent utilities: one per brand, one per size, one price coefficient (per dollar
    /// from the mean price) and the none parameter.
    /// </summary>
    internal class Utilities : IIndividualUtilities
    {
        private readonly IAttributeModel _model;
        private readonly List<UtilityRecord> _respondents = new List<UtilityRecord>();

        public Utilities(IAttributeInfo attributes)
        {
            var model = AttributeModel.Create(attributes);
            // With attribute 2 coded linearly, the price takes one coefficient instead of three.
            // Each vector then holds 3 brand + 3 size + 1 price + 1 none = 8 utilities, as in the
            // Add calls below.
            model.SetAttributeCodingMethod(2, AttributeCodingMethod.Linear_MeanDiff);
            _model = model;
        }

        public void Add(string id, params double[] utilities)
        {
            // The params array is stored as given, and each respondent carries weight 1.
            _respondents.Add(new UtilityRecord { ID = id, Weight = 1, Utilities = utilities });
        }

        public UtilityType UtilityType => UtilityType.Individual;
        /// <summary>
        /// Reads the first respondent, so at least one Add must come before this is used; with
        /// none, the list indexer throws.
        /// </summary>
        public int UtilityCount => _respondents[0].Utilities.Length;
        public bool ContainsNoneParameter => true;
        public IAttributeModel GetAttributeModel() => _model;
        public int RespondentCount => _respondents.Count;
        public int AttributeCount => _model.AttributeCount;
        public UtilityRecord GetRespondent(int idx) => _respondents[idx];
    }

    internal static class Program
    {
        private static int Main()
        {
            var exercise = new Exercise();
            var utilities = new Utilities(exercise.AttributeInfo);
            //             A     B     C     Small Medium Large Price  None
            utilities.Add("1", 1.0, 0.2, -1.2, -0.5, 0.1, 0.4, -0.010, 0.3);
            // Taking the price coefficient per dollar from the mean price of 200, respondent 2's
            // $300 adds −0.004 × 100 = −0.4.
            utilities.Add("2", -0.3, 0.8, -0.5, -0.8, 0.2, 0.6, -0.004, -0.2);
            utilities.Add("3", 0.4, -0.6, 0.2, 0.3, 0.1, -0.4, -0.020, 0.5);

            var scenario = new ConjointScenario { Label = "Example" };
            scenario.Settings.SimulationMethod = SimulationMethod.ShareOfPreference;
            // Variables run in attribute order: brand, size, price. Brand C's "150" is not one of
            // the labels $100, $200 or $300 and lies between the first two price levels.
            scenario.Options = new[]
            {
                new ScenarioOption { Label = "Brand A", Variables = new[] { "A", "Medium", "$200" } },
                new ScenarioOption { Label = "Brand B", Variables = new[] { "B", "Large", "$300" } },
                new ScenarioOption { Label = "Brand C", Variables = new[] { "C", "Small", "150" } }
            };

            // With the invariant culture, numbers are read with '.' as the decimal separator and
            // lists are split on ','.
            var result = scenario.Run(utilities, 1.0, exercise, null, null, CultureInfo.InvariantCulture);
            if (!result.Success)
            {
                Console.Error.WriteLine(result.ErrorMessage);
                return 1;
            }

            Console.WriteLine("Shares of preference, {0} respondents:", result.RespondentCount);
            var labels = result.MainReportLabels.ToArray();
            // Shares line up by index with the labels. Value and Error are fractions, so a Value
            // of 0.4237 prints as " 42.4%" (right-aligned to width 6).
            var shares = result.GetSimulationResultsBySegment(SegmentationProviderConstants.TotalColumnLabel);
            for (int i = 0; i < labels.Length; i++)
            {
                Console.WriteLine("  {0,-8} {1,6:0.0}%  (standard error {2:0.0}%)", labels[i], shares[i].Value * 100, shares[i].Error * 100);
            }
            foreach (var warning in result.Warnings)
            {
                Console.WriteLine(warning);
            }
            return 0;
        }
    }
}
