/*
 * Estimates choice shares by randomized first choice: for each respondent it repeatedly adds
 * random error to the option utilities, gives each draw to the best option and averages the wins.
 * Initialize must run first. It fixes the iteration count, builds an error mask from the coded
 * options, sets per-option attribute error multipliers by auto-calibration or from a fixed
 * setting, and groups options with identical coding. AdjustShares then draws normal errors per
 * coded parameter, maps them onto options through DiagonalProduct, optionally adds Gumbel product
 * error, applies external effects and tallies first choices. FinalProcessing applies aggregate
 * external effects and records the settings used in the summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using BRASATEC;
using BRASATEC.Data;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public class RandomizedFirstChoiceMethod : ISimulationMethod
    {
        public RandomizedFirstChoiceMethod(IConjointExerciseInfo exercise, IAttributeModel model, bool estimatenone,
            ConjointScenarioSettings settings)
        {
            _scenariosettings = settings;
            _settings = settings.RFCSettings;
            _attributeModel = model;
            _noneOption = exercise.NoneParameter && estimatenone;
        }

        #region ISimulationMethod Implementation

        public SimulationMethod Type
        {
            get { return SimulationMethod.RandomizedFirstChoice; }
        }

        public void Initialize(double[][] options, double[][] codedoptions, int recordcount, double exponent, bool individualresults)
        {
            Trace.WriteLine("RFC Begin Initialization");
            // A zero record count is rejected here because the automatic iteration count divides
            // the total budget by it.
            if (recordcount == 0)
            {
                throw new Exception("Record count is zero.");
            }
            _exponent = exponent;
            _options = options;
            _optionCount = codedoptions.RowCount();
            _parameterCount = codedoptions.ColumnCount();
            // Auto mode picks a total iteration budget from the option count (under 10, 25, 50 or
            // 100 options, otherwise 5,000,000). It spreads that budget over the respondents and
            // rounds up to a multiple of 25.
            if (_settings.AutoComputeIterations)
            {
                double auto_iterations = 5000000.0;
                if (_optionCount < 10)
                {
                    auto_iterations = 250000;
                }
                else if (_optionCount < 25)
                {
                    auto_iterations = 750000;
                }
                else if (_optionCount < 50)
                {
                    auto_iterations = 1500000;
                }
                else if (_optionCount < 100)
                {
                    auto_iterations = 2500000;
                }
                // Example: 8 options and 300 respondents give 250000 / 300 / 25 ≈ 33.3, rounded up
                // to 34, so 850 iterations each. With 10,000 respondents the result is 25, which
                // is raised to 500 when individual results are requested.
                _iterationsPerResp = Convert.ToInt32(Math.Ceiling(auto_iterations / recordcount / 25.0)) * 25;
                if (individualresults)
                {
                    _iterationsPerResp = Math.Max(_iterationsPerResp, 500);
                }
            }
            else
            {
                _iterationsPerResp = _settings.IterationsPerRespondent;
            }
            Trace.WriteLine(String.Format("Respondent count: {0}", recordcount));
            Trace.WriteLine(String.Format("Exponent: {0}", _exponent));
            Trace.WriteLine(String.Format("Option count: {0}", _optionCount));
            Trace.WriteLine(String.Format("Parameter count: {0}", _parameterCount));
            Trace.WriteLine(String.Format("Iterations Per Respondent: {0}", _iterationsPerResp));
            ExternalEffectsSettings extsettings = _scenariosettings.ExternalEffectsSettings.Clone();
            // The multistore trip count is capped at 3 for the external-effects processor this
            // method uses.
            extsettings.MultiStoreSettings.TripCount = Math.Min(3, extsettings.MultiStoreSettings.TripCount);
            _externaleffects = ExternalEffectsProcessor.Create(extsettings, _options.Length, _attributeModel, _noneOption, this.Type);
            // The mask starts as a copy of the coded options, with one row per option and one
            // column per coded parameter. DiagonalProduct later weights each option's parameter
            // errors by its row.
            _interpolatedErrorMask = codedoptions.Copy();
            double x1 = 0.0, y1 = 0.0;
            double norm = 0;
            for (int i = 0; i < _interpolatedErrorMask.RowCount(); i++)
            {
                int offset = 0;
                for (int j = 0; j < _attributeModel.AttributeCount; j++)
                {
                    // Level-coded attributes keep their coded columns except fractional values.
                    // Linear-type attributes get their single column set to 1. The other coding
                    // methods leave their columns alone and do not advance the offset.
                    switch (_attributeModel.GetAttributeCodingMethod(j))
                    {
                        // The model's level-coded attributes are coded one column per level, as
                        // separate coding is.
                        case AttributeCodingMethod.CategoricalWithLevelNumbers:
                        case AttributeCodingMethod.SeparateCoding:
                            for (int k = 0; k < _attributeModel.GetAttributeLevelCount(j); k++)
                            {
                                // A fractional value strictly between 0 and 1 is rescaled with the
                                // value in the next column so that the pair has unit length. For
                                // 0.3 and 0.7 the norm is about 0.762, and the pair becomes about
                                // 0.394 and 0.919.
                                if (_interpolatedErrorMask[i][offset] > 0 && _interpolatedErrorMask[i][offset] < 1.0)
                                {
                                    if (x1 == 0 && y1 == 0)
                                    {
                                        x1 = _interpolatedErrorMask[i][offset];
                                        y1 = _interpolatedErrorMask[i][offset + 1];
                                        norm = Math.Sqrt(x1 * x1 + y1 * y1);
                                        _interpolatedErrorMask[i][offset] = x1 / norm;
                                    }
                                    else
                                    {
                                        _interpolatedErrorMask[i][offset] = y1 / norm;
                                        x1 = y1 = 0.0;
                                    }
                                }
                                offset++;
                            }
                            break;
                        case AttributeCodingMethod.PiecewiseLinear:
                        case AttributeCodingMethod.UnderlyingLinear:
                        case AttributeCodingMethod.Dirichlet:
                            _interpolatedErrorMask[i][offset++] = 1.0;
                            break;
                        case AttributeCodingMethod.CategoricalLinear:
                            break;
                        case AttributeCodingMethod.DualResponse:
                            break;
                        case AttributeCodingMethod.PointsAllocation:
                            break;
                        case AttributeCodingMethod.Signed:
                            break;
                        default:
                            break;
                    }
                }
            }
            // Auto-calibration gives each option its own multiplier, derived from product and
            // attribute counts. Otherwise every option receives the same configured multiplier.
            if (_settings.AutoCalibrateAttributeError)
            {
                AutoCalibrateAttributeMultiplier();
            }
            else
            {
                // Entries equal to Double.Epsilon are counted as NA values. A single shared
                // multiplier is accepted only when every product has the same number of them.
                int[] naperprod = _options.Select(o => (o.Count(x => x == Double.Epsilon))).ToArray();
                if (naperprod.Any(x => x != naperprod.First()))
                {
                    throw new Exception("Randomized First Choice cannot use custom attribute multipliers when using alternative-specific designs with differing numbers of NA values in each product.");
                }
                _attributeErrorMultipliers = new double[_optionCount];
                _attributeErrorMultipliers.Initialize(_settings.AttributeErrorMultiplier);
            }
            Trace.WriteLine("Error Mask: " + _interpolatedErrorMask.FormatString());
            Trace.WriteLine("Attribute error multipliers: " + _attributeErrorMultipliers.FormatString());
            // Duplicate groups are rebuilt on each Initialize. An index already in a group does
            // not start a new one, so each set of coded rows that CompareTo reports as equal forms
            // one group.
            _duplicateoptions.Clear();
            for (int i = 0; i < codedoptions.RowCount() - 1; i++)
            {
                if (_duplicateoptions.Any(x => x.Contains(i)) == false)
                {
                    List<int> duplicates = new List<int>() { i };
                    for (int n = i + 1; n < codedoptions.RowCount(); n++)
                    {
                        if (codedoptions[i].CompareTo(codedoptions[n]))
                        {
                            duplicates.Add(n);
                        }
                    }
                    // Only groups with at least two members are kept; an option that matches
                    // nothing is not listed.
                    if (duplicates.Count() >= 2)
                    {
                        _duplicateoptions.Add(duplicates.ToArray());
                    }
                }
            }
            Trace.WriteLine("RFC End Initialization");
        }

        public void AdjustShares(string id, double weight, ref double[] shares)
        {
            Trace.WriteLine("RFC start share prediction for " + id + "=>" + shares.FormatString());
            IRandomNumberGenerator rand = new XorShiftRandomGenerator();
            // The generator is seeded from the respondent id, so the same id always gets the same
            // error draws. For id "A" (byte 65) the aggregate is 1 * 10 + 65 = 75, and the seed is
            // 75 % 10000 + 1 = 76.
            ulong seed = Encoding.UTF8.GetBytes(id).Aggregate(1UL, (acc, val) => (acc * 10 + val) % 1000000);
            rand.Seed(Convert.ToInt32(seed % 10000) + 1);
            INormalDistributionSampler sampler = new ZigguratGaussianSampler(rand);
            // Utilities are scaled by the exponent once, before any error is added, so the error
            // draws themselves are not scaled by it.
            shares = shares.Multiply(_exponent);
            // sharetotals accumulates each option's wins across iterations. optionerrors is
            // allocated by DiagonalProduct on the first iteration and reused after that.
            double[] sharetotals = new double[_optionCount];
            double[] optionerrors = null;
            double[] adjustedshares = shares.Copy();
            // errmtrx has one row per coded parameter and one column per option. strideoffset
            // walks its rows in the same column order that the mask rows use.
            double[][] errmtrx = CollectionExtensions.AllocateMatrix<double>(_parameterCount, _optionCount);
            for (int iteration = 0; iteration < _iterationsPerResp; iteration++)
            {
                // Each iteration restarts from the scaled utilities, so errors from earlier draws
                // do not accumulate.
                Array.Copy(shares, adjustedshares, shares.Length);
                errmtrx.InitializeZero();
                int offset = 0;
                int strideoffset = 0;
                for (int attrindx = 0; attrindx < _attributeModel.AttributeCount; attrindx++)
                {
                    switch (_attributeModel.GetAttributeCodingMethod(attrindx))
                    {
                        case AttributeCodingMethod.CategoricalWithLevelNumbers:
                        case AttributeCodingMethod.SeparateCoding:
                            // For an attribute listed as correlated, one normal draw per level is
                            // shared by all options and scaled by each option's own multiplier.
                            // Otherwise every option gets an independent draw for that level.
                            if (_settings.AttributesUsingCorrelatedError.Contains(attrindx))
                            {
                                for (int level = 0; level < _attributeModel.GetAttributeLevelCount(attrindx); level++)
                                {
                                    double drawcommon = sampler.DrawNormal();
                                    for (int option = 0; option < _optionCount; option++)
                                    {
                                        errmtrx[strideoffset][option] = drawcommon * _attributeErrorMultipliers[option];
                                    }
                                    offset++;
                                    strideoffset++;
                                }
                            }
                            else
                            {
                                for (int level = 0; level < _attributeModel.GetAttributeLevelCount(attrindx); level++)
                                {
                                    for (int option = 0; option < _optionCount; option++)
                                    {
                                        errmtrx[strideoffset][option] = sampler.DrawNormal() * _attributeErrorMultipliers[option];
                                    }
                                    offset++;
                                    strideoffset++;
                                }
                            }
                            break;
                        case AttributeCodingMethod.PiecewiseLinear:
                        case AttributeCodingMethod.UnderlyingLinear:
                        case AttributeCodingMethod.Dirichlet:
                            // Linear-type attributes occupy one parameter row, so they take one
                            // shared or per-option draw.
                            if (_settings.AttributesUsingCorrelatedError.Contains(attrindx))
                            {
                                double drawcommon = sampler.DrawNormal();
                                for (int option = 0; option < _optionCount; option++)
                                {
                                    errmtrx[strideoffset][option] = drawcommon * _attributeErrorMultipliers[option];
                                }
                                strideoffset++;
                            }
                            else
                            {
                                for (int option = 0; option < _optionCount; option++)
                                {
                                    errmtrx[strideoffset][option] = sampler.DrawNormal() * _attributeErrorMultipliers[option];
                                }
                                strideoffset++;
                            }
                            break;
                        case AttributeCodingMethod.CategoricalLinear:
                            break;
                        case AttributeCodingMethod.DualResponse:
                            break;
                        case AttributeCodingMethod.PointsAllocation:
                            break;
                        case AttributeCodingMethod.Signed:
                            break;
                        default:
                            break;
                    }
                }
                // With a none option, the last parameter row gets an error only in the none
                // option's column, scaled by that option's multiplier.
                if (_noneOption)
                {
                    errmtrx[_parameterCount - 1][_optionCount - 1] = sampler.DrawNormal() * _attributeErrorMultipliers[_optionCount - 1];
                }
                // optionerrors[i] becomes the dot product of option i's mask row with column i of
                // errmtrx. Each option therefore picks up errors only on the parameters its coding
                // activates.
                DiagonalProduct(_interpolatedErrorMask, errmtrx, ref optionerrors);
                // Product error is added only when it is enabled and its multiplier is nonzero, so
                // a zero multiplier skips the extra random draws.
                if (_settings.ApplyProductError && _settings.ProductErrorMultiplier != 0.0)
                {
                    for (int i = 0; i < _optionCount; i++)
                    {
                        optionerrors[i] += GumbelError(rand) * _settings.ProductErrorMultiplier;
                    }
                }
                for (int i = 0; i < _optionCount; i++)
                {
                    adjustedshares[i] += optionerrors[i];
                }
                this._externaleffects.ApplyIndividualAdjustment(id, ref adjustedshares);
                // With multistore, whatever the external-effects processor returns is summed
                // directly. Otherwise each draw is converted into a first choice.
                if (_scenariosettings.ExternalEffectsSettings.UseMultistore == false)
                {
                    // Identical options get the mean of their errored utilities, so they tie
                    // exactly and split the win rather than one taking it through its own error.
                    foreach (int[] dup in this._duplicateoptions)
                    {
                        double sum = 0.0;
                        foreach (int dupidx in dup)
                        {
                            sum += adjustedshares[dupidx];
                        }
                        sum /= dup.Length;
                        foreach (int dupidx in dup)
                        {
                            adjustedshares[dupidx] = sum;
                        }
                    }
                    double maxvalue = adjustedshares.Max();
                    // Near ties within the tolerance count toward the divisor and each receive a
                    // share, so every draw awards exactly 1.
                    int countmax = adjustedshares.Count(s => s.AlmostEquals(maxvalue, 1e-05));
                    for (int i = 0; i < adjustedshares.Length; i++)
                    {
                        adjustedshares[i] = adjustedshares[i].AlmostEquals(maxvalue, 1e-05) ? 1.0 / countmax : 0.0;
                    }
                }
                for (int i = 0; i < _optionCount; i++)
                {
                    sharetotals[i] += adjustedshares[i];
                }
            }
            // The share is the average over iterations: an option that wins 300 of 850 draws
            // outright gets about 0.353.
            for (int i = 0; i < _optionCount; i++)
            {
                shares[i] = sharetotals[i] / _iterationsPerResp;
            }
            Trace.WriteLine("RFC end share prediction for " + id + "=>" + shares.FormatString());
        }

        public void FinalProcessing(ref SimulationShareInfo[] buckets, ref Dictionary<string, object> summaryinfo)
        {
            for (int i = 0; i < buckets.Length; i++)
            {
                _externaleffects.ApplyAggregateAdjustment(ref buckets[i]);
            }
            summaryinfo["Iterations Per Respondent"] = _iterationsPerResp;
            // A single value is reported when every option shares the same multiplier. Otherwise
            // the per-option values are joined with three decimals.
            if (_attributeErrorMultipliers.Distinct().Count() == 1)
            {
                summaryinfo["Attribute Variability Multiplier"] = _attributeErrorMultipliers.First();
            }
            else
            {
                summaryinfo["Attribute Variability Multipliers"] = String.Join("; ", _attributeErrorMultipliers.Select(d => d.ToString("F3")));
            }
            if (_settings.ApplyProductError)
            {
                summaryinfo["Product Variability Multiplier"] = _settings.ProductErrorMultiplier;
            }
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Draws an extreme-value error with the inverse-CDF form -log(-log(u)), using u from the
        /// respondent's generator, and then subtracts a constant to shift its centre.
        /// </summary>
        private double GumbelError(IRandomNumberGenerator rand)
        {
            return -Math.Log(-Math.Log(rand.NextDouble(1.0))) - 0.57756;
        }

        /// <summary>
        /// Computes only the diagonal of mtrxA × mtrxB, where mtrxA must be n×p and mtrxB p×n, and
        /// mtrxOut[i] is row i of A dotted with column i of B. The output array is reallocated only
        /// when it is null or the wrong length, so one array serves all iterations. Example: row
        /// [1, 0.5] and column [0.2, -0.4] give 0.2 - 0.2 = 0.
        /// </summary>
        private static void DiagonalProduct(double[][] mtrxA, double[][] mtrxB, ref double[] mtrxOut)
        {
            if (mtrxA.ColumnCount() != mtrxB.RowCount())
            {
                throw new Exception("The dimensions of the matrices are not compatible");
            }
            if (mtrxA.RowCount() != mtrxB.ColumnCount())
            {
                throw new Exception("The dimensions of the matrices are not compatible");
            }
            int rowcount = mtrxA.RowCount();
            int colcount = mtrxA.ColumnCount();
            if (mtrxOut == null || mtrxOut.Length != rowcount)
            {
                mtrxOut = new double[rowcount];
            }
            mtrxOut.InitializeZero();
            for (int i = 0; i < rowcount; i++)
            {
                double[] row = mtrxA[i];
                double sum = 0.0;
                for (int j = 0; j < colcount; j++)
                {
                    sum += row[j] * mtrxB[j][i];
                }
                mtrxOut[i] += sum;
            }
        }

        /// <summary>
        /// Each option's multiplier is a log function of the active product count divided by the
        /// square root of that option's active attribute count. With 4 active attributes the log
        /// term is divided by 2. An extra factor applies only when the product count is exactly 2,
        /// 3, 4, 5 or 6; fractional counts get none.
        /// </summary>
        private void AutoCalibrateAttributeMultiplier()
        {
            if (_settings.AttributesUsingCorrelatedError == null)
            {
                // Filling the list here writes it into the RFCSettings instance held in _settings,
                // so AdjustShares then treats every attribute as correlated.
                _settings.AttributesUsingCorrelatedError = Enumerable.Range(0, _attributeModel.AttributeCount).ToArray();
            }
            double[] activeattributes = CountActiveAttributes();
            double activeproducts = CountActiveProducts();
            this._attributeErrorMultipliers = new double[_optionCount];
            for (int i = 0; i < _optionCount; i++)
            {
                double errormultiplier = (0.348168 * Math.Log(activeproducts) + 0.93487) / Math.Sqrt(activeattributes[i]);
                if (activeproducts == 2.0)
                {
                    errormultiplier *= 0.9759;
                }
                else if (activeproducts == 3.0)
                {
                    errormultiplier *= 0.9619;
                }
                else if (activeproducts == 4.0)
                {
                    errormultiplier *= 0.9844;
                }
                else if (activeproducts == 5.0)
                {
                    errormultiplier *= 0.9780;
                }
                else if (activeproducts == 6.0)
                {
                    errormultiplier *= 0.9915;
                }
                _attributeErrorMultipliers[i] = errormultiplier;
            }
        }

        /// <summary>
        /// Counts, per option, the attributes that vary across the non-none products. Each
        /// attribute's weight is its range over those products capped at 1, so a constant attribute
        /// adds 0 and a varying one adds at most 1. Signed attributes and NA entries are skipped,
        /// and the none option gets 1. If every non-none option ends at 0, all counts become 1; if
        /// only some do, an exception is thrown, because the multiplier divides by the square root
        /// of the count.
        /// </summary>
        private double[] CountActiveAttributes()
        {
            double[] activeattributes = new double[this._optionCount];
            int optioncountwithoutnone = this._optionCount - (_noneOption ? 1 : 0);
            double[] weightlist = new double[this._attributeModel.AttributeCount];
            weightlist.Initialize(1.0);
            // With a single non-none product there is no range to measure, so every weight stays
            // at 1.
            if (optioncountwithoutnone > 1)
            {
                double[] minlist = new double[this._attributeModel.AttributeCount];
                minlist.Initialize(Int32.MaxValue);
                double[] maxlist = new double[this._attributeModel.AttributeCount];
                maxlist.Initialize(Int32.MinValue);
                for (int i = 0; i < optioncountwithoutnone; i++)
                {
                    double[] o = _options[i];
                    for (int j = 0; j < this._attributeModel.AttributeCount; j++)
                    {
                        minlist[j] = Math.Min(minlist[j], o[j]);
                        maxlist[j] = Math.Max(maxlist[j], o[j]);
                    }
                }
                for (int j = 0; j < this._attributeModel.AttributeCount; j++)
                {
                    // Example: levels 1 and 3 across products give a range of 2, capped to weight
                    // 1. An attribute at level 2 everywhere gets weight 0.
                    weightlist[j] = Math.Min(maxlist[j] - minlist[j], 1.0);
                }
            }
            for (int i = 0; i < _optionCount; i++)
            {
                if (_noneOption && i == _optionCount - 1)
                {
                    activeattributes[i] = 1.0;
                }
                else
                {
                    for (int j = 0; j < this._attributeModel.AttributeCount; j++)
                    {
                        if (_attributeModel.GetAttributeCodingMethod(j) == AttributeCodingMethod.Signed || _options[i][j] == Double.Epsilon) continue;
                        activeattributes[i] += weightlist[j];
                    }
                }
            }
            bool allzero = true;
            bool adjustmentneeded = false;
            for (int i = 0; i < _optionCount; i++)
            {
                if (_noneOption == false || i != _optionCount - 1)
                {
                    if (activeattributes[i] == 0.0)
                    {
                        adjustmentneeded = true;
                    }
                    else
                    {
                        allzero = false;
                    }
                }
            }
            if (allzero)
            {
                activeattributes.Initialize(1.0);
            }
            else if (adjustmentneeded)
            {
                throw new Exception("At least one product has no active attributes.");
            }
            return activeattributes;
        }

        /// <summary>
        /// Estimates how many distinct products there are. Products are ordered from most to least
        /// total absolute difference from the others. The first counts 1, and each later one adds
        /// its smallest distance to any earlier product, capped at 1 because mindiff starts at 1.
        /// The none option adds 1 and the result is never below 2. Example: A and B identical and C
        /// at least 1 away from both: C counts 1, A adds 1, B adds 0, giving 2.
        /// </summary>
        private double CountActiveProducts()
        {
            int optioncountwithoutnone = this._optionCount - (_noneOption ? 1 : 0);
            double[] totaldifferences = new double[optioncountwithoutnone];
            for (int i = 0; i < optioncountwithoutnone; i++)
            {
                double diff = 0.0;
                for (int j = 0; j < optioncountwithoutnone; j++)
                {
                    if (j != i)
                    {
                        for (int x = 0; x < _attributeModel.AttributeCount; x++)
                        {
                            diff += Math.Abs(_options[i][x] - _options[j][x]);
                        }
                    }
                }
                totaldifferences[i] = diff;
            }
            ProductSimilarity[] orderedsimilarity = totaldifferences.Select(
                (d, i) => new ProductSimilarity { Index = i, Similarity = d }).OrderByDescending(p => p.Similarity).ToArray();
            double productcount = 0.0;
            if (_noneOption) productcount++;
            productcount++;
            for (int i = 1; i < optioncountwithoutnone; i++)
            {
                double[] opti = _options[orderedsimilarity[i].Index];
                double mindiff = 1.0;
                for (int j = 0; j < i; j++)
                {
                    double[] optj = _options[orderedsimilarity[j].Index];
                    double diff = 0.0;
                    for (int x = 0; x < opti.Length; x++)
                    {
                        diff += Math.Abs(opti[x] - optj[x]);
                    }
                    mindiff = Math.Min(mindiff, diff);
                }
                productcount += mindiff;
            }
            return Math.Max(productcount, 2.0);
        }
        private ConjointScenarioSettings _scenariosettings;
        private RFCSettings _settings = new RFCSettings();
        private IAttributeModel _attributeModel;
        private double _exponent = 1.0;
        private readonly bool _noneOption;
        private double[][] _options;
        private int _optionCount;
        private int _parameterCount;
        private int _iterationsPerResp;
        private double[] _attributeErrorMultipliers;
        private double[][] _interpolatedErrorMask;
        private IExternalEffects _externaleffects;
        private List<int[]> _duplicateoptions = new List<int[]>();
        #endregion

        /// <summary>
        /// Defaults turn on automatic iterations and automatic error calibration, use 500
        /// iterations when the count is set manually, and apply no product error. A null
        /// correlated-attribute list is filled with all attributes during auto-calibration.
        /// </summary>
        public class RFCSettings
        {
            public bool AutoComputeIterations { get; set; }
            public int IterationsPerRespondent { get; set; }

            public bool AutoCalibrateAttributeError { get; set; }
            public double AttributeErrorMultiplier { get; set; }
            public int[] AttributesUsingCorrelatedError { get; set; }

            public bool ApplyProductError { get; set; }
            public double ProductErrorMultiplier { get; set; }

            public RFCSettings()
            {
                AutoComputeIterations = true;
                IterationsPerRespondent = 500;
                AutoCalibrateAttributeError = true;
                AttributeErrorMultiplier = 0.0;
                AttributesUsingCorrelatedError = null;
                ApplyProductError = false;
                ProductErrorMultiplier = 0.0;
            }

            public RFCSettings Clone()
            {
                RFCSettings clone = new RFCSettings
                {
                    AutoComputeIterations = AutoComputeIterations,
                    IterationsPerRespondent = IterationsPerRespondent,
                    AutoCalibrateAttributeError = AutoCalibrateAttributeError,
                    AttributeErrorMultiplier = AttributeErrorMultiplier,
                    ApplyProductError = ApplyProductError,
                    ProductErrorMultiplier = ProductErrorMultiplier
                };
                // The correlated-attribute list goes through Copy rather than plain assignment,
                // and a null list stays null in the clone.
                if (AttributesUsingCorrelatedError != null)
                {
                    clone.AttributesUsingCorrelatedError = AttributesUsingCorrelatedError.Copy();
                }
                return clone;
            }
        }

        /// <summary>
        /// Pairs an option index with its total difference from the other products so that
        /// CountActiveProducts can order options by it.
        /// </summary>
        private class ProductSimilarity
        {
            public int Index { get; set; }
            public double Similarity { get; set; }
        }
    }
}
