/*
 * Builds the made-up study that the simulation tests run against. Attributes holds three
 * attributes of three levels each. StudyUtilities holds one utility record per respondent and
 * serves as both the individual and the aggregate utilities. Exercise holds the constraint,
 * pricing and additional settings. Study.CreateExercise must run first: it builds an attribute
 * model from a shared Attributes, codes Price linearly, and returns the exercise together with
 * empty utilities to fill with Add. Study.Scenario then turns rows of cell texts into scenario
 * options.
 */
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Analysis.Simulation.Conjoint;
using BRASATEC.Data;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Tests
{
    /// <summary>
    /// A made-up study playing the library's caller: Brand (A, B, C), Size (Small 10, Medium 20,
    /// Large 30) and Price (100, 200, 300), with respondent utilities coded as the model says.
    /// </summary>
    internal class Attributes : IAttributeInfo
    {
        /// <summary>
        /// All four arrays are indexed by attribute, in the order Brand, Size, Price.
        /// </summary>
        public string[] Labels = { "Brand", "Size", "Price" };
        public string[][] LevelLabels = { new[] { "A", "B", "C" }, new[] { "Small", "Medium", "Large" }, new[] { "$100", "$200", "$300" } };
        public double[][] LevelValues = { new double[] { 1, 2, 3 }, new double[] { 10, 20, 30 }, new double[] { 100, 200, 300 } };
        public bool[] IsPrice = { false, false, true };

        public int AttributeCount => Labels.Length;
        public string GetAttributeLabel(int attIdx) => Labels[attIdx];
        public int GetAttributeLevelCount(int attIdx) => LevelLabels[attIdx].Length;
        public string GetAttributeLevelLabel(int attIdx, int levelIdx) => LevelLabels[attIdx][levelIdx];
        /// <summary>
        /// The withprice flag is ignored; the stored level value is returned as it is.
        /// </summary>
        public double GetAttributeLevelValue(int attIdx, int levelIdx, bool withprice) => LevelValues[attIdx][levelIdx];
        /// <summary>
        /// Returns a copy, so a caller that changes the array leaves the stored level values as
        /// they are.
        /// </summary>
        public double[] GetAttributeLevelValues(int attIdx, bool withprice = false) => LevelValues[attIdx].ToArray();
        public bool GetAttributeIsPrice(int attIdx) => IsPrice[attIdx];
    }

    internal class StudyUtilities : IIndividualUtilities, IAggregateUtilities
    {
        public List<UtilityRecord> Records = new List<UtilityRecord>();
        public IAttributeModel Model;
        public UtilityType UtilityType { get; set; } = UtilityType.Individual;
        public bool ContainsNoneParameter { get; set; } = true;

        /// <summary>
        /// These values are read from the first record, so at least one record must be added before
        /// they are used.
        /// </summary>
        public int UtilityCount => Records[0].Utilities.Length;
        public int RespondentCount => Records.Count;
        public int AttributeCount => Model.AttributeCount;
        /// <summary>
        /// The aggregate view is simply the first record's utilities.
        /// </summary>
        public double[] Utilities => Records[0].Utilities;
        public UtilityRecord GetRespondent(int idx) => Records[idx];
        public IAttributeModel GetAttributeModel() => Model;

        /// <summary>
        /// Every record gets a weight of 1; any respondent weighting comes from a separate
        /// provider. Returns the same instance so calls can be chained.
        /// </summary>
        public StudyUtilities Add(string id, params double[] utilities)
        {
            Records.Add(new UtilityRecord { ID = id, Weight = 1, Utilities = utilities });
            return this;
        }
    }

    internal class Exercise : IConjointExerciseInfo
    {
        public string ExerciseLabel => "Exercise";
        public IAttributeInfo AttributeInfo { get; set; }
        public bool NoneParameter { get; set; } = true;
        /// <summary>
        /// The read-only and editable members start as separate default objects.
        /// </summary>
        public IConditionalPriceInfo ReadOnlyConditionalPriceInfo { get; set; } = new ConditionalPriceInfo();
        public IConditionalPriceInfo ConditionalPriceInfo { get; set; } = new ConditionalPriceInfo();
        public IPricingInfo PricingInfo { get; set; }
        public IDesignConstraintInfo ReadOnlyDesignConstraintInfo { get; set; } = Conjoint.DesignConstraintInfo.Create();
        public IDesignConstraintInfo DesignConstraintInfo { get; set; } = Conjoint.DesignConstraintInfo.Create();
        public IHoldoutTaskInfo ReadOnlyHoldoutTaskInfo { get; set; } = Conjoint.HoldoutTaskInfo.Create();
        public IHoldoutTaskInfo HoldoutTaskInfo { get; set; } = Conjoint.HoldoutTaskInfo.Create();
        public IUtilityRunManager UtilityManager { get; set; }
        public IEnumerable<ConjointScenario> Scenarios { get; set; } = new List<ConjointScenario>();
        public SerializableDictionary<string, string> AdditionalSettings { get; } = new SerializableDictionary<string, string>();
        /// <summary>
        /// A shallow copy: the clone shares AdditionalSettings and the info objects with the
        /// original.
        /// </summary>
        public object Clone() => MemberwiseClone();
    }

    internal static class Study
    {
        /// <summary>
        /// The exercise, and utilities whose model codes Brand and Size by level and Price
        /// linearly (mean-centred): 3 + 3 + 1 utilities and the none parameter.
        /// </summary>
        public static Exercise CreateExercise(out StudyUtilities utilities)
        {
            var attributes = new Attributes();
            var model = AttributeModel.Create(attributes);
            // Attribute 2 is Price. Linear, mean-centred coding gives it a single slope utility,
            // and the mean price $200 has utility 0.
            model.SetAttributeCodingMethod(2, AttributeCodingMethod.Linear_MeanDiff);
            utilities = new StudyUtilities { Model = model };
            return new Exercise { AttributeInfo = attributes };
        }

        /// <summary>
        /// A scenario with one option per row of cell texts, labelled P1, P2, ...
        /// </summary>
        public static ConjointScenario Scenario(SimulationMethod method, params string[][] options)
        {
            var scenario = new ConjointScenario();
            scenario.Settings.SimulationMethod = method;
            // Labels are numbered from 1 in row order. Variables holds the raw cell texts, which
            // may be level labels, values such as "40" or formulas.
            scenario.Options = options.Select((o, i) => new ScenarioOption { Label = "P" + (i + 1), Variables = o }).ToArray();
            return scenario;
        }
    }
}
