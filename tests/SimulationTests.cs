/*
 * Runs the conjoint simulator end to end on the small study built in Study, and checks its shares
 * against values worked out by hand. Each test builds an exercise and utility records, then builds
 * a scenario whose options are rows of cell texts. It calls Run and compares the objectives for a
 * segment with values computed by the helpers at the top (logit, logistic and mean), to six
 * decimal places. Settings are changed on the scenario or the exercise before Run. Failures and
 * warnings are read from ErrorMessage and Warnings on the result, not from exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BRASATEC.Analysis.Simulation.Conjoint;
using BRASATEC.Data;
using Xunit;

namespace BRASATEC.Analysis.Simulation.Tests
{
    public class SimulationTests
    {
        /// <summary>
        /// Label of the all-respondents segment; Shares uses it as the default segment, and it is
        /// the key for the total in SegmentWeights.
        /// </summary>
        private const string Total = SegmentationProviderConstants.TotalColumnLabel;
        /// <summary>
        /// A fixed culture passed to every Run and provider, so the results do not depend on the
        /// test machine's culture settings.
        /// </summary>
        private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

        // Option P1 is A, Medium, $200 and P2 is B, Large, $300, so the utilities are
        // r1: P1 1 + 0.5 + 0 = 1.5, P2 0 + 1 - 0.01 * 100 = 0, None 0;
        // r2: P1 0 + 0 + 0 = 0,     P2 1 + 1 - 1 = 1,            None -1.
        private static readonly string[] P1 = { "A", "Medium", "200" };
        private static readonly string[] P2 = { "B", "Large", "300" };

        /// <summary>
        /// The eight values follow the model order: Brand A, B, C; Size Small, Medium, Large; the
        /// Price slope; None. r1 therefore has A 1, Medium 0.5, Large 1 and a price slope of -0.01
        /// per dollar.
        /// </summary>
        private static Exercise OneRespondent(out StudyUtilities utilities)
        {
            var exercise = Study.CreateExercise(out utilities);
            utilities.Add("r1", 1, 0, -1, 0, 0.5, 1, -0.01, 0);
            return exercise;
        }

        /// <summary>
        /// r2 differs from r1 in preferring brand B (1 against A's 0) and in a none utility of -1,
        /// so the two respondents pick different options.
        /// </summary>
        private static Exercise TwoRespondents(out StudyUtilities utilities)
        {
            var exercise = OneRespondent(out utilities);
            utilities.Add("r2", 0, 1, 0, 0, 0, 1, -0.01, -1);
            return exercise;
        }

        /// <summary>
        /// Asserts success first, with ErrorMessage as the failure text, so a failed run reports
        /// its reason instead of a null or empty array.
        /// </summary>
        private static double[] Shares(SimulationResult result, string segment = Total)
        {
            Assert.True(result.Success, result.ErrorMessage);
            return result.GetSimulationObjectivesBySegment(segment);
        }

        /// <summary>
        /// Softmax of the utilities: e^x divided by the sum of e^u. For example, (1.5, 0, 0) gives
        /// e^1.5 / (e^1.5 + 2) ≈ 0.69 for the first entry.
        /// </summary>
        private static double[] Logit(params double[] u) => u.Select(x => Math.Exp(x) / u.Sum(Math.Exp)).ToArray();

        /// <summary>
        /// Element-wise average of two equally long arrays, one per respondent, matching an
        /// unweighted two-respondent total.
        /// </summary>
        private static double[] Mean(double[] a, double[] b) => a.Select((x, i) => (x + b[i]) / 2).ToArray();

        private static double Logistic(double u) => 1 / (1 + Math.Exp(-u));

        /// <summary>
        /// Checks the length first, so a missing or extra option fails clearly rather than as an
        /// index error.
        /// </summary>
        private static void Equal(double[] expected, double[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
                Assert.Equal(expected[i], actual[i], 6);
        }

        [Fact]
        public void EachMethodAppliesItsRuleToEveryRespondentAndAverages()
        {
            var exercise = TwoRespondents(out var utilities);
            var expected = new Dictionary<SimulationMethod, double[]>
            {
                // The logit of each respondent's utilities, then the mean.
                [SimulationMethod.ShareOfPreference] = Mean(Logit(1.5, 0, 0), Logit(0, 1, -1)),
                // r1 picks P1, r2 picks P2.
                [SimulationMethod.FirstChoice] = new[] { 0.5, 0.5, 0 },
                // Each option on its own: 1 / (1 + e^-u).
                [SimulationMethod.PurchaseLikelihood] = Mean(new[] { Logistic(1.5), 0.5, 0.5 }, new[] { 0.5, Logistic(1), Logistic(-1) }),
                // The mean utilities: (1.5 + 0) / 2, (0 + 1) / 2, (0 - 1) / 2.
                [SimulationMethod.TotalUtility] = new[] { 0.75, 0.5, -0.5 }
            };

            foreach (var method in expected.Keys)
            {
                // Exponent 1.0 leaves the utilities unscaled; null segmentation and weighting mean
                // every respondent counts once in the total segment only.
                var shares = Shares(Study.Scenario(method, P1, P2).Run(utilities, 1.0, exercise, null, null, EnUs));
                Equal(expected[method], shares);
                // Only these two methods produce shares; purchase likelihoods and mean utilities
                // need not sum to 1.
                if (method.IsOneOf(SimulationMethod.ShareOfPreference, SimulationMethod.FirstChoice))
                    Assert.Equal(1, shares.Sum(), 6);
            }
        }

        [Fact]
        public void RandomizedFirstChoiceAddsAttributeErrorToFirstChoice()
        {
            var exercise = OneRespondent(out var utilities);
            // Fixes the iteration count at 20000 per respondent, so the random error averages out
            // and the range checks below hold.
            double[] Run(SimulationMethod method, params string[][] options)
            {
                var scenario = Study.Scenario(method, options);
                scenario.Settings.RFCSettings.AutoComputeIterations = false;
                scenario.Settings.RFCSettings.IterationsPerRespondent = 20000;
                return Shares(scenario.Run(utilities, 1.0, exercise, null, null, EnUs));
            }

            var rfc = Run(SimulationMethod.RandomizedFirstChoice, P1, P2);
            var sop = Run(SimulationMethod.ShareOfPreference, P1, P2);

            // The draws are seeded by the respondent, so the same settings give the same shares.
            Assert.Equal(rfc, Run(SimulationMethod.RandomizedFirstChoice, P1, P2));
            // Only four places, because the shares come from a finite number of random draws.
            Assert.Equal(1, rfc.Sum(), 4);
            // First choice gives P1 (utility 1.5) everything; the error moves P1 towards its
            // logit share, and gives P2 and None (utility 0) some share.
            Assert.InRange(rfc[0], sop[0], 1);
            // The lower bound of 0.01 shows that the error gave P2 any share at all; the upper
            // bound keeps it below P1, whose utility is higher.
            Assert.InRange(rfc[1], 0.01, rfc[0]);
            Assert.InRange(rfc[2], 0.01, rfc[0]);
            // A copy of P1 gets the same error as P1, so the two split P1's share.
            var copy = Run(SimulationMethod.RandomizedFirstChoice, P1, P1, P2);
            // With four options, P1's share is expected to split evenly between the two identical
            // rows, while P2 and None keep their shares unchanged.
            Equal(new[] { rfc[0] / 2, rfc[0] / 2, rfc[1], rfc[2] }, copy);
        }

        [Fact]
        public void AggregateUtilitiesAreSimulatedAsOneRespondent()
        {
            var exercise = OneRespondent(out var utilities);
            // Records[0] (r1) serves as the aggregate utility vector, so the expected shares are
            // r1's logit.
            utilities.UtilityType = UtilityType.Aggregate;

            var result = Study.Scenario(SimulationMethod.ShareOfPreference, P1, P2).Run(utilities, 1.0, exercise, null, null, EnUs);

            Equal(Logit(1.5, 0, 0), Shares(result));
            Assert.Equal(UtilityType.Aggregate, result.UtilityType);
        }

        [Fact]
        public void ExponentScalesTheUtilitiesOfShareOfPreference()
        {
            var exercise = OneRespondent(out var utilities);

            // An exponent of 2.0 multiplies every utility before the logit, which makes the shares
            // sharper.
            var result = Study.Scenario(SimulationMethod.ShareOfPreference, P1, P2).Run(utilities, 2.0, exercise, null, null, EnUs);

            // 2 * (1.5, 0, 0)
            Equal(Logit(3, 0, 0), Shares(result));
            // The run is expected to echo the exponent it used into SummaryInfo under the key
            // "Exponent".
            Assert.Equal(2.0, result.SummaryInfo["Exponent"]);
        }

        /// <summary>
        /// r1 is a man with weight 3, r2 a woman with weight 1.
        /// </summary>
        private class Demographics : IDemographicProvider
        {
            /// <summary>
            /// Gender is categorical, coded "1" for Male and "2" for Female. Weight is continuous,
            /// so it has no categories.
            /// </summary>
            public IEnumerable<DemographicVariable> DemographicVariables { get; } = new[]
            {
                new DemographicVariable
                {
                    Label = "Gender", VariableType = VariableDataType.Categorical,
                    Categories = new[] { new DemographicCategory { Label = "Male", Value = "1" }, new DemographicCategory { Label = "Female", Value = "2" } }
                },
                new DemographicVariable { Label = "Weight", VariableType = VariableDataType.Continuous, Categories = new DemographicCategory[0] }
            };

            /// <summary>
            /// Any ID other than "r1" is answered as a woman with weight 3's counterpart of 1,
            /// which covers r2.
            /// </summary>
            public Dictionary<string, string> GetRespondent(string id) => new Dictionary<string, string>
            {
                { "Gender", id == "r1" ? "1" : "2" }, { "Weight", id == "r1" ? "3" : "1" }
            };
        }

        [Fact]
        public void SegmentsAndWeightsSplitAndWeightTheRespondents()
        {
            var exercise = TwoRespondents(out var utilities);
            var demographics = new Demographics();
            // One segment per listed Gender category, alongside the total segment.
            var segments = SegmentationProvider.Create(demographics, new Dictionary<string, string[]> { { "Gender", new[] { "Male", "Female" } } }, EnUs);
            // Respondent weights are read from the Weight variable, so r1 counts three times as
            // much as r2.
            var weighting = RespondentWeightingProvider.Create(demographics, "Weight", EnUs);

            var result = Study.Scenario(SimulationMethod.FirstChoice, P1, P2).Run(utilities, 1.0, exercise, segments, weighting, EnUs);

            // r1 (weight 3) picks P1 and r2 (weight 1) picks P2: 3/4 and 1/4 in total.
            Equal(new[] { 0.75, 0.25, 0 }, Shares(result));
            Equal(new[] { 1.0, 0, 0 }, Shares(result, "Male"));
            Equal(new[] { 0, 1.0, 0 }, Shares(result, "Female"));
            // The total weight is 3 + 1 = 4. Each segment's shares are divided by its own weight:
            // Male holds only r1, so P1 gets 3 / 3 = 1.
            Assert.Equal(4, result.SegmentWeights[Total]);
            Assert.True(result.UsingRespondentWeights);
        }

        [Fact]
        public void NettedShareSumsItsOptionsAndReplacesThemInTheReport()
        {
            var exercise = OneRespondent(out var utilities);
            // P3 is C, Small, $100: -1 + 0 - 0.01 * -100 = 0.
            var scenario = Study.Scenario(SimulationMethod.ShareOfPreference, P1, P2, new[] { "C", "Small", "100" });
            // The key is the net's report label, and the values are the option labels it sums.
            scenario.Settings.NettedShareVariables["P1+P2"] = new[] { "P1", "P2" };

            var result = scenario.Run(utilities, 1.0, exercise, null, null, EnUs);

            var logit = Logit(1.5, 0, 0, 0);
            // Netted options leave the report, and the net takes a place after the options that
            // are left but before None.
            Assert.Equal(new[] { "P3", "P1+P2", "None" }, result.MainReportLabels);
            Equal(new[] { logit[2], logit[0] + logit[1], logit[3] }, Shares(result));

            // Nested nets: P1 and P2 are in both, and each option leaves the report once. P4 is A, Small, $200: 1.
            scenario = Study.Scenario(SimulationMethod.ShareOfPreference, P1, P2, new[] { "C", "Small", "100" }, new[] { "A", "Small", "200" });
            // Both nets contain P1 and P2, yet each of those options is removed from the report
            // only once.
            scenario.Settings.NettedShareVariables["N12"] = new[] { "P1", "P2" };
            scenario.Settings.NettedShareVariables["N123"] = new[] { "P1", "P2", "P3" };

            result = scenario.Run(utilities, 1.0, exercise, null, null, EnUs);

            // P1 to P4, then None, for r1: 1.5, 0, 0, 1 and 0.
            logit = Logit(1.5, 0, 0, 1, 0);
            Assert.Equal(new[] { "P4", "N12", "N123", "None" }, result.MainReportLabels);
            Equal(new[] { logit[3], logit[0] + logit[1], logit[0] + logit[1] + logit[2], logit[4] }, Shares(result));
        }

        [Fact]
        public void ExternalEffectsAdjustTheShares()
        {
            var exercise = OneRespondent(out var utilities);
            // Builds a fresh scenario for each case, so settings from one case do not carry into
            // the next.
            double[] Run(Action<ExternalEffectsSettings> set)
            {
                var scenario = Study.Scenario(SimulationMethod.ShareOfPreference, P1, P2);
                set(scenario.Settings.ExternalEffectsSettings);
                return Shares(scenario.Run(utilities, 1.0, exercise, null, null, EnUs));
            }

            // Multipliers (2, 1, 1) on the shares e^1.5 : 1 : 1, then renormalised.
            var e = Math.Exp(1.5);
            // Expected: 2e / (2e + 2) for P1 and 1 / (2e + 2) each for P2 and None, with e =
            // e^1.5.
            Equal(new[] { 2 * e, 1, 1 }.Select(x => x / (2 * e + 2)).ToArray(), Run(x =>
            {
                x.UseShareAdjustment = true;
                x.ShareAdjustmentMethod = ShareAdjustmentMethod.Multiplier;
                x.MultiplierAdjustments = new[] { 2.0, 1, 1 };
            }));
            // ln 2 added to P2's utility; None has no adjustment and keeps its own.
            Equal(Logit(1.5, Math.Log(2), 0), Run(x =>
            {
                x.UseShareAdjustment = true;
                // One adjustment per product (P1 and P2), added to the utility before the logit;
                // None has no entry.
                x.UtilityAdjustments = new[] { 0, Math.Log(2) };
            }));
            // r1 does not know P1, which leaves P2 and None.
            Equal(new[] { 0, 0.5, 0.5 }, Run(x =>
            {
                x.UseProductAwareness = true;
                // Awareness is keyed by respondent ID, with one flag per product in option order.
                x.RespondentProductAwareness["r1"] = new[] { false, true };
            }));
            // Every store has P1 and None but never P2.
            Equal(new[] { e / (e + 1), 0, 1 / (e + 1) }, Run(x =>
            {
                x.UseMultistore = true;
                // Availability is given per product as a fraction; 0 removes P2 from every store,
                // which leaves P1 against None.
                x.MultiStoreSettings.MarginalProductAvailability = new[] { 1f, 0f };
            }));
        }

        [Fact]
        public void ExtrapolatedLevelFollowsTheLineOfTheLastTwoLevels()
        {
            var exercise = OneRespondent(out var utilities);
            var extrapolated = new[] { "A", "40", "200" };

            var result = Study.Scenario(SimulationMethod.ShareOfPreference, extrapolated, P2).Run(utilities, 1.0, exercise, null, null, EnUs);

            // Size 40 is level 4: Large 1 + (1 - 0.5), so P1 has 1 + 1.5 + 0.
            Equal(Logit(2.5, 0, 0), Shares(result));
            // The extrapolation is not an error for share of preference, only a warning.
            Assert.Contains(result.Warnings, w => w.Contains("extrapolated value"));
            // The same extrapolated option under randomized first choice is expected to fail the
            // run instead.
            result = Study.Scenario(SimulationMethod.RandomizedFirstChoice, extrapolated, P2).Run(utilities, 1.0, exercise, null, null, EnUs);
            Assert.EndsWith("does not allow extrapolation.", result.ErrorMessage);
        }

        [Fact]
        public void RunReportsBadInputAsAFailureOrAWarning()
        {
            // Built without OneRespondent, so the record added next can have only seven values.
            var exercise = Study.CreateExercise(out var utilities);
            // No none value: seven utilities where the model expects eight.
            utilities.Add("r1", 1, 0, -1, 0, 0.5, 1, -0.01);
            var result = Study.Scenario(SimulationMethod.ShareOfPreference, P1).Run(utilities, 1.0, exercise, null, null, EnUs);
            Assert.Equal("The utility count does not match the attribute table.", result.ErrorMessage);

            exercise = OneRespondent(out utilities);
            // No option rows at all.
            result = Study.Scenario(SimulationMethod.ShareOfPreference).Run(utilities, 1.0, exercise, null, null, EnUs);
            Assert.Equal("The scenario has no defined options or products.", result.ErrorMessage);

            // A with Large is prohibited; Size only applies to brand A (level 1).
            var prohibition = new ProhibitedCombination
            {
                Concepts = new[] { new[] { new ProhibitedCombination.AttributeLevelPair { Attribute = 1, Level = 1 }, new ProhibitedCombination.AttributeLevelPair { Attribute = 2, Level = 3 } } }
            };
            // Brand is attribute 1 and its level 1 is A; A's level maps to the set of attributes
            // (here 2, Size) that apply only when A is chosen. Numbering starts at 1, as the
            // prohibition above also shows.
            var rule = new AlternativeSpecificRule { PrimaryAttribute = 1, ConditionalAttsByLevel = new SortedDictionary<int, SortedSet<int>> { { 1, new SortedSet<int> { 2 } } } };
            // Each case breaks one constraint: A with Large is prohibited, and B with a Size level
            // breaks the alternative-specific rule. Words is the text expected in the warning or
            // error.
            var cases = new[]
            {
                (Info: DesignConstraintInfo.Create(prohibinfo: new ProhibitedCombinationInfo { prohibition }), Option: new[] { "A", "Large", "200" }, Words: "prohibited combinations"),
                (Info: DesignConstraintInfo.Create(altspecinfo: new AlternativeSpecificRuleInfo { rule }), Option: new[] { "B", "Medium", "200" }, Words: "alternative-specific rules")
            };
            // A separately built copy, its concept in another order, is the same prohibition in hashed sets.
            var copy = new ProhibitedCombination { Concepts = new[] { prohibition[0].Reverse().ToArray() } };
            // Equality of ProhibitedCombination ignores the order of pairs within a concept.
            Assert.Single(new HashSet<ProhibitedCombination> { prohibition, copy });
            // The prohibition itself serves as the equality comparer for concept arrays, so the
            // reversed concept also counts as a duplicate.
            Assert.Single(new HashSet<ProhibitedCombination.AttributeLevelPair[]>(new[] { prohibition[0], copy[0] }, prohibition));
            foreach (var c in cases)
            {
                // The same exercise is reused across cases, so each case replaces the constraint
                // info before running.
                exercise.DesignConstraintInfo = c.Info;
                // Removing the key restores the default behaviour left by the previous case, under
                // which a broken constraint is only a warning.
                exercise.AdditionalSettings.Remove("ShowErrorForProhibitions");
                result = Study.Scenario(SimulationMethod.ShareOfPreference, c.Option).Run(utilities, 1.0, exercise, null, null, EnUs);
                Assert.True(result.Success, result.ErrorMessage);
                Assert.Contains(result.Warnings, w => w.Contains(c.Words));

                // With this setting, the same option is expected to make the run fail, with the
                // constraint named in the error.
                exercise.AdditionalSettings["ShowErrorForProhibitions"] = "true";
                result = Study.Scenario(SimulationMethod.ShareOfPreference, c.Option).Run(utilities, 1.0, exercise, null, null, EnUs);
                Assert.False(result.Success);
                Assert.Contains(c.Words, result.ErrorMessage);
            }
            // Brand A with Size left N/A breaks the rule the other way, which is only a warning.
            result = Study.Scenario(SimulationMethod.ShareOfPreference, new[] { "A", "N/A", "200" }).Run(utilities, 1.0, exercise, null, null, EnUs);
            Assert.Contains(result.Warnings, w => w.Contains("marked N/A"));
        }

        [Fact]
        public void SolverFindsThePriceThatGivesTheTargetShare()
        {
            var exercise = OneRespondent(out var utilities);

            // The price cell holds a formula, which asks the solver to find the price that gives
            // this option a 50% share.
            var result = Study.Scenario(SimulationMethod.ShareOfPreference, new[] { "A", "Medium", "=SolveForShare(50)" }, P2).Run(utilities, 1.0, exercise, null, null, EnUs);

            // P1 has half of the share when e^u = e^0 + e^0, so u = ln 2 = 1.5 - 0.01 * (price - 200).
            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal("Solver", result.ResultType);
            // Product 0 is the first option, and attribute 2 is Price.
            Assert.Equal((0, 2), (result.SolverProduct, result.SolverAttribute));
            // ln 2 ≈ 0.6931, so price - 200 = (1.5 - 0.6931) / 0.01 ≈ 80.69, giving about $280.69.
            Assert.InRange(result.SolverValue, 280.68, 280.69);
            Assert.Equal(0.5, Shares(result)[0], 4);

            // At $100 P1 has e^2.5 / (e^2.5 + 2) = 86%, its most.
            result = Study.Scenario(SimulationMethod.ShareOfPreference, new[] { "A", "Medium", "=SolveForShare(95)" }, P2).Run(utilities, 1.0, exercise, null, null, EnUs);
            // A target of 95% is above the 86% reachable at the lowest price, so no value is
            // found.
            Assert.StartsWith("Could not find a value that produces the desired share.", result.ErrorMessage);
        }
    }
}
