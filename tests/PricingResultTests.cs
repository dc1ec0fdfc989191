/*
 * Runs small two-option conjoint simulations and checks their pricing, results and serialization
 * against hand-computed logit shares. Run builds an exercise and scenario from the shared Study
 * helpers, lets each test change them through a setup callback, and then simulates with the
 * FirstSegment segmentation. Pricing builds tables and chained user variables whose values the
 * comments work out by hand. Other tests round-trip pricing data, scenarios, design rules and
 * results through XML or streams. They also check the global ExperimentalOptions and the
 * simulation method factory. The tests share one collection with parallelization turned off,
 * because ExperimentalOptions is process-wide state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BRASATEC.Analysis.Simulation.Conjoint;
using BRASATEC.Data;
using Xunit;

namespace BRASATEC.Analysis.Simulation.Tests
{
    /// <summary>
    /// Every respondent in the total; r1 alone in "First".
    /// </summary>
    internal class FirstSegment : ISegmentationProvider
    {
        /// <summary>
        /// The two flags that GetRespSegments returns follow the order of SegmentLabels: total
        /// first, then "First".
        /// </summary>
        public int SegmentCount => 2;
        public IEnumerable<string> SegmentLabels => new[] { SegmentationProviderConstants.TotalColumnLabel, "First" };
        public bool[] GetRespSegments(string id) => new[] { true, id == "r1" };
    }

    // ExperimentalOptions is global, so these tests run alone.
    [CollectionDefinition("Experimental options", DisableParallelization = true)]
    public class ExperimentalOptionsCollection { }

    [Collection("Experimental options")]
    public class PricingResultTests
    {
        private const string Total = SegmentationProviderConstants.TotalColumnLabel;
        private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");
        /// <summary>
        /// The money objectives in report order. Assertions flatten results in this order: revenue,
        /// then cost, then profit.
        /// </summary>
        private static readonly ObjectiveFunction[] Money = { ObjectiveFunction.Revenue, ObjectiveFunction.Cost, ObjectiveFunction.Profit };

        // Logit share of an option of utility u beside one of utility 0 and the none option (0).
        private static double Share(double u) => Math.Exp(u) / (Math.Exp(u) + 2);

        /// <summary>
        /// Market size Units*2 = 1000; cost by brand A = BaseCost+Extra/2 = 50, B = BaseCost = 40;
        /// upcharge by size Medium 10, Large Extra = Markup*2 = (BaseCost/4)*2 = 20.
        /// </summary>
        private static PricingInfo Pricing(Exercise exercise)
        {
            var pricing = PricingInfo.CreateNew();
            // The cost table is keyed by attribute 0 alone, so its cells take one-level tuples.
            // Level 1 is brand A and level 2 is brand B.
            var cost = pricing.AddTable("Cost", new[] { 0 }, -1, exercise.AttributeInfo);
            cost.SetValue(new[] { 1 }, "BaseCost+Extra/2");
            cost.SetValue(new[] { 2 }, "BaseCost");
            var upcharge = pricing.AddTable("Upcharge", new[] { 1, 2 }, 2, exercise.AttributeInfo);
            upcharge.SetValue(new[] { 2 }, "10");
            upcharge.SetValue(new[] { 3 }, "Extra");
            // Variables refer to each other and are resolved through the chain: Markup = 40/4 =
            // 10, Extra = 10*2 = 20, and A's cost = 40 + 20/2 = 50.
            pricing.UserDefinedVariables["Units"] = "500";
            pricing.UserDefinedVariables[PricingInfo.MarketSizeKey] = "Units*2";
            pricing.UserDefinedVariables["BaseCost"] = "40";
            pricing.UserDefinedVariables["Markup"] = "BaseCost/4";
            pricing.UserDefinedVariables["Extra"] = "Markup*2";
            return pricing;
        }

        /// <summary>
        /// r1 (and r2 if asked) choosing between P1 = A, Medium, price and P2 = B, Large, 300; r1's
        /// utilities are 1.5 - 0.01 (price - 200) and 0.
        /// </summary>
        private static SimulationResult Run(Action<Exercise, ConjointScenario> setup, string price = "200", bool tworespondents = false)
        {
            var exercise = Study.CreateExercise(out var utilities);
            utilities.Add("r1", 1, 0, -1, 0, 0.5, 1, -0.01, 0);
            if (tworespondents)
            {
                // r2 is added only when asked for, so single-respondent tests see r1's shares in
                // every segment.
                utilities.Add("r2", 0, 1, -1, 0, 0.5, 1, -0.02, 0);
            }
            var scenario = Study.Scenario(SimulationMethod.ShareOfPreference, new[] { "A", "Medium", price }, new[] { "B", "Large", "300" });
            // The callback runs before the simulation, so pricing and settings set there take part
            // in the run.
            setup(exercise, scenario);
            // FirstSegment gives two segments: the total and one holding only r1.
            return scenario.Run(utilities, 1.0, exercise, new FirstSegment(), null, EnUs);
        }

        private static SimulationResult PricedRun(Action<PricingInfo> change = null)
        {
            return Run((exercise, scenario) =>
            {
                var pricing = Pricing(exercise);
                change?.Invoke(pricing);
                exercise.PricingInfo = pricing;
                // Share is reported first, ahead of the money objectives.
                scenario.Settings.ReportObjectives = Money.Prepend(ObjectiveFunction.Share).ToArray();
            });
        }

        [Fact]
        public void PricingTablesAndFormulasGiveRevenueCostAndProfit()
        {
            var result = PricedRun();

            Assert.True(result.Success, result.ErrorMessage);
            // Market size 1000 times the share times price 200 / 300 (upcharges left out), cost 50 / 40.
            double s1 = Share(1.5), s2 = 1 / (Math.Exp(1.5) + 2);
            Assert.Equal(1000.0, result.MarketSize);
            // Profit is the margin per unit times units: (200 - 50) * 1000 * s1 = 150000 * s1, and
            // (300 - 40) * 1000 * s2 = 260000 * s2.
            Assert.Equal(new[] { 200000 * s1, 300000 * s2, 50000 * s1, 40000 * s2, 150000 * s1, 260000 * s2 },
                Money.SelectMany(f => result.GetSimulationObjectivesBySegment(Total, f)), new Tolerance());

            // Evaluated directly on a fresh instance (A, Medium, 200), with the upcharge and then
            // without; a price check's own market size does not outlast the check.
            var exercise = Study.CreateExercise(out _);
            var pricing = Pricing(exercise);
            var values = new[] { 1.0, 20, 200 };
            double cost = 0, price = 0;
            // With the flag set the Medium upcharge is added, 200 + 10 = 210. Without it the price
            // stays 200. Cost is 50 either way.
            pricing.EvaluateSingle(values, exercise, true, EnUs, ref cost, ref price);
            Assert.Equal((50.0, 210.0), (cost, price));
            pricing.EvaluateSingle(values, exercise, false, EnUs, ref cost, ref price);
            Assert.Equal((50.0, 200.0), (cost, price));
            // The price check is given a market size of 50, yet the market size read afterwards is
            // still the formula's 1000.
            pricing.EvaluatePriceCheck(values, null, 50, exercise, EnUs);
            Assert.Equal(1000.0, pricing.EvaluateMarketSize(EnUs));
        }

        [Theory]
        [InlineData("Markup", "Extra/2", "Extra is not a recognized variable.")]
        [InlineData(PricingInfo.MarketSizeKey, "Units*Shoppers", "Shoppers is not a recognized variable.")]
        public void PricingFormulaInACycleOrWithAnUnknownNameFailsTheRun(string variable, string formula, string error)
        {
            // A cycle (Markup = Extra/2, with Extra = Markup*2) and an unknown name both fail the
            // run. Each is reported as an unrecognized variable.
            var result = PricedRun(pricing => pricing.UserDefinedVariables[variable] = formula);

            Assert.False(result.Success);
            Assert.Equal(error, result.ErrorMessage);
        }

        [Fact]
        public void PricingInfoXmlRoundTripKeepsTablesAndVariables()
        {
            var pricing = Pricing(Study.CreateExercise(out _));

            // Writes the pricing to an XML string and reads it back, both with the empty namespace
            // argument.
            var back = XmlSerializer<PricingInfo>.ReadFromString(XmlSerializer<PricingInfo>.WriteToString(pricing, ""), "");

            Assert.Equal(pricing.UserDefinedVariables, back.UserDefinedVariables);
            Assert.Equal(new[] { "Cost", "Upcharge" }, back.TableLabels);
            for (int t = 0; t < 2; t++)
            {
                IPricingTable source = pricing.GetTable(t), copy = back.GetTable(t);
                Assert.Equal((source.Type, source.PriceAttribute), (copy.Type, copy.PriceAttribute));
                Assert.Equal(source.ParticipatingAttributes, copy.ParticipatingAttributes);
                // Turns each table into "level,level=value" strings in tuple order, so cells,
                // their keys and their order are all compared.
                Func<IPricingTable, IEnumerable<string>> cells = table => Enumerable.Range(0, table.TupleCount).Select(i => string.Join(",", table.GetTuple(i)) + "=" + table.GetValue(table.GetTuple(i)));
                Assert.Equal(cells(source), cells(copy));
            }
        }

        [Fact]
        public void UserVariableDictionaryRefusesReservedNames()
        {
            var variables = PricingInfo.CreateNew().UserDefinedVariables;

            foreach (var name in new[] { "Reserved_Share_Value", "Reserved_Netted_Share_Value", "Reserved_Respcount_Value" })
            {
                // Both the indexer and Add refuse the reserved names.
                Assert.Throws<Exception>(() => variables[name] = "1");
                Assert.Throws<Exception>(() => variables.Add(name, "1"));
            }
            // A new instance starts with only the market size key, so the refused writes left
            // nothing behind.
            Assert.Equal(new[] { PricingInfo.MarketSizeKey }, variables.Keys);
        }

        [Fact]
        public void ConditionalPricesMapTheEnteredPriceOntoThePriceLevels()
        {
            var exercise = Study.CreateExercise(out var utilities);
            utilities.Add("r1", 1, 0, -1, 0, 0.5, 1, -0.01, 0);
            // Brand A is priced 150 / 250 / 350 at the three price levels; B and C 100 / 200 / 300.
            var tuples = (from brand in Enumerable.Range(1, 3) from level in Enumerable.Range(1, 3) select new[] { brand, level }).ToArray();
            var prices = tuples.Select(t => 100.0 * t[1] + (t[0] == 1 ? 50 : 0)).ToArray();
            // The price attribute is 2 and the participating attributes are 0 and 2, as the round
            // trip below confirms. Labels are the prices with "$" in front.
            var table = ConditionalPriceTable.Create(2, new[] { 0, 2 }, tuples, prices.Select(p => "$" + p).ToArray(), prices);
            ((ConditionalPriceInfo)exercise.ConditionalPriceInfo).Add(table);
            var scenario = Study.Scenario(SimulationMethod.ShareOfPreference, new[] { "A", "Medium", "350" }, new[] { "B", "Large", "300" });

            // No segmentation is passed, so results carry only the total.
            var result = scenario.Run(utilities, 1.0, exercise, null, null, EnUs);

            // A at 350 is its third price level, 300: utility 1 + 0.5 - 1 = 0.5; P2 is 0.
            Assert.True(result.Success, result.ErrorMessage);
            Assert.Empty(result.Warnings);
            // The comparison is made to six decimal places.
            Assert.Equal(Share(0.5), result.GetSimulationObjectivesBySegment(Total)[0], 6);

            var info = (ConditionalPriceInfo)exercise.ConditionalPriceInfo;
            // The deserialized info is enumerated as its tables, and exactly one is expected.
            var back = XmlSerializer<ConditionalPriceInfo>.ReadFromString(XmlSerializer<ConditionalPriceInfo>.WriteToString(info, ""), "").Single();
            Assert.Equal((true, 2), (back.Enabled, back.PriceAttribute));
            Assert.Equal(new[] { 0, 2 }, back.ParticipatingAttributes);
            Assert.Equal(table.ToList(), back.ToList());
            // A reader that keeps the indentation still loads an empty table.
            info.Add(ConditionalPriceTable.Create(1, new[] { 0, 1 }, new int[0][], new string[0], new double[0]));
            var reader = System.Xml.XmlReader.Create(new StringReader(XmlSerializer<ConditionalPriceInfo>.WriteToString(info, "")));
            // A plain XmlSerializer reading through an XmlReader must still yield the empty table
            // at index 1.
            Assert.Empty(((ConditionalPriceInfo)new System.Xml.Serialization.XmlSerializer(typeof(ConditionalPriceInfo), "").Deserialize(reader))[1]);
        }

        [Fact]
        public void ExperimentalOptionsAddIncrementalPricesAndAMalformedFileTurnsThemOff()
        {
            var file = Path.GetTempFileName();
            try
            {
                // One line uses ": " and the other a tab, and the second is in lower case with
                // "True". Both are expected to be accepted.
                File.WriteAllLines(file, new[] { "UseIncrementalPricingInSimulation: true", "useincrementalpricinginsensitivity\tTrue" });
                ExperimentalOptions.Read(file);
                Assert.True(ExperimentalOptions.UseIncrementalPricingInSimulation && ExperimentalOptions.UseIncrementalPricingInSensitivity);

                // Upcharges now add to the price: revenue 1000 * (200 + 10) * s1 and 1000 * (300 + 20) * s2.
                var revenue = PricedRun().GetSimulationObjectivesBySegment(Total, ObjectiveFunction.Revenue);
                // Upcharges now count: 1000 * (200 + 10) * s1 and 1000 * (300 + 20) * s2.
                Assert.Equal(new[] { 210000 * Share(1.5), 320000 / (Math.Exp(1.5) + 2) }, revenue, new Tolerance());

                // One value that cannot be parsed turns off both options, including the one set
                // validly.
                File.WriteAllLines(file, new[] { "UseIncrementalPricingInSimulation: true", "UseIncrementalPricingInSensitivity: maybe" });
                ExperimentalOptions.Read(file);
                Assert.False(ExperimentalOptions.UseIncrementalPricingInSimulation || ExperimentalOptions.UseIncrementalPricingInSensitivity);
            }
            finally
            {
                // Reading a file with just "off" is used to reset the global options before the
                // file is deleted, so later tests start with them off.
                File.WriteAllText(file, "off");
                ExperimentalOptions.Read(file);
                File.Delete(file);
            }
        }

        [Theory]
        [InlineData("350", SearchAlgorithm.Sensitivity, "Simulation", new[] { 0.0 })]
        [InlineData("=range(100,300),defaultvalue(200)", SearchAlgorithm.Sensitivity, "Sensitivity", new[] { 2.5, 1.5, 0.5 })]
        [InlineData("=range(100,300),defaultvalue(200)", SearchAlgorithm.Exhaustive, "Search", new[] { 2.5, 1.5, 0.5 })]
        public void SerializedResultReadsBackTheSame(string price, SearchAlgorithm algorithm, string type, double[] utilities)
        {
            // Two respondents are used, so the total and "First" segments differ in the serialized
            // data.
            var result = Run((exercise, scenario) => scenario.Settings.SearchSettings.SearchAlgorithm = algorithm, price, true);
            var stream = new MemoryStream();
            result.Serialize(stream);
            // The stream is rewound so Deserialize reads from the start.
            stream.Position = 0;

            var back = SimulationResult.Deserialize(stream);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(type, back.ResultType);
            Assert.Equal(new[] { "P1", "P2", "None" }, back.MainReportLabels);
            Assert.Equal(new[] { Total, "First" }, back.SegmentLabels);
            // Only the simulation's price 350 lies beyond the levels and is warned about.
            Assert.Equal(type == "Simulation", back.Warnings.Any());
            Assert.Equal(result.Warnings.OrderBy(w => w), back.Warnings.OrderBy(w => w));
            // Gathers all result rows into one array. A simulation has a single row, while
            // sensitivity and search have one row per tested value. Each row holds P1, P2 and
            // None.
            double[] Shares(SimulationResult r, string segment) => Enumerable.Range(0, Math.Max(1, Math.Max(r.SensitivityResultCount, r.SearchResultCount)))
                .SelectMany(k => type == "Simulation" ? r.GetSimulationObjectivesBySegment(segment)
                    : type == "Sensitivity" ? r.GetSensitivityObjectivesBySegment(k, segment) : r.GetSearchObjectivesBySegment(k, segment)).ToArray();
            Assert.Equal(Shares(result, Total), Shares(back, Total));
            Assert.Equal(Shares(result, "First"), Shares(back, "First"));
            // r1 alone, P1 at price 100 / 200 / 300 / 350 (extrapolated) has utility 2.5 / 1.5 / 0.5 / 0.
            Assert.Equal(utilities.Select(Share).OrderBy(x => x), Shares(back, "First").Where((x, i) => i % 3 == 0).OrderBy(x => x), new Tolerance());
            // A result with no summary info reads back with none.
            result.SummaryInfo.Clear();
            stream = new MemoryStream();
            result.Serialize(stream);
            stream.Position = 0;
            Assert.Empty(SimulationResult.Deserialize(stream).SummaryInfo);
        }

        [Fact]
        public void ResultsBySegmentAndObjectiveAndIndividualResults()
        {
            // The exercise is captured from the callback because GetIndividualResult needs it
            // after the run.
            Exercise exercise = null;
            var result = Run((e, scenario) =>
            {
                exercise = e;
                e.PricingInfo = Pricing(e);
                scenario.Settings.ReportObjectives = new[] { ObjectiveFunction.Share, ObjectiveFunction.Revenue };
                scenario.Settings.SaveIndividualResults = true;
            }, tworespondents: true);

            // r1: P1 1.5, P2 0; r2: P1 0 + 0.5 + 0 = 0.5, P2 1 + 1 - 0.02 * 100 = 0; None 0.
            Assert.True(result.Success, result.ErrorMessage);
            // P2 and None both have utility 0 for each respondent, so they share the same value: 1
            // / (e^u + 2) with u being P1's utility.
            double r1p2 = 1 / (Math.Exp(1.5) + 2), r2p2 = 1 / (Math.Exp(0.5) + 2);
            var total = result.GetSimulationResultsBySegment(Total);
            // The total averages r1 and r2 with equal weight.
            Assert.Equal(new[] { (Share(1.5) + Share(0.5)) / 2, (r1p2 + r2p2) / 2, (r1p2 + r2p2) / 2 }, total.Select(v => v.Value), new Tolerance());
            // Revenue leaves out None: 1000 * 200 / 300 * r1's shares.
            Assert.Equal(new[] { 200000 * Share(1.5), 300000 * r1p2 }, result.GetSimulationObjectivesBySegment("First", ObjectiveFunction.Revenue), new Tolerance());

            Assert.Equal(2, result.IndividualResultCount);
            string id = null;
            bool[] segments = null;
            Dictionary<string, ObjectivesResultItem> individual = null;
            // Index 1 is r2, the second respondent added.
            result.GetIndividualResult(1, exercise, (IPricingEvaluator)exercise.PricingInfo, EnUs, ref id, ref segments, ref individual);
            Assert.Equal("r2", id);
            // r2 is in the total but not in "First", which holds only r1.
            Assert.Equal(new[] { true, false }, segments);
            Assert.Equal(Share(0.5), individual["P1"][ObjectiveFunction.Share].Value, 9);
            Assert.Equal(200000 * Share(0.5), individual["P1"][ObjectiveFunction.Revenue].Value, 6);
            Assert.Equal(r2p2, individual["None"][ObjectiveFunction.Share].Value, 9);
        }

        [Fact]
        public void ScenarioAndDesignRulesClonedThroughXmlKeepTheirSettings()
        {
            var scenario = Study.Scenario(SimulationMethod.FirstChoice, new[] { "A", "Medium", "=range(100,300)" }, new[] { "B", "Large", "300" });
            scenario.Label = "Launch";
            scenario.IncludeNoneOption = false;
            var settings = scenario.Settings;
            settings.SaveIndividualResults = true;
            settings.Exponent = 0.5;
            settings.ReportObjectives = new[] { ObjectiveFunction.Share, ObjectiveFunction.Profit };
            settings.SearchSettings.SearchAlgorithm = SearchAlgorithm.Genetic;
            settings.SearchSettings.PopulationSize = 50;
            settings.NettedShareVariables["Both"] = new[] { "P1", "P2" };
            settings.SegmentationVariables["Region"] = new[] { "North" };
            settings.WeightingVariable = "Weight";

            // A clone gets a new ID, but its label, options and settings should match.
            var clone = scenario.Clone();

            Assert.NotEqual(scenario.ID, clone.ID);
            Assert.Equal(("Launch", false), (clone.Label, clone.IncludeNoneOption));
            Assert.Equal(scenario.Options.Select(o => o.Label + ":" + string.Join("|", o.Variables)), clone.Options.Select(o => o.Label + ":" + string.Join("|", o.Variables)));
            var copy = clone.Settings;
            Assert.Equal((SimulationMethod.FirstChoice, true, 0.5, "Weight"), (copy.SimulationMethod, copy.SaveIndividualResults, copy.Exponent, copy.WeightingVariable));
            Assert.Equal(settings.ReportObjectives, copy.ReportObjectives);
            Assert.Equal((SearchAlgorithm.Genetic, 50), (copy.SearchSettings.SearchAlgorithm, copy.SearchSettings.PopulationSize));
            Assert.Equal(settings.NettedShareVariables, copy.NettedShareVariables);
            Assert.Equal(settings.SegmentationVariables, copy.SegmentationVariables);

            // Levels of attribute 1 map to sets of conditional attributes. The sorted collections
            // must round-trip with equal contents.
            var rule = new AlternativeSpecificRule { PrimaryAttribute = 1, ConditionalAttsByLevel = new SortedDictionary<int, SortedSet<int>> { { 1, new SortedSet<int> { 2, 3 } }, { 2, new SortedSet<int> { 3 } } } };
            var rulecopy = XmlSerializer<AlternativeSpecificRule>.ReadFromString(XmlSerializer<AlternativeSpecificRule>.WriteToString(rule, ""), "");
            Assert.Equal(1, rulecopy.PrimaryAttribute);
            Assert.Equal(rule.ConditionalAttsByLevel, rulecopy.ConditionalAttsByLevel);

            // NullLevelByAttribute is filled through a collection initializer on the existing
            // property, mapping attribute to null level.
            var nulllevels = new NullLevelProhibitionInfo { Enforce = true, Minimum = 1, Maximum = 2, NullLevelByAttribute = { { 0, 3 }, { 1, 1 } } };
            var nullcopy = XmlSerializer<NullLevelProhibitionInfo>.ReadFromString(XmlSerializer<NullLevelProhibitionInfo>.WriteToString(nulllevels, ""), "");
            Assert.Equal((true, 1, 2), (nullcopy.Enforce, nullcopy.Minimum, nullcopy.Maximum));
            Assert.Equal(nulllevels.NullLevelByAttribute, nullcopy.NullLevelByAttribute);
        }

        [Fact]
        public void SimulationMethodFactoryNamesAndRules()
        {
            var exercise = Study.CreateExercise(out var utilities);
            var methods = SimulationMethodFactory.AvailableMethods.ToArray();

            // The flag arrays below follow this method order.
            Assert.Equal(new[] { "Randomized First Choice", "Share of Preference", "First Choice", "Purchase Likelihood", "Total Utility" }, SimulationMethodFactory.AvailableMethodNames);
            Assert.Equal(new[] { true, true, true, true, false }, methods.Select(m => m.AllowsPricing()));
            Assert.Equal(new[] { true, true, false, false, false }, methods.Select(m => m.AllowsExponent()));
            Assert.Equal(new[] { false, true, true, true, true }, methods.Select(m => m.AllowsExtrapolation()));
            Assert.Equal(new[] { true, true, true, false, false }, methods.Select(m => m.RequiresStaticOption(false)));
            // With the argument true, no method requires a static option.
            Assert.DoesNotContain(true, methods.Select(m => m.RequiresStaticOption(true)));
            Assert.Equal(new[] { "Shares of Preference", "Shares of Preference", "Shares of Preference", "Purchase Likelihood", "Total Utility" }, methods.Select(m => m.ToReportTitle()));
            // Passing false gives the singular title.
            Assert.Equal("Share of Preference", SimulationMethod.FirstChoice.ToReportTitle(false));
            foreach (var m in methods)
            {
                // Each created method must report the same type and flags as the enum's extension
                // methods.
                var method = SimulationMethodFactory.Create(m, exercise, utilities.Model, true, new ConjointScenarioSettings());
                Assert.Equal((m, m.AllowsExponent(), m.AllowsExtrapolation()), (method.Type, method.AllowsExponent(), method.AllowsExtrapolation()));
            }
        }

        /// <summary>
        /// A relative tolerance of 1e-6, with a floor of 1. For example 200000 * s1 may be off by
        /// about 0.2 * s1. Every hash code is 0, so Equals alone decides.
        /// </summary>
        private class Tolerance : IEqualityComparer<double>
        {
            public bool Equals(double x, double y) => Math.Abs(x - y) < 1e-6 * Math.Max(1, Math.Abs(x));
            public int GetHashCode(double obj) => 0;
        }
    }
}
