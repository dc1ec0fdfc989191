using System;
using System.Collections.Generic;
using System.Linq;

namespace BRASATEC.Analysis.Simulation.Conjoint {
    public static partial class ScenarioAnalysis {
        private partial class SearchController {

            #region Initialization and Input Parameters

            public static SearchController Create(Simulator sim, IConjointScenario scenario, IIndividualUtilities utilities, BRASATEC.Data.Conjoint.IAttributeModel model, bool includenone, IConjointExerciseInfo exercise, IPricingEvaluator pricingevaluator, double exponent, ISegmentationProvider segments, IRespondentWeightingProvider weighting, double[][] baseoptions, BRASATEC.MultikeyDictionary<int, ScenarioOptionValue> dynamicfields, INettedShareInfo netshareinfo, System.Globalization.CultureInfo locale, BRASATEC.Application.IProgressMeter progress, BRASATEC.Application.IUserInteraction userinteraction) {
                var controller = new SearchController {
                    _sim = sim,
                    _scenario = scenario,
                    _settings = scenario.Settings,
                    _utilities = utilities,
                    _model = model,
                    _includenone = includenone,
                    _exercise = exercise,
                    _pricingevaluator = pricingevaluator,
                    _exponent = exponent,
                    _segments = segments,
                    _weighting = weighting,
                    _netshareinfo = netshareinfo,
                    _locale = locale,
                    _progress = progress,
                    _baseoptions = baseoptions,
                    _dynamicfields = dynamicfields,
                };

                controller._designconstraints = DesignConstraintsManager.Create(exercise, model);

                // When no alternative-specific rules exist, the modifier always accepts, so
                // callers can call it without checking the rules first.
                if (controller._designconstraints.HasAlternativeSpecificRules) {
                    controller._alternativeSpecificModifier = controller.AlternativeSpecificModifierImpl;
                } else {
                    controller._alternativeSpecificModifier = (ref double[][] x) => true;
                }

                // Keys are multi-part; the first part is the product index. The dynamic products
                // are the distinct first parts in ascending order.
                controller._dynamicproducts = controller._dynamicfields.Keys.Select(k => k[0]).Distinct().OrderBy(x => x).ToArray();
                // Static options named in the settings are scored alongside the dynamic ones. A
                // label that matches no option is skipped without error.
                if (controller._settings.SearchSettings.IncludedStaticOptions != null && controller._settings.SearchSettings.IncludedStaticOptions.Count() > 0) {
                    var proditems = controller._dynamicproducts.ToList();
                    foreach (var label in controller._settings.SearchSettings.IncludedStaticOptions) {
                        int prodindex = controller._scenario.Options.IndexOf(o => o.Label == label);
                        if (prodindex != -1) {
                            proditems.Add(prodindex);
                        }
                    }
                    controller._scoredproducts = proditems.Distinct().OrderBy(x => x).ToArray();
                } else {
                    controller._scoredproducts = controller._dynamicproducts;
                }

                // A limit is kept only if it has at least one non-blank bound. A blank bound adds
                // no entry to the minimum or maximum dictionaries.
                controller._perunitlimits = controller._settings.SearchSettings.ObjectiveLimits.Where(o => o.PerUnit && (!string.IsNullOrWhiteSpace(o.Minimum) || !string.IsNullOrWhiteSpace(o.Maximum))).ToArray();

                foreach (var o in controller._perunitlimits) {
                    if (!string.IsNullOrWhiteSpace(o.Minimum)) {
                        // convert to double.s
                        controller._perunitminimums[o.Objective] = o.Minimum.ToDoubleOrError(controller._locale, "The minimum value could not be converted to a number.");
                    }
                    if (!string.IsNullOrWhiteSpace(o.Maximum)) {
                        // convert to double
                        controller._perunitmaximums[o.Objective] = o.Maximum.ToDoubleOrError(controller._locale, "The maximum value could not be converted to a number.");
                    }
                }

                // Total limits follow the same parsing rules as per-unit limits; PerUnit alone
                // decides which dictionaries are filled.
                controller._totallimits = controller._settings.SearchSettings.ObjectiveLimits.Where(o => !o.PerUnit && (!string.IsNullOrWhiteSpace(o.Minimum) || !string.IsNullOrWhiteSpace(o.Maximum))).ToArray();

                foreach (var o in controller._totallimits) {
                    if (!string.IsNullOrWhiteSpace(o.Minimum)) {
                        // convert to double.s
                        controller._totalminimums[o.Objective] = o.Minimum.ToDoubleOrError(controller._locale, "The minimum value could not be converted to a number.");
                    }
                    if (!string.IsNullOrWhiteSpace(o.Maximum)) {
                        // convert to double
                        controller._totalmaximums[o.Objective] = o.Maximum.ToDoubleOrError(controller._locale, "The maximum value could not be converted to a number.");
                    }
                }

                // figure out which attributes are the price components (by id)
                var pricelist = new List<int>();
                for (var attributeid = 0; attributeid < controller._exercise.AttributeInfo.AttributeCount; attributeid++) {
                    if (controller._exercise.AttributeInfo.GetAttributeIsPrice(attributeid)) {
                        pricelist.Add(attributeid);
                    }
                }
                controller._priceattributes = pricelist.ToArray();

                // figure out if there are incremental tables.
                if (controller._pricingevaluator != null) {
                    controller._haspricetables = controller._pricingevaluator.HasIncrementalPricingTables;
                }
                // Pure share scoring is used only when Share is the single objective. Any other
                // objective, or any mix, is scored through pricing.
                if (controller._settings.SearchSettings.Objectives.Count() == 1 && controller._settings.SearchSettings.Objectives.Single() == ObjectiveFunction.Share) {
                    controller._toScore = controller.SimpleShareScore;
                    controller._targetedToScore = controller.SimpleShareScore;
                } else {
                    controller._toScore = controller.PricingScore;
                    controller._targetedToScore = controller.PricingScore;
                }

                // Without a pricing evaluator, the targeted pre-check ignores the dynamics array
                // and runs the checks that need no pricing data.
                if (controller._pricingevaluator == null) {
                    // Need to use checks without the pricing data.
                    controller._validationPreSimCheck = controller.ValidationPreCheckNoPricing;
                    controller._targetedValidationPreSimCheck = (double[][] optionset, int[] dynamics) => controller.ValidationPreCheckNoPricing(optionset);
                } else {
                    controller._validationPreSimCheck = controller.ValidationPreCheckFull;
                    controller._targetedValidationPreSimCheck = controller.ValidationPreCheckFull;
                }
                controller._validationPostSimCheck = controller.ValidationPostCheckPricing;
                controller._targetedValidationPostSimCheck = controller.ValidationPostCheckPricing;

                // identify which attributes are continuous
                var continuouslist = new List<int>();
                for (var i = 0; i < controller._model.AttributeCount; i++) {
                    // Integer attributes are grouped with Continuous ones.
                    if (controller._model.GetAttributeVariableType(i).IsOneOf(BRASATEC.Data.VariableDataType.Continuous, BRASATEC.Data.VariableDataType.Integer)) {
                        continuouslist.Add(i);
                    }
                }

                controller._continuousattributes = continuouslist.ToArray();
                return controller;
            }

