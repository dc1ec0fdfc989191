/*
 * Scores product definitions against conjoint utilities and turns the scores into simulated
 * shares. Each row of options holds one value per attribute, with double.Epsilon marking an empty
 * cell. Each Simulate overload follows the same order on its copy of the options: apply
 * conditional prices, run ConfigureExtrapolation (which clears the index cache and installs the
 * extrapolation delegate), code the rows with OptionCoder, multiply them by utilities, then call
 * the method's Initialize, AdjustShares and FinalProcessing in turn. The respondent-level overload
 * runs respondents in parallel and guards the shared buckets, result and weight list with one
 * lock. The search members keep one utility vector and derive shares and a log-sum-exp from it.
 */
using BRASATEC.Data.Conjoint;
using BRASATEC.Data;
using BRASATEC.Application;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    internal class Simulator
    {
        #region Vars
        
        /// <summary>
        /// Assigned only in CreateSimulator, in the same branch that points
        /// AdjustForConditionalPrice at HandleConditionalPrice. So whenever HandleConditionalPrice
        /// can run, this coder is set.
        /// </summary>
        private ConditionalPriceCoder CondPriceCoder;
        /// <summary>
        /// Maps an {attribute, level} pair to its position in the utility vector. FindUtilityIndex
        /// fills it, and it can be reached from the parallel respondent loop, hence the concurrent
        /// type. The custom comparer lets a freshly built key array match a stored one with the
        /// same contents. ConfigureExtrapolation clears it on every run, because positions depend
        /// on the model used.
        /// </summary>
        private ConcurrentDictionary<int[], int> dicAttLevIndices = new ConcurrentDictionary<int[], int>(new ExtrapolationKeyEqualityComparer());

        private delegate void ExtrapolationHandler(IAttributeModel model, double[][] options, double[] utilities, ref double[] xbeta);
        /// <summary>
        /// ConfigureExtrapolation sets this either to HandleExtrapolatedValues or to a no-op. It
        /// stays null until that has run, so every Simulate overload configures extrapolation
        /// before coding and scoring.
        /// </summary>
        private ExtrapolationHandler AdjustForExtrapolation;

        private delegate void ConditionalPriceHandler(ref double[][] options);
        /// <summary>
        /// CreateSimulator sets this either to HandleConditionalPrice or to a no-op. Simulate
        /// invokes it unconditionally, so instances are expected to come from CreateSimulator.
        /// </summary>
        private ConditionalPriceHandler AdjustForConditionalPrice;

        internal static class OptionCoder
        {
            /// <summary>
            /// Builds one coded row per option: the attribute columns in attribute order, then one
            /// block per interaction, then a zero for the none parameter when present. If
            /// requested, a final row is added that is zero except for its last column. Columns
            /// must line up with the utility vector, because Simulate multiplies these rows by it.
            /// Any throw here ends the simulation as a failed output.
            /// </summary>
            public static double[][] Code(double[][] options, IAttributeModel model, int varcount, bool hasnoneparameter, bool includenoneoption)
            {
                List<double[]> lstCoded = new List<double[]>();

                for (int r = 0; r < options.Length; r++)
                {
                    double[] adProduct = options[r];
                    List<double> codedrow = new List<double>();

                    // Deal with the regular attributes
                    #region Attributes
                    for (int i = 0; i < model.AttributeCount; i++)
                    {
                        switch (model.GetAttributeCodingMethod(i))
                        {
                            //__Calculated_Attribute
                            case AttributeCodingMethod.Calculated_Attribute:
                                // Calculated attributes add no columns. FindUtilityIndex also
                                // gives them zero width, in its default branch, so both keep the
                                // same column layout.
                                break;
                            // Categorical
                            case AttributeCodingMethod.CategoricalWithLevelNumbers:
                                // Does it have a value?
                                if (adProduct[i] != double.Epsilon)
                                {
                                    // The raw value is turned into a level code over the model's
                                    // level values, and that code selects the dummy block, whose
                                    // width is the level count.
                                    double levcode = LevelValues.ToLevelCode(adProduct[i], model.GetAttributeLevelValues(i));
                                    codedrow.AddRange(VariableCoder.DummyFull(model.GetAttributeLevelCount(i), levcode));
                                }
                                // No value, add missing data
                                else
                                {
                                    // An empty cell still adds as many zeros as the attribute has
                                    // levels. The block width therefore never depends on whether a
                                    // value is present, and later columns stay aligned with their
                                    // utilities.
                                    codedrow.AddRange(new double[model.GetAttributeLevelCount(i)]);
                                }
                                break;
                            case AttributeCodingMethod.PiecewiseLinear:
                                // Does it have a value?
                                if (adProduct[i] != double.Epsilon)
                                {
                                    // The empty-cell branch below adds level-count zeros, so this
                                    // attribute's block width is taken to be its level count.
                                    // FindUtilityIndex counts it the same way.
                                    codedrow.AddRange(PiecewiseCoding.Code(model.GetAttributeLevelValues(i), adProduct[i], false));
                                }
                                // No value, add missing data
                                else
                                {
                                    codedrow.AddRange(new double[model.GetAttributeLevelCount(i)]);
                                }
                                break;
                            case AttributeCodingMethod.Linear_MeanDiff:
                                // Does it have a value?
                                if (adProduct[i] != double.Epsilon)
                                {
                                    // The value is centred on the mean of the level values. For
                                    // example, levels 10, 20 and 30 with a value of 25 code as 25
                                    // - 20 = 5.
                                    codedrow.Add(adProduct[i] - model.GetAttributeLevelValues(i).Average());
                                }
                                // No value, add missing data
                                else
                                {
                                    codedrow.Add(0);
                                }
                                break;
                            case AttributeCodingMethod.Log_MeanDiff:
                                // Does it have a value?
                                if (adProduct[i] != double.Epsilon)
                                {
                                    // The log of the value is centred on the mean of the logs of
                                    // the levels. For example, levels 1 and 100 with a value of 10
                                    // give ln 10 - (0 + ln 100)/2 = 0. A value or level of zero
                                    // gives -Infinity and a negative one gives NaN.
                                    codedrow.Add(Math.Log(adProduct[i]) - model.GetAttributeLevelValues(i).Select(d => Math.Log(d)).Average());
                                }
                                // No value, add missing data
                                else
                                {
                                    codedrow.Add(0);
                                }
                                break;
                            case AttributeCodingMethod.Linear_Raw:
                                // Does it have a value?
                                if (adProduct[i] != double.Epsilon)
                                {
                                    // The value goes into the column as entered, with no centring.
                                    // An empty cell therefore contributes exactly nothing.
                                    codedrow.Add(adProduct[i]);
                                }
                                // No value, add missing data
                                else
                                {
                                    codedrow.Add(0);
                                }
                                break;
                            default:
                                // Any coding method not listed above aborts coding. Simulate's
                                // catch turns the exception into a failed output.
                                throw new Exception("Unknown attribute coding method");
                        }
                    }
                    #endregion

                    // Now deal with the interactions
                    #region Interactions
                    for (int i = 0; i < model.InteractionCount; i++)
                    {
                        int a1 = -1; int a2 = -1;
                        // GetInteraction writes the indices of the two interacting attributes into
                        // a1 and a2 through the ref arguments.
                        model.GetInteraction(i, ref a1, ref a2);
                        // No calculated attributes interacting
                        if (model.GetAttributeCodingMethod(a1) != AttributeCodingMethod.Calculated_Attribute && model.GetAttributeCodingMethod(a2) != AttributeCodingMethod.Calculated_Attribute)
                        {
                            // a1p holds the first attribute's own coding, built by the same rules
                            // as the attribute loop. Piecewise attributes are rejected outright.
                            // This switch has no branch for other methods, and those leave a1p
                            // empty, so such an interaction adds no columns.
                            List<double> a1p = new List<double>();
                            switch (model.GetAttributeCodingMethod(a1))
                            {
                                case AttributeCodingMethod.CategoricalWithLevelNumbers:
                                    if (adProduct[a1] != double.Epsilon)
                                    {
                                        double levcode = LevelValues.ToLevelCode(adProduct[a1], model.GetAttributeLevelValues(a1));
                                        a1p.AddRange(VariableCoder.DummyFull(model.GetAttributeLevelCount(a1), levcode));
                                    }
                                    else
                                    {
                                        a1p.AddRange(new double[model.GetAttributeLevelCount(a1)]);
                                    }
                                    break;
                                case AttributeCodingMethod.PiecewiseLinear:
                                    throw new NotSupportedException("Interactions with piecewise attributes are not supported.");
                                case AttributeCodingMethod.Linear_MeanDiff:
                                    if (adProduct[a1] != double.Epsilon)
                                    {
                                        a1p.Add(adProduct[a1] - model.GetAttributeLevelValues(a1).Average());
                                    }
                                    // No value, add missing data
                                    else
                                    {
                                        a1p.Add(0);
                                    }
                                    break;
                                case AttributeCodingMethod.Log_MeanDiff:
                                    if (adProduct[a1] != double.Epsilon)
                                    {
                                        a1p.Add(Math.Log(adProduct[a1]) - model.GetAttributeLevelValues(a1).Select(d => Math.Log(d)).Average());
                                    }
                                    // No value, add missing data
                                    else
                                    {
                                        a1p.Add(0);
                                    }
                                    break;       
                                case AttributeCodingMethod.Linear_Raw:
                                    if (adProduct[a1] != double.Epsilon)
                                    {
                                        a1p.Add(adProduct[a1]);
                                    }
                                    // No value, add missing data
                                    else
                                    {
                                        a1p.Add(0);
                                    }
                                    break;
                            }
                            // a2p holds the second attribute's coding under the same rules, with
                            // the same treatment of empty cells.
                            List<double> a2p = new List<double>();
                            switch (model.GetAttributeCodingMethod(a2))
                            {
                                case AttributeCodingMethod.CategoricalWithLevelNumbers:
                                    if (adProduct[a2] != double.Epsilon)
                                    {
                                        double levcode = LevelValues.ToLevelCode(adProduct[a2], model.GetAttributeLevelValues(a2));
                                        a2p.AddRange(VariableCoder.DummyFull(model.GetAttributeLevelCount(a2), levcode));
                                    }
                                    else
                                    {
                                        a2p.AddRange(new double[model.GetAttributeLevelCount(a2)]);
                                    }
                                    break;
                                case AttributeCodingMethod.PiecewiseLinear:
                                    throw new NotSupportedException("Interactions with piecewise attributes are not supported.");
                                case AttributeCodingMethod.Linear_MeanDiff:
                                    if (adProduct[a2] != double.Epsilon)
                                    {
                                        a2p.Add(adProduct[a2] - model.GetAttributeLevelValues(a2).Average());
                                    }
                                    // No value, add missing data
                                    else
                                    {
                                        a2p.Add(0);
                                    }
                                    break;
                                case AttributeCodingMethod.Log_MeanDiff:
                                    if (adProduct[a2] != double.Epsilon)
                                    {
                                        a2p.Add(Math.Log(adProduct[a2]) - model.GetAttributeLevelValues(a2).Select(d => Math.Log(d)).Average());
                                    }
                                    // No value, add missing data
                                    else
                                    {
                                        a2p.Add(0);
                                    }
                                    break;
                                case AttributeCodingMethod.Linear_Raw:
                                    if (adProduct[a2] != double.Epsilon)
                                    {
                                        a2p.Add(adProduct[a2]);
                                    }
                                    // No value, add missing data
                                    else
                                    {
                                        a2p.Add(0);
                                    }
                                    break;
                            }

                            // Now interact
                            for (int t = 0; t < a1p.Count; t++)
                            {
                                for (int s = 0; s < a2p.Count; s++)
                                {
                                    codedrow.Add(a1p[t] * a2p[s]);
                                }
                            }
                        }
                    }
                    #endregion

                    // If a none parameter, add 0
                    #region None parameter
                    if (hasnoneparameter)
                    {
                        // Real products hold 0 in the none column, so the none utility never adds
                        // to their scores.
                        codedrow.Add(0);
                    }
                    #endregion

                    // If all missing, throw an exception
                    if (codedrow.All(x => x == 0))
                    {
                        // The test is on the coded values, including the none zero. It fires when
                        // every cell is empty, and also when present values all code to zero. For
                        // instance, a lone mean-diff attribute set exactly at its level mean codes
                        // to zero.
                        throw new Exception("A product has all missing values.");
                    }

                    lstCoded.Add(codedrow.ToArray());
                }

                // If there is a none parameter and the none option is selected for this product type, then add a dummy coded _NONE product column
                if (hasnoneparameter & includenoneoption)
                {
                    // The none row has varcount columns with only the last set to 1. Its score is
                    // therefore the last utility, which relies on the none parameter coming last
                    // and on varcount equalling the coded row width.
                    double[] dProduct = new double[varcount];
                    dProduct[dProduct.Length - 1] = 1;
                    lstCoded.Add(dProduct);
                }

                return lstCoded.ToArray();
            }
        }

        /// <summary>
        /// Compares dictionary keys as equal only if all of their values are the same across arrays.  
        /// Keys are utility indices, values are attribute and level indices, for example:
        ///     Dictionary key 1 would be:  attribute 0, level 0
        ///     Dictionary key 2 would be:  attribute 0, level 1
        ///     Dictionary key 3 would be:  attribute 1, level 0
        ///     Dictionary key 4 would be:  attribute 1, level 1
        /// </summary>
        private class ExtrapolationKeyEqualityComparer : IEqualityComparer<int[]>
        {
            #region IEqualityComparer<int[]> Members

            public bool Equals(int[] x, int[] y)
            {
                // Equality is delegated to the Compare extension on int arrays.
                return x.Compare(y);
            }

            public int GetHashCode(int[] obj)
            {
                // The hash is the sum of the entries, so {0,1} and {1,0} share a bucket. Equals
                // still separates them, and the collision only costs lookup time.
                return obj.Sum();
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// If attributes are interacting in any capacity, extrapolation is not allowed.
        /// </summary>
        /// <returns>True if extrapolation was detected in this simulation.</returns>
        private bool ConfigureExtrapolation(IAttributeModel model, double[][] options)
        {   
            // The cache is cleared because one Simulator can serve several calls whose models lay
            // out utilities differently.
            dicAttLevIndices.Clear();
            // Get a list of all attributes that exist in an interaction
            List<int> lstInteractingAttributes = new List<int>();
            // Collects every attribute that takes part in an interaction, skipping calculated ones
            // just as OptionCoder does. Projection onto interaction columns is not possible, so
            // these attributes may not be extrapolated.
            for (int i = 0; i < model.InteractionCount; i++)
            {
                int a1 = -1; int a2 = -1;
                model.GetInteraction(i, ref a1, ref a2);
                // No calculated attributes interacting
                if (model.GetAttributeCodingMethod(a1) != AttributeCodingMethod.Calculated_Attribute && model.GetAttributeCodingMethod(a2) != AttributeCodingMethod.Calculated_Attribute)
                {
                    lstInteractingAttributes.AddRange(new int[]{a1, a2});
                }
            }

            // Only foundQuantitativeExtrapolation, set by categorical attributes, installs the
            // projection handler. Extrapolation on mean-diff attributes only makes this method
            // return true. Their codes are arithmetic on the raw value, so the product of code and
            // utility already extends past the level range.
            bool foundExtrapolationAnywhere = false;
            bool foundQuantitativeExtrapolation = false;
            bool foundDummyExtrapolation = false;
            foreach (double[] opts in options)
            {
                // Iterate through the options to find any extrapolated values
                for (int i = 0; i < model.AttributeCount; i++)
                {
                    // Empty cells are never extrapolated, so they are skipped before the coding
                    // method is examined.
                    if (opts[i] != double.Epsilon)
                    {
                        switch (model.GetAttributeCodingMethod(i))
                        {
                            case AttributeCodingMethod.Calculated_Attribute:
                                // This is ignored completely.  The underlying attribute(s) are checked for extrapoltion and math is performed for determining this attributes utilities.
                                break;
                            //___________________________________________
                            case AttributeCodingMethod.CategoricalWithLevelNumbers:
                                if (LevelValues.IsExtrapolatedValue(opts[i], model.GetAttributeLevelValues(i)))
                                {
                                    if (lstInteractingAttributes.Contains(i))
                                    {
                                        // The throw happens on the first extrapolated value of an
                                        // interacting attribute, before any flag is set. Simulate
                                        // reports it as a failed output.
                                        throw new Exception("Extrapolation for attributes with interactions is not permitted.");
                                    }
                                    foundExtrapolationAnywhere = true;
                                    foundQuantitativeExtrapolation = true;
                                }
                                break;
                            case AttributeCodingMethod.Linear_MeanDiff:
                                if (LevelValues.IsExtrapolatedValue(opts[i], model.GetAttributeLevelValues(i)))
                                {
                                    if (lstInteractingAttributes.Contains(i))
                                    {
                                        throw new Exception("Extrapolation for attributes with interactions is not permitted.");
                                    }
                                    foundExtrapolationAnywhere = true;
                                    foundDummyExtrapolation = true;
                                }
                                break;
                            case AttributeCodingMethod.Log_MeanDiff:
                                if (LevelValues.IsExtrapolatedValue(opts[i], model.GetAttributeLevelValues(i)))
                                {
                                    if (lstInteractingAttributes.Contains(i))
                                    {
                                        throw new Exception("Extrapolation for attributes with interactions is not permitted.");
                                    }
                                    foundExtrapolationAnywhere = true;
                                    foundDummyExtrapolation = true;
                                }
                                break;
                            case AttributeCodingMethod.PiecewiseLinear:
                                // This does not need a check for extrapolation since it uses reverse-engineering instead.
                                // We do need to code the product however, since reverse-engineering will yield coded parameters.
                                PiecewiseCoding.Code(model.GetAttributeLevelValues(i), opts[i], true);
                                break;
                            //___________________________________________
                            case AttributeCodingMethod.Linear_Raw:
                                // This requires no extrapolation testing, since the value entered will be the value used in the math.
                                // The utilities should not need to be divided.
                                break;
                            default:
                                throw new Exception("Unknown coding");
                        }
                    }
                }
            }

            if (foundQuantitativeExtrapolation)
            {
                // The handler is installed once for the whole call, and it rechecks every cell
                // itself. It can therefore be applied to each respondent without knowing which
                // options triggered it.
                AdjustForExtrapolation = HandleExtrapolatedValues;
            }
            else
            {
                AdjustForExtrapolation = (IAttributeModel mdl, double[][] opts, double[] utilities, ref double[] xbeta) => { };
            }

            // A true result makes Simulate check that the method allows extrapolation and add a
            // warning.
            return foundExtrapolationAnywhere;
        }

        /// <summary>
        /// Adds a straight-line projection of the utilities of the nearest two levels for every extrapolated level value.
        /// </summary>
        private void HandleExtrapolatedValues(IAttributeModel model, double[][] options, double[] utilities, ref double[] xbeta)
        {   
            // Runs once per respondent, possibly on many threads at once. It only reads options
            // and utilities, and writes only into that respondent's xbeta. It acts only on
            // categorical cells whose value lies outside the level values.
            for (int r = 0; r < options.Length; r++)
            {
                double[] adProduct = options[r];
                for (int i = 0; i < model.AttributeCount; i++)
                {
                    if (adProduct[i] != double.Epsilon && model.GetAttributeCodingMethod(i) == AttributeCodingMethod.CategoricalWithLevelNumbers && LevelValues.IsExtrapolatedValue(adProduct[i], model.GetAttributeLevelValues(i)))
                    {
                        double levelcode = LevelValues.ToLevelCode(adProduct[i], model.GetAttributeLevelValues(i));
                        // The formulas give u1 at code 1 and the last level's utility at code
                        // last, so level codes count from 1. A code below 1 lies below the first
                        // level and is projected from the line through levels 1 and 2.
                        if (levelcode < 1)
                        {
                            // Get the utilities for level 1 and level 2
                            double u1 = utilities[FindUtilityIndex(model, i, 0)];
                            double u2 = utilities[FindUtilityIndex(model, i, 1)];

                            // For example, with u1 = 0.5, u2 = 0.8 and a level code of 0.5, this
                            // adds 0.3 × (-0.5) + 0.5 = 0.35 to the option's score.
                            xbeta[r] += (((u2 - u1) * (levelcode - 1)) + u1);
                        }
                        else
                        {
                            // Get the utilities for the last and second-to-last levels
                            int last = model.GetAttributeLevelCount(i);
                            // Projects past the last level along the line through the last two
                            // levels, so the attribute needs at least two levels. For example,
                            // with 3 levels, ul = 1.2, ulm1 = 1.0 and a code of 3.5, this adds 0.2
                            // × 0.5 + 1.2 = 1.3.
                            double ul = utilities[FindUtilityIndex(model, i, last - 1)];
                            double ulm1 = utilities[FindUtilityIndex(model, i, last - 2)];

                            xbeta[r] += (((ul - ulm1) * (levelcode - last)) + ul);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Given the attribute and level, returns the index of the utility in the model. This is used
        /// for extrapolation.
        /// </summary>
        private int FindUtilityIndex(IAttributeModel model, int att, int lev)
        {
            // See if cached
            int[] key = new int[]{att,lev};
            // The position is the summed width of every earlier attribute plus the level.
            // Categorical and piecewise attributes count their levels, the three one-column
            // methods count 1, and calculated attributes count 0. For example, with a 3-level
            // categorical, then a linear attribute, then a 4-level categorical, attribute 2 level
            // 1 maps to 3 + 1 + 1 = 5. Interaction columns come after all attributes, so they
            // never shift these positions.
            int cachedindex = -1;
            if (dicAttLevIndices.TryGetValue(key, out cachedindex))
            {
                return cachedindex;
            }

            // Count variables
            int index = 0;
            for (int i = 0; i < att; i++)
            {
                switch (model.GetAttributeCodingMethod(i))
                {
                    case AttributeCodingMethod.CategoricalWithLevelNumbers:
                    case AttributeCodingMethod.PiecewiseLinear:
                        index += model.GetAttributeLevelCount(i);
                        break;
                    // One-dimensional attributes
                    case AttributeCodingMethod.Linear_MeanDiff:
                        index += 1;
                        break;
                    case AttributeCodingMethod.Log_MeanDiff:
                        index += 1;
                        break;
                    case AttributeCodingMethod.Linear_Raw:
                        index += 1;
                        break;
                    default:
                        break;
                }
            }
            // Concurrent callers may compute the same entry. TryAdd keeps the first and ignores
            // the rest, and both hold the same value.
            dicAttLevIndices.TryAdd(key, index + lev);
            return index + lev;
        }
        
        /// <summary>
        /// For each price attribute, this gathers the row's values of its participating attributes
        /// in the order the coder lists them, then overwrites the price cell with the coder's
        /// result. It edits the rows in place. A price attribute processed later therefore sees any
        /// price already written into a participating cell. This runs before extrapolation checks
        /// and coding, so computed prices are both checked and coded.
        /// </summary>
        private void HandleConditionalPrice(ref double[][] options)
        {
            foreach (int pa in CondPriceCoder.PriceAttributes)
            {
                int[] attfactors = CondPriceCoder.GetParticipatingAttributes(pa);
                
                for (int r = 0; r < options.Length; r++)
                {
                    List<double> factorvalues = new List<double>();
                    foreach (int a in attfactors)
                    {
                        factorvalues.Add(options[r][a]);
                    }
                    options[r][pa] = CondPriceCoder.GetPriceValue(pa, factorvalues.ToArray());
                }
            }
        }

        #region Static Methods
        public static Simulator CreateSimulator(IConjointExerciseInfo projectinfo)
        {
            Simulator sim = new Simulator();

            // Conditional pricing is switched on when either the read-only or the editable price
            // info has at least one entry.
            if ((projectinfo.ReadOnlyConditionalPriceInfo != null && projectinfo.ReadOnlyConditionalPriceInfo.Count() > 0) ||
                (projectinfo.ConditionalPriceInfo != null && projectinfo.ConditionalPriceInfo.Count() > 0))
            {
                // Both sources are passed in one array, so an entry may be null when only the
                // other source was supplied.
                sim.CondPriceCoder = ConditionalPriceCoder.Create(projectinfo.AttributeInfo, new IConditionalPriceInfo[] { projectinfo.ReadOnlyConditionalPriceInfo, projectinfo.ConditionalPriceInfo });
                sim.AdjustForConditionalPrice = sim.HandleConditionalPrice;
            }
            else
            {
                sim.AdjustForConditionalPrice = (ref double[][] opts) => { };
            }

            return sim;
        }

        public static SimulatorOutput Simulate(double[][] options, IIndividualUtilities utilities,
            IAttributeInfo attinfo, bool includenone, double exponent, ISimulationMethod method,
            IConjointExerciseInfo exerciseinfo, ISegmentationProvider segments, IRespondentWeightingProvider weighting,
            bool individualresults, INettedShareInfo netshareinfo, IProgressMeter progress)
        {
            // Each static overload builds a fresh Simulator. No cache or delegate is shared
            // between calls.
            return Simulator.CreateSimulator(exerciseinfo).Simulate(options, utilities, attinfo, includenone, exponent, method, segments, weighting, individualresults, netshareinfo, progress);
        }

        public static SimulatorOutput Simulate(double[][] options, IAggregateUtilities utilities,
            IAttributeInfo attinfo, bool includenone, double exponent, ISimulationMethod method,
            IConjointExerciseInfo exerciseinfo, INettedShareInfo netshareinfo)
        {
            return Simulator.CreateSimulator(exerciseinfo).Simulate(options, utilities, attinfo, includenone, exponent, method, netshareinfo);
        }

        public static SimulatorOutput Simulate(double[][] options, double[] utilities,
            IAttributeModel model, bool hasnone, double exponent, ISimulationMethod method,
            IConjointExerciseInfo exerciseinfo, INettedShareInfo netshareinfo)
        {
            // This overload takes the model directly instead of merging one from attribute info.
            return Simulator.CreateSimulator(exerciseinfo).Simulate(options, utilities, model, hasnone, exponent, method, netshareinfo);
        }
        #endregion

        #region Simulation methods

        /// <summary>
        /// Simulates respondent-level utilities shares
        /// </summary>
        public SimulatorOutput Simulate(double[][] options, IIndividualUtilities utilities,
            IAttributeInfo attinfo, bool includenone, double exponent, ISimulationMethod method,
            ISegmentationProvider segments = null, IRespondentWeightingProvider weighting = null,
            bool individualresults = false, INettedShareInfo netshareinfo = null, IProgressMeter progress = null)
        {
            // completed is shared by all loop iterations and is changed only through Interlocked,
            // so the progress count stays exact under parallelism.
            int completed = 0;
            DateTime dtStart;
            int respcount;

            try
            {

                // Set defaults for optional parameters
                segments = segments ?? new DefaultSegmentProvider();
                weighting = weighting ?? new DefaultRespondentWeightingProvider();
                netshareinfo = netshareinfo ?? new DefaultNettedShareInfo();

                double[][] aadCodedProducts;
                // Conditional pricing writes into options_copy, and method.Initialize receives the
                // copy. Every later step uses this copy.
                double[][] options_copy = options.Copy();
                SimulatorOutput result = SimulatorOutput.Create();
                // The model comes from merging the attribute info with the model carried by the
                // utilities. Coding and utility indexing both follow this merged model.
                IAttributeModel model = attinfo.MergeModels(utilities.GetAttributeModel());
                // varcount is used only to size the none row in OptionCoder, so it must equal the
                // width of the coded product rows.
                int varcount = model.GetCodedParameterCount(VariableCodingMethod.DummyFull, true, utilities.ContainsNoneParameter);

                // Check for conditional pricing
                this.AdjustForConditionalPrice(ref options_copy);

                // Check for extrapolation
                if (this.ConfigureExtrapolation(model, options_copy))
                {
                    // Extrapolation machinery is in place.
                    // Ensure the method allows for extrapolation.
                    if (!SimulationMethodFactory.AllowsExtrapolation(method))
                    {
                        // The method rejects extrapolation. The outer catch turns this into a
                        // failed output, so no shares are computed.
                        throw new Exception(String.Format("{0} does not allow extrapolation.", method.Type.ToDescription()));
                    }

                    // Inform the user that we are doing version 5 style extrapolation
                    result.AddWarning("Warning: This simulation contains an extrapolated value.  The simulator used straight-line projection to estimate the level utility.");
                }

                // Code the products
                aadCodedProducts = OptionCoder.Code(options_copy, model, varcount, utilities.ContainsNoneParameter, includenone);

                // Set up the buckets
                string[] astrSegments = segments.SegmentLabels.ToArray();
                // There is one bucket per segment label, sized to the coded rows including any
                // none row. The booleans from GetRespSegments are read by the same positions.
                SimulationShareInfo[] sbuckets = new SimulationShareInfo[astrSegments.Count()];
                for (int i = 0; i < astrSegments.Count(); i++)
                {
                    sbuckets[i] = SimulationShareInfo.Create(aadCodedProducts.Length, netshareinfo, true);
                }

                // Start
                respcount = utilities.RespondentCount;
                // Initialize must come before the loop, because every iteration calls AdjustShares
                // on the same method.
                method.Initialize(options_copy, aadCodedProducts, respcount, exponent, individualresults);
                if (progress != null) { progress.EnableVisualProgress(true); progress.EnableCancel(true); progress.SetParameters(0, respcount, 1); progress.Begin();}
                dtStart = DateTime.Now;


                // Process respondents
                List<string> lstIDsWithoutWeights = new List<string>();
                object lockobj = new object();
                // Parallel loop
                Parallel.For(0, respcount, (r) =>
                {
                    // Update progress bar
                    if (progress != null)
                    {
                        // The counter counts respondents started, not finished, because it is
                        // raised at the top of the iteration.
                        Interlocked.Increment(ref completed);
                        // Throwing here is how a user cancel stops Parallel.For. Exceptions thrown
                        // inside the loop come out of Parallel.For wrapped in an
                        // AggregateException.
                        if (progress.CheckForCancel()) { throw new OperationCanceledException(); }
                        TimeSpan dtDuration = DateTime.Now - dtStart;
                        if (dtDuration.TotalSeconds > 10)
                        {
                            // The remaining-time estimate starts only after 10 seconds. For
                            // example, 50 started after 20 s gives 51 / 20 = 2.55 per second, and
                            // with 200 respondents (200 - 50) / 2.55 ≈ 59 s remain.
                            double tpersecond = ((double)completed + 1) / dtDuration.TotalSeconds;
                            double remaining = ((double)respcount - completed) / tpersecond;
                            progress.SetPosition(completed, "Respondent " + completed + "/" + respcount + ", " + TimeSpan.FromSeconds(remaining).ToFriendlyTimeString() + " remaining");
                        }
                        else
                        {
                            progress.SetPosition(completed, "Respondent " + completed + "/" + respcount);
                        }
                    }

                    // Using the matrix coded_options and the individual utilities, find a respondent's utility and apply a respondent weight
                    UtilityRecord thisresp = utilities.GetRespondent(r);
                    // xbeta holds one score per coded row: the respondent's utilities multiplied
                    // into each option's coding.
                    double[] xbeta = aadCodedProducts.Multiply(thisresp.Utilities);

                    // Adjust for extrapolation
                    this.AdjustForExtrapolation(model, options_copy, thisresp.Utilities, ref xbeta);

                    // Retrieve the weight
                    double weight = 1;
                    // With UtilityRunRespondentWeighting, the weight stored in the utility record
                    // is used. Otherwise the provider is asked, and when it has no weight the
                    // value stays 1 and the ID is recorded for the warning.
                    if (weighting is UtilityRunRespondentWeighting)
                    {
                        weight = thisresp.Weight;
                    }
                    else
                    {
                        if (!weighting.GetWeight(thisresp.ID, ref weight)) { lock (lockobj) { lstIDsWithoutWeights.Add(thisresp.ID); } }
                    }
                    // Zero is accepted and negative weights abort the run. Inside the loop this
                    // surfaces through the AggregateException handler.
                    if (weight < 0) { throw new Exception(String.Format("Respondent '{0}' has a weight less than zero ({1}).  Negative weights are not allowed.", thisresp.ID, weight)); }

                    // The method turns this respondent's scores into its per-option values in
                    // place, before they are added to any bucket.
                    method.AdjustShares(thisresp.ID, weight, ref xbeta);

                    // synchronously perform some of these things
                    lock (lockobj)
                    {
                        // Determine which segment this respondent belongs to
                        bool[] segmask = segments.GetRespSegments(thisresp.ID);

                        // Add shares
                        if (individualresults)
                        {
                            result.AddIndividual(r, thisresp.ID, segmask, xbeta);
                        }
                        for (int i = 0; i < segmask.Length; i++)
                        {
                            if (segmask[i])
                            {
                                sbuckets[i].Add(xbeta, weight);
                            }
                        }
                    }
                }); // Parallel loop

                // Weight warnings
                if (lstIDsWithoutWeights.Count() == 1)
                {
                    result.AddWarning(String.Format("Warning: Respondent '{0}' does not have a specified respondent weight, and a default of 1.0 has been used.", lstIDsWithoutWeights.First()));
                }
                else if (lstIDsWithoutWeights.Count() > 1)
                {
                    result.AddWarning(String.Format("Warning: {0} respondents do not have a specified respondent weight, and a default of 1.0 has been used for those respondents.", lstIDsWithoutWeights.Count));
                }

                // Do any final processing. There might be an advanced method that needs to process across all segments.
                Dictionary<string, object> metadata = new Dictionary<string, object>();
                // FinalProcessing receives the buckets by reference, so the method may replace
                // them after seeing every segment.
                method.FinalProcessing(ref sbuckets, ref metadata);
                
                // Set metadata info
                metadata["None Option"] = (includenone ? "Included" : "Not included");
                // The exponent is reported only for methods that use it. Otherwise the metadata
                // says it does not apply.
                if (SimulationMethodFactory.AllowsExponent(method))
                {
                    metadata["Exponent"] = exponent;
                }
                else
                {
                    metadata["Exponent"] = "Not applicable";
                }

                // Save metadata into result
                result.SummaryInfo = metadata;

                // Add shares to output for each segment
                for (int i = 0; i < astrSegments.Count(); i++)
                {
                    // Shares are added in segment-label order, pairing each label with its bucket
                    // by position.
                    result.AddShares(astrSegments[i], sbuckets[i]);
                }

                // Return the configured output
                return result;
            }
            catch (OperationCanceledException)
            {
                return SimulatorOutput.Fail("The simulation was canceled.");
            }
            catch (AggregateException ag)
            {
                // Distinct messages keep an error that hit many respondents from being repeated
                // once per respondent.
                var lstDistinct = ag.InnerExceptions.Select(x => x.Message).Distinct().ToList();
                Trace.WriteLine(String.Join("\n", lstDistinct.ToArray()));
                return SimulatorOutput.Fail(String.Join("\n", lstDistinct.ToArray()));
            }
            catch (Exception ex)
            {
                // The message and stack trace go to the trace output, and only the message reaches
                // the failed result.
                Trace.WriteLine(ex.Message + "\n" + ex.StackTrace);
                return SimulatorOutput.Fail(ex.Message);
            }
            finally
            {
                // End
                if (progress != null) { progress.End(); }
            }
        }

        /// <summary>
        /// Simulates shares for aggregate utilites.
        /// </summary>
        public SimulatorOutput Simulate(double[][] options, IAggregateUtilities utilities,
            IAttributeInfo attinfo, bool includenone, double exponent, ISimulationMethod method,
            INettedShareInfo netshareinfo = null)
        {
            // The aggregate path treats the utilities as one respondent: count 1, an empty ID,
            // weight 1, no segments and no progress.
            try
            {
                // Set defaults for optional parameters
                netshareinfo = netshareinfo ?? new DefaultNettedShareInfo();

                double[][] options_copy = options.Copy();
                SimulatorOutput result = SimulatorOutput.Create();
                IAttributeModel model = attinfo.MergeModels(utilities.GetAttributeModel());
                int varcount = model.GetCodedParameterCount(VariableCodingMethod.DummyFull, true, utilities.ContainsNoneParameter);

                // Check for conditional pricing
                this.AdjustForConditionalPrice(ref options_copy);

                // The same extrapolation gate as the respondent path applies, with the same method
                // check and the same warning.
                if (this.ConfigureExtrapolation(model, options_copy))
                {
                    // Extrapolation machinery is in place.
                    // Ensure the method allows for extrapolation.
                    if (!SimulationMethodFactory.AllowsExtrapolation(method))
                    {
                        throw new Exception(String.Format("{0} does not allow extrapolation.", method.Type.ToDescription()));
                    }

                    // Inform the user that we are doing version 5 style extrapolation
                    result.AddWarning("Warning: This simulation contains an extrapolated value.  The simulator used straight-line projection to estimate the level utility.");
                }

                // Code the products
                double[][] aadCodedProducts = OptionCoder.Code(options_copy, model, varcount, utilities.ContainsNoneParameter, includenone);

                // Start
                method.Initialize(options_copy, aadCodedProducts, 1, exponent, false);

                // Using the matrix coded_options and the utilities, find a utility for each option for
                // each respondent.
                double[] utils = aadCodedProducts.Multiply(utilities.Utilities);

                // Adjust for extrapolation
                this.AdjustForExtrapolation(model, options_copy, utilities.Utilities, ref utils);

                // Update the method for the product
                method.AdjustShares(String.Empty, 1, ref utils);

                // Result
                double[] shares = new double[utils.Length].Initialize(Double.Epsilon);  // Creates an array of epsilons
                // A single bucket is built straight from the adjusted scores and passed to
                // FinalProcessing.
                SimulationShareInfo[] buckets = { SimulationShareInfo.CreateAggregate(utils, netshareinfo) };

                // Do any final processing.
                Dictionary<string, object> metadata = new Dictionary<string, object>();
                method.FinalProcessing(ref buckets, ref metadata);

                // Set metadata info
                metadata["None Option"] = (includenone ? "Included" : "Not included");
                if (SimulationMethodFactory.AllowsExponent(method))
                {
                    metadata["Exponent"] = exponent;
                }
                else
                {
                    metadata["Exponent"] = "Not applicable";
                }

                // Save metadata into result
                result.SummaryInfo = metadata;

                // Add shares 
                result.AddShares("Total@INTERNAL", buckets[0]);

                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including an extrapolation refusal or an all-empty product, is
                // returned as a failed output.
                return SimulatorOutput.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Simulates shares for a single array of utilities.
        /// </summary>
        public SimulatorOutput Simulate(double[][] options, double[] utilities,
            IAttributeModel model, bool hasnone, double exponent, ISimulationMethod method,
            INettedShareInfo netshareinfo)
        {
            // This overload works from a bare utility array and a caller-supplied model, without
            // merging any attribute info.
            try
            {
                // Set defaults for optional parameters
                netshareinfo = netshareinfo ?? new DefaultNettedShareInfo();

                double[][] options_copy = options.Copy();
                SimulatorOutput result = SimulatorOutput.Create();
                int varcount = model.GetCodedParameterCount(VariableCodingMethod.DummyFull, true, hasnone);

                // Check for Conditional Price
                this.AdjustForConditionalPrice(ref options_copy);

                if (this.ConfigureExtrapolation(model, options_copy))
                {
                    // Extrapolation machinery is in place.
                    // Ensure the method allows for extrapolation.
                    if (!SimulationMethodFactory.AllowsExtrapolation(method))
                    {
                        throw new Exception(String.Format("{0} does not allow extrapolation.", method.Type.ToDescription()));
                    }

                    // Inform the user that we are doing version 5 style extrapolation
                    result.AddWarning("Warning: This simulation contains an extrapolated value.  The simulator used straight-line projection to estimate the level utility.");
                }

                // Code the products
                double[][] aadCodedProducts = OptionCoder.Code(options_copy, model, varcount, hasnone, hasnone);

                // Start
                method.Initialize(options_copy, aadCodedProducts, 1, exponent, false);

                // Using the matrix coded_options and the utilities, find a utility for each option for
                // each respondent.
                double[] utils = aadCodedProducts.Multiply(utilities);

                // Adjust for extrapolation
                this.AdjustForExtrapolation(model, options_copy, utilities, ref utils);

                // Update the method for the product
                method.AdjustShares(String.Empty, 1, ref utils);

                // Result
                double[] shares = new double[utils.Length].Initialize(Double.Epsilon);  // Creates an array of epsilons
                SimulationShareInfo[] buckets = { SimulationShareInfo.CreateAggregate(utils, netshareinfo) };

                // Do any final processing.
                Dictionary<string, object> metadata = new Dictionary<string, object>();
                method.FinalProcessing(ref buckets, ref metadata);

                // Set metadata info
                metadata["None Option"] = (hasnone ? "Included" : "Not included");
                if (SimulationMethodFactory.AllowsExponent(method))
                {
                    metadata["Exponent"] = exponent;
                }
                else
                {
                    metadata["Exponent"] = "Not applicable";
                }

                // Save metadata into result
                result.SummaryInfo = metadata;

                // Add shares 
                result.AddShares("Total@INTERNAL", buckets[0]);

                return result;
            }
            catch (Exception ex)
            {
                return SimulatorOutput.Fail(ex.Message);
            }
        }
        #endregion

        #region Search utilities

        /// <summary>
        /// The shares SearchShares gives the search utilities, and Zeta, their log-sum of exponentials
        /// (the expected best utility).
        /// </summary>
        public class SearchShareResult
        {
            /// <summary>
            /// Per-alternative shares from SearchShares, using whichever rule the method selects.
            /// </summary>
            public double[] Shares { get; set; }

            /// <summary>
            /// log Σ exp(u) over the search utilities, computed with the maximum subtracted first.
            /// </summary>
            public double Zeta { get; set; }
        }

        /// <summary>
        /// The utilities a search rates, one per alternative; ProcessScenarioUncertainties adds error to
        /// them.
        /// </summary>
        internal double[] SearchUtilities { get; set; }

        /// <summary>
        /// Sets the search utilities, and lists as {option, attribute} pairs the cells of options still
        /// unset (NaN), which the search fills.
        /// </summary>
        public void SetOriginalUtilities(double[] utilities, ref double[][] options, out int[][] pairs)
        {
            // The search utilities are stored on the instance, where SearchShares reads them.
            SearchUtilities = utilities.Copy();
            // C# lambdas cannot capture a ref parameter, so the array is first read into a local.
            double[][] opts = options;
            // Pairs are listed by option and then by attribute. For example, options [[1, NaN],
            // [NaN, 2]] give pairs [[0, 1], [1, 0]].
            pairs = Enumerable.Range(0, opts.Length).SelectMany(o => Enumerable.Range(0, opts[o].Length).Where(a => double.IsNaN(opts[o][a])).Select(a => new[] { o, a })).ToArray();
        }

        /// <summary>
        /// Shares of the search utilities under the method's rule: the utilities themselves for total
        /// utility, a logistic curve each for purchase likelihood, all to the highest for the first-choice
        /// methods, and the logit for share of preference.
        /// </summary>
        public SearchShareResult SearchShares(SimulationMethod method)
        {
            // SearchUtilities must have been set by SetOriginalUtilities. When it holds no values,
            // Max throws.
            double[] utilities = SearchUtilities;
            double max = utilities.Max();
            // Subtracting the maximum keeps Exp from overflowing. For example, utilities [1, 2, 3]
            // give 3 + ln(e^-2 + e^-1 + 1) = 3 + ln 1.5032 ≈ 3.4076.
            double zeta = max + Math.Log(utilities.Sum(u => Math.Exp(u - max)));
            // Under the logit rule, exp(u - zeta) gives ≈ 0.090, 0.245 and 0.665 for the example
            // above, summing to 1. Under the first-choice rules, every utility tied at the maximum
            // gets 1, so ties can push the total above 1.
            double[] shares = method == SimulationMethod.TotalUtility ? utilities.Copy()
                : method == SimulationMethod.PurchaseLikelihood ? utilities.Select(u => 1 / (1 + Math.Exp(-u))).ToArray()
                : method.IsOneOf(SimulationMethod.FirstChoice, SimulationMethod.RandomizedFirstChoice) ? utilities.Select(u => u == max ? 1.0 : 0.0).ToArray()
                : utilities.Select(u => Math.Exp(u - zeta)).ToArray();
            return new SearchShareResult { Shares = shares, Zeta = zeta };
        }

        /// <summary>
        /// The values each option set gives the cells its pairs list.
        /// </summary>
        public double[][] Evaluate(double[][][] optionsets, int[][][] pairs)
        {
            // For each option set i, this returns the values at the cells listed in pairs[i], in
            // order. pairs therefore needs an entry for every option set, and each pair must index
            // a cell that exists in that set.
            return optionsets.Select((options, i) => pairs[i].Select(pair => options[pair[0]][pair[1]]).ToArray()).ToArray();
        }
        #endregion
    }
}
