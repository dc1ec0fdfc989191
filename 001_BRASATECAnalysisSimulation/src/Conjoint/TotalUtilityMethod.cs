/*
 * Implements the simulation-method hooks with every step empty: Initialize, AdjustShares and
 * FinalProcessing leave their arguments as passed, so shares handed to AdjustShares come back
 * unchanged. The constructor keeps only the settings.
 */
using System.Collections.Generic;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public class TotalUtilityMethod : ISimulationMethod
    {
        private readonly ConjointScenarioSettings _settings;

        public TotalUtilityMethod(IConjointExerciseInfo exercise, Data.Conjoint.IAttributeModel model, bool estimatenone, ConjointScenarioSettings settings)
        {
            _settings = settings;
        }

        #region ISimulationMethod

        public SimulationMethod Type { get { return SimulationMethod.TotalUtility; } }

        public void Initialize(double[][] options, double[][] codedoptions, int recordcount, double exponent, bool individualresults)
        {
        }

        /// <summary>
        /// Unlike the purchase-likelihood method, no transform is applied to the shares here.
        /// </summary>
        public void AdjustShares(string id, double weight, ref double[] shares)
        {
        }

        public void FinalProcessing(ref SimulationShareInfo[] buckets, ref Dictionary<string, object> summaryinfo)
        {
        }

        #endregion
    }
}