            #endregion

            #region Run method (main)

            /// <summary>
            /// Execute the simulation
            /// </summary>
            public SimulationResult Run() {
                try {
                    switch (_settings.SearchSettings.SearchAlgorithm) {
                        case SearchAlgorithm.Exhaustive:
                            return ExhaustiveSearch();
                        case SearchAlgorithm.Grid:
                            return GridSearch();
                        case SearchAlgorithm.Genetic:
                            // Only the single-objective genetic path is shown here; more than one
                            // objective goes to the multi-objective variant.
                            if (_settings.SearchSettings.Objectives.Count() == 1) {
                                return GeneticSearchSingleObjective();
                            } else {
                                return GeneticSearchMultipleObjective();
                            }
                        default:
                            throw new Exception("Unknown search algorithm");
                    }
                } catch (Exception ex) {
                    // Every failure is turned into a failed result carrying only its message, so
                    // Run itself does not throw.
                    return SimulationResult.Fail(ex.Message);
                }
            }

            #endregion

            #region Search Procedures

            private SimulationResult ExhaustiveSearch() {
                var dtStart = System.DateTime.Now;
                var result = SimulationResult.Create("Search");
                var nettedshareinfo = NettedShareInfoConverter.CreateInfo(_scenario);
                result.InitializeScenarioProperties(_utilities, _exercise, this._scenario, nettedshareinfo, this._locale);
                if (_pricingevaluator != null) {
                    _pricingevaluator.Reset(_exercise);
                }
                try {
                    var varcounts = GetVariableCounts();

                    var maxcombos = BRASATEC.Application.CombinationEnumerator<int>.GetTotalCombinations(varcounts);
                    // Infinity is tested separately because the product of level counts can
                    // overflow a double, and the later Convert.ToInt32 would throw on any value
                    // above int.MaxValue.
                    if (double.IsPositiveInfinity(maxcombos) || maxcombos > MaxExhaustiveSearchCombinations) {
                        throw new Exception(string.Format("The number of possible combinations exceeds {0:N0}.  Another search method is suggested.", MaxExhaustiveSearchCombinations));
                    }

                    // initialize result
                    result.InitializeSearchResults(System.Convert.ToInt32(maxcombos), this._segments.SegmentLabels);

                    // Combination enumerator
                    var enumerator = BRASATEC.Application.CombinationEnumerator<int>.Create(varcounts);

                    // convert our count list to a sequence
                    var combinations = enumerator.GetCombinations().ToList();

                    if (_progress != null) {
                        _progress.EnableVisualProgress(true);
                        _progress.EnableCancel(true);
                        _progress.SetParameters(0, combinations.Count(), 1);
                        _progress.Begin();
                    }

                    // process each combination as its own solution
                    int completed = 0;
                    var loopresult = System.Threading.Tasks.Parallel.For(0, combinations.Count(), (c, loopstate) => {

                        // bail early if cancelling
                        if (loopstate.ShouldExitCurrentIteration) {
                            return;
                        }

                        var combination = combinations[c];
                        // create the option set from the product list
                        var pricevalues = new MultikeyDictionary<int, double>();
                        var optionset = ToOptionSet(combination, ref pricevalues);

                        // check validation 
                        if (!_validationPreSimCheck(optionset)) {
                            return;
                        }

                        // make sure that alt specific selections are set to 1 (where constant sum; for grids)
                        if (!_alternativeSpecificModifier(ref optionset)) {
                            return;
                        }

                        // always evaluate by utilities
                        var sim = Evaluate(optionset);

                        // do any post processing sim checks (such as min/max price, extrapolation checks at grid level)
                        if (_validationPostSimCheck(optionset, sim)) {

                            // create output for the simulation
                            var targetdata = _toScore(optionset, sim);

                            // determine the differences between the BASELINE and this OPTION SET
                            var optionsetdifferences = OptionSetDifferences(optionset);

                            // construct the search result
                            result.AddSearchResult(c, sim, _exercise, optionsetdifferences, targetdata, _locale, _pricingevaluator);
                        }

                        if (_progress != null) {
                            // The counter is incremented only when a progress meter exists, so it
                            // counts completed iterations only for reporting.
                            System.Threading.Interlocked.Increment(ref completed);
                            if (_progress.CheckForCancel()) {
                                // Break lets lower-indexed iterations finish, and IsCompleted
                                // becomes false, which triggers the cancel warning.
                                loopstate.Break();
                            }

                            var elapsed = System.DateTime.Now - dtStart;
                            // A time estimate is shown only after 10 seconds, so the rate is based
                            // on enough samples. For example, 500 done in 20 s gives 25/s; with
                            // 1000 left, that means 40 s remaining.
                            if (elapsed.TotalSeconds > 10) {
                                var itersPerSec = (double)completed / elapsed.TotalSeconds;
                                var timeLeft = (combinations.Count() - completed) / itersPerSec;

                                _progress.SetPosition(completed, string.Format("Iteration {0}/{1}, {2} elapsed, {3} remaining", completed, combinations.Count(), TimeSpan.FromSeconds(elapsed.TotalSeconds).ToFriendlyTimeString(), TimeSpan.FromSeconds(timeLeft).ToFriendlyTimeString()));
                            } else {
                                _progress.SetPosition(completed, string.Format("Iteration {0}/{1}", completed, combinations.Count()));
                            }
                        }
                    });

                    // After cancellation, an empty result set raises no error, so a cancelled run
                    // returns an empty success.
                    if (!loopresult.IsCompleted) {
                        if (result.SearchResultCount > 0) {
                            result.AddWarnings("The search was canceled before completion.  The results below may not be optimal.");
                        }
                    } else {
                        if (result.SearchResultCount == 0) {
                            throw new Exception("The search resulted in no results being included.  It may be that all results were excluded due to limits set on the objectives, or that the price tables resulted in extrapolated values for price.");
                        }
                    }
                } catch (AggregateException ex) {
                    var msgs = ex.InnerExceptions.Select(x => x.Message).Distinct().ToList();
                    System.Diagnostics.Trace.WriteLine(string.Join("\n", msgs.ToArray()));
                    return SimulationResult.Fail(string.Join("\n", msgs.ToArray()));
                } catch (OutOfMemoryException ex) {
                    System.Diagnostics.Trace.WriteLine(ex.Message + "\n" + ex.StackTrace);
                    return SimulationResult.Fail(String.Format("The system could not allocate enough memory to run the search.  Please try another algorithm such as Grid or Genetic."));
                } catch (Exception ex) {
                    System.Diagnostics.Trace.WriteLine(ex.Message + "\n" + ex.StackTrace);
                    return SimulationResult.Fail(ex.Message);
                } finally {
                    if (_progress != null) {
                        _progress.End();
                    }
                }
                result.Finish();
                return result;
            }

