/*
 * Builds and evolves a population of candidate product designs for a genetic search.
 * GetInitialPopulation gathers organisms from up to three sources, in this order: validated custom
 * candidates, targeted candidates fitted to respondent utilities, and random organisms that fill
 * the remaining slots up to maxcount. Targeted candidates are built per respondent when there is
 * one dynamic product, and per utility cluster otherwise. Each organism's Chromosomes array holds
 * one value per dynamic field, in the enumeration order of _dynamicfields.Keys, and
 * OrganismToOptionSet writes those values back into a copy of _baseoptions before price tables and
 * the alternative-specific modifier are applied. The evaluation methods score the organisms, and
 * for several objectives they also assign Pareto ranks and crowding factors; the selection methods
 * then draw parent pairs by mating weight, and GenerateOffspring mixes each pair gene by gene.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using BRASATEC.AnalysisInterface.ConjointSimulation;
using BRASATEC.ArrayExtensions;
using BRASATEC.Data;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public static partial class ScenarioAnalysis
    {
        private partial class SearchController
        {
            /// <summary>
            /// Returns exactly maxcount organisms or throws. rand is used directly for the random
            /// fill and once to seed the parallel workers. simresult only receives warnings about
            /// rejected custom candidates. Cached option sets on the design constraints are cleared
            /// before the list is returned, so callers should expect that side effect.
            /// </summary>
            private IEnumerable<T> GetInitialPopulation<T>(int maxcount, Random rand, ref SimulationResult simresult)
                where T : OrganismBase, new()
            {
                // Filled in priority order: custom candidates first, then targeted ones, then
                // random fill. The later steps only use the slots that are still free.
                List<T> organisms = new List<T>();

                //Get the user's custom initial population
                if (_settings.SearchSettings.UseCustomInitialPopulation && _settings.SearchSettings.CustomInitialPopulation != null)
                {
                    // Counts rejected custom candidates; it only decides whether the warning added
                    // afterwards is singular or plural.
                    int countinvalid = 0;
                    // Each custom candidate maps a {product, attribute} key to a value; it must
                    // cover every dynamic field exactly, or it is rejected.
                    foreach (MultikeyDictionary<int, double> prodattrval in _settings.SearchSettings.CustomInitialPopulation)
                    {
                        //Validate the custom candidate
                        if (prodattrval.Count != _dynamicfields.Count)
                        {
                            //validation problem - counts wrong
                            countinvalid++;
                            // A candidate whose entry count differs from the number of dynamic
                            // fields is rejected before any key is checked.
                            continue;
                        }
                        // The chromosome is sized to the dynamic field count and is filled in key
                        // order below, so position i matches the i-th key that OrganismToOptionSet
                        // writes back.
                        T cand = new T() { Chromosomes = new double[_dynamicfields.Count] };
                        int cidx = 0;
                        // The enumeration order of _dynamicfields.Keys defines chromosome
                        // positions; this loop and OrganismToOptionSet must walk the keys in the
                        // same order.
                        foreach (int[] key in _dynamicfields.Keys)
                        {
                            // A missing key nulls the candidate and stops the loop, so a partly
                            // filled chromosome is never kept.
                            if (!prodattrval.ContainsKey(key))
                            {
                                //validation problem - dimensions don't match
                                cand = null;
                                break;
                            }
                            int pidx = key[0];
                            int fidx = key[1];
                            // Only the bounds of the allowed values are checked, so any value
                            // between the minimum and maximum passes. For example, with allowed
                            // values {1, 2, 3}, a value of 2.5 is accepted and 3.5 is rejected.
                            double[] vals = _dynamicfields[key].Values.AsArray();
                            if (prodattrval[key] < vals.Min())
                            {
                                //validation problem - value too low
                                cand = null;
                                break;
                            }
                            else if (prodattrval[key] > vals.Max())
                            {
                                //validation problem - value too high
                                cand = null;
                                break;
                            }
                            // cidx only advances for accepted values, which keeps it equal to the
                            // position of the current key.
                            cand.Chromosomes[cidx] = prodattrval[key];
                            cidx++;
                        }
                        // cand is null exactly when one of the three checks above failed.
                        if (cand == null)
                        {
                            //validation problem - this candidate is not valid
                            countinvalid++;
                        }
                        else
                        {
                            // Valid candidates beyond maxcount are dropped silently and are not
                            // counted as invalid.
                            if (organisms.Count < maxcount)
                                organisms.Add(cand);
                        }
                    }
                    // One rejection gets the singular warning and two or more get the plural one;
                    // zero rejections add nothing.
                    if (countinvalid == 1)
                        simresult.AddWarnings(new[] { "A solution of the custom initial population was not valid and was removed." });
                    else if (countinvalid > 1)
                        simresult.AddWarnings(new[] { "Some of the custom initial population solutions were not valid and were removed." });
                    Trace.WriteLine($"Organisms from customs: {organisms.Count()}");
                }
                {
                    //Generate the user's targeted initial population
                    if (_settings.SearchSettings.UseTargetedInitialPopulation)
                    {
                        // Slots left after the custom candidates. For example, maxcount 50 with 12
                        // valid customs gives 38; when it is zero, neither parallel loop below
                        // produces organisms.
                        int maxtargeted = maxcount - organisms.Count();

                        // Either first-choice method is replaced by share of preference for these
                        // targeted simulations; every other method is passed through unchanged.
                        var selectedsimmethod = _scenario.Settings.SimulationMethod;
                        if (selectedsimmethod.IsOneOf(SimulationMethod.RandomizedFirstChoice, SimulationMethod.FirstChoice))
                            selectedsimmethod = SimulationMethod.ShareOfPreference;
                        // The four switches below are turned off on the object returned by Clone,
                        // not on _scenario.Settings itself; that object is then used for the
                        // uncertainty processing in the single-product branch.
                        ConjointScenarioSettings scenariosettings = _scenario.Settings.Clone();
                        scenariosettings.SoPSettings.UseProductLimit = false;
                        scenariosettings.ExternalEffectsSettings.UseMultistore = false;
                        scenariosettings.ExternalEffectsSettings.UseProductAwareness = false;
                        scenariosettings.ExternalEffectsSettings.UseShareAdjustment = false;

                        // True when the utilities carry a none parameter that this search does not
                        // include. In that case a 0.0 is appended to the candidate utilities, and
                        // none values are replaced when option sets are turned back into
                        // chromosomes.
                        bool trimnoneparameter = _utilities.ContainsNoneParameter && !_includenone;

                        // A single draw from rand seeds every parallel worker. Each worker derives
                        // its own Random from its loop index and this seed, so its stream depends
                        // on the index and not on which thread runs it.
                        int parallelrandomseed = rand.Next();
                        // Collects results from the parallel workers in arbitrary order; they are
                        // sorted before being appended.
                        ConcurrentBag<T> targetedpopulation = new ConcurrentBag<T>();

                        //If there is just one dynamic product, we don't need to do iterate approach
                        if (_dynamicproducts.Count() == 1)
                        {
                            // Pairs each dynamic field's attribute index (key[1]) with the step
                            // count from GetVariableCounts, matched by position in key order; Zip
                            // stops at the shorter of the two sequences.
                            var varcounts = _dynamicfields.Keys.Zip(GetVariableCounts(), (key, count) => new KeyValuePair<int, int>(key[1], count));

                            // Produces one targeted organism per respondent index taken from the
                            // random sequence, at most maxtargeted of them.
                            Parallel.ForEach(rand.GenerateRandomSequence(_utilities.RespondentCount).Take(maxtargeted), (rspindex, loopstate) =>
                            {
                                // Seed = (index + 1) × shared seed, wrapped by unchecked on
                                // overflow; the +1 keeps respondent 0 from getting a zero
                                // multiplier. For example, respondent 4 gets 5 × the shared seed.
                                Random lrand = new Random(unchecked((rspindex + 1) * parallelrandomseed));
                                // Each worker uses its own Copy of the base options and its own
                                // Simulator built from a Clone of the exercise, because
                                // SetOriginalUtilities below writes into the options it is given
                                // by ref.
                                double[][] baseoptionsclone = _baseoptions.Copy();
                                MultikeyDictionary<int, ScenarioOptionValue> fields = _dynamicfields;
                                IIndividualUtilities utils = _utilities;
                                IConjointExerciseInfo local_exercise = (IConjointExerciseInfo)_exercise.Clone();
                                Simulator targetsim = Simulator.CreateSimulator(local_exercise);

                                //Extract the utility values of the respondents in a form similar to options:
                                //   .rows are options
                                //   .columns are row values
                                var rspinfo = utils.GetRespondent(rspindex);
                                // The respondent's utilities are rescaled to the zero-based form
                                // before being spread over option steps.
                                UtilitySet rsputils = UtilitySet.Create(_model, UtilityConvert.Rescale(UtilityConversionType.UZeroBased, _model, utils.ContainsNoneParameter, rspinfo.Utilities));
                                // Has one row per attribute, shaped like an option set; rows for
                                // dynamic attributes are replaced below with one utility per
                                // allowed step.
                                double[][] rspoptionutils = ArrayPopulation.CreateArrayPopulation(utils.AttributeCount, ArrayPopulation.EmptyShare, 0.0);
                                foreach (var varcount in varcounts)
                                {
                                    int attidx = varcount.Key;

                                    //Adjust the nonlinear structure
                                    int ncount = varcount.Value;
                                    double[] levelcodes = _model.GetAttributeLevelValues(attidx, withprice: true);
                                    // Maps each of the ncount option steps to a (possibly
                                    // fractional) level code between the model's levels.
                                    double[] extrapolatedcodes = LevelValues.PopulateLevelCodes(ncount, levelcodes.Length);

                                    //our specification of the utilities may have a reduced number of steps
                                    int modelncount = _model.GetAttributeLinearLevelCount(attidx, withprice: true);
                                    double[] modelutils = rsputils.GetAttributeValues(attidx);

                                    // Expands the model's utilities over the model steps plus the
                                    // extrapolated ones; the steps are then picked by rounded
                                    // level code below.
                                    var modelrspoptionutils = LevelValues.PopulateAttributeValues(modelutils, modelncount, true, out _, extrapolatedlevels: ncount - modelncount);
                                    rspoptionutils[attidx] = new double[ncount];

                                    for (int optidx = 0; optidx < ncount; optidx++)
                                    {
                                        // Turns a 1-based level code into a 0-based index by
                                        // rounding. For example, code 2.6 gives Math.Round(1.6) =
                                        // 2.
                                        int modelidx = (int)Math.Round(extrapolatedcodes[optidx] - 1);
                                        rspoptionutils[attidx][optidx] = modelrspoptionutils[modelidx];
                                    }
                                }
                                double[][] rsputilsarr = new[] { rspoptionutils.Flatten() };

                                // best keeps the lowest-distance candidate of the 20 attempts.
                                Solution best = null;
                                // Each attempt draws fresh noise or a fresh random organism from
                                // lrand, so the 20 attempts differ from one another.
                                for (int attempt = 0; attempt < 20; attempt++)
                                {
                                    Solution cand;

                                    //Seeded option sets
                                    if (_settings.SearchSettings.UseTargetedInitialPopulationDeterministic == false)
                                    {
                                        // The noise is written into this copy; rspoptionutils
                                        // stays noise-free, because it is used again below as the
                                        // reference.
                                        var pseudoserializedutilities = rspoptionutils.Copy();

                                        var pseudoschema = GetPseudoVariableSchema();

                                        // With an empty schema no level noise is added, and only
                                        // the uniform noise further below applies.
                                        if (pseudoschema.Length > 0)
                                        {
                                            for (int attidx = 0; attidx < rspoptionutils.Length; attidx++)
                                            {
                                                var levelutils = rspoptionutils[attidx];
                                                for (int levelidx = 0; levelidx < levelutils.Length; levelidx++)
                                                {
                                                    var pseudo = pseudoschema[attidx];
                                                    if (pseudo.IsEnabled)
                                                    {
                                                        var utility = levelutils[levelidx];

                                                        // The utility is converted into a fractional level
                                                        // code on the attribute's level scale (without
                                                        // price).
                                                        double noNoiseLevelCode = LevelValues.ToLevelCode(utility, _model.GetAttributeLevelValues(attidx, withprice: false));

                                                        int levelIndex_LowerLevelCode = (int)Math.Floor(noNoiseLevelCode);

                                                        // Noise is only applied when the floor of the code
                                                        // lies in [MinThreshold, MaxThreshold).
                                                        if (levelIndex_LowerLevelCode >= pseudo.MinThreshold 
                                                            && levelIndex_LowerLevelCode < pseudo.MaxThreshold)
                                                        {
                                                            // A random width of up to NoiseScale is converted
                                                            // into code units and then added or subtracted with
                                                            // equal chance.
                                                            double levelwidth = LevelValues.ConvertToCodeWidth(lrand.NextDouble() * pseudo.NoiseScale, _model.GetAttributeLevelValues(attidx, withprice: false));
                                                            double levelcode = noNoiseLevelCode + (levelwidth * (lrand.NextBoolean() ? 1 : -1));

                                                            // The noisy code is converted back into a level
                                                            // value and stored in place of the utility.
                                                            double levelcodenormalized = LevelValues.ToLevelValue(levelcode, _model.GetAttributeLevelValues(attidx, withprice: false));
                                                            pseudoserializedutilities[attidx][levelidx] = levelcodenormalized;
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // Every value is reduced modulo 300 and then gets uniform
                                        // noise in [0, 50). For example, 320 becomes 20 and then
                                        // lands between 20 and 70.
                                        var flat = pseudoserializedutilities.Flatten().Select(o => o % 300d);
                                        var noisyflat = flat.Select(o => o + lrand.NextDouble() * 50);

                                        // Appending 0.0 gives the none parameter a slot, so the
                                        // vector length matches what the simulator expects when
                                        // none is excluded.
                                        if (trimnoneparameter)
                                            noisyflat = noisyflat.Concat(new[] { 0.0 });
                                        // Materialising here fixes the noise draws once; the lazy
                                        // sequence would otherwise redraw them on each
                                        // enumeration.
                                        double[] candu = noisyflat.ToArray();

                                        // Writes the candidate utilities into baseoptionsclone
                                        // through the ref parameter and returns the pairs passed
                                        // to Evaluate below.
                                        targetsim.SetOriginalUtilities(candu, ref baseoptionsclone, out var justpairs);
                                        // This branch uses an uncertainty adjustment of 10, while
                                        // the other branch uses 20.
                                        double uncertaintyadjustment = 10;
                                        ConjointScenario.ProcessScenarioUncertainties(scenariosettings, targetsim, lrand, uncertaintyadjustment);
                                        // The simulated shares for this candidate become
                                        // SimResult1 of the solution.
                                        var gtresult = targetsim.SearchShares(selectedsimmethod);

                                        // The noisy utilities are turned into the option set that
                                        // becomes this candidate's OptionSet1.
                                        double[][] gtoptionsets = OrganismConverter.OrganismToOptionSet(candu, baseoptionsclone, fields);
                                        var dummy = targetsim.Evaluate(new[] { gtoptionsets }, new[] { justpairs });

                                        // The respondent's own best product, without the noise.
                                        double[][] origoptionsets = OrganismConverter.OrganismToOptionSet(rspoptionutils.Flatten(), baseoptionsclone, fields);
                                        // Both option sets are collapsed to model levels and
                                        // converted to zero-based values rounded to 3 decimals, so
                                        // they are compared on the same scale.
                                        origoptionsets = LevelValues.CollapseExtrapolatedOptions(origoptionsets, _model);

                                        //Convert from code values to ratio scale values
                                        //Convert for error to 3rd decimal, and collapse extrapolated
                                        origoptionsets = UtilityConvert.Convert(origoptionsets, _model, UtilityConversionType.UZeroBased, decimalround: 3);

                                        double[][] gtratio = UtilityConvert.Convert(LevelValues.CollapseExtrapolatedOptions(gtoptionsets, _model), _model, UtilityConversionType.UZeroBased, decimalround: 3);

                                        // The Manhattan distance between the noise-free and the
                                        // noisy product is the candidate's Utility; lower is
                                        // closer.
                                        double distance = origoptionsets.Flatten().ManhattanDistance(gtratio.Flatten());
                                        // A NaN distance throws; inside Parallel.ForEach the
                                        // exception comes out of the loop as an AggregateException
                                        // and stops the whole initial population.
                                        if (double.IsNaN(distance.ToStableRound(4)))
                                        {
                                            throw new Exception("This is solvable: comparisons are being made between active product and opt-out product steps");
                                        }

                                        cand = new Solution();
                                        cand.OptionSet1 = gtoptionsets;
                                        cand.SimResult1 = gtresult;
                                        cand.Utility = distance;
                                    }
                                    else
                                    {
                                        //Pick a random one
                                        double[] candu = GetRandomOrganism<T>(lrand).Chromosomes;

                                        //Target Utilities
                                        double[] targetu = rspoptionutils.Flatten();

                                        //To Utilities
                                        targetsim.SetOriginalUtilities(candu, ref baseoptionsclone, out var justpairs);
                                        // This branch starts from a random organism instead of the
                                        // respondent's perturbed utilities, and uses an
                                        // uncertainty adjustment of 20.
                                        double uncertaintyadjustment = 20;
                                        ConjointScenario.ProcessScenarioUncertainties(scenariosettings, targetsim, lrand, uncertaintyadjustment);
                                        var gtresult = targetsim.SearchShares(selectedsimmethod);

                                        double[][] gtoptionsets = OrganismConverter.OrganismToOptionSet(candu, baseoptionsclone, fields);
                                        var dummy = targetsim.Evaluate(new[] { gtoptionsets }, new[] { justpairs });
                                        // Builds an array of targetu.Length from gtresult.Zeta
                                        // through the Initialize extension; the distance below
                                        // compares the respondent's flattened utilities against
                                        // it.
                                        double[] gtu = new double[targetu.Length].Initialize(gtresult.Zeta);

                                        //Dis function
                                        double distance = targetu.ManhattanDistance(gtu);
                                        cand = new Solution();
                                        cand.OptionSet1 = gtoptionsets;
                                        cand.SimResult1 = gtresult;
                                        cand.Utility = distance;
                                    }

                                    // A strict less-than keeps the earlier candidate on ties;
                                    // after 20 attempts best is never null unless an attempt
                                    // threw.
                                    if (best == null || cand.Utility < best.Utility)
                                        best = cand;
                                }
                                // The best option set is turned back into a chromosome; when
                                // trimnoneparameter is set, none values are replaced during the
                                // conversion.
                                targetedpopulation.Add(new T() { Chromosomes = OrganismConverter.OptionSetToOrganism(best.OptionSet1, _dynamicfields, replaceNoneValues: trimnoneparameter) });
                            });
                        }
                        else
                        {
                            // With several dynamic products, all respondents are rescaled once so
                            // they can be clustered and sampled.
                            double[][] rsputils = new double[_utilities.RespondentCount][];
                            for (int rspindex = 0; rspindex < _utilities.RespondentCount; rspindex++)
                                rsputils[rspindex] = UtilityConvert.Rescale(type: UtilityConversionType.UZeroBased, _model, _utilities.ContainsNoneParameter, _utilities.GetRespondent(rspindex).Utilities);

                            // Asks for as many clusters as there are dynamic products, so that
                            // each cluster can be paired with one product.
                            var clusteralgo = ComputeClusters(rsputils, _dynamicproducts.Count(), rand);
                            var clusters = clusteralgo.Clusters;
                            int clustercount = clusters.Count();

                            // Products not yet paired. Clusters are handled in id order, and each
                            // one greedily takes the remaining product with the highest utility
                            // under that cluster's centre.
                            List<int> pairedproducts = _dynamicproducts.ToList();
                            var clustertoproduct = new Dictionary<int, int>();

                            // Maps an attribute and a 0-based level to a position in a cluster
                            // vector; a result of -1 is skipped below.
                            FullDummyParameterIndexHelper indexHelper = FullDummyParameterIndexHelper.Create(_model);
                            for (int clusterid = 0; clusterid < clustercount; clusterid++)
                            {
                                double[] cluster = clusters[clusterid];

                                //Find out which is the closest product to this cluster
                                if (pairedproducts.Count() > 1)
                                {
                                    // Holds the summed cluster utility of each remaining product;
                                    // the product with the highest sum wins the cluster.
                                    var productutil = new Dictionary<int, double>();
                                    foreach (int prodidx in pairedproducts)
                                    {
                                        double[] productvector = _baseoptions[prodidx];
                                        // Keys are {product, attribute}; these are the dynamic
                                        // fields of this product.
                                        var productkeys = _dynamicfields.Keys.Where(k => k[0] == prodidx); //{product,attribute}
                                        double util = 0;
                                        for (int attidx = 0; attidx < _model.AttributeCount; attidx++)
                                        {
                                            // A dynamic attribute counts with its best allowed
                                            // value for this cluster, because the search may still
                                            // choose that value.
                                            if (productkeys.Any(k => k[1] == attidx))
                                            {
                                                var key = productkeys.First(k => k[1] == attidx);
                                                var dynamicfield = _dynamicfields[key];
                                                var fieldvalues = dynamicfield.Values;

                                                List<double> candutils = new List<double>();
                                                foreach (var dynamicfieldvalue in fieldvalues)
                                                {
                                                    // The value is turned into a level code so it can be
                                                    // looked up in the cluster vector by level.
                                                    double code = LevelValues.ToLevelCode(dynamicfieldvalue, _model.GetAttributeLevelValues(attIdx: attidx, withprice: false));
                                                    if (!LevelValues.IsExtrapolatedValue(dynamicfieldvalue, _model.GetAttributeLevelValues(attIdx: attidx, withprice: false)))
                                                    {
                                                        // An in-range code is rounded to the nearest level
                                                        // and made 0-based; a helper result of -1 adds
                                                        // nothing.
                                                        int cidx = indexHelper.GetIndex(attIdx: attidx, levelIdx0Based: Convert.ToInt32(code) - 1);
                                                        if (cidx != -1)
                                                            candutils.Add(cluster[cidx]);
                                                    }
                                                    else
                                                    {
                                                        // Below the first level, the utility is extended
                                                        // linearly from the first two levels. For example,
                                                        // with utilities 2 and 5 and code 0.5: (5 − 2) ×
                                                        // (0.5 − 1) + 2 = 0.5.
                                                        if (code < 1)//lower
                                                        {
                                                            double lower = cluster[indexHelper.GetIndex(attIdx: attidx, levelIdx0Based: 0)];
                                                            double upper = cluster[indexHelper.GetIndex(attIdx: attidx, levelIdx0Based: 1)];
                                                            candutils.Add((upper - lower) * (code - 1) + lower);
                                                        }
                                                        else
                                                        {
                                                            // Above the last level, the utility is extended
                                                            // linearly from the last two levels. For example,
                                                            // with 4 levels, utilities 6 and 9, and code 4.5: (9
                                                            // − 6) × 0.5 + 9 = 10.5.
                                                            int maxlevelcount = _model.GetAttributeLevelCount(attIdx: attidx);

                                                            double upper = cluster[indexHelper.GetIndex(attIdx: attidx, levelIdx0Based: maxlevelcount - 1)];
                                                            double lower = cluster[indexHelper.GetIndex(attIdx: attidx, levelIdx0Based: maxlevelcount - 2)];
                                                            candutils.Add((upper - lower) * (code - maxlevelcount) + upper);
                                                        }
                                                    }
                                                }
                                                // If every allowed value was skipped, candutils is
                                                // empty and LINQ Max throws
                                                // InvalidOperationException.
                                                util += candutils.Max();
                                            }
                                            else
                                            {
                                                // Fixed attributes take the product's current value
                                                // from _baseoptions.
                                                double levelvalue = productvector[attidx];
                                                // A value of double.Epsilon is skipped and adds
                                                // nothing to the product's utility.
                                                if (levelvalue != double.Epsilon)
                                                {
                                                    double code = LevelValues.ToLevelCode(levelvalue, _model.GetAttributeLevelValues(attIdx: attidx, withprice: false));
                                                    if (!LevelValues.IsExtrapolatedValue(levelvalue, _model.GetAttributeLevelValues(attIdx: attidx, withprice: false)))
                                                    {
                                                        // This uses the same rounding and -1 rule as the
                                                        // dynamic case, applied to a single fixed value.
                                                        int cidx = indexHelper.GetIndex(attIdx: attidx, levelIdx0Based: Convert.ToInt32(code) - 1);
                                                        if (cidx != -1)
                                                            util += cluster[cidx];
                                                    }
                                                    else
                                                    {
                                                        if (code < 1)//lower
                                                        {
                                                            double lower = cluster[indexHelper.GetIndex(attIdx: attidx, levelIdx0Based: 0)];
                                                            double upper = cluster[indexHelper.GetIndex(attIdx: attidx, levelIdx0Based: 1)];
                                                            util += (upper - lower) * (code - 1) + lower;
                                                        }
                                                        else
                                                        {
                                                            int maxlevelcount = _model.GetAttributeLevelCount(attIdx: attidx);

                                                            double upper = cluster[indexHelper.GetIndex(attIdx: attidx, levelIdx0Based: maxlevelcount - 1)];
                                                            double lower = cluster[indexHelper.GetIndex(attIdx: attidx, levelIdx0Based: maxlevelcount - 2)];
                                                            util += (upper - lower) * (code - maxlevelcount) + upper;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // The product's total is the sum over all attributes of
                                        // either its best dynamic value or its fixed value.
                                        productutil[prodidx] = util;
                                    }
                                    double bestutil = productutil.Max(x => x.Value);
                                    // On a tie, the first entry found by First wins.
                                    int bestfitproduct = productutil.First(kv => kv.Value == bestutil).Key;
                                    clustertoproduct[clusterid] = bestfitproduct;
                                    // Removing the winner keeps it from being paired with a later
                                    // cluster while more than one product remains.
                                    pairedproducts.Remove(bestfitproduct);
                                }
                                else
                                {
                                    // The last remaining product is assigned without being
                                    // removed, so any further cluster also receives it.
                                    clustertoproduct[clusterid] = pairedproducts.Single();
                                }
                            }
                            //Precompute the responses that will be vicinity samples
                            int[][] membersineachgroup = new int[clustercount][];
                            // Each member's distance to its cluster centre is used as the weight
                            // for vicinity sampling.
                            double[][] distancesineachgroup = new double[clustercount][];
                            for (int g = 0; g < clustercount; g++)
                            {
                                //Identify members of clusters for vicinity sampling
                                membersineachgroup[g] = clusteralgo.GetMembersOfGroup(g);
                                // An empty cluster gets an empty distance array and no
                                // normalisation.
                                if (membersineachgroup[g].Count() > 0)
                                {
                                    // Euclidean distance from the cluster centre to each member's
                                    // rescaled utilities, in the same order as
                                    // membersineachgroup[g].
                                    distancesineachgroup[g] = membersineachgroup[g].Select(m => clusters[g].EuclideanDistance(rsputils[m])).ToArray();
                                    double dmax = distancesineachgroup[g].Max();
                                    for (int m = 0; m < membersineachgroup[g].Count(); m++)
                                    {
                                        // Dividing by the largest distance maps the farthest
                                        // member to 1. For example, distances 2, 4 and 8 become
                                        // 0.25, 0.5 and 1.
                                        distancesineachgroup[g][m] = distancesineachgroup[g][m] / dmax;
                                    }
                                }
                                else
                                {
                                    distancesineachgroup[g] = new double[0];
                                }
                            }

                            //No computations from here forward in the optimizer will have to be aware of the fact that the current scope has multiple products, which would introduce considerations of interaction between products
                            Parallel.For(0, maxtargeted, (attempt, loopstate) =>
                            {
                                // Each index seeds its own Random as (index + 1) × the shared
                                // seed, with the same reason for the +1 as in the single-product
                                // branch.
                                Random lrand = new Random(unchecked((attempt + 1) * parallelrandomseed));
                                // Each worker uses its own Copy of the base options.
                                double[][] baseoptionsclone = _baseoptions.Copy();

                                MultikeyDictionary<int, ScenarioOptionValue> fields = _dynamicfields;
                                IIndividualUtilities utils = _utilities;
                                IConjointExerciseInfo local_exercise = (IConjointExerciseInfo)_exercise.Clone();

                                //Select from a distribution of similar to cluster information:
                                //Verify that there is at least one respondent with this cluster in its membership,
                                // compute the smaller centerpoint and the larger distance, and set weights according to 
                                // However!!! We must consider that a cluster may be a choice that would only be an alternative to some of the competition

                                //One of these clusters is chosen by the probability density function
                                //The centerpoint of this cluster is taken in
                                int targetvclusterid = lrand.Next(clustercount);

                                //The closest product is picked
                                //Turn into indicator vector
                                double[][] targetvoptionlist = new double[_baseoptions.Length][];
                                // Only the row of the product paired with the cluster is filled;
                                // every other row stays null and is never read below.
                                targetvoptionlist[clustertoproduct[targetvclusterid]] = IndividualUtilityTranslator.UtilityToResponse(_model,clusters[targetvclusterid]);

                                //The respondents are sampled. Randomly in the first round, not in the second
                                Solution best = new Solution { Utility = Double.MaxValue };

                                //Identify members of clusters for vicinity sampling
                                int[] members = membersineachgroup[targetvclusterid];
                                // Normalised distances, aligned by position with members.
                                double[] proximity = distancesineachgroup[targetvclusterid];

                                // Two rounds. Because of the break at the end of the respondent
                                // loop body, each round handles exactly one respondent: respondent
                                // 0 in the first round, and a cluster member drawn below in the
                                // second.
                                for (int iteration = 0; iteration < 2; iteration++)
                                {
                                    for (int rspindex = 0; rspindex < _utilities.RespondentCount; rspindex++)
                                    {
                                        //Solve as if this was a single product
                                        if (iteration > 0)
                                        {
                                            //Select from a distribution of similar respondent information:
                                            //We select a cluster of respondents by likelihood, then an individual within the cluster by its closeness to the centerpoint of the cluster
                                            int cidx = -1;
                                            // Two draws share cidx. A second draw can replace the
                                            // first through the ticket branch, but the rare branch
                                            // only searches while cidx is still -1.
                                            for (int draw = 0; draw < 2; draw++)
                                            {
                                                double teta = lrand.NextDouble();
                                                // 1 − e^-10 is about 0.99995, so the ticket branch
                                                // is taken almost every time.
                                                if (teta < 1 - Math.Exp(-10))
                                                {
                                                    // nearticket lies in [0, e^-2) and is used up by
                                                    // each member's normalised distance; farticket lies
                                                    // in [0, e^2) and is used up by 1 − distance. The
                                                    // first member that empties either ticket is chosen.
                                                    double nearticket = lrand.NextDouble() * (1d / Math.Exp(2));
                                                    double farticket = lrand.NextDouble() * Math.Exp(2);
                                                    //Pick according to a distribution of the value of the object
                                                    for (int mbi = 0; mbi < members.Count(); mbi++)
                                                    {
                                                        // Example: with distances 0.25, 0.5, 1 and
                                                        // nearticket 0.1, the first member already takes it
                                                        // below zero and is picked.
                                                        nearticket -= proximity[mbi];
                                                        farticket -= 1 - proximity[mbi];
                                                        if (nearticket <= 0 || farticket <= 0)
                                                        {
                                                            cidx = members[mbi];
                                                            break;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // In the rare branch, the counter grows by
                                                    // 1/(AttributeCount − 1) per step until it passes
                                                    // teta2; each step picks a random attribute to
                                                    // compare.
                                                    double teta2 = lrand.NextDouble();
                                                    double counter = 0;
                                                    while (cidx == -1 && counter < 1)
                                                    {
                                                        int attconsider = lrand.RangeInt(0, _utilities.AttributeCount - 1);
                                                        counter += 1d / (_utilities.AttributeCount - 1);
                                                        if (teta2 < counter)
                                                        {
                                                            for (int mbi = 0; mbi < members.Count(); mbi++)
                                                            {
                                                                if (members[mbi] != cidx && members[mbi] != -1)
                                                                {
                                                                    // The first member whose value on the chosen
                                                                    // attribute differs from the cluster's target
                                                                    // response by more than GRANULARITY is picked.
                                                                    if (Extensions.AbsoluteDifference(targetvoptionlist[clustertoproduct[targetvclusterid]][attconsider], rsputils[members[mbi]][attconsider]) > Extensions.GRANULARITY)
                                                                    {
                                                                        cidx = members[mbi];
                                                                        break;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    // If no member differed, a uniformly random member
                                                    // is taken instead.
                                                    if (cidx == -1)
                                                    {
                                                        cidx = members[lrand.Next(members.Count())];
                                                    }
                                                }
                                            }
                                            // This also covers both tickets outlasting the member
                                            // list.
                                            if (cidx == -1)
                                            {
                                                cidx = members[lrand.Next(members.Count())];
                                            }

                                            // Reassigning the loop variable selects the
                                            // respondent; the break at the end of the body exits
                                            // before the loop increment would matter.
                                            rspindex = cidx;
                                        }

                                        //Give a new random chromosome
                                        T randomorganism = GetRandomOrganism<T>(lrand);
                                        // Each respondent starts from a fresh random organism,
                                        // with SeedIndex1 naming the respondent the solution is
                                        // fitted to.
                                        var thisinitialsolution = new OptionSetGenerator(baseoptionsclone.Copy(), _dynamicproducts) { OptionSet1 = OrganismConverter.OrganismToOptionSet(randomorganism.Chromosomes, baseoptionsclone, fields), SeedIndex1 = rspindex };
                                        Solution thisresult = new Solution { Utility = -1 };
                                        //Solve as if this was a single product
                                        if (_settings.SearchSettings.UseTargetedInitialPopulationDeterministic == true)
                                        {
                                            //Traditional
                                            //Give a deterministic solution so a minimum distance method can solve it
                                            Solution solveresult = Solve(lrand, thisinitialsolution.OptionSet1, deterministic: true, simulatewholepopulation: false, seedindex: thisinitialsolution.SeedIndex1, product: clustertoproduct[targetvclusterid]);
                                            thisresult.Utility = solveresult.Utility;
                                            thisresult.OptionSet1 = thisresult.OptionSet2 = solveresult.OptionSet1.Copy();
                                            thisresult.SimResult1 = thisresult.SimResult2 = solveresult.SimResult1;
                                        }
                                        else
                                        {
                                            //Experiment
                                            int rspcntfortarget = 1;
                                            // Example: if the product is 16, then 8/16 = 0.5
                                            // rounds away from zero to 1 mutation per step; if it
                                            // is 4, then 8/4 gives 2.
                                            int targetparametercount = rspcntfortarget * (int)(rsputils[0].Length * ArrayPopulation.FullShare);
                                            // This gives about 8 / targetparametercount mutations per step,
                                            // but never fewer than 1.
                                            int cntperchromosome = (int)Math.Max(1, Math.Round(8d / (double)targetparametercount, MidpointRounding.AwayFromZero));

                                            //Simulated Annealing
                                            for (int i = 0; i < 10; i++)
                                            {
                                                lrand.Next();
                                            }

                                            //Seed a simulated annealing to make the respondent's utilities best response
                                            ArrayPopulation.ChangedParameterIndex pidx = ArrayPopulation.ChangedParameterIndex.Null;
                                            //Set a good seed
                                            double[][] option_set1 = thisinitialsolution.OptionSet1.Copy();
                                            double[][] option_set2 = thisinitialsolution.OptionSet1.Copy();
                                            bool change = true;
                                            // Starts at the smallest positive double, so the first
                                            // grade is rarely a strict improvement and its
                                            // acceptance mostly depends on AcceptanceProbability.
                                            double curgrade = double.Epsilon;
                                            int accum = 3000;
                                            // Runs at most accum × 4 = 12000 steps and stops early
                                            // once the error reaches GRANULARITY.
                                            for (int i = 0; i < accum * 4; i++)
                                            {
                                                // reps lies in [0, cntperchromosome), and the inner
                                                // loop runs reps + 1 times, so each step applies at
                                                // least one mutation.
                                                int reps = lrand.Next(cntperchromosome);
                                                for (int different = 0; different <= reps; different++)
                                                {
                                                    if (change || (new[] { 1 }).Contains(reps) || different > 0)
                                                    {
                                                        SelectMutateChange(lrand, ref option_set1, ref pidx);
                                                        // A mutation that lands on a double.Epsilon cell is
                                                        // redone from the last accepted state, unless its
                                                        // attribute index is AttributeCount − 2.
                                                        while (option_set1[pidx.OptionIndex][pidx.AttributeIndex] == double.Epsilon && pidx.AttributeIndex != utils.AttributeCount - 2)
                                                        {
                                                            option_set1 = option_set2.Copy();
                                                            SelectMutateChange(lrand, ref option_set1, ref pidx);
                                                        }
                                                        change = true;
                                                    }
                                                }
                                                if (change)
                                                {
                                                    //calculate at a new location   
                                                    double newgrade = OptionSetErrorCalculator(option_set1, method: 2, targeted: true, seedindex: thisinitialsolution.SeedIndex1);
                                                    //ACCEPT/REJECT
                                                    if (newgrade < curgrade || AcceptanceProbability(curgrade, newgrade, localopt: 1, accum: accum * 1, k: i) > lrand.NextDouble())
                                                    {
                                                        option_set2 = option_set1.Copy();
                                                        thisresult.Utility = curgrade = newgrade;
                                                        // thisresult keeps the last accepted state, which is
                                                        // not necessarily the lowest one seen.
                                                        thisresult.OptionSet1 = thisresult.OptionSet2 = option_set1.Copy();

                                                        // An error at or below GRANULARITY counts as an
                                                        // exact fit and ends the annealing.
                                                        if (thisresult.Utility <= Extensions.GRANULARITY)
                                                        {
                                                            break;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        //revert location
                                                        option_set1 = option_set2.Copy();
                                                    }
                                                }
                                            }

                                            //CLEAN UP SOLUTION SPACE
                                            double theta = 1 / (1 + thisresult.Utility);
                                            if (theta >= 0.95 && thisresult.Utility > Extensions.GRANULARITY)
                                            {
                                                // The lock serialises console output from the
                                                // parallel workers.
                                                lock (ArrayPopulation.GENETIC_DispDebugg)
                                                {
                                                    Console.WriteLine($"Seeding {(theta * 100).ToString("#.####")}%");
                                                }
                                            }
                                        }

                                        // Keeps the lowest-error result found across respondents
                                        // and iterations; a tie goes to the drawn cluster member.
                                        if (best.Utility >= thisresult.Utility)
                                        {
                                            best = thisresult;
                                        }
                                        // Ends the respondent loop after one respondent; see the
                                        // two-round note above.
                                        break;
                                    }
                                    // After the first round, an error of 1,000,000 or more aborts
                                    // the parallel loop with an exception.
                                    if (iteration == 0)
                                    {
                                        if (best.Utility >= 1000000)
                                        {
                                            throw new Exception("Initial population call failed to achieve target utilities: initial approximation, lrand, 0, thesisultgen.OptionSet1, true, false, false, ref utils, ref local_exercise, thesisultgen.SeedIndex1, clustertoproduct[targetvclusterid]);");
                                        }
                                    }
                                }

                                // Each loop index adds exactly one organism, built from the best
                                // option set of its two rounds.
                                targetedpopulation.Add(new T() { Chromosomes = OrganismConverter.OptionSetToOrganism(best.OptionSet1, _dynamicfields, replaceNoneValues: trimnoneparameter) });
                            });
                        }
                        //Threadsafe enough, even though we don't know what thread we're on
                        {
                            // The bag's order depends on thread timing, so OrganismComparer
                            // sorting gives the targeted organisms a fixed order before they are
                            // traced and appended.
                            List<T> sorted = targetedpopulation.ToList();
                            sorted.Sort(new OrganismComparer());
                            Trace.WriteLine($"Organisms from targeted: {sorted.Count()}");
                            for (int li = 0; li < sorted.Count(); li++)
                                Trace.WriteLine($"{li + 1},{sorted[li].Chromosomes.FormatString()}");

                            // Targeted organisms are appended after the custom ones and are not
                            // checked for duplicates.
                            organisms.AddRange(sorted);
                        }
                    }

                    {
                        //Pick random ones to fill the rest of them in
                        int cap = 1000 + maxcount;
                        // Up to 1000 + maxcount random tries; an organism already in the list is
                        // skipped, using the organism itself as the equality comparer.
                        for (int ci = 0; ci < cap && organisms.Count() < maxcount; ci++)
                        {
                            //Generate an organism
                            T organism = GetRandomOrganism<T>(rand);

                            //Check if it's been added already, and if not, you can add
                            if (!organisms.Contains(organism, organism))
                                organisms.Add(organism);
                        }
                    }

                    // If duplicates used up the tries before the list was full, the search cannot
                    // start and throws.
                    if (organisms.Count() != maxcount)
                        throw new Exception("Could not find enough distinct solutions to create the initial population.");

                    _designconstraints.ClearCachedOptionSets();
                    return organisms;
                }
            }
            /// <summary>
            /// Convert organism to optionset.
            /// </summary>
            /// <param name="organism"></param>
            /// <returns></returns>
            private double[][] OrganismToOptionSet(OrganismBase organism)
            {
                // The prices collected by the ref overload are discarded here.
                MultikeyDictionary<int, double> pricevalues = new MultikeyDictionary<int, double>();
                return OrganismToOptionSet(organism, ref pricevalues);
            }
            /// <summary>
            /// Convert organism to optionset.
            /// </summary>
            /// <param name="organism"></param>
            /// <returns></returns>
            private double[][] OrganismToOptionSet(OrganismBase organism, ref MultikeyDictionary<int, double> pricevalues)
            {
                // Starts from a copy of the base options and writes chromosome i into
                // options[product][attribute] for the i-th key.
                double[][] options = _baseoptions.Copy();
                int i = 0;
                foreach (int[] key in _dynamicfields.Keys)
                {
                    options[key[0]][key[1]] = organism.Chromosomes[i++];
                }
                // The respondent count is passed to the price evaluator under the name
                // "Reserved_Respcount_Value".
                var pricecontext = new Dictionary<string, double> { { "Reserved_Respcount_Value", _utilities.RespondentCount }};
                // Price tables are applied only when price attributes exist and tables are
                // present; otherwise prices stay as set by the chromosome or the base options.
                if (_priceattributes.Count() > 0 && _haspricetables)
                {
                    foreach (int prodid in _dynamicproducts)
                    {
                        var opt = options[prodid];
                        // Prices are evaluated per dynamic product from that product's current
                        // row, after its chromosome values have been written.
                        var modprices = _pricingevaluator.EvaluatePrices(opt, pricecontext, this._exercise, _locale);
                        foreach (var prodprice in modprices.Keys)
                        {
                            // Any returned attribute that is not a price attribute aborts the
                            // conversion.
                            if (!_priceattributes.Contains(prodprice))
                                throw new Exception("The table is associated with an attribute which is not a price attribute.");
                            options[prodid][prodprice] = modprices[prodprice];
                            // Each price is recorded under {product, attribute}, so callers of
                            // this overload can read the values that were applied.
                            pricevalues[new[] { prodid, prodprice }] = modprices[prodprice];
                        }
                    }
                }
                // The modifier runs last, so it sees the options after the price tables.
                _alternativeSpecificModifier(ref options);
                return options;
            }
            /// <summary>
            /// Organisms that fail either validation check keep whatever Evaluation they already
            /// had; the rest get the single "Total@INTERNAL" score, and Single throws if that entry
            /// does not hold exactly one value.
            /// </summary>
            private void EvaluateOrganismsSingleObjective(ref List<SingleObjectiveOrganism> organisms)
            {
                foreach (SingleObjectiveOrganism organism in organisms)
                {
                    // The converted options already include prices and the modifier, and the
                    // modifier is applied again to this array before simulating.
                    double[][] options = OrganismToOptionSet(organism);
                    if (_validationPreSimCheck(options))
                    {
                        _alternativeSpecificModifier(ref options);
                        SimulatorOutput simout = Evaluate(options);
                        if (_validationPostSimCheck(options, simout))
                        {
                            Dictionary<string, double[]> scores = _toScore(options, simout);
                            organism.Evaluation = scores["Total@INTERNAL"].Single();
                        }
                    }
                }
            }
            /// <summary>
            /// Sets Scores from "Total@INTERNAL", then gives every organism with an Evaluation a
            /// Pareto rank, and within each rank adds crowding factors from neighbouring scores.
            /// </summary>
            private void EvaluateOrganismsMultipleObjectives(ref List<MultiObjectiveOrganism> organisms)
            {
                foreach (MultiObjectiveOrganism organism in organisms)
                {
                    double[][] options = OrganismToOptionSet(organism);
                    if (_validationPreSimCheck(options))
                    {
                        _alternativeSpecificModifier(ref options);
                        SimulatorOutput simout = Evaluate(options);
                        if (_validationPostSimCheck(options, simout))
                        {
                            Dictionary<string, double[]> scores = _toScore(options, simout);
                            organism.Evaluation = new MultiObjectiveEvaluation {
                                Scores = scores["Total@INTERNAL"]
                            }; 
                        }
                    }
                }
                //Assign Pareto ranks
                IEnumerable<MultiObjectiveOrganism> evaluatedorganisms = organisms.Where(o => o.Evaluation != null);
                // Ranks are looked up by organism ID, so IDs must be unique within the list.
                Dictionary<string, int> domrank = DominationRankCalculator.CalculateParetoStyle(evaluatedorganisms, _settings.SearchSettings.Objectives);
                foreach (var organism in evaluatedorganisms)
                {
                    organism.Evaluation.Rank = domrank[organism.ID];
                }
                //Assign proximation factors
                int objcount = _settings.SearchSettings.Objectives.Count();
                var sortedgroups = evaluatedorganisms.GroupBy(o => o.Evaluation.Rank);
                foreach (var group in sortedgroups)
                {
                    //Sort the group by the important objective (a dark science for non-continuous problems!)
                    ObjectivesComparer comparer = new ObjectivesComparer(_settings.SearchSettings.Objectives);
                    // Neighbours are defined by this ordering, so crowding factors depend on
                    // ObjectivesComparer.
                    MultiObjectiveOrganism[] groupsorted = group.OrderBy(x => x.Evaluation.Scores, comparer).ToArray();

                    //Find the distance between the neighbors
                    double[][] groupscores = groupsorted.Select(x => x.Evaluation.Scores).ToArray();
                    //We need some kind of transform that weights one of the scores and makes it linear, while the rest affect it
                    /*
                    https://en.wikipedia.org/wiki/Crowding_distance
                    Individuals are selected based on rank and then on crowding distance. 
                    */
                    double[][] groupscorest = groupscores.Transpose();
                    double[] mins = groupscorest.Select(a => a.Min()).ToArray();
                    // Each objective's minimum is subtracted before Normalize, then the result is
                    // transposed back. For example, a column of 3, 5, 7 becomes 0, 2, 4 before
                    // normalising.
                    groupscores = groupscorest.Select((a, i) => a.Select(v => v - mins[i]).Normalize().ToArray()).ToArray().Transpose(); 
                    for (int i = 0; i < groupsorted.Count(); i++)
                    {
                        // Every organism except the first adds, per objective, its absolute gap to
                        // the previous neighbour.
                        if (i > 0)
                        {
                            for (int j = 0; j < objcount; j++)
                            {
                                //Preceding factor
                                groupsorted[i].Evaluation.AddCrowdingDistanceFactor(Math.Abs(groupscores[i][j] - groupscores[i - 1][j]));
                            }
                        }
                        // Every organism except the last adds its gap to the next neighbour, so
                        // the two ends get only one side. For example, with normalised values 0,
                        // 0.4, 1, the middle organism gets 0.4 + 0.6.
                        if (i < groupsorted.Count() - 1)
                        {
                            for (int j = 0; j < objcount; j++)
                            {
                                //Following factor
                                groupsorted[i].Evaluation.AddCrowdingDistanceFactor(Math.Abs(groupscores[i + 1][j] - groupscores[i][j]));
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Select parents
            /// </summary>
            /// <param name="organisms"></param>
            /// <param name="rand"></param>
            /// <returns></returns>
            private IEnumerable<Tuple<SingleObjectiveOrganism, SingleObjectiveOrganism>> SelectParentsSingleObjective(List<SingleObjectiveOrganism> organisms, Random rand)
            {
                //exclude organisms which are not evaluated
                SingleObjectiveOrganism[] evaluatedorganisms = organisms.Where(o => o.Evaluation.HasValue).AsArray();
                // Without at least one evaluated organism there is nothing to select from, so the
                // search stops with a message about the constraints.
                if (evaluatedorganisms.Count() == 0)
                    throw new Exception("All solutions in the population are invalid.  Please check the prohibitions or other design constraints.");
                int organismcount = evaluatedorganisms.Count();
                // Integer division: for example, 9 evaluated organisms give 4 pairs, and therefore
                // 4 offspring.
                int pairs = organismcount / 2;
                // Only the first objective decides which direction the mating weights favour.
                bool iscost = _settings.SearchSettings.Objectives.First() == ObjectiveFunction.Cost;
                // The lowest evaluation is passed to every weight computation as a reference
                // point.
                double minevaluation = evaluatedorganisms.Min(x => x.Evaluation.Value);
                double matingprobabilitysum = 0;
                if (iscost)
                {
                    matingprobabilitysum = evaluatedorganisms.Sum(o => MatingProbabilityFunction(minevaluation, o.Evaluation.Value, true));
                }
                else
                {
                    matingprobabilitysum = evaluatedorganisms.Sum(o => MatingProbabilityFunction(minevaluation, o.Evaluation.Value, false));
                }
                // Roulette-wheel pick: a value in [0, sum) has each organism's weight subtracted
                // in array order, and the first organism that takes it to zero or below is chosen.
                SingleObjectiveOrganism pick()
                {
                    double prob = rand.NextDouble() * matingprobabilitysum;
                    for (int i = 0; i < organismcount; i++)
                    {
                        prob -= iscost
                            ? MatingProbabilityFunction(minevaluation, evaluatedorganisms[i].Evaluation.Value, true)
                            : MatingProbabilityFunction(minevaluation, evaluatedorganisms[i].Evaluation.Value, false);
                        if (prob <= 0)
                            return evaluatedorganisms[i];
                    }
                    // Catches rounding that leaves a tiny positive remainder after the last
                    // organism.
                    return evaluatedorganisms.Last();
                }
                List<Tuple<SingleObjectiveOrganism, SingleObjectiveOrganism>> matches = new List<Tuple<SingleObjectiveOrganism, SingleObjectiveOrganism>>();
                for (int pi = 0; pi < pairs; pi++)
                {
                    // The second parent is redrawn until it is a different object; when there is
                    // one evaluated organism, pairs is 0 and the loop does not run.
                    SingleObjectiveOrganism first = pick(), second = pick();
                    while (ReferenceEquals(second, first))
                        second = pick();
                    matches.Add(new Tuple<SingleObjectiveOrganism, SingleObjectiveOrganism>(first, second));
                }
                
                return matches;
            }
            /// <summary>
            /// Select parents
            /// </summary>
            /// <param name="organisms"></param>
            /// <param name="rand"></param>
            /// <returns></returns>
            private IEnumerable<Tuple<MultiObjectiveOrganism, MultiObjectiveOrganism>> SelectParentsMultipleObjectives(List<MultiObjectiveOrganism> organisms, Random rand)
            {
                // Only organisms that have an Evaluation take part; their MatingProbability is the
                // weight.
                MultiObjectiveOrganism[] evaluatedorganisms = organisms.Where(o => o.Evaluation != null).AsArray();
                if (evaluatedorganisms.Count() == 0)
                    throw new Exception("All solutions in the population are invalid.  Please check the prohibitions or other design constraints.");

                int organismcount = evaluatedorganisms.Count();
                int pairs = organismcount / 2;
                double matingprobabilitysum = evaluatedorganisms.Sum(x => x.Evaluation.MatingProbability);
                MultiObjectiveOrganism pick()
                {
                    // With no crowding distance anywhere (alike scores), each organism is as likely.
                    if (matingprobabilitysum == 0)
                        return evaluatedorganisms[rand.Next(organismcount)];
                    // Roulette-wheel pick over MatingProbability, in the same way as the
                    // single-objective selection.
                    double prob = rand.NextDouble() * matingprobabilitysum;
                    for (int i = 0; i < organismcount; i++)
                    {
                        prob -= evaluatedorganisms[i].Evaluation.MatingProbability;
                        if (prob <= 0)
                            return evaluatedorganisms[i];
                    }
                    return evaluatedorganisms.Last();
                }
                List<Tuple<MultiObjectiveOrganism, MultiObjectiveOrganism>> matches = new List<Tuple<MultiObjectiveOrganism, MultiObjectiveOrganism>>();
                for (int pi = 0; pi < pairs; pi++)
                {
                    // As in the single-objective selection, the same object is never paired with
                    // itself.
                    MultiObjectiveOrganism first = pick(), second = pick();
                    while (ReferenceEquals(second, first))
                        second = pick();
                    matches.Add(new Tuple<MultiObjectiveOrganism, MultiObjectiveOrganism>(first, second));
                }

                return matches;
            }
            /// <summary>
            /// Generate offspring
            /// </summary>
            /// <param name="matches"></param>
            /// <param name="rand"></param>
            /// <returns></returns>
            private IEnumerable<T> GenerateOffspring<T>(IEnumerable<Tuple<T, T>> matches, Random rand)
                where T : OrganismBase, new()
            {
                // Each pair produces one child, in the order of matches.
                List<T> offsprings = new List<T>();
                foreach (var pair in matches)
                {
                    T parent1 = pair.Item1, parent2 = pair.Item2;
                    // Uniform crossover: the child starts as a copy of parent1, so a gene remains
                    // parent1's unless it is replaced below.
                    double[] child = parent1.Chromosomes.Copy();
                    for (int c = 0; c < child.Length; c++)
                    {
                        // Each gene is taken from parent2 when NextDouble exceeds 0.5, which is a
                        // chance of about one half per gene.
                        if (rand.NextDouble() > .5) child[c] = parent2.Chromosomes[c];
                    }
                    offsprings.Add(new T() { Chromosomes = child });
                }
                return offsprings;
            }
        }
    }
}
