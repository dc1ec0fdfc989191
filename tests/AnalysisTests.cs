/*
 * Checks that runs over ranged options (sensitivity steps and exhaustive, grid and genetic
 * searches) give the results that plain simulations predict when each combination is simulated by
 * brute force. Every test starts from a fresh exercise with one respondent and a Size-keyed Cost
 * table built by CreateExercise. Ranged then makes a share-of-preference scenario with a small
 * search, and the test runs it in en-US. Outcomes are compared with Simulate or with shares worked
 * by hand. Further tests cover summary keys under parallel thread-pool work, domination ranks,
 * custom and targeted starting populations, unsupported algorithms and cancellation through a
 * meter that always cancels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using BRASATEC.Analysis.Simulation.Conjoint;
using BRASATEC.Application;
using Xunit;

namespace BRASATEC.Analysis.Simulation.Tests
{
    /// <summary>
    /// Range scenarios through ScenarioAnalysis.Run: sensitivity analyses and searches. One respondent
    /// (Brand A 1, B 0; Size Small 0, Medium 0.5, Large 1; Price -0.01 per unit over 200; None 0) faces
    /// P2 = B, Large, $300 (utility 0); costs by Size are 50, 100, 150 and the market size is 1.
    /// </summary>
    public class AnalysisTests
    {
        /// <summary>
        /// Culture handed to every run and to option value conversion, so results do not depend on
        /// the culture of the machine running the tests.
        /// </summary>
        private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");
        /// <summary>
        /// Segment label under which every result here is read; no segmentation provider is passed,
        /// so only this segment is asked for.
        /// </summary>
        private const string Total = SegmentationProviderConstants.TotalColumnLabel;
        /// <summary>
        /// Fixed P2 cells shared by the searches: brand B, Large, $300. For r1 this gives 0 + 1 +
        /// (300 − 200) × −0.01 = 0.
        /// </summary>
        private static readonly string[] Rival = { "B", "Large", "300" };
        /// <summary>
        /// Cost per Size level, indexed by level minus one. It fills the Cost table and is also
        /// used directly in the brute-force profit and unit-cost checks.
        /// </summary>
        private static readonly double[] Costs = { 50, 100, 150 };

        private static Exercise CreateExercise(out StudyUtilities utilities)
        {
            var exercise = Study.CreateExercise(out utilities);
            // The eight values follow the summary's order: three brands, three sizes, the price
            // slope and None. The −1 is the third brand, C, which the 1-3 brand ranges reach.
            utilities.Add("r1", 1, 0, -1, 0, 0.5, 1, -0.01, 0);
            var pricing = PricingInfo.CreateNew();
            // The table is keyed by attribute 1 alone, so each of the three Size levels gets one
            // cost. Writing the costs with the invariant culture keeps "50", "100" and "150" free
            // of locale formatting.
            var cost = pricing.AddTable("Cost", new[] { 1 }, -1, exercise.AttributeInfo);
            for (int level = 1; level <= 3; level++)
                cost.SetValue(new[] { level }, Costs[level - 1].ToString(CultureInfo.InvariantCulture));
            exercise.PricingInfo = pricing;
            return exercise;
        }

        /// <summary>
        /// Every ranged scenario comes from here with a random, not targeted, initial population of
        /// 4 and at most 3 generations. Tests that need a targeted population or other limits set
        /// them after the call.
        /// </summary>
        private static ConjointScenario Ranged(SearchAlgorithm algorithm, params string[][] options)
        {
            var scenario = Study.Scenario(SimulationMethod.ShareOfPreference, options);
            scenario.Settings.SearchSettings.SearchAlgorithm = algorithm;
            scenario.Settings.SearchSettings.UseTargetedInitialPopulation = false;
            scenario.Settings.SearchSettings.PopulationSize = 4;
            scenario.Settings.SearchSettings.MaxGenerations = 3;
            return scenario;
        }

        /// <summary>Shares (options, then None) of a plain simulation of the given cells.</summary>
        private static double[] Simulate(Exercise exercise, StudyUtilities utilities, params string[][] options)
        {
            // Null segmentation and weighting arguments give the total segment only. The assertion
            // surfaces a failed run with its message instead of an empty share array.
            var result = Study.Scenario(SimulationMethod.ShareOfPreference, options).Run(utilities, 1.0, exercise, null, null, EnUs);
            Assert.True(result.Success, result.ErrorMessage);
            return result.GetSimulationObjectivesBySegment(Total);
        }

        /// <summary>
        /// Formats numbers the way option cells are written, e.g. 20 becomes "20" and 250 becomes
        /// "250".
        /// </summary>
        private static string Cell(double value) => value.ToString(CultureInfo.InvariantCulture);

        [Theory]
        [InlineData(SensitivityMethod.Sequential, "1-3", "=range(100,300),defaultvalue(200)", "300", 6)]    // 3 brands + 3 prices
        [InlineData(SensitivityMethod.Parallel, "A", "=range(100,300),defaultvalue(200)", "=range(100,300)", 3)]   // both prices together
        [InlineData(SensitivityMethod.Exhaustive, "1-3", "=range(100,300),defaultvalue(200)", "300", 9)]   // 3 brands x 3 prices
        public void SensitivityGivesOneResultPerValue(SensitivityMethod method, string brand, string price, string rivalprice, int count)
        {
            var exercise = CreateExercise(out var utilities);
            var scenario = Ranged(SearchAlgorithm.Sensitivity, new[] { brand, "Medium", price }, new[] { "B", "Large", rivalprice });
            scenario.Settings.SearchSettings.SensitivityMethod = method;

            var result = scenario.Run(utilities, 1.0, exercise, null, null, EnUs);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(count, result.SensitivityResultCount);
            // The first step is Brand A, Medium: Sequential keeps the default $200 (utility 1.5 against
            // P2's 0 and None's 0); Exhaustive takes $100 (2.5); Parallel takes $100 for P2 too (2.5 against 2).
            double expected = method == SensitivityMethod.Sequential ? Math.Exp(1.5) / (Math.Exp(1.5) + 2)
                : method == SensitivityMethod.Exhaustive ? Math.Exp(2.5) / (Math.Exp(2.5) + 2) : Math.Exp(2.5) / (Math.Exp(2.5) + Math.Exp(2) + 1);
            Assert.Equal(expected, result.GetSensitivityObjectivesBySegment(0, Total)[0], 9);
            // Every step gives the shares of a plain simulation of its values, other ranges at their defaults.
            var defaults = scenario.Options.Select(o => o.ToOptionValues(exercise, EnUs).Select(v => v.Value ?? v.Default.Value).ToArray()).ToArray();
            for (int i = 0; i < count; i++)
            {
                // Each step copies the rows so that one step's overrides do not carry into the
                // next step's cells.
                var cells = defaults.Select(o => o.ToArray()).ToArray();
                foreach (var step in result.GetSensitivityRunInfo(i).OptionVariableValues)
                    cells[step.Option][step.Variable] = step.Value;
                var plain = Simulate(exercise, utilities, cells.Select(o => o.Select(Cell).ToArray()).ToArray());
                // Shares are compared in full, options and then None, within the 1e-9 tolerance of
                // DoubleComparer.
                Assert.Equal(plain, result.GetSensitivityObjectivesBySegment(i, Total), new DoubleComparer());
            }
        }

        /// <summary>
        /// Treats doubles within 1e-9 as equal. GetHashCode returns 0 for every value, because
        /// values that compare equal must share a hash and a tolerance can't be hashed exactly.
        /// </summary>
        private class DoubleComparer : IEqualityComparer<double>
        {
            public bool Equals(double x, double y) => Math.Abs(x - y) < 1e-9;
            public int GetHashCode(double obj) => 0;
        }

        [Theory]
        [InlineData(SearchAlgorithm.Exhaustive, ObjectiveFunction.Share)]
        [InlineData(SearchAlgorithm.Exhaustive, ObjectiveFunction.Revenue)]
        [InlineData(SearchAlgorithm.Exhaustive, ObjectiveFunction.Profit)]
        [InlineData(SearchAlgorithm.Grid, ObjectiveFunction.Profit)]
        [InlineData(SearchAlgorithm.Genetic, ObjectiveFunction.Profit)]
        [InlineData(SearchAlgorithm.Grid, ObjectiveFunction.Revenue, "0.6")]
        [InlineData(SearchAlgorithm.Exhaustive, ObjectiveFunction.Revenue, null, "120")]
        public void SearchFindsTheBestCombination(SearchAlgorithm algorithm, ObjectiveFunction objective, string minimumshare = null, string maximumunitcost = null)
        {
            var exercise = CreateExercise(out var utilities);
            // P1 keeps brand A and varies Size over 10-30 and price over 100, 200 and 300. These
            // are the 3 × 3 combinations that the brute force below enumerates.
            var scenario = Ranged(algorithm, new[] { "A", "10-30", "=range(100,300,100)" }, Rival);
            scenario.Settings.SearchSettings.Objectives = new[] { objective };
            if (minimumshare != null)
                scenario.Settings.SearchSettings.ObjectiveLimits = new[] { new SearchEngineSettings.ObjectiveLimit { Objective = ObjectiveFunction.Share, Minimum = minimumshare } };
            if (maximumunitcost != null)
            {
                // A with Large is prohibited but kept in the search; the unit cost limit still leaves Large out.
                scenario.Settings.SearchSettings.ObjectiveLimits = new[] { new SearchEngineSettings.ObjectiveLimit { Objective = ObjectiveFunction.Cost, PerUnit = true, Maximum = maximumunitcost } };
                // Attribute and level numbers here start at 1: attribute 1, level 1 is Brand A,
                // and attribute 2, level 3 is Size Large.
                var pair = new[] { new ProhibitedCombination.AttributeLevelPair { Attribute = 1, Level = 1 }, new ProhibitedCombination.AttributeLevelPair { Attribute = 2, Level = 3 } };
                exercise.DesignConstraintInfo = DesignConstraintInfo.Create(prohibinfo: new ProhibitedCombinationInfo { new ProhibitedCombination { Concepts = new[] { pair } } });
                exercise.AdditionalSettings["ExcludeProhibitionsFromSearch"] = "false";
            }

            var result = scenario.Run(utilities, 1.0, exercise, null, null, EnUs);

            Assert.True(result.Success, result.ErrorMessage);
            // Brute force over the 9 sizes and prices: share, price x share, or (price - cost) x share.
            // Share peaks at Large, $100 (0.909); revenue at Large, $300 (0.576 x 300 = 172.8); profit at
            // Medium, $300 (0.452 x 200 = 90.4). With shares of at least 0.6, revenue peaks at Large, $200
            // (157.4); with unit costs of at most 120, at Medium, $200 (138.2).
            var best = (from size in new[] { 0, 1, 2 }
                        from price in new[] { 100.0, 200.0, 300.0 }
                        let share = Simulate(exercise, utilities, new[] { "A", Cell(10 * size + 10), Cell(price) }, Rival)[0]
                        let score = objective == ObjectiveFunction.Share ? share : objective == ObjectiveFunction.Revenue ? price * share : (price - Costs[size]) * share
                        where minimumshare == null || share >= double.Parse(minimumshare, CultureInfo.InvariantCulture)
                        where maximumunitcost == null || Costs[size] <= double.Parse(maximumunitcost, CultureInfo.InvariantCulture)
                        orderby score descending
                        select new { Size = 10 * size + 10.0, Price = price, Share = share, Score = score }).First();
            // The best-ranked result for the chosen objectives is checked three ways: its score,
            // its size and price in variable order, and P1's share.
            var top = result.GetSortedSearchResults(Total, scenario.Settings.SearchSettings.Objectives).First();
            Assert.Equal(best.Score, top.ObjectiveScores[Total][0], 9);
            Assert.Equal(new[] { best.Size, best.Price }, top.OptionVariableValues.OrderBy(t => t.Variable).Select(t => t.Value));
            // Results are keyed by segment, result ID and option label; P1 is the searched
            // product.
            Assert.Equal(best.Share, result.Results[new[] { Total, top.ID, "P1" }][ObjectiveFunction.Share].Value, 9);
        }

        [Fact]
        public void ExhaustiveSearchSummaryHoldsTheKeysOfASimulation()
        {
            var exercise = CreateExercise(out var utilities);
            // Summary keys of a plain run of P2 alone. Both key sets are compared sorted, since
            // dictionary enumeration order is not guaranteed.
            var expected = Study.Scenario(SimulationMethod.ShareOfPreference, Rival).Run(utilities, 1.0, exercise, null, null, EnUs).SummaryInfo.Keys.OrderBy(k => k);

            // The test host keeps its few pool threads busy; with more, the 45 designs are added
            // from parallel threads as in a caller's program. The first adds rarely meet, so the
            // runs are repeated.
            ThreadPool.GetMinThreads(out var workers, out var ports);
            // Raises only the minimum worker count and keeps the I/O completion setting. The
            // finally block restores the original minimum so later tests see the pool as before.
            ThreadPool.SetMinThreads(8, ports);
            try
            {
                for (int run = 0; run < 1000; run++)
                {
                    // 3 brands × 3 sizes × 5 prices (100 to 300 in steps of 50) gives the 45
                    // designs.
                    var result = Ranged(SearchAlgorithm.Exhaustive, new[] { "1-3", "10-30", "=range(100,300,50)" }, Rival).Run(utilities, 1.0, exercise, null, null, EnUs);
                    Assert.True(result.Success, result.ErrorMessage);
                    Assert.Equal(expected, result.SummaryInfo.Keys.OrderBy(k => k));
                }
            }
            finally
            {
                ThreadPool.SetMinThreads(workers, ports);
            }
        }

        [Fact]
        public void MultiObjectiveGeneticRanksByDomination()
        {
            var exercise = CreateExercise(out var utilities);
            var scenario = Ranged(SearchAlgorithm.Genetic, new[] { "A", "10-30", "=range(100,300,100)" }, Rival);
            var settings = scenario.Settings.SearchSettings;
            settings.Objectives = new[] { ObjectiveFunction.Profit, ObjectiveFunction.Share };
            // A population of 9 matches the 3 × 3 combinations, so the final population can hold
            // every design.
            settings.PopulationSize = 9;
            settings.MinGenerations = 0;
            settings.ConvergenceGenerations = 1;
            settings.MaxGenerations = 10;

            var result = scenario.Run(utilities, 1.0, exercise, null, null, EnUs);

            Assert.True(result.Success, result.ErrorMessage);
            // All 9 combinations survive. Only Small, $300 (profit 83.3, share 0.333) is dominated, by
            // Medium, $300 (90.4, 0.452), so it ranks 2 and sorts last.
            Assert.Equal(9, result.SearchResultCount);
            // Starts as null and is filled through ref with a rank for each result ID, which the
            // next assertion reads.
            Dictionary<string, int> ranks = null;
            var sorted = result.GetSortedSearchResults(Total, settings.Objectives, ref ranks).ToArray();
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 1, 1, 1, 2 }, sorted.Select(r => ranks[r.ID]));
            Assert.Equal(new[] { 10.0, 300.0 }, sorted.Last().OptionVariableValues.OrderBy(t => t.Variable).Select(t => t.Value));
            // The hypervolume of the whole front is first measured in generation 1, never grows, and the
            // search stops when 2 generations without improvement exceed ConvergenceGenerations = 1.
            Assert.Equal(3, result.SummaryInfo["Generations before convergence"]);
        }

        [Fact]
        public void ExhaustiveCostSearchKeepsLegalDesignsAndListsTheCheapestFirst()
        {
            var exercise = CreateExercise(out var utilities);
            // Large beside a brand C product is prohibited; P1 and P2 both Large, with no C, is legal.
            ProhibitedCombination.AttributeLevelPair Pair(int attribute, int level) => new ProhibitedCombination.AttributeLevelPair { Attribute = attribute, Level = level };
            var prohibition = new ProhibitedCombination { Concepts = new[] { new[] { Pair(2, 3) }, new[] { Pair(1, 3) } } };
            exercise.DesignConstraintInfo = DesignConstraintInfo.Create(prohibinfo: new ProhibitedCombinationInfo { prohibition });
            var scenario = Ranged(SearchAlgorithm.Exhaustive, new[] { "A", "10-30", "=range(100,300,100)" }, Rival);
            scenario.Settings.SearchSettings.Objectives = new[] { ObjectiveFunction.Cost, ObjectiveFunction.Share };

            var result = scenario.Run(utilities, 1.0, exercise, null, null, EnUs);

            Assert.True(result.Success, result.ErrorMessage);
            // P1 is always brand A, so no product is C and the prohibition never excludes any of
            // the 9 designs.
            Assert.Equal(9, result.SearchResultCount);
            // Small, $300 costs least (50 x 0.333) of the undominated designs, so it comes first.
            var top = result.GetSortedSearchResults(Total, scenario.Settings.SearchSettings.Objectives).First();
            Assert.Equal(new[] { 10.0, 300.0 }, top.OptionVariableValues.OrderBy(t => t.Variable).Select(t => t.Value));
        }

        [Fact]
        public void GeneticStartsFromTheCustomPopulation()
        {
            var exercise = CreateExercise(out var utilities);
            var scenario = Ranged(SearchAlgorithm.Genetic, new[] { "A", "10-30", "=range(100,300,100)" }, Rival);
            var settings = scenario.Settings.SearchSettings;
            settings.Objectives = new[] { ObjectiveFunction.Profit };
            settings.MaxGenerations = 0;
            settings.UseCustomInitialPopulation = true;
            // Keys are (option, variable): option 0 is P1, variable 1 its size and variable 2 its
            // price. Variable 0, the brand, is not set here.
            var valid = new MultikeyDictionary<int, double>();
            valid[0, 1] = 20;
            valid[0, 2] = 250;    // inside 100..300, though not one of its values
            var outside = new MultikeyDictionary<int, double>();
            outside[0, 1] = 20;
            // $400 lies outside 100..300, so this member is dropped with the warning asserted
            // below.
            outside[0, 2] = 400;
            settings.CustomInitialPopulation = new[] { valid, outside };

            // With MaxGenerations 0, the reported population is the starting one.
            var result = scenario.Run(utilities, 1.0, exercise, null, null, EnUs);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Contains("A solution of the custom initial population was not valid and was removed.", result.Warnings);
            // Medium at $250: utility 1 against 0 and 0, share e / (e + 2) = 0.576, profit 150 x 0.576.
            var custom = result.GetSortedSearchResults(Total, settings.Objectives).Single(r => r.OptionVariableValues.Any(t => t.Value == 250));
            Assert.Equal(150 * Math.E / (Math.E + 2), custom.ObjectiveScores[Total][0], 9);

            // Cost is minimised: from dear designs (Large at each price, Medium at $250) the search
            // goes on while the cost falls and reaches the cheapest, Small at $300 (50 x 1 / 3).
            settings.Objectives = new[] { ObjectiveFunction.Cost };
            // Zero minimum and convergence generations let the search stop as soon as it stops
            // improving, within at most 20 generations.
            settings.MinGenerations = settings.ConvergenceGenerations = 0;
            settings.MaxGenerations = 20;
            // A fixed seed gives the same genetic path on every run, so reaching the cheapest
            // design does not depend on chance.
            settings.RandomSeed = 2;
            // Three Large members at $100, $200 and $300, plus the Medium $250 member reused from
            // above.
            settings.CustomInitialPopulation = new[] { 100.0, 200, 300 }.Select(price => { var large = new MultikeyDictionary<int, double>(); large[0, 1] = 30; large[0, 2] = price; return large; }).Append(valid).ToArray();
            result = scenario.Run(utilities, 1.0, exercise, null, null, EnUs);
            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(50.0 / 3, result.GetSortedSearchResults(Total, settings.Objectives).First().ObjectiveScores[Total][0], 9);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void TargetedPopulationStartsFromRespondentsFavourites(int varied)
        {
            var exercise = CreateExercise(out var utilities);
            // r2 and r3 are added after r1, so the population of 3 has one seed per respondent.
            utilities.Add("r2", -1, 0, 1, 1, 0.5, 0, -0.02, 0).Add("r3", 0, 1, -1, 0.5, 0, 1, -0.005, 0);
            string[] ranges = { "1-3", "10-30", "=range(100,300,100)" };
            // With varied 2, P2 also ranges over brand, size and price, so each member carries two
            // products.
            var scenario = Ranged(SearchAlgorithm.Genetic, ranges, varied == 2 ? ranges : Rival);
            scenario.Settings.SearchSettings.UseTargetedInitialPopulation = true;
            scenario.Settings.SearchSettings.PopulationSize = 3;
            scenario.Settings.SearchSettings.MaxGenerations = 0;

            var result = scenario.Run(utilities, 1.0, exercise, null, null, EnUs);

            Assert.True(result.Success, result.ErrorMessage);
            // The favourites (brand, size, price): r1 A, Large, $100; r2 C, Small, $100; r3 B, Large, $100.
            var favourites = new[] { "1,30,100", "3,10,100", "2,30,100" };
            // Each result contributes one string per option, its brand level, size and price
            // joined in variable order, matching the form of the favourites.
            var products = Enumerable.Range(0, result.SearchResultCount)
                .SelectMany(i => result.GetSearchRunInfo(i).OptionVariableValues.GroupBy(t => t.Option))
                .Select(p => string.Join(",", p.OrderBy(t => t.Variable).Select(t => t.Value))).ToArray();
            Assert.Equal(3 * varied, products.Length);
            Assert.All(products, p => Assert.Contains(p, favourites));
            // With one product varied, each respondent seeds one member.
            if (varied == 1)
                Assert.Equal(favourites.OrderBy(f => f), products.OrderBy(p => p));
        }

        [Theory]
        [InlineData(SearchAlgorithm.Gradient)]
        [InlineData(SearchAlgorithm.Stochastic)]
        public void UnofferedAlgorithmFails(SearchAlgorithm algorithm)
        {
            var exercise = CreateExercise(out var utilities);
            var result = Ranged(algorithm, new[] { "A", "10-30", "=range(100,300,100)" }, Rival).Run(utilities, 1.0, exercise, null, null, EnUs);

            Assert.False(result.Success);
            // Gradient and Stochastic exist as enum values, but the run refuses them with this
            // message instead of searching.
            Assert.Equal("Unknown search algorithm", result.ErrorMessage);
        }

        /// <summary>
        /// Counts Begin, End and cancellation checks. CheckForCancel always returns true, so the
        /// first check made during a run cancels it.
        /// </summary>
        private class CancellingMeter : IProgressMeter
        {
            public int Begun, Ended, Checks;
            public void EnableVisualProgress(bool enable) { }
            public void EnableCancel(bool enable) { }
            public void SetParameters(int minimum, int maximum, int step) { }
            public void Begin() => Begun++;
            public void SetPosition(int position, string message) { }
            public bool CheckForCancel() { Checks++; return true; }
            public void End() => Ended++;
        }

        [Theory]
        [InlineData(SearchAlgorithm.Sensitivity)]
        [InlineData(SearchAlgorithm.Exhaustive)]
        [InlineData(SearchAlgorithm.Grid)]
        [InlineData(SearchAlgorithm.Genetic)]
        public void CancelStopsTheRun(SearchAlgorithm algorithm)
        {
            var exercise = CreateExercise(out var utilities);
            var scenario = Ranged(algorithm, new[] { "A", "10-30", "=range(100,300,100)" }, Rival);
            var progress = new CancellingMeter();

            var result = scenario.Run(utilities, 1.0, exercise, null, null, EnUs, progress);

            // Begin and End are each called once even when the run is cancelled.
            Assert.Equal(1, progress.Begun);
            Assert.Equal(1, progress.Ended);
            switch (algorithm)
            {
                case SearchAlgorithm.Sensitivity:
                    // Cancelled before the first step.
                    Assert.False(result.Success);
                    Assert.Equal("The simulation was canceled.", result.ErrorMessage);
                    break;
                case SearchAlgorithm.Genetic:
                    // Stops after the first generation and reports the population it has.
                    Assert.True(result.Success, result.ErrorMessage);
                    Assert.Equal(1, progress.Checks);
                    // Four results equal the population size set by Ranged.
                    Assert.Equal(4, result.SearchResultCount);
                    break;
                default:
                    Assert.True(result.Success, result.ErrorMessage);
                    Assert.Contains("The search was canceled before completion.  The results below may not be optimal.", result.Warnings);
                    break;
            }
        }
    }
}