            private SimulationResult GridSearch() {
                var objs = _settings.SearchSettings.Objectives;

                // fail if more than one objective exists
                if (objs.Count() > 1) {
                    throw new Exception("Grid search does not support multiple objective functions.");
                }

                var dtStart = System.DateTime.Now;
                var result = SimulationResult.Create("Search");
                var nettedshareinfo = NettedShareInfoConverter.CreateInfo(_scenario);
                result.InitializeScenarioProperties(_utilities, _exercise, this._scenario, nettedshareinfo, this._locale);
                result.InitializeSearchResults(-1, this._segments.SegmentLabels);

                if (_pricingevaluator != null) {
                    _pricingevaluator.Reset(_exercise);
                }
                var replicationcount = _settings.SearchSettings.GridReplications;
                var maxiterations = 25;

                try {
                    // determine the number of variables
                    var varcounts = GetVariableCounts();

                    int completed = 0;
                    if (_progress != null) {
                        _progress.EnableVisualProgress(true);
                        _progress.EnableCancel(true);
                        _progress.SetParameters(0, replicationcount, 1);
                        _progress.Begin();
                    }

                    // initialize output
                    var solutions = new System.Collections.Concurrent.ConcurrentDictionary<int[], Dictionary<string, double[]>>(new Int32ArrayComparer());

                    // figure out which comparer to use when more than two objective functions/directions
                    var scorecomparetest = new Func<double, double, bool>((score1, score2) => score1 > score2);
                    if (objs[0] == ObjectiveFunction.Cost) {
                        scorecomparetest = new Func<double, double, bool>((score1, score2) => score1 < score2);
                    }

                    // perform replications
                    var loopresult = System.Threading.Tasks.Parallel.For(0, replicationcount, (r, loopstate) => {

                        // initialize random number generator for this replicate only
                        System.Random rng = new System.Random(1701 + r);

                        // pick a starting place - create random product ids for each item dimension
                        // generate a random number from 0 - variable count
                        var startids = GenerateRandomSeedCombo(rng);

                        // evaluate the starting id; a start that fails the checks has no data, so
                        // any valid neighbour replaces it
                        var startset = ToOptionSet(startids);
                        var startsim = _validationPreSimCheck(startset) ? Evaluate(startset) : null;
                        var bestdata = startsim != null && _validationPostSimCheck(startset, startsim) ? _toScore(startset, startsim) : null;

                        // keep track of best product found
                        var bestids = (int[])startids.Clone();

                        // clear the design constraints cache each random start
                        _designconstraints.ClearCachedOptionSets();

                        for (var iter = 0; iter < maxiterations; iter++) {

                            // indicates whether we found a better solution this iteration
                            var improved = false;

                            // process combinations for each variables (keep starting product id's constant)
                            // random ordering of variables
                            foreach (var v in rng.GenerateRandomSequence(varcounts.Length)) {

                                // exit if we are asked to cancel on the progress bar
                                if (_progress == null ? false : _progress.CheckForCancel()) {
                                    loopstate.Break();
                                    break;
                                }

                                // make a copy of the current best solution
                                var newids = bestids.Copy();

                                for (var instance = 0; instance < varcounts[v]; instance++) {
                                    // enumerate all product instances for each variable, keeping
                                    // other settings constant starting from the best solution.  If a
                                    // better one is found, update the best solution and repeat.
                                    newids[v] = instance;
                                    var optionset = ToOptionSet(newids);

                                    // quit if the search option are not satisified (pre-sim)
                                    if (!_validationPreSimCheck(optionset)) {
                                        continue;
                                    }

                                    // prevent alt specific options where the assigned level is not 1.0
                                    if (!_alternativeSpecificModifier(ref optionset)) {
                                        continue;
                                    }

                                    var sim = Evaluate(optionset);

                                    // perform post-validity checkson the output matrix (limits by objectives)
                                    if (!_validationPostSimCheck(optionset, sim)) {
                                        continue;
                                    }

                                    var data = _toScore(optionset, sim);

                                    // keep track of the item that has the best potential
                                    if (bestdata == null || scorecomparetest(data["Total@INTERNAL"][0], bestdata["Total@INTERNAL"][0])) {
                                        improved = true;
                                        bestdata = data;
                                        // The copy is taken so that later edits to newids in this
                                        // sweep do not change the stored best.
                                        bestids = newids.Copy();
                                    }
                                }
                            }

                            // if we didn't find a better location, get out of the iterations.
                            if (!improved) {
                                break;
                            }

                            // report progress.
                            if (_progress != null) {
                                if (_progress.CheckForCancel()) {
                                    loopstate.Break();
                                    break;
                                }

                                var elapsed = System.DateTime.Now - dtStart;
                                // completed > 0 avoids dividing by a zero rate.
                                if (elapsed.TotalSeconds > 10 && completed > 0) {
                                    var itersPerSec = (double)completed / elapsed.TotalSeconds;
                                    var timeLeft = (replicationcount - completed) / itersPerSec;

                                    _progress.SetPosition(completed, string.Format("Replication {0}/{1}, {2} remaining", completed, replicationcount, TimeSpan.FromSeconds(timeLeft).ToFriendlyTimeString()));
                                } else {
                                    _progress.SetPosition(completed, string.Format("Replication {0}/{1}", completed, replicationcount));
                                }
                            }

                        }

                        System.Threading.Interlocked.Increment(ref completed);
                        // TryAdd keys on the id array through Int32ArrayComparer, so replications
                        // that reach the same local optimum keep only the first data stored. A
                        // later duplicate is ignored, not merged. A start that never became valid
                        // adds nothing.
                        if (bestdata != null) {
                            solutions.TryAdd(bestids, bestdata);
                        }

                    });

                    // build the output from the identified solutions to the grid search
                    int solindex = 0;
                    // The dictionary keys are already unique under the same comparer, so Distinct
                    // does not change the set here. The order of the keys sets the solindex
                    // numbering, and that order is not tied to replication order.
                    foreach (var uniqueid in solutions.Keys.Distinct(new Int32ArrayComparer())) {
                        // create the option set from the product list
                        var pricevalues = new MultikeyDictionary<int, double>();
                        var optionset = ToOptionSet(uniqueid, ref pricevalues);

                        // prevent alt specific options where the assigned level is not 1.0
                        _alternativeSpecificModifier(ref optionset);

                        // determine the differences between the BASELINE and this OPTION SET
                        var optionsetdifferences = OptionSetDifferences(optionset);

                        // create output for the simulation
                        result.AddSearchResult(solindex++, Evaluate(optionset), _exercise, optionsetdifferences, solutions[uniqueid], _locale, _pricingevaluator);

                    }

                    if (!loopresult.IsCompleted) {
                        if (result.SearchResultCount > 0) {
                            result.AddWarnings("The search was canceled before completion.  The results below may not be optimal.");
                        }
                    } else {
                        if (result.SearchResultCount == 0) {
                            throw new Exception("The search resulted in no results being included.  It may be that all results were excluded due to limits set on the objectives, or that the price tables resulted in extrapolated values for price.");
                        }
                        result.AddWarnings("[BLACK]These results are based on a non-exhaustive search that does not guarantee the global optimum solution.");
                    }
                } catch (AggregateException ex) {
                    var msgs = ex.InnerExceptions.Select(x => x.Message).Distinct().ToList();
                    System.Diagnostics.Trace.WriteLine(string.Join("\n", msgs.ToArray()));
                    return SimulationResult.Fail(string.Join("\n", msgs.ToArray()));
                } catch (Exception ex) {
                    System.Diagnostics.Trace.WriteLine(ex.Message + "\n" + ex.StackTrace);
                    return SimulationResult.Fail(ex.Message);
                } finally {
                    if (_progress != null) {
                        _progress.End();
                    }
                }
                result.Finish();
                return result;
            }

