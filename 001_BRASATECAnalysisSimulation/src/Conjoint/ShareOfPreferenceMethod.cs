/*
 * Converts each respondent's option utilities into share-of-preference shares with a logit rule:
 * utilities are scaled by the exponent, adjusted by external effects, exponentiated and normalized
 * to sum to 1. Initialize must run first. It stores the exponent, builds the external-effects
 * processor and picks the handler that AdjustShares forwards to, either the plain logit or a
 * variant restricted to the top ProductLimit utilities. FinalProcessing applies aggregate external
 * effects to each bucket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BRASATEC;
using BRASATEC.Data;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public class ShareOfPreferenceMethod : ISimulationMethod
    {
        public ShareOfPreferenceMethod(IConjointExerciseInfo exercise, IAttributeModel model, bool estimatenone,
            ConjointScenarioSettings settings)
        {
            _model = model;
            _noneoption = exercise.NoneParameter && estimatenone;
            _settings = settings;
        }

        #region ISimulationMethod Implementation

        public SimulationMethod Type
        {
            get { return SimulationMethod.ShareOfPreference; }
        }

        public void Initialize(double[][] options, double[][] codedoptions, int recordcount, double exponent, bool individualresults)
        {
            _exponent = exponent;
            _externaleffects = ExternalEffectsProcessor.Create(_settings.ExternalEffectsSettings, options.Length, _model, _noneoption, this.Type);
            // The top-N handler is chosen only when a limit is enabled and is smaller than the
            // number of options. A limit of 3 with 3 options falls back to the plain logit.
            if (_settings.SoPSettings.UseProductLimit && _settings.SoPSettings.ProductLimit < codedoptions.Length)
            {
                _adjustmentHandler = AdjustSharesTopN;
            }
            else
            {
                _adjustmentHandler = AdjustSharesNormal;
            }
        }

        private void AdjustSharesNormal(string id, double weight, ref double[] shares)
        {
            shares = shares.Multiply(_exponent);
            _externaleffects.ApplyIndividualAdjustment(id, ref shares);
            double expsum = 0.0;
            // Example: utilities [0, ln 3] give exponentials [1, 3] and shares [0.25, 0.75].
            for (int i = 0; i < shares.Length; i++)
            {
                shares[i] = Math.Exp(shares[i]);
                expsum += shares[i];
            }
            for (int i = 0; i < shares.Length; i++)
            {
                shares[i] /= expsum;
            }
            // Math.Exp overflows to infinity for very large utilities, and infinity divided by
            // infinity gives NaN, which this check catches.
            if (shares.Any(s => Double.IsNaN(s)))
            {
                Trace.WriteLine(string.Format("shares: {0}, {1}, {2}", id, weight, shares.FormatString()));
                throw new Exception("An error has occurred in computing the shares.  The absolute magnitude of the product utilities is outside the capability of this simulator.  This may have been caused by an extreme 'Exponent' setting, or by part worths or linear terms with unexpectedly large scaling.  The computation for this scenario will be halted.  Please contact Fabrikam Labs for more information.");
            }
        }

        private void AdjustSharesTopN(string id, double weight, ref double[] shares)
        {
            shares = shares.Multiply(_exponent);
            _externaleffects.ApplyIndividualAdjustment(id, ref shares);

            // Utilities are ranked highest first, and orderedindex maps each rank back to its
            // option's position in shares.
            var rankedshares = shares.Select((shar, indx) => new { Share = shar, Index = indx }).OrderByDescending(x => x.Share).ToList();
            int[] orderedindex = rankedshares.Select(p => p.Index).ToArray();
            double[] orderedshares = rankedshares.Select(p => p.Share).ToArray();

            List<double> distinctshare = new List<double>();
            // A share is added only if no earlier distinct value matches it.
            for (int i = 0; i < _settings.SoPSettings.ProductLimit; i++)
            {
                bool isdistinct = true;
                for (int j = 0; j < distinctshare.Count; j++)
                    if (orderedshares[i].AlmostEquals(distinctshare[j], 1e-05)) { isdistinct = false; }
                if (isdistinct) distinctshare.Add(orderedshares[i]);
            }
            double[] distinctvalues = distinctshare.ToArray();
            // Only the distinct values among the top ProductLimit ranks enter the logit, so tied
            // options share one exponential.
            double[] expshares = distinctvalues.Exp().Normalize();
            for (int i = 0; i < orderedshares.Length; i++)
            {
                int distinctindex = distinctvalues.IndexOf(x => (x.AlmostEquals(orderedshares[i], 1e-05)));
                if (distinctindex > -1)
                {
                    // Every option whose utility matches an included value, even one ranked below
                    // the limit, splits that value's share equally with its ties; all other
                    // options get 0. Example: limit 2 and utilities [3, 1, 1, 0] give about 0.881
                    // and 0.119 for the values 3 and 1, so each option at 1 gets about 0.060. With
                    // [3, 3, 1] only the value 3 is included, and the two top options get 0.5
                    // each.
                    shares[orderedindex[i]] = expshares[distinctindex] / orderedshares.Where(x => x.AlmostEquals(orderedshares[i], 1e-05)).Count();
                }
                else
                {
                    shares[orderedindex[i]] = 0.0;
                }
            }
            // The result is normalized again after the tie splitting so that the shares sum to 1.
            shares = shares.Normalize();
            if (shares.Any(s => Double.IsNaN(s)))
            {
                Trace.WriteLine(string.Format("shares: {0}, {1}, {2}", id, weight, shares.FormatString()));
                throw new Exception("An error has occurred in computing the shares.  The absolute magnitude of the product utilities is outside the capability of this simulator.  This may have been caused by an extreme 'Exponent' setting, or by part worths or linear terms with unexpectedly large scaling.  The computation for this scenario will be halted.  Please contact Fabrikam Labs for more information.");
            }
        }

        /// <summary>
        /// Both handlers share this signature, so Initialize can assign either one to
        /// _adjustmentHandler.
        /// </summary>
        delegate void ShareAdjustmentHandler(string id, double weight, ref double[] shares);

        public void AdjustShares(string id, double weight, ref double[] shares)
        {
            _adjustmentHandler(id, weight, ref shares);
        }

        public void FinalProcessing(ref SimulationShareInfo[] buckets, ref Dictionary<string, object> summaryinfo)
        {
            for (int i = 0; i < buckets.Length; i++)
            {
                _externaleffects.ApplyAggregateAdjustment(ref buckets[i]);
            }
        }
        #endregion

        private readonly IAttributeModel _model;
        private double _exponent = 1.0;
        private readonly bool _noneoption;
        private ConjointScenarioSettings _settings;
        private IExternalEffects _externaleffects;

        ShareAdjustmentHandler _adjustmentHandler;

        /// <summary>
        /// By default the product limit is off; when enabled without a change, it keeps the top 2
        /// ranks.
        /// </summary>
        public class SoPSettings
        {
            public bool UseProductLimit { get; set; }
            public int ProductLimit { get; set; }

            public SoPSettings()
            {
                UseProductLimit = false;
                ProductLimit = 2;
            }

            public SoPSettings Clone()
            {
                return new SoPSettings
                {
                    UseProductLimit = UseProductLimit,
                    ProductLimit = ProductLimit
                };
            }
        }
    }
}
