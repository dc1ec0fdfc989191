/*
 * Runs a multi-objective genetic search over a product design and supplies the helpers that build,
 * check, simulate and score the candidate designs. The search builds a population of unique
 * organisms and then, in each generation, selects parents, breeds and mutates children, merges the
 * new ones, evaluates the population and culls it back to size. It stops at MaxGenerations, on
 * cancel, or once the hypervolume stops improving. Each surviving organism then becomes an option
 * set, which passes through the delegates _validationPreSimCheck, Evaluate,
 * _validationPostSimCheck, _toScore and _alternativeSpecificModifier before it is added to the
 * result. The helpers share _baseoptions and _dynamicfields, and chromosomes, combos and variable
 * counts all follow the enumeration order of _dynamicfields.Keys.
 */
using Data = BRASATEC.Data.Conjoint;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BRASATEC.Data;
using BRASATEC.Application;
using BRASATEC.AnalysisInterface.ConjointSimulation;
using BRASATEC.ArrayExtensions;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public static partial class ScenarioAnalysis
    {
        private partial class SearchController
        {
            /// <summary>
            /// Any exception inside the try becomes a failed SimulationResult rather than
            /// propagating. result.Finish runs only when no exception occurs, because both catch
            /// blocks return before it.
            /// </summary>
            private SimulationResult GeneticSearchMultipleObjective()
            {
                // Start time feeds the remaining-time estimate in the progress update at the end
                // of each generation.
                var start = DateTime.Now;
                var result = SimulationResult.Create("Search");
                var netcalcinfo = NettedShareInfoConverter.CreateInfo(_scenario);
                result.InitializeScenarioProperties(_utilities, _exercise, _scenario, netcalcinfo, _locale);
                // The evaluator may be null. Later pricing checks and scores call it without a
                // null check, so they need it set.
                _pricingevaluator?.Reset(_exercise);

                try
                {
                    //Make sure we have enough to sample from
                    var totalcombinations = BRASATEC.Application.CombinationEnumerator<int>.GetTotalCombinations(GetVariableCounts());
                    // The initial population holds unique organisms, so it cannot be larger than
                    // the number of distinct value combinations over the dynamic fields. The
                    // exception reaches the caller as a failed result through the catch below.
                    if (totalcombinations < _settings.SearchSettings.PopulationSize)
                    {
                        throw new Exception($"The number of possible solutions is {totalcombinations}.  Please switch to the Exhaustive algorithm.");
                    }

                    //Setup progress
                    if (_progress != null)
                    {
                        _progress.EnableVisualProgress(true);
                        _progress.EnableCancel(true);
                        // The progress range is counted in generations, not percent, so the final
                        // position is MaxGenerations.
                        _progress.SetParameters(0, _settings.SearchSettings.MaxGenerations, 1);
                        _progress.Begin();
                    }

                    //Setup result
                    result.InitializeSearchResults(_settings.SearchSettings.PopulationSize, _segments.SegmentLabels);

                    //Setup objectives
                    MultiObjectiveEvaluation.SetObjectives(_settings.SearchSettings.Objectives);

                    // A nonzero seed from settings is used as is, so the same settings reproduce
                    // the same run.
                    var randomseed = _settings.SearchSettings.RandomSeed;
                    if (randomseed == 0)//0 = no seed selected, use the clock to make a random one
                    {
                        // Ticks is non-negative, so Ticks % 10000 lies in 0..9999 and the seed in
                        // 1..10000. For example, a tick count ending in 0000 gives seed 1.
                        randomseed = (Convert.ToInt32(DateTime.Now.Ticks % 10000)) + 1; //cant be 0
                    }
                    // Recording the seed, including a clock-derived one, lets the run be repeated
                    // by entering it as RandomSeed.
                    result.SummaryInfo["Random Seed"] = randomseed;
                    var rand = new Random(randomseed);

                    //Create initial population of unique organisms
                    _progress?.SetPosition(0, "Creating the initial population, please wait...");
                    // result is passed by ref so the population builder can write to it while it
                    // creates organisms.
                    var population = GetInitialPopulation<MultiObjectiveOrganism>(_settings.SearchSettings.PopulationSize, rand, ref result).ToList();

                    //Evaluate the initial population
                    EvaluateOrganismsMultipleObjectives(ref population);
                    System.Diagnostics.Trace.WriteLine("Initial population created and evaluated");

                    var calculator = new HyperVolumeCalculator(_settings.SearchSettings.Objectives);
                    // Starting at int.MinValue makes the first computed hypervolume count as an
                    // improvement, as long as improvementPercent is positive.
                    var besthypervolume = (double)int.MinValue;
                    var generationswithoutimprovement = 0;
                    // The setting is a fraction added to 1. For example, 0.01 gives 1.01, so a new
                    // hypervolume must beat the best by more than 1% to reset the stagnation
                    // counter: with best 200, it must exceed 202.
                    var improvementPercent = 1 + _settings.SearchSettings.ConvergenceImprovementPercent;
                    for (int generation = 0; generation < _settings.SearchSettings.MaxGenerations; generation++)
                    {
                        System.Diagnostics.Trace.WriteLine($"Generation {generation} selection");
                        var parentpairs = SelectParentsMultipleObjectives(population, rand).AsList();
                        System.Diagnostics.Trace.WriteLine($"Generation {generation} offspring");
                        // Offspring come from the selected parent pairs. Mutation then changes
                        // them in place through the ref list.
                        var children = GenerateOffspring<MultiObjectiveOrganism>(parentpairs, rand).AsList();
                        System.Diagnostics.Trace.WriteLine($"Generation {generation} mutation");
                        MutateOffspring<MultiObjectiveOrganism>(ref children, rand);
                        System.Diagnostics.Trace.WriteLine($"Generation {generation} merge");
                        foreach (var child in children)
                        {
                            // The child doubles as the equality comparer, so a child equal to an
                            // existing member is dropped. Before culling, the population can grow
                            // by at most the number of children.
                            if (!population.Contains(child, child))
                                population.Add(child);
                        }

                        //Evaluate the population which now contains children
                        System.Diagnostics.Trace.WriteLine($"Generation {generation} post-merge evaluation");
                        // The whole merged population is evaluated again, not just the children.
                        // Evaluation values such as crowding distance depend on the rest of the
                        // population, which has just changed.
                        EvaluateOrganismsMultipleObjectives(ref population);

                        System.Diagnostics.Trace.WriteLine($"Generation {generation} cull");
                        // Culling brings the population back to PopulationSize, so each generation
                        // starts from the same size.
                        CullPopulationMultipleObjectives(ref population, _settings.SearchSettings.PopulationSize);
                        System.Diagnostics.Trace.WriteLine($"Generation {generation} finished");
                        
                        // Before MinGenerations, no hypervolume is computed and the counter stays
                        // 0, so the run cannot stop early for stagnation.
                        if (generation >= _settings.SearchSettings.MinGenerations)
                        {
                            var newhypervolume = calculator.Compute(population);
                            if (newhypervolume > besthypervolume * improvementPercent)
                            {
                                generationswithoutimprovement = 0;
                                besthypervolume = newhypervolume;
                            }
                            else generationswithoutimprovement++;
                            System.Diagnostics.Trace.WriteLine($"newhypervolume {newhypervolume}; besthypervolume {besthypervolume}; generationswithoutimprovement {generationswithoutimprovement}");
                        }
                        
                        // The comparison is strict. With ConvergenceGenerations 5, the loop breaks
                        // on the sixth consecutive non-improving generation. The break also skips
                        // that generation's progress update.
                        if (generationswithoutimprovement > _settings.SearchSettings.ConvergenceGenerations)//Did not converge in n generations
                        {
                            result.AddWarnings("[BLACK]Genetic search is a heuristic approach that finds either a near-optimal or the optimal solution.");
                            result.AddWarnings("[BLACK]You may be able to find a better solution with different settings (e.g. replications/generations, starting seed, etc.). To guarantee an optimal solution, use the exhaustive search method.");
                            System.Diagnostics.Trace.WriteLine($"Genetic converged after {generation + 1} generations");
                            result.SummaryInfo["Generations before convergence"] = generation + 1;
                            break;
                        }

                        if (_progress != null)
                        {
                            // Cancelling leaves the loop, and the current population is still
                            // turned into results below.
                            if (_progress.CheckForCancel()) break;

                            //update pct
                            var i = generation + 1;
                            var elapsed = (DateTime.Now - start);
                            // A remaining-time estimate is shown only after 10 seconds. Example:
                            // 20 generations in 40 s gives 0.5 per second, so with MaxGenerations
                            // 100 the 80 remaining take 160 s.
                            if (elapsed.TotalSeconds > 10 && i > 0)
                            {
                                var rate = i / elapsed.TotalSeconds;
                                var remainingcount = _settings.SearchSettings.MaxGenerations - i;
                                var remainingtime = remainingcount / rate;
                                _progress.SetPosition(i, $"Generation {i}/{_settings.SearchSettings.MaxGenerations}, {BRASATEC.TimeExtensions.ToFriendlyTimeString(TimeSpan.FromSeconds(remainingtime))} remaining");
                            }
                            else
                            {
                                _progress.SetPosition(i, $"Generation {i}/{_settings.SearchSettings.MaxGenerations}");
                            }
                        }
                    }
                    // The bar is set to its end even when the search stopped early through
                    // convergence or cancel.
                    _progress?.SetPosition(_settings.SearchSettings.MaxGenerations, "Finished, please wait...");

                    var resultcount = 0;
                    foreach (var organism in population)
                    {
                        // pricevalues is filled by OrganismToOptionSet and is not read again in
                        // this loop.
                        var pricevalues = new MultikeyDictionary<int, double>();
                        var optionset = OrganismToOptionSet(organism, ref pricevalues);
                        Dictionary<string, double[]> scores = null;
                        SimulatorOutput simout = null;
                        // The post-simulation check runs only after a successful pre-check and
                        // simulation, and scoring runs only if both checks pass. A design that
                        // fails keeps a null simout and/or null scores.
                        if (_validationPreSimCheck(optionset))
                        {
                            simout = Evaluate(optionset);
                            if (_validationPostSimCheck(optionset, simout))
                            {
                                scores = _toScore(optionset, simout);
                            }
                        }
                        // OrganismToOptionSet has already applied the alternative-specific rules,
                        // so the design checked and scored above is the one reported.
                        _alternativeSpecificModifier(ref optionset);
                        // Changes are only the cells that differ from the base options, taken
                        // after the alternative-specific rules are applied.
                        var changes = OptionSetDifferences(optionset);
                        // resultcount numbers every organism, including ones whose simout or
                        // scores are null. The emptiness test below reads
                        // result.SearchResultCount, not this counter.
                        result.AddSearchResult(resultcount++, simout, _exercise, changes, scores, _locale, _pricingevaluator);
                    }

                    if (result.SearchResultCount == 0)
                    {
                        throw new Exception("The search resulted in no results being included.  It may be that all results were excluded due to limits set on the objectives, or that the price tables resulted in extrapolated values for price.");
                    }

                    // The crowding distance reported is the mean over the final, culled
                    // population.
                    result.SummaryInfo["Average Crowding Distance"] = (population.Select(o =>
                    {
                        return o.Evaluation.CrowdingDistance;
                    })).Average();
                }
                catch (AggregateException ex)
                {
                    // Inner exceptions that carry the same message are reported once, joined by
                    // newlines.
                    var messages = ex.InnerExceptions.Select(x => x.Message).Distinct().ToList();
                    System.Diagnostics.Trace.WriteLine(string.Join("\n", messages.ToArray()));
                    return SimulationResult.Fail(string.Join("\n", messages.ToArray()));
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.Message + "\n" + ex.StackTrace);
                    return SimulationResult.Fail(ex.Message);
                }
                finally
                {
                    // Progress ends on success, failure and cancel alike.
                    _progress?.End();
                }
                result.Finish();

                return result;
            }

            private bool AlternativeSpecificModifierImpl(ref double[][] optionset)
            {
                // The rules edit the option set in place through ref, and their bool result is
                // returned unchanged.
                return _designconstraints.ApplyAlternativeSpecificRules(ref optionset);
            }

            /// <summary>
            /// Pre-simulation check used without pricing. It covers only level extrapolation and
            /// prohibitions, with no per-unit or price-table tests.
            /// </summary>
            private bool ValidationPreCheckNoPricing(double[][] optionset)
            {
                if (!SimulationMethodFactory.AllowsExtrapolation(_settings.SimulationMethod))
                {
                    // Rows are products and columns are attributes. Every cell of every product is
                    // checked, not only dynamic ones, whenever the simulation method disallows
                    // extrapolation.
                    for (var i = 0; i < optionset.RowCount(); i++)
                    {
                        for (var j = 0; j < _exercise.AttributeInfo.AttributeCount; j++)
                        {
                            if (optionset[i].IsExtrapolated(j, _exercise))
                                return false;
                        }
                    }
                }

                // A prohibited design is rejected only when prohibitions are excluded from the
                // search. Otherwise it passes.
                if (_designconstraints.IsProhibited(optionset) && _designconstraints.ExcludeProhibitionsFromSearch) return false;
                return true;
            }
            private bool ValidationPreCheckFull(double[][] optionset)
            {
                // By default the per-product checks cover _dynamicproducts. The params overload
                // lets a caller name specific products.
                return ValidationPreCheckFull(optionset, _dynamicproducts);
            }
            /// <summary>
            /// Checks run cheapest first: level extrapolation, prohibitions, per-unit pricing
            /// limits, then extrapolated price-table values. The first failure returns false.
            /// </summary>
            private bool ValidationPreCheckFull(double[][] optionset, params int[] dynamics)
            {
                if (!SimulationMethodFactory.AllowsExtrapolation(_settings.SimulationMethod))
                {
                    for (var i = 0; i < optionset.RowCount(); i++)
                    {
                        for (var j = 0; j < _exercise.AttributeInfo.AttributeCount; j++)
                        {
                            //If dynamic price and we can compute values, its okay
                            if (_priceattributes.Length > 0 && _haspricetables && _priceattributes.Contains(j))
                            { }
                            else if (optionset[i].IsExtrapolated(j, _exercise))
                            {
                                return false;
                            }
                        }
                    }
                }

                // A prohibited design fails only when prohibitions are excluded from the search;
                // when they are kept, it still goes through the per-unit and price-table checks.
                if (_designconstraints.IsProhibited(optionset) && _designconstraints.ExcludeProhibitionsFromSearch)
                {
                    return false;
                }

                //Validate per unit limits
                if (_perunitlimits.Count() > 0)
                {
                    // Per-unit limits apply to each dynamic product on its own, with cost and
                    // revenue per single unit, unscaled by share or market size.
                    foreach (var pfl in dynamics)
                    {
                        var options = optionset[pfl];
                        double cost = 0;
                        double rev = 0;
                        // The evaluator fills cost and rev through ref. Both start at 0.
                        _pricingevaluator.EvaluateSingle(options, _exercise, false, _locale, ref cost, ref rev);

                        foreach (var o in _perunitminimums.Keys)
                        {
                            switch (o)
                            {
                                case ObjectiveFunction.Cost:
                                    // Example: a profit minimum of 5 with revenue 12 and cost 8
                                    // gives 4, which is below 5, so the design is rejected.
                                    if (cost < _perunitminimums[o]) return false;
                                    break;
                                case ObjectiveFunction.Revenue:
                                    if (rev < _perunitminimums[o]) return false;
                                    break;
                                case ObjectiveFunction.Profit:
                                    if (rev - cost < _perunitminimums[o]) return false;
                                    break;
                                default:
                                    // A limit on any objective other than cost, revenue or profit
                                    // throws. Inside the genetic search, this surfaces as a failed
                                    // result.
                                    throw new Exception("Invalid objective for per-unit limits");
                            }
                        }
                        foreach (var o in _perunitmaximums.Keys)
                        {
                            switch (o)
                            {
                                case ObjectiveFunction.Cost:
                                    if (cost > _perunitmaximums[o]) return false;
                                    break;
                                case ObjectiveFunction.Revenue:
                                    if (rev > _perunitmaximums[o]) return false;
                                    break;
                                case ObjectiveFunction.Profit:
                                    if (rev - cost > _perunitmaximums[o]) return false;
                                    break;
                                default:
                                    throw new Exception("Invalid objective for per-unit limits");
                            }
                        }
                    }

                }

                //Validate price isnt extrapolated
                //Even if pricing method allows for the extrapolation of prices, we cant be sure that the price tables also allow this, at least not before simulation.
                if (_priceattributes.Count() > 0 && _haspricetables)
                {
                    // Price attributes skipped by the extrapolation loop above are checked here
                    // against their level range, since their values come from the price tables.
                    foreach (var pfl in dynamics)
                    {
                        var options = optionset[pfl];
                        foreach (var a in _priceattributes)
                        {
                            if (LevelValues.IsExtrapolatedValue(options[a], _model.GetAttributeLevelValues(a, false)))
                            {
                                return false;
                            }
                        }
                    }
                }

                return true;
            }

            private bool ValidationPostCheckPricing(double[][] optionset, SimulatorOutput result)
            {
                // Defaults to _dynamicproducts, like the pre-check.
                return ValidationPostCheckPricing(optionset, result, _dynamicproducts);
            }
            /// <summary>
            /// Total limits are tested per dynamic product, not summed over products, so each
            /// product must meet every minimum and maximum on its own.
            /// </summary>
            private bool ValidationPostCheckPricing(double[][] optionset, SimulatorOutput result, params int[] dynamics)
            {
                //Validate ranges if we have set some
                if (_totallimits.Count() > 0)
                {
                    foreach (var pfl in dynamics)
                    {
                        // With a pricing-capable method, the share comes from the Total@INTERNAL
                        // segment. Otherwise counted is 1.0, so the limits apply to a unit
                        // quantity times market size.
                        var counted = SimulationMethodFactory.AllowsPricing(_settings.SimulationMethod)
                                      ? result.SharesBySegment["Total@INTERNAL"].Shares[pfl]
                                      : 1.0;
                        var marketsize = _pricingevaluator.EvaluateMarketSize(_locale);
                        var nettedcounted = counted;
                        // nettedcounted differs from counted only for a product mapped to a netted
                        // share. It feeds only the reserved columns, not the limit tests.
                        if ((_netshareinfo?.Count() ?? 0) > 0)
                        {
                            var netname = _netshareinfo.GetNettedShareFromOptionIndex(pfl);
                            if (!string.IsNullOrEmpty(netname))
                            {
                                var netgroup = 0.0;
                                result.SharesBySegment["Total@INTERNAL"].GetNetShareResult(netname, ref nettedcounted, ref netgroup);
                            }
                        }

                        var specialcolumns = new Dictionary<string, double>
                                                 {
                                                     ["Reserved_Share_Value"] = counted,
                                                     ["Reserved_Netted_Share_Value"] = nettedcounted,
                                                     ["Reserved_Respcount_Value"] = _utilities.RespondentCount
                                                 };

                        var options = optionset[pfl];
                        double cost = 0, rev = 0;
                        // Cost and revenue come back per unit. The reserved share and respondent
                        // values go to the evaluator with them.
                        _pricingevaluator.EvaluateSingle(options, specialcolumns, _exercise, false, _locale, ref cost, ref rev);
                        // Example: unit cost 2, market size 1000 and share 0.25 give a total cost
                        // of 500.
                        cost = cost * marketsize * counted;//share included in quantity
                        rev = rev * marketsize * counted;

                        // Volume is the share scaled by market size, e.g. 0.25 × 1000 = 250 units.
                        var volume = counted * marketsize;
                        foreach (var o in _totalminimums.Keys)
                        {
                            switch (o)
                            {
                                case ObjectiveFunction.Share:
                                    if (counted < _totalminimums[o]) return false;
                                    break;
                                case ObjectiveFunction.Volume:
                                    if (volume < _totalminimums[o]) return false;
                                    break;
                                case ObjectiveFunction.Cost:
                                    if (cost < _totalminimums[o]) return false;
                                    break;
                                case ObjectiveFunction.Revenue:
                                    if (rev < _totalminimums[o]) return false;
                                    break;
                                case ObjectiveFunction.Profit:
                                    if (rev - cost < _totalminimums[o]) return false;
                                    break;
                                default:
                                    // An unknown limit objective throws instead of being ignored.
                                    throw new Exception("Invalid objective for limits");
                            }
                        }
                        foreach (var o in _totalmaximums.Keys)
                        {
                            switch (o)
                            {
                                case ObjectiveFunction.Share:
                                    if (counted > _totalmaximums[o]) return false;
                                    break;
                                case ObjectiveFunction.Volume:
                                    if (volume > _totalmaximums[o]) return false;
                                    break;
                                case ObjectiveFunction.Cost:
                                    if (cost > _totalmaximums[o]) return false;
                                    break;
                                case ObjectiveFunction.Revenue:
                                    if (rev > _totalmaximums[o]) return false;
                                    break;
                                case ObjectiveFunction.Profit:
                                    if (rev - cost > _totalmaximums[o]) return false;
                                    break;
                                default:
                                    throw new Exception("Invalid objective for limits");
                            }
                        }
                    }

                }
                return true;
            }

            private Dictionary<string, double[]> SimpleShareScore(double[][] optionset, SimulatorOutput result)
            {
                return SimpleShareScore(optionset, result, _scoredproducts);
            }
            /// <summary>
            /// Each segment gets a one-element array holding the summed share of the scored
            /// products. Example: shares {0.2, 0.3, 0.5} with products {0, 2} give 0.7.
            /// </summary>
            private Dictionary<string, double[]> SimpleShareScore(double[][] optionset, SimulatorOutput result, params int[] productstoscore)
            {
                var segmentscores = new Dictionary<string, double[]>();
                foreach (var key in result.SharesBySegment.Keys)
                {
                    segmentscores[key] = new[] { result.SharesBySegment[key].Shares.Where((y, i) => productstoscore.Contains(i)).Sum() };
                }
                return segmentscores;
            }

            private Dictionary<string, double[]> PricingScore(double[][] optionset, SimulatorOutput result)
            {
                return PricingScore(optionset, result, _scoredproducts);
            }
            /// <summary>
            /// Each segment gets an array parallel to the Objectives list, summed over the scored
            /// products. Objectives other than share, cost, revenue or profit stay 0, since the
            /// switch has no default.
            /// </summary>
            private Dictionary<string, double[]> PricingScore(double[][] optionset, SimulatorOutput result, params int[] productstoscore)
            {
                var objectives = _settings.SearchSettings.Objectives;
                var segmentscores = new Dictionary<string, double[]>();

                var marketsize = _pricingevaluator.EvaluateMarketSize(_locale);
                foreach (var key in result.SharesBySegment.Keys)
                {
                    var scores = new double[objectives.Count()];

                    foreach (var pfl in productstoscore)
                    {
                        // counted is the product's share in the current segment, or 1.0 when the
                        // method does not allow pricing.
                        var counted = SimulationMethodFactory.AllowsPricing(_settings.SimulationMethod) ? result.SharesBySegment[key].Shares[pfl] : 1.0;
                        var nettedcounted = counted;
                        if ((_netshareinfo?.Count() ?? 0) > 0)
                        {
                            var netname = _netshareinfo.GetNettedShareFromOptionIndex(pfl);
                            if (!string.IsNullOrEmpty(netname))
                            {
                                var netgroup = 0.0;
                                // The netted share is always read from the Total@INTERNAL segment,
                                // whichever segment key is being scored.
                                result.SharesBySegment["Total@INTERNAL"].GetNetShareResult(netname, ref nettedcounted, ref netgroup);
                            }
                        }

                        var specialcolumns = new Dictionary<string, double>
                                                 {
                                                     ["Reserved_Share_Value"] = counted,
                                                     ["Reserved_Netted_Share_Value"] = nettedcounted,
                                                     ["Reserved_Respcount_Value"] = _utilities.RespondentCount
                                                 };

                        var options = optionset[pfl];
                        double cost = 0.0, revenue= 0.0;
                        _pricingevaluator.EvaluateSingle(options, specialcolumns, _exercise, false, _locale, ref cost, ref revenue);
                        for (var i = 0; i < objectives.Count(); i++)
                        {
                            switch (objectives[i])
                            {
                                case ObjectiveFunction.Share:
                                    scores[i] += counted;
                                    break;
                                case ObjectiveFunction.Cost:
                                    scores[i] += cost * counted * marketsize;//share included in quantity
                                    break;
                                case ObjectiveFunction.Revenue:
                                    scores[i] += revenue * counted * marketsize;
                                    break;
                                case ObjectiveFunction.Profit:
                                    // Example: revenue 10, cost 6, share 0.2 and market size 500
                                    // add (10 − 6) × 0.2 × 500 = 400 to profit.
                                    scores[i] += (revenue - cost) * counted * marketsize;
                                    break;
                            }
                        }
                    }
                    segmentscores[key] = scores;
                }
                return segmentscores;
            }
            /// <summary>
            /// Draws a valid random starting design and returns it as value indices in
            /// _dynamicfields key order, using -1 for a blank cell.
            /// </summary>
            private int[] GenerateRandomSeedCombo(Random rand)
            {
                // Draws start from a copy, so _baseoptions is never modified.
                var optionset = _baseoptions.Copy();

                var attempts = 0;
                while (true)
                {
                    // The count is tested before it is increased, so exactly 100 draws are tried
                    // before giving up.
                    if (attempts == 100) throw new Exception("Could not find a valid starting solution.");
                    attempts++;
                    foreach (var key in _dynamicfields.Keys)
                    {
                        var pfl = key[0];
                        var attribute = key[1];
                        var values = _dynamicfields[key].Values;
                        // Each draw replaces every dynamic field with a uniformly chosen value
                        // from its list, so draws are independent of one another.
                        optionset[pfl][attribute] = values[rand.Next(values.Length)];
                    }
                    _alternativeSpecificModifier(ref optionset);
                    if (_validationPreSimCheck(optionset)) break;
                }

                var seedcombo = new int[_dynamicfields.Count];

                var i = 0;
                foreach (var key in _dynamicfields.Keys)
                {
                    var pfl = key[0];
                    var attribute = key[1];
                    var values = _dynamicfields[key].Values;
                    // double.Epsilon marks a blank cell. It maps to -1, which ToOptionSet turns
                    // back into double.Epsilon.
                    if (optionset[pfl][attribute] == double.Epsilon)
                    {
                        seedcombo[i] = -1;
                    }
                    else
                    {
                        // The index is looked up from the value after the alternative-specific
                        // rules have run, so the combo describes the design that passed the check.
                        seedcombo[i] = values.IndexOf(v => v == optionset[pfl][attribute]);
                    }
                    i++;
                }
                return seedcombo;
            }

            private double[][] ToOptionSet(int[] combo)
            {
                var pricevalues = new MultikeyDictionary<int, double>();
                return ToOptionSet(combo, ref pricevalues);
            }
            /// <summary>
            /// Inverse of the seed-combo encoding. combo must hold one entry per dynamic field, in
            /// key order. Price cells are then overwritten with table prices, which are also
            /// recorded in pricevalues by product and attribute.
            /// </summary>
            private double[][] ToOptionSet(int[] combo, ref MultikeyDictionary<int, double> pricevalues)
            {
                var optionset = _baseoptions.Copy();

                var i = 0;
                foreach (var key in _dynamicfields.Keys)
                {
                    var values = _dynamicfields[key].Values.ToArray();
                    if (combo[i] == -1)
                    {
                        optionset[key[0]][key[1]] = double.Epsilon;
                    }
                    else
                    {
                        optionset[key[0]][key[1]] = values[combo[i]];
                    }
                    i++;
                }

                // Before simulation, only the respondent count can be passed, because share values
                // do not exist yet.
                var specialcolumns = new Dictionary<string, double>() { ["Reserved_Respcount_Value"] = _utilities.RespondentCount};
                if (_priceattributes.Count() > 0 && _haspricetables)
                {
                    foreach (var pfl in _dynamicproducts)
                    {
                        var options = optionset[pfl];
                        var prices = _pricingevaluator.EvaluatePrices(options, specialcolumns, _exercise, _locale);
                        foreach (var attr in prices.Keys)
                        {
                            // A price table that sets a non-price attribute throws. This aborts
                            // the conversion rather than skipping that attribute.
                            if (!_priceattributes.Contains(attr))
                            {
                                throw new Exception("The table is associated with an attribute which is not a price attribute.");
                            }
                            optionset[pfl][attr] = prices[attr];
                            pricevalues[pfl, attr] = prices[attr];
                        }
                    }
                }

                return optionset;
            }

            private SimulatorOutput Evaluate(double[][] optionset)
            {
                // A new simulation method is created from the scenario settings on each call.
                var method = SimulationMethodFactory.Create(_scenario.Settings.SimulationMethod, _exercise, _model, _scenario.IncludeNoneOption, _scenario.Settings);
                var output = _sim.Simulate(optionset, _utilities, _model, _includenone, _exponent, method, _segments, _weighting, false, _netshareinfo);
                // A failed simulation throws with the simulator's own message, which the genetic
                // search turns into a failed result.
                if (!output.Success) throw new Exception(output.ErrorMessage);
                return output;
            }

            private OptionVariableValueTupleList OptionSetDifferences(double[][] optionset)
            {
                var changes = new OptionVariableValueTupleList();
                for (var pfl = 0; pfl < optionset.RowCount(); pfl++)
                {
                    for (var attr = 0; attr < optionset.ColumnCount(); attr++)
                    {
                        // Cells are compared exactly, so an unchanged design gives an empty list.
                        if (optionset[pfl][attr] != _baseoptions[pfl][attr])
                            changes.AddOrReplace(pfl, attr, optionset[pfl][attr]);
                    }
                }
                return changes;
            }

            private int[] GetVariableCounts()
            {
                var result = new List<int>();
                foreach (var values in _dynamicfields.Values)
                {
                    // Counts follow _dynamicfields order. These are the counts used by the
                    // total-combination check.
                    result.Add(values.Values.Count());
                }
                return result.ToArray();
            }

            /// <summary>
            /// Draws one value for each dynamic field, applies the alternative-specific rules, and
            /// reads the chromosomes back from the resulting option set. Unlike the seed combo, no
            /// validation check is applied.
            /// </summary>
            private T GetRandomOrganism<T>(Random rand) where T : OrganismBase, new()
            {
                var optionset = _baseoptions.Copy();

                foreach (var key in _dynamicfields.Keys)
                {
                    var pfl = key[0];
                    var attr = key[1];
                    var field = _dynamicfields[key];
                    if (_continuousattributes.Contains(attr))
                    {
                        if (field.Increment != null)
                        {
                            var values = field.Values;
                            optionset[pfl][attr] = values[rand.Next(values.Count())];
                        }
                        else //Continuous user defined groups.
                        {
                            // The same draw rn decides both the edge case and the interpolated
                            // value, so interior values fall between min + 0.05·range and min +
                            // 0.95·range. Example: a group of 10..20 with rn 0.5 gives 15, and rn
                            // 0.03 gives 10.
                            var rn = rand.NextDouble();
                            var groupnum = rand.Next(field.ValueGroups.Count());
                            var group = field.ValueGroups[groupnum];
                            if (rn < 0.05)
                            {
                                optionset[pfl][attr] = group.Min();
                            }
                            else if (rn >= 0.95)
                            {
                                optionset[pfl][attr] = group.Max();
                            }
                            else
                            {
                                var range = group.Max() - group.Min();
                                optionset[pfl][attr] = rn * range + group.Min();
                            }
                        }
                    }
                    else
                    {
                        var values = field.Values;
                        optionset[pfl][attr] = values[rand.Next(values.Length)];
                    }
                }
                // The rules may change the drawn values, and the chromosomes copy the changed
                // ones.
                _alternativeSpecificModifier(ref optionset);

                //Evaluate
                var org = new T { Chromosomes = new double[_dynamicfields.Count] };
                var i = 0;
                foreach (var key in _dynamicfields.Keys)
                {
                    var pfl = key[0];
                    var attr = key[1];
                    org.Chromosomes[i] = optionset[pfl][attr];
                    i++;
                }

                return org;
            }

            private ISimpleClusterAlgorithm ComputeClusters(double[][] zcdiffs, int groupcount, Random rand)
            {
                //create an initial kmeans
                var kmeans = SimpleKMeans.Create(zcdiffs, groupcount, rand);
                // The same k-means object is clustered at most 11 times in total, one call plus
                // ten retries, until no group is empty.
                kmeans.Cluster();
                
                if (!kmeans.HasEmptyGroup) return kmeans;

                for (var i = 0; i < 10; i++)
                {
                    kmeans.Cluster();
                    if (!kmeans.HasEmptyGroup) return kmeans;
                }

                //If that fails, try a hierarchical cluster
                var hca = SimpleHierarchical.Create(zcdiffs, groupcount);
                hca.Cluster();

                if (hca.HasEmptyGroup) throw new Exception("Hierarchical has an empty cluster. Inconceivable.");
                return hca;
            }

            /// <summary>
            /// How the targeted population adds noise to an attribute: a level code whose level lies in
            /// MinThreshold..MaxThreshold - 1 moves by up to NoiseScale attribute units either way.
            /// </summary>
            private class PseudoVariable
            {
                public bool IsEnabled { get; set; }
                public int MinThreshold { get; set; }
                public int MaxThreshold { get; set; }
                public double NoiseScale { get; set; }
            }

            /// <summary>
            /// One entry per attribute, enabled for a continuous attribute searched over value groups
            /// (no increment); the noise spans one level step.
            /// </summary>
            private PseudoVariable[] GetPseudoVariableSchema()
            {
                return Enumerable.Range(0, _model.AttributeCount).Select(attidx =>
                {
                    double[] levels = _model.GetAttributeLevelValues(attidx);
                    // Example: levels {10, 20, 40} give noise (40 − 10) / 2 = 15. A single level
                    // gives divisor max(1, 0) = 1 and noise 0.
                    return new PseudoVariable
                    {
                        IsEnabled = _continuousattributes.Contains(attidx) && _dynamicfields.Keys.Any(k => k[1] == attidx && _dynamicfields[k].Increment == null),
                        MinThreshold = 1,
                        MaxThreshold = levels.Length,
                        NoiseScale = (levels.Max() - levels.Min()) / Math.Max(1, levels.Length - 1)
                    };
                }).ToArray();
            }

            /// <summary>
            /// Minimum-distance search for one product: each of its dynamic fields in turn takes the value
            /// with the lowest OptionSetErrorCalculator error, until no field improves. Fields are visited in
            /// key order when deterministic, else in random order.
            /// </summary>
            private Solution Solve(Random rand, double[][] optionset, bool deterministic, bool simulatewholepopulation, int seedindex, int product)
            {
                var solution = new Solution { OptionSet1 = optionset.Copy() };
                // Method 2 squares each level-code distance. The error is targeted at one
                // respondent unless the whole population is simulated.
                solution.Utility = OptionSetErrorCalculator(solution.OptionSet1, 2, !simulatewholepopulation, seedindex);
                int[][] keys = _dynamicfields.Keys.Where(k => k[0] == product).ToArray();
                // Passes repeat until one full pass finds no strictly lower error. Ties never
                // replace the current solution, so the loop ends.
                for (var improved = true; improved;)
                {
                    improved = false;
                    foreach (var key in deterministic ? keys : rand.GenerateRandomSequence(keys.Length).Select(i => keys[i]))
                    {
                        // Each candidate copies the current best, so after all values are tried
                        // the field holds its lowest-error value, the first one on ties, with the
                        // other fields fixed.
                        foreach (var value in _dynamicfields[key].Values)
                        {
                            var candidate = solution.OptionSet1.Copy();
                            candidate[key[0]][key[1]] = value;
                            var error = OptionSetErrorCalculator(candidate, 2, !simulatewholepopulation, seedindex);
                            if (error < solution.Utility)
                            {
                                solution.OptionSet1 = candidate;
                                solution.Utility = error;
                                improved = true;
                            }
                        }
                    }
                }
                return solution;
            }

            /// <summary>
            /// Gives one random dynamic field of the option set a new value, drawn as GetRandomOrganism
            /// draws it, and reports the cell changed.
            /// </summary>
            private void SelectMutateChange(Random rand, ref double[][] optionset, ref ArrayPopulation.ChangedParameterIndex changed)
            {
                // The same index picks the key and the chromosome. This relies on
                // GetRandomOrganism filling chromosomes in key order.
                var fieldindex = rand.Next(_dynamicfields.Count);
                var key = _dynamicfields.Keys.ElementAt(fieldindex);
                // A whole random organism is drawn, with the alternative rules applied, and only
                // this field's chromosome is kept.
                optionset[key[0]][key[1]] = GetRandomOrganism<SingleObjectiveOrganism>(rand).Chromosomes[fieldindex];
                changed = new ArrayPopulation.ChangedParameterIndex(key[0], key[1]);
            }

            /// <summary>
            /// How far the dynamic fields lie from the values the respondent at seedindex likes best
            /// (IndividualUtilityTranslator), brought within each field's range: the sum of the level-code
            /// distances raised to the power method; averaged over all respondents when not targeted.
            /// Blank cells count 0.
            /// </summary>
            private double OptionSetErrorCalculator(double[][] optionset, int method, bool targeted, int seedindex)
            {
                // Targeted mode averages over the single respondent seedindex. Otherwise it
                // averages over every respondent from 0 to RespondentCount − 1.
                var respondents = targeted ? new[] { seedindex } : Enumerable.Range(0, _utilities.RespondentCount);
                return respondents.Average(r =>
                {
                    var best = IndividualUtilityTranslator.UtilityToResponse(_model, _utilities.GetRespondent(r).Utilities);
                    // Example: a value at level code 2 and a respondent's best, bounded to the
                    // field's range, at code 4 give |2 − 4|² = 4 with method 2.
                    return _dynamicfields.Keys.Sum(k =>
                    {
                        var levels = _model.GetAttributeLevelValues(k[1]);
                        var values = _dynamicfields[k].Values;
                        var value = optionset[k[0]][k[1]];
                        return value == double.Epsilon || best[k[1]] == double.Epsilon ? 0 : Math.Pow(Math.Abs(value.ToLevelCode(levels) - best[k[1]].Bound(values.Min(), values.Max()).ToLevelCode(levels)), method);
                    });
                });
            }

            /// <summary>
            /// Annealing acceptance probability of moving from error current to error candidate at step k:
            /// exp(-localopt * (candidate - current) / temperature), the temperature falling as accum / (k + 1).
            /// </summary>
            private double AcceptanceProbability(double current, double candidate, int localopt, int accum, int k)
            {
                // Example: localopt 1, an error rise of 2, k 4 and accum 100 give exp(−2 × 5 /
                // 100) = exp(−0.1) ≈ 0.905. A candidate with lower error gives a value above 1.
                return Math.Exp(-localopt * (candidate - current) * (k + 1) / accum);
            }

            /// <summary>
            /// An organism's roulette weight against the population's lowest evaluation: 1 plus how far
            /// above it the evaluation lies, or the inverse of that for cost, which is minimised.
            /// </summary>
            private double MatingProbabilityFunction(double min, double value, bool iscost)
            {
                // Example: min 3 and value 5 give weight 3, or 1/3 for cost. An organism at the
                // minimum gets weight 1.
                var weight = 1 + value - min;
                return iscost ? 1 / weight : weight;
            }
        }
    }
}