            private SimulationResult GeneticSearchSingleObjective() {
                var dtStart = System.DateTime.Now;

                var result = SimulationResult.Create("Search");
                var nettedshareinfo = NettedShareInfoConverter.CreateInfo(_scenario);
                result.InitializeScenarioProperties(_utilities, _exercise, this._scenario, nettedshareinfo, this._locale);
                if (_pricingevaluator != null) {
                    _pricingevaluator.Reset(_exercise);
                }

                try {
                    var varcounts = GetVariableCounts();

                    var maxcombos = BRASATEC.Application.CombinationEnumerator<int>.GetTotalCombinations(varcounts);
                    // A population larger than the solution space could not be filled with
                    // distinct members.
                    if (maxcombos < _settings.SearchSettings.PopulationSize) {
                        throw new Exception(string.Format("The number of possible solutions is {0}.  Please switch to the Exhaustive algorithm.", maxcombos));
                    }

                    if (_progress != null) {
                        _progress.EnableVisualProgress(true);
                        _progress.EnableCancel(true);
                        _progress.SetParameters(0, _settings.SearchSettings.MaxGenerations, 1);
                        _progress.Begin();
                    }

                    // initialize the search output results
                    result.InitializeSearchResults(_settings.SearchSettings.PopulationSize, this._segments.SegmentLabels);

                    // setup the random number generator
                    var seed = _settings.SearchSettings.RandomSeed;
                    // A seed of 0 means a time-based seed. The value is in 1 to 10000 and is
                    // recorded so the run can be repeated.
                    if (seed == 0) {
                        seed = Convert.ToInt32(System.DateTime.Now.Ticks % 10000) + 1;
                    }

                    result.SummaryInfo["Random Seed"] = seed;
                    Random randomnumbergenerator = new Random(seed);

                    // create initial population
                    if (_progress != null) {
                        _progress.SetPosition(0, "Creating the initial population, please wait...");
                    }
                    var population = GetInitialPopulation<SingleObjectiveOrganism>(_settings.SearchSettings.PopulationSize, randomnumbergenerator, ref result).ToList();

                    // evaluate the initial population
                    EvaluateOrganismsSingleObjective(ref population);

                    // determine the best score of the population
                    var getscoreMethod = new Func<double>(() => population.Select(o => o.Evaluation.GetValueOrDefault()).Max());

                    // figure out which comparer to use when more than two objective functions/directions
                    if (_settings.SearchSettings.Objectives.Single() == ObjectiveFunction.Cost) {
                        getscoreMethod = new Func<double>(() => population.Select(o => o.Evaluation.GetValueOrDefault()).Min());
                    }

                    var bestpopulationscore = getscoreMethod();
                    var convergenceCount = 0;

                    System.Diagnostics.Trace.WriteLine(string.Format("initialpopulationscore {0}", bestpopulationscore));

                    for (var generation = 0; generation < _settings.SearchSettings.MaxGenerations; generation++) {
                        // perform selection
                        var selectedparents = SelectParentsSingleObjective(population, randomnumbergenerator).AsList();

                        // apply crossing to the selected individuals (this also may perform the mutation operation)
                        var offspring = GenerateOffspring<SingleObjectiveOrganism>(selectedparents, randomnumbergenerator).AsList();

                        // apply the mutation operation to the offspring
                        MutateOffspring<SingleObjectiveOrganism>(ref offspring, randomnumbergenerator);

                        // evaluate the offspring population
                        EvaluateOrganismsSingleObjective(ref offspring);

                        // add offspring to the population adding new members only
                        // we don't want sequential generations to be too similar
                        foreach (var o in offspring) {
                            // Contains uses the organism itself as the equality comparer, so an
                            // offspring equal to an existing member is dropped. Duplicates would
                            // otherwise crowd the population and shrink its diversity before
                            // culling.
                            if (!population.Contains(o, o)) {
                                population.Add(o);
                            }
                        }

                        // cull the population filling the remaining positions with new random members
                        CullPopulationSingleObjective(ref population, _settings.SearchSettings.PopulationSize);

                        var newpopulationscore = getscoreMethod();
                        System.Diagnostics.Trace.WriteLine(string.Format("newpopulationscore {0}", newpopulationscore));

                        // For Cost, getscoreMethod returns the minimum, so a falling score is
                        // the improvement; for every other objective a rising one is.
                        if (Better<SingleObjectiveOrganism>(newpopulationscore, bestpopulationscore, _settings.SearchSettings.Objectives.Single())) {
                            // improvement found - reset the counter
                            convergenceCount = 0;
                            bestpopulationscore = newpopulationscore;
                        } else if (generation >= _settings.SearchSettings.MinGenerations) {
                            // no improvement found, start counting towards convergence
                            convergenceCount += 1;
                        }
                        // A strict "greater than" means one extra non-improving generation is
                        // needed. For example, with ConvergenceGenerations = 5, the loop exits on
                        // the sixth counted generation.
                        if (convergenceCount > _settings.SearchSettings.ConvergenceGenerations) {
                            result.AddWarnings("[BLACK]Genetic search is a heuristic approach that finds either a near-optimal or the optimal solution.");
                            result.AddWarnings("[BLACK]You may be able to find a better solution with different settings (e.g. replications/generations, starting seed, etc.). To guarantee an optimal solution, use the exhaustive search method.");
                            System.Diagnostics.Trace.WriteLine(string.Format("Genetic converged after {0} generations", generation + 1));
                            result.SummaryInfo["Generations before convergence"] = (generation + 1);
                            break;
                        }

                        // report progress
                        if (_progress != null) {
                            if (_progress.CheckForCancel()) {
                                // Cancelling here keeps the current population, which is still
                                // reported below.
                                break;
                            }

                            var genNum = generation + 1;

                            var elapsed = System.DateTime.Now - dtStart;
                            if (elapsed.TotalSeconds > 10 && genNum > 0) {
                                var genPerSec = (double)genNum / elapsed.TotalSeconds;
                                var timeLeft = (_settings.SearchSettings.MaxGenerations - genNum) / genPerSec;

                                _progress.SetPosition(genNum, string.Format("Generation {0}/{1}, {2} remaining", genNum, _settings.SearchSettings.MaxGenerations, TimeSpan.FromSeconds(timeLeft).ToFriendlyTimeString()));
                            } else {
                                _progress.SetPosition(genNum, string.Format("Generation {0}/{1}", genNum, _settings.SearchSettings.MaxGenerations));
                            }
                        }
                    }
                    if (_progress != null) {
                        // The range counts generations, so the end is MaxGenerations.
                        _progress.SetPosition(_settings.SearchSettings.MaxGenerations, "Finished, please wait...");
                    }


                    // for each entry in the population set, create a hash key that identifies it, then 
                    // simulate the unique combinations without regard to accounting for repeated combinations at this level
                    var index = 0;
                    foreach (var item in population) {

                        // create the option set from the product list
                        var pricevalues = new MultikeyDictionary<int, double>();
                        var optionset = OrganismToOptionSet(item, ref pricevalues);
                        // Members that fail a check are still added, with null simulation and
                        // data, so every member appears in the output.
                        Dictionary<string, double[]> data = null;
                        SimulatorOutput sim = null;

                        // perform pre-simulation checks on feasibility
                        if (_validationPreSimCheck(optionset)) {
                            sim = Evaluate(optionset);
                            if (_validationPostSimCheck(optionset, sim)) {
                                data = _toScore(optionset, sim);
                            }
                        }

                        // set alt option levels to 1
                        _alternativeSpecificModifier(ref optionset);

                        // determine the differences between the BASELINE and this OPTION SET
                        var optionsetdifferences = OptionSetDifferences(optionset);

                        // with the option set in place, construct the search result
                        result.AddSearchResult(index++, sim, _exercise, optionsetdifferences, data, _locale, _pricingevaluator);
                    }

                    // if we did not add ANY results, that means that all the results were eliminated as infeasible.  Tell the user
                    if (result.SearchResultCount == 0) {
                        throw new Exception("The search resulted in no results being included.  It may be that all results were excluded due to limits set on the objectives, or that the price tables resulted in extrapolated values for price.");
                    }
                } catch (AggregateException ex) {
                    var msgs = ex.InnerExceptions.Select(x => x.Message).Distinct().ToList();
                    System.Diagnostics.Trace.WriteLine(string.Join("\n", msgs.ToArray()));
                    return SimulationResult.Fail(string.Join("\n", msgs.ToArray()));
                } catch (Exception ex) {
                    System.Diagnostics.Trace.WriteLine(ex.Message + "\n" + ex.StackTrace);
                    return SimulationResult.Fail(ex.Message);
                } finally {
                    if (_progress != null) {
                        _progress.End();
                    }
                }
                result.Finish();
                return result;
            }
            #endregion
        }
    }
}
