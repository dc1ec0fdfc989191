/*
 * Checks the calibration and reporting helpers. These cover fitting an exponent to target shares
 * and deriving utility and multiplier share adjustments that, fed back into a scenario, reproduce
 * the targets. They also cover turning holdout tasks into scenarios, weighted average utilities by
 * segment, histograms, box plots, and mapping, merging and comparing attribute tables.
 * OneRespondent and ThreeRespondents build the utility fixtures; HeavySegment adds a second
 * segment holding only r2 beside the total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BRASATEC.Analysis.Simulation.Conjoint;
using BRASATEC.Data.Conjoint;
using BRASATEC.Data.Conjoint.Design;
using Xunit;

namespace BRASATEC.Analysis.Simulation.Tests
{
    public class CalibrationReportTests
    {
        /// <summary>
        /// Culture passed to every run and conversion, so price cells and labels are read the same
        /// on any machine.
        /// </summary>
        private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");
        /// <summary>
        /// Label of the segment that holds every respondent; HeavySegment lists it first.
        /// </summary>
        private const string Total = SegmentationProviderConstants.TotalColumnLabel;

        /// <summary>
        /// One respondent: Brand A 1, B 0, C -1; Small 0, Medium 0.5, Large 1; Price -0.01 per dollar from $200; none 0.
        /// </summary>
        private static Exercise OneRespondent(out StudyUtilities utilities)
        {
            var exercise = Study.CreateExercise(out utilities);
            utilities.Add("r1", 1, 0, -1, 0, 0.5, 1, -0.01, 0);
            return exercise;
        }

        [Fact]
        public void ExponentAdjustmentRecoversTheExponentOfTheTargets()
        {
            var exercise = OneRespondent(out var utilities);
            // Task 1, A/Medium/$200 (1.5) and B/Large/$300 (0) with none (0); task 2, C/Large/$100 (1) and B/Small/$200 (0).
            // At exponent 2: shares e^3 : 1 : 1 and e^2 : 1.
            Func<double[][]> targets = () => new[] { new[] { Math.Exp(3), 1, 1 }, new[] { Math.Exp(2), 1 } };
            var includenone = new[] { true, false };

            var t1 = targets();
            // Level numbers start at 1 and match the labels of the next call: {1, 2, 2} is A,
            // Medium, $200 and {3, 3, 1} is C, Large, $100. Task 1 includes None, giving three
            // targets; task 2 does not, giving two.
            double byindex = ExponentCalculator.ComputeExponentAdjustment(ref t1, false, new[] { new[] { new[] { 1, 2, 2 }, new[] { 2, 3, 3 } }, new[] { new[] { 3, 3, 1 }, new[] { 2, 1, 2 } } }, includenone, utilities, exercise, EnUs);
            var t2 = targets();
            double bylabel = ExponentCalculator.ComputeExponentAdjustment(ref t2, false, new[] { new[] { new[] { "A", "Medium", "$200" }, new[] { "B", "Large", "$300" } }, new[] { new[] { "C", "Large", "$100" }, new[] { "B", "Small", "$200" } } }, includenone, utilities, exercise, EnUs);
            var t3 = targets();
            var scenario2 = Study.Scenario(SimulationMethod.ShareOfPreference, new[] { "C", "Large", "100" }, new[] { "B", "Small", "200" });
            scenario2.IncludeNoneOption = false;
            // The same tasks as scenarios: the first keeps its None option, and scenario2 drops it
            // to match includenone. Prices are written as values (200), not labels ($200).
            double byscenario = ExponentCalculator.ComputeExponentAdjustment(ref t3, false, new IConjointScenario[] { Study.Scenario(SimulationMethod.ShareOfPreference, new[] { "A", "Medium", "200" }, new[] { "B", "Large", "300" }), scenario2 }, utilities, exercise, EnUs);

            // Each form must recover the exponent 2 within 0.01.
            Assert.Equal(2, byindex, 0.01);
            Assert.Equal(2, bylabel, 0.01);
            Assert.Equal(2, byscenario, 0.01);
            // A list without a default is simulated at its lowest level: Medium of Medium-Large.
            var t4 = targets();
            double bylist = ExponentCalculator.ComputeExponentAdjustment(ref t4, false, new IConjointScenario[] { Study.Scenario(SimulationMethod.ShareOfPreference, new[] { "A", "Medium-Large", "200" }, new[] { "B", "Large", "300" }), scenario2 }, utilities, exercise, EnUs);
            Assert.Equal(2, bylist, 0.01);
            // Task 2's targets e^2 : 1 come back as shares summing to 1, so the second is 1 / (e^2
            // + 1).
            Assert.Equal(1 / (Math.Exp(2) + 1), t3[1][1], 9);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ShareAdjustmentsBringSharesToTargets(bool multistore)
        {
            var exercise = OneRespondent(out var utilities);
            var scenario = Study.Scenario(SimulationMethod.ShareOfPreference, new[] { "A", "Medium", "200" }, new[] { "B", "Large", "300" });
            if (multistore)
                scenario.Settings.ExternalEffectsSettings.MultiStoreSettings.MarginalProductAvailability = new[] { 1f, 0.5f };
            // Targets need not sum to 1; both calls take them by ref, and the assertion below
            // shows them scaled to 0.5, 0.3 and 0.2.
            var targets = new[] { 5.0, 3, 2 };
            bool converged = false;

            var additive = ExternalEffectAdjustmentCalculator.ComputeUtilityAdjustment(ref targets, multistore, scenario, utilities, 1, exercise, null, EnUs, null, ref converged);
            var multipliers = ExternalEffectAdjustmentCalculator.ComputeMultiplierAdjustment(ref targets, multistore, scenario, utilities, 1, exercise, null, EnUs);

            Assert.True(converged);
            Assert.Equal(new[] { 0.5, 0.3, 0.2 }, targets);
            if (!multistore)
            {
                // Utilities 1.5, 0, 0: adjustments ln t - u, centred to sum 0: -0.5243, 0.4649, 0.0594.
                Assert.Equal(new[] { -0.5243, 0.4649, 0.0594 }, additive.Select(a => Math.Round(a, 4)));
                // Shares e^1.5 : 1 : 1 = 0.69144, 0.15428, 0.15428; multipliers t / share.
                Assert.Equal(new[] { 0.72313, 1.94451, 1.29634 }, multipliers.Select(a => Math.Round(a, 5)));
                // First choice gives P2 and None no share; their multipliers are 0, not infinite.
                var firstchoice = Study.Scenario(SimulationMethod.FirstChoice, new[] { "A", "Medium", "200" }, new[] { "B", "Large", "300" });
                Assert.Equal(new[] { 0.5, 0, 0 }, ExternalEffectAdjustmentCalculator.ComputeMultiplierAdjustment(ref targets, false, firstchoice, utilities, 1, exercise, null, EnUs));
            }
            // Feeds both adjustment sets back into the scenario. Whichever method is chosen, a run
            // must reproduce the targets to 4 decimals.
            var effects = scenario.Settings.ExternalEffectsSettings;
            effects.UseMultistore = multistore;
            effects.UseShareAdjustment = true;
            effects.UtilityAdjustments = additive;
            effects.MultiplierAdjustments = multipliers;
            foreach (var method in new[] { ShareAdjustmentMethod.Utility, ShareAdjustmentMethod.Multiplier })
            {
                effects.ShareAdjustmentMethod = method;
                var result = scenario.Run(utilities, 1, exercise, null, null, EnUs);
                Assert.True(result.Success, result.ErrorMessage);
                Assert.Equal(targets, result.GetSimulationObjectivesBySegment(Total).Select(s => Math.Round(s, 4)));
            }
        }

        [Fact]
        public void HoldoutTasksBecomeScenariosOfTheirLevels()
        {
            var exercise = OneRespondent(out var utilities);
            // Concepts are given by level labels; the task becomes a scenario named after its
            // label.
            exercise.ReadOnlyHoldoutTaskInfo = new HoldoutTaskInfo { new HoldoutTask { Label = "H1", Concepts = new[] { new[] { "A", "Medium", "$200" }, new[] { "C", "Small", "$300" } } } };

            var scenario = HoldoutTaskConverter.Convert(exercise).Single();
            // A price table for Brand x Price relabels the price of each concept by its (Brand, Price) levels.
            exercise.ReadOnlyConditionalPriceInfo.Add(ConditionalPriceTable.Create(2, new[] { 0, 2 }, new[] { new[] { 1, 2 }, new[] { 3, 1 } }, new[] { "$180", "$90" }, new[] { 180.0, 90 }));
            // Level 0 for an attribute is shown as N/A, as the second concept's size shows below.
            var bylevel = HoldoutTaskConverter.ConvertTask(exercise, new[] { new[] { 1, 2, 2 }, new[] { 3, 0, 1 } }, false);

            Assert.Equal("H1", scenario.Label);
            Assert.True(scenario.IncludeNoneOption);
            Assert.Equal(new[] { "Concept1", "Concept2" }, scenario.Options.Select(o => o.Label));
            // C, Small, $300 become the values 3, 10 and 300.
            Assert.Equal(new[] { 3.0, 10, 300 }, scenario.Options[1].ToOptionValues(exercise, EnUs).Select(v => v.Value.Value));
            Assert.False(bylevel.IncludeNoneOption);
            Assert.Equal(new[] { "A", "Medium", "$180" }, bylevel.Options[0].Variables);
            Assert.Equal(new[] { "C", "N/A", "$90" }, bylevel.Options[1].Variables);
            // A concept with two levels for three attributes is rejected with an exception.
            Assert.Throws<Exception>(() => HoldoutTaskConverter.ConvertTask(exercise, new[] { new[] { 1, 2 } }, false));
        }

        /// <summary>
        /// Two segments, the total and "Heavy" (r2 only).
        /// </summary>
        private class HeavySegment : ISegmentationProvider
        {
            /// <summary>
            /// Membership flags follow SegmentLabels in order: every respondent is in the total,
            /// and only r2 is in Heavy.
            /// </summary>
            public int SegmentCount => 2;
            public IEnumerable<string> SegmentLabels => new[] { Total, "Heavy" };
            public bool[] GetRespSegments(string id) => new[] { true, id == "r2" };
        }

        /// <summary>
        /// Three respondents weighted 1, 3 and 2, each with Brand, Size and Price ranges of 1, so that
        /// rescaling multiplies by 100 * 3 / 3. Zero-centred: r1 A 50, B 0, C -50, Small -50, Medium 0,
        /// Large 50, Price -0.5, none 0; r2 -50, 0, 50, 50, 0, -50, -0.5, 100; r3 50, -50, 0, 50, 0, -50, -0.5, 50.
        /// </summary>
        private static StudyUtilities ThreeRespondents(params AttributeCodingMethod[] codings)
        {
            // The exercise is discarded; only the utilities and their model are kept.
            Study.CreateExercise(out var utilities);
            utilities.Add("r1", 0.5, 0, -0.5, 0, 0.5, 1, -0.005, 0).Add("r2", -0.5, 0, 0.5, 0.5, 0, -0.5, -0.005, 1).Add("r3", 1, 0, 0.5, 1, 0.5, 0, -0.005, 0.5);
            // r2 gets weight 3 and r3 weight 2; r1's weight is left unchanged.
            utilities.Records[1].Weight = 3;
            utilities.Records[2].Weight = 2;
            // Codings are set per attribute index in the order given; with none given, the model's
            // codings stay as they are.
            for (int att = 0; att < codings.Length; att++)
                ((AttributeModel)utilities.Model).SetAttributeCodingMethod(att, codings[att]);
            return utilities;
        }

        [Fact]
        public void AverageUtilityReportAveragesWeightedUtilitiesPerSegment()
        {
            var utilities = ThreeRespondents();

            var reports = AverageUtilityReportInfo.Create(utilities, new Attributes(), new HeavySegment(), new UtilityRunRespondentWeighting(utilities)).SegmentedUtilityReports;

            // (r1 + 3 r2 + 2 r3) / 6, e.g. Brand A (0.5 - 1.5 + 2) / 6 = 1/6, none (3 + 1) / 6 = 2/3.
            Assert.Equal(new[] { 1 / 6.0, 0, 1 / 3.0, 7 / 12.0, 1 / 4.0, -1 / 12.0, -0.005, 2 / 3.0 }.Select(u => Math.Round(u, 9)), reports[Total].Averages.Select(u => Math.Round(u, 9)));
            // Heavy holds only r2, so its averages are r2's raw utilities whatever its weight.
            Assert.Equal(utilities.Records[1].Utilities, reports["Heavy"].Averages);
            // r2 zero-based: each level-coded attribute's lowest level at 0.
            Assert.Equal(new[] { 0, 50, 100, 100, 50, 0, -0.5, 100 }, reports["Heavy"].GetAverages(UtilityConversionType.UZeroBased).Select(u => Math.Round(u, 9)));
        }

        [Fact]
        public void UtilityHistogramsBinEachLevel()
        {
            var utilities = ThreeRespondents(AttributeCodingMethod.Effects, AttributeCodingMethod.Dummy, AttributeCodingMethod.LinearTerm);
            using (var info = UtilityHistogramInfo.Create(utilities, null, new HeavySegment(), new UtilityRunRespondentWeighting(utilities)))
            {
                // Brand A: 50 (weight 1), -50 (3), 50 (2). Automatic: 3 values over 100 give a width of 50.
                Check(info.CreateAutomatic(false), Total, 0, 0, "A", new[] { -50.0, 0, 50 }, 3, 3);
                // Heavy reuses the total's edges; only r2 is in it, so its weight 3 falls in the
                // lower bin.
                Check(info.CreateAutomatic(false), "Heavy", 0, 0, "A", new[] { -50.0, 0, 50 }, 3, 0);
                // Width 40 starts at the multiple of 40 below -50.
                Check(info.CreateFixedWidth(false, 40), Total, 0, 0, "A", new[] { -80.0, -40, 0, 40, 80 }, 3, 0, 0, 3);
                // Four bins over −50..50 are 25 wide, and the end values land in the first and
                // last bins.
                Check(info.CreateFixedCount(false, 4), Total, 0, 0, "A", new[] { -50.0, -25, 0, 25, 50 }, 3, 0, 0, 3);
                // The none parameter follows Price's one row: 0 (1), 100 (3), 50 (2).
                Check(info.CreateAutomatic(false), Total, -1, -1, "None", new[] { 0.0, 50, 100 }, 1, 5);
                // Aligned, Brand's levels share bins: C is -50 (1), 50 (3), 0 (2).
                Check(info.CreateAutomatic(true), Total, 0, -1, "C", new[] { -50.0, 0, 50 }, 1, 5);
            }
        }

        /// <summary>
        /// Finds the histogram of one attribute and level in a segment and compares its edges, each
        /// bin's Min followed by the last bin's Max, and the counts of one series.
        /// </summary>
        private static void Check(Dictionary<string, UtilityHistogramInfo.SegmentHistogramSet> sets, string segment, int att, int level, string series, double[] edges, params double[] counts)
        {
            var histogram = sets[segment].AttributeHistograms.Single(h => h.Attribute == att && h.Level == level).Histogram;
            Assert.Equal(edges, histogram.Bins.Select(b => b.Min).Append(histogram.Bins.Last().Max));
            Assert.Equal(counts, histogram.Series[series]);
        }

        [Fact]
        public void UtilityBoxPlotsGiveQuartilesPerLevel()
        {
            var utilities = ThreeRespondents(AttributeCodingMethod.Single, AttributeCodingMethod.FullProfile, AttributeCodingMethod.LevelsNominal);

            // No weighting is passed, so quartiles come from the three values alone. The weights 3
            // and 2 would otherwise shift them.
            var boxes = UtilityBoxPlotInfo.Create(utilities, UtilityConversionType.Zero, null, new HeavySegment());

            // Brand B: 0, 0, -50; none: 0, 100, 50; quartiles interpolate between the sorted values.
            Assert.Equal(new[] { -50, -25, 0, 0, 0.0 }, Quartiles(boxes[Total, "Brand", "B"]));
            // An empty attribute and level label address the None parameter; Price, which has one
            // row, uses an empty level label.
            Assert.Equal(new[] { 0, 25, 50, 75, 100.0 }, Quartiles(boxes[Total, "", ""]));
            Assert.Equal(new[] { -0.5, -0.5, -0.5, -0.5, -0.5 }, Quartiles(boxes[Total, "Price", ""]));
            // Heavy holds only r2, whose Small is 50 on this scale, so all five statistics are 50.
            Assert.Equal(new[] { 50, 50, 50, 50, 50.0 }, Quartiles(boxes["Heavy", "Size", "Small"]));
        }

        private static IEnumerable<double> Quartiles(BoxPlotInfo box)
        {
            // Rounds to 9 decimals so interpolation noise does not break exact comparisons.
            return new[] { box.Minimum, box.LowerQuartile, box.Median, box.UpperQuartile, box.Maximum }.Select(v => Math.Round(v, 9));
        }

        [Fact]
        public void AttributeTablesMapMergeAndCompare()
        {
            var attributes = new Attributes();
            var model = AttributeModel.Create(attributes);
            model.SetAttributeCodingMethod(2, AttributeCodingMethod.Linear_MeanDiff);
            model.AddInteraction(0, 1);
            var relabelled = new Attributes();
            relabelled.LevelLabels[0] = new[] { "X", "Y", "Z" };

            // Takes level labels from relabelled and coding methods and interactions from model,
            // as the next three assertions show.
            var merged = relabelled.MergeModels(model);
            var other = new Attributes();
            other.LevelLabels[1] = new[] { "Small", "Mid", "Big" };
            other.LevelValues[2] = new double[] { 100, 200, 250 };
            int[] labels = null, values = null;

            Assert.Equal(new Dictionary<string, double> { { "Small", 10 }, { "Medium", 20 }, { "Large", 30 } }, attributes.GetAttributeLevelLabelValueMapping(1));
            // Takes the a-th value of attribute a's mapping: Brand's first (1), Size's second (20)
            // and Price's third (300).
            Assert.Equal(new[] { 1.0, 20, 300 }, attributes.GetAttributeLevelLabelValueMappings().Select((m, a) => m.Values.ElementAt(a)));
            Assert.Equal(new[] { "X", "Y", "Z" }, merged.GetAttributeLevelLabels(0));
            Assert.Equal(AttributeCodingMethod.Linear_MeanDiff, merged.GetAttributeCodingMethod(2));
            int a1 = -1, a2 = -1;
            merged.GetInteraction(0, ref a1, ref a2);
            Assert.Equal((1, 0, 1), (merged.InteractionCount, a1, a2));
            // Differences in Size labels (attribute 1) and Price values (attribute 2) still count
            // as compatible and are reported through the ref arrays.
            Assert.True(attributes.AreCompatible(other, ref labels, ref values));
            Assert.Equal(new[] { 1 }, labels);
            Assert.Equal(new[] { 2 }, values);
            // Giving Price two labels for its three levels makes the tables incompatible.
            other.LevelLabels[2] = new[] { "$100", "$200" };
            Assert.False(attributes.AreCompatible(other));
        }
    }
}
