/*
 * Turns each respondent's option utilities into first-choice shares. The external-effects
 * processor built in Initialize adjusts the utilities first, and then the highest option takes the
 * whole share, split equally among exact ties. Initialize must run before AdjustShares and
 * FinalProcessing, because both use the processor it creates. FinalProcessing applies that
 * processor's aggregate adjustment to every result bucket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRASATEC;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public class FirstChoiceMethod : ISimulationMethod
    {
        public FirstChoiceMethod(IConjointExerciseInfo exercise, IAttributeModel model, bool estimatenone,
            ConjointScenarioSettings settings)
        {
            _model = model;
            // The none option counts only when the exercise has a none parameter and the caller
            // asked for it to be estimated.
            _noneoption = exercise.NoneParameter && estimatenone;
            _settings = settings;
        }

        #region ISimulationMethod Implementation

        public SimulationMethod Type
        {
            get { return SimulationMethod.FirstChoice; }
        }

        public void Initialize(double[][] options, double[][] codedoptions, int recordcount, double exponent, bool individualresults)
        {
            _externaleffects = ExternalEffectsProcessor.Create(_settings.ExternalEffectsSettings, options.Length, _model, _noneoption, this.Type);
        }

        public void AdjustShares(string id, double weight, ref double[] shares)
        {
            _externaleffects.ApplyIndividualAdjustment(id, ref shares);
            // With multistore enabled, the externally adjusted values are returned as they are,
            // without the winner-takes-all step.
            if (_settings.ExternalEffectsSettings.UseMultistore)
            {
                return;
            }

            double maxvalue = shares.Max();
            // Ties are found by exact equality, so utilities [2, 5, 5] become [0, 0.5, 0.5].
            int countmax = shares.Count(s => s == maxvalue);
            for (int i = 0; i < shares.Length; i++)
            {
                shares[i] = shares[i] == maxvalue ? 1.0 / countmax : 0.0;
            }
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
        private readonly bool _noneoption;
        private ConjointScenarioSettings _settings;
        private IExternalEffects _externaleffects;
    }
}
