/*
 * Turns each option's value into a purchase probability with the logistic curve 1/(1+e^-u),
 * working in place on the array passed to AdjustShares. Initialize and FinalProcessing do nothing,
 * so each AdjustShares call stands alone and keeps no state between respondents beyond the
 * settings kept by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;


namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public class PurchaseLikelihoodMethod : ISimulationMethod
    {
        private readonly ConjointScenarioSettings _settings;

        public PurchaseLikelihoodMethod(IConjointExerciseInfo exercise, Data.Conjoint.IAttributeModel model, bool estimatenone, ConjointScenarioSettings settings)
        {
            _settings = settings;
        }
        #region ISimulationMethod

        public SimulationMethod Type { get { return SimulationMethod.PurchaseLikelihood; } }

        public void Initialize(double[][] options, double[][] codedoptions, int recordcount, double exponent, bool individualresults)
        {
        }

        public void AdjustShares(string id, double weight, ref double[] shares)
        {
            for (var a = 0; a < shares.Length; a++)
            {
                // Math.Exp underflows to 0 for a large value and overflows for a large negative
                // one; a zero or a result that fails IsValid stops the whole scenario, after
                // tracing the id, weight and inputs.
                var e = Math.Exp(-shares[a]);
                if (e == 0 || !e.IsValid())
                {
                    Trace.WriteLine(string.Format("shares: {0}, {1}, {2}", id, weight, shares.FormatString()));
                    throw new Exception("An error has occurred in computing the shares.  The absolute magnitude of the product utilities is outside the capability of this simulator.  This may have been caused by an extreme 'Exponent' setting, or by part worths or linear terms with unexpectedly large scaling.  The computation for this scenario will be halted.  Please contact Valletec Software for more information.");
                }

                // Example: u = 0 gives 0.5; u = 2 gives e^-2 ≈ 0.135 and 1 / 1.135 ≈ 0.881. Each
                // result lies between 0 and 1 and is not normalized across options, so the values
                // need not sum to 1.
                shares[a] = 1 / (1 + e);
            }
        }

        public void FinalProcessing(ref SimulationShareInfo[] buckets, ref Dictionary<string, object> summaryinfo)
        {
        }

        #endregion

    }
}
