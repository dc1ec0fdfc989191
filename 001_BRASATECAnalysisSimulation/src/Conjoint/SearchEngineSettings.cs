/*
 * Holds the options for a search over scenario configurations, apparently a generational
 * population search given the population, mutation and convergence settings. The constructor fills
 * in one objective and one matching limit, and Clone produces an independent instance by
 * round-tripping through XML. Several members are public fields rather than properties, and each
 * annotated member's attribute repeats its initializer value as the first argument.
 */
using BRASATEC.Application;
using BRASATEC.Data;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public class SearchEngineSettings
    {
        /// <summary>
        /// Bounds for one objective; Minimum and Maximum are kept as strings, so any parsing
        /// happens wherever they are read.
        /// </summary>
        public class ObjectiveLimit
        {
            public ObjectiveFunction Objective { get; set; }
            public bool PerUnit { get; set; }
            public string Minimum { get; set; }
            public string Maximum { get; set; }
        }

        public SensitivityMethod SensitivityMethod { get; set; }
        public SearchAlgorithm SearchAlgorithm { get; set; }

        /// <summary>
        /// The first attribute argument equals the initializer (100), and the next two read as the
        /// allowed range, 1 to 1000000.
        /// </summary>
        [IntegerSetting(100, 1, 1000000)]
        public int SetsToReport { get; set; } = 100;

        public ObjectiveFunction[] Objectives { get; set; }
        public ObjectiveLimit[] ObjectiveLimits { get; set; }
        public string[] IncludedStaticOptions { get; set; }

        [BooleanSetting(false)]
        public bool UseCustomInitialPopulation = false;
        /// <summary>
        /// Stays null unless a caller assigns it, so readers should check it alongside
        /// UseCustomInitialPopulation.
        /// </summary>
        public MultikeyDictionary<int, double>[] CustomInitialPopulation = null;

        [BooleanSetting(true)]
        public bool LimitResults = true;

        [IntegerSetting(10, 1, 1000000)]
        public int GridReplications { get; set; } = 10;

        [IntegerSetting(5, 0, 1000000)]
        public int MinGenerations { get; set; } = 5;

        [IntegerSetting(100, 1, 1000000)]
        public int MaxGenerations { get; set; } = 100;

        /// <summary>
        /// Together with ConvergenceImprovementPercent, this sets how many generations are
        /// inspected when judging convergence; the default improvement threshold is 0.005.
        /// </summary>
        [IntegerSetting(5, 1, 1000000)]
        public int ConvergenceGenerations { get; set; } = 5;

        [DoubleSetting(0.005, 0.0, 1.0)]
        public double ConvergenceImprovementPercent { get; set; } = 0.005;

        /// <summary>
        /// This range is tighter than most: between 25 and 1000, defaulting to 300.
        /// </summary>
        [IntegerSetting(300, 25, 1000)]
        public int PopulationSize { get; set; } = 300;

        [DoubleSetting(0.5, 0.0, 1.0)]
        public double MutationRate { get; set; } = 0.5;

        [IntegerSetting(1, 0, 10000)]
        public int RandomSeed { get; set; } = 1;

        [BooleanSetting(true)]
        public bool UseTargetedInitialPopulation = true;

        /// <summary>
        /// Seeds the targeted population with minimum-distance solutions instead of randomized ones.
        /// </summary>
        [BooleanSetting(false)]
        public bool UseTargetedInitialPopulationDeterministic = false;

        /// <summary>
        /// Defaults to optimizing Share alone, with a single non-per-unit limit for Share whose
        /// Minimum and Maximum are left null.
        /// </summary>
        public SearchEngineSettings()
        {
            Objectives = new ObjectiveFunction[] { ObjectiveFunction.Share };
            ObjectiveLimits = new ObjectiveLimit[] { new ObjectiveLimit() { Objective = ObjectiveFunction.Share, PerUnit = false } };
        }

        public SearchEngineSettings Clone()
        {
            // Builds the copy by writing this instance to an XML string and reading it back, so
            // the copy carries whatever that serializer writes and reads.
            return Data.XmlSerializer<SearchEngineSettings>.ReadFromString(Data.XmlSerializer<SearchEngineSettings>.WriteToString(this, ""), "");
        }
    }
}
