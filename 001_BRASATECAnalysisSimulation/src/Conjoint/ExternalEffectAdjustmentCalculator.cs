using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Linq;

using BRASATEC.Data.Conjoint;
using BRASATEC.Application;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
	public static class ExternalEffectAdjustmentCalculator
	{
		/// <summary>
		/// Calculates any combination of the external effects adjustment procedures.
		/// </summary>
		/// <param name="targets">The target shares used to calculate adjustments.</param>
		/// <param name="usemultistore">whether to include multistore as part of the adjustment</param>
		/// <param name="scenario">Defines the options and settings for the simulation.</param>
		/// <param name="utilities">The utilities to be used.</param>
		/// <param name="exponent">Exponent applied to the utilites.</param>
		/// <param name="exercise">The conjoint exercise the utilities were estimated from.</param>
		/// <param name="weighting">For models with weighting, the weighting distribution provider may be provided here; otherwise it should be null.</param>
		/// <param name="locale">A culture formatter for the codes.</param>
		/// <param name="progress">Progress bar for long-running operations.</param>
		/// <param name="converged">true if the target pattern was reproduced within 0.0001</param>
		/// <returns>An array of constants will be returned.</returns>
		public static double[] ComputeUtilityAdjustment(ref double[] targets,	bool usemultistore, IConjointScenario	scenario, IUtilityDataProvider utilities, 
														double exponent,		IConjointExerciseInfo exercise,	IRespondentWeightingProvider weighting,
														CultureInfo	locale,		IProgressMeter progress,		ref bool converged)
		{
			// Targets are normalized and handed back to the caller through ref. Their order must
			// match the scenario's options, because shares are compared by index.
			targets = targets.Normalize();

			IAttributeModel model = (utilities as IUtilityAttributeModelProvider).GetAttributeModel();

			if(utilities.UtilityCount != model.GetCodedParameterCount(BRASATEC.Data.VariableCodingMethod.EffectsCoding, true, exercise.NoneParameter))
			{
				throw new Exception("The utility count does not match the attribute table.");
			}

			if(scenario.Options.Count() == 0)
			{
				throw new Exception("The scenario has no defined options or products.");
			}

			//Since we're only doing one context we dont really need the extra nesting, arrays do here for consistency
			var vals = scenario.Options.Select(s => s.ToOptionValues(exercise, locale).ToArray()).ToArray();
			var options = CollectionExtensions.AllocateMatrix<double>(vals.RowCount(), vals.ColumnCount());

			for(int i = 0; i < vals.Length; i++)
			{
				for(int j = 0; j < vals[i].Length; j++)
				{
					if(vals[i][j].IsRange)
					{
						options[i][j] = vals[i][j].Default.Value;
					}
					else
					{
						options[i][j] = vals[i][j].Value.Value;
					}
				}
			}
			
			// Adjustments start at zero and become additive utility constants, one per target.
			var adjustments = new double[targets.Length];
			double eps = 0.00001;

			var simulator = Simulator.CreateSimulator(exercise);
			// The scenario's settings are cloned so that forcing utility share adjustment does not
			// change the caller's scenario.
			var setting = scenario.Settings.Clone();
			setting.ExternalEffectsSettings.UseMultistore			= usemultistore && setting.ExternalEffectsSettings.MultiStoreSettings.HasInfo;
			setting.ExternalEffectsSettings.UseShareAdjustment		= true;
			setting.ExternalEffectsSettings.ShareAdjustmentMethod	= ShareAdjustmentMethod.Utility;

			converged = false;

			try
			{
				if(progress != null)
				{
					// Cancelling breaks out of the loop and returns the adjustments reached so
					// far, with converged left false.
					progress.EnableCancel(true);
					progress.EnableVisualProgress(true);
					progress.SetParameters(0, 100, 1);
					progress.Begin();
				}

				// The loop runs at most 100 iterations. If the tolerance is not reached, converged
				// stays false and the latest adjustments are still returned.
				for(int iteration = 0; iteration < 100; iteration++)
				{
					// Show Progress
					if(progress != null)
					{
						if(progress.CheckForCancel())
						{
							break;
						}
						progress.SetPosition(iteration, String.Format("Iteration {0}", iteration+1));
					}

					// The simulation method is rebuilt every iteration so that it picks up the
					// current adjustment array.
					setting.ExternalEffectsSettings.UtilityAdjustments = adjustments;

					var sim = SimulationMethodFactory.Create(scenario.Settings.SimulationMethod, exercise, model, scenario.IncludeNoneOption, setting);
					SimulatorOutput results = null;
		
					try
					{
						if(utilities.UtilityType == UtilityType.Aggregate)
						{
							results = simulator.Simulate(options, utilities as IAggregateUtilities, exercise.AttributeInfo, scenario.IncludeNoneOption, exponent, sim);
						}
						else
						{
							results = simulator.Simulate(options, utilities as IIndividualUtilities, exercise.AttributeInfo, scenario.IncludeNoneOption, exponent, sim, null, weighting);
						}

						if(!results.Success)
						{
							throw new Exception(results.ErrorMessage);
						}

						var shares = results.SharesBySegment["Total@INTERNAL"].Shares;

						System.Diagnostics.Trace.WriteLine($"Average share difference: { targets.Select((t, x) => Math.Abs(shares[x] - t)).Average() }");
						// Convergence requires every share to be within 1e-5 of its target.
						if ( targets.Select((t, x) => Math.Abs(shares[x] - t)).Max() < eps )
						{
							converged = true;
							break;
						}
						if( shares.Contains(0) )
						{
							// Adding 0.0025 to every share and renormalizing keeps the ratios
							// below finite when any share is zero.
							shares = shares.Select(s => s + 0.0025).Normalize().ToArray();	// to avoid dividing by zero.
						}
						// Each target/share ratio is bounded to [0.1, 5] so one badly missed
						// product cannot cause a huge jump. For example, targets 0.5/0.5 against
						// shares 0.25/0.75 give ratios 2 and 0.667.
						var ratios = targets.Select((t, x) => SafeDivide(t, shares[x])).Select(x => x.Bound(0.1, 5)).ToArray();
						// Centering the ratios keeps the adjustments summing to zero. In the
						// example above, the mean 1.333 gives steps of +0.667 and -0.667.
						var zcratios = ratios.Select(r => r - ratios.Average()).ToArray();	// zero center
						adjustments  = adjustments.Select((a, x) => a + zcratios[x]).ToArray();
					}
					finally
					{
						if(results != null) results.Dispose();
					}
				}
			}
			finally
			{
				if(progress != null) progress.End();
			}

			return adjustments;
		}

		// To avoid dividing by zero.
		private static double SafeDivide(double x, double y)
		{
			// A zero share yields a ratio of 0 instead of a division by zero; in the utility
			// adjustment the bound then raises it to 0.1.
			if(y == 0)
			{
				return 0;
			}
			else
			{
				return x / y;
			}
		}

		/// <summary>
		/// Calculates any combination of the external effects adjustment procedures.
		/// </summary>
		/// <param name="targets">The target shares used to calculate adjustments.</param>
		/// <param name="usemultistore">whether to include multistore as part of the adjustment</param>
		/// <param name="scenario">Defines the options and settings for the simulation.</param>
		/// <param name="utilities">The utilities to be used.</param>
		/// <param name="exponent">Exponent applied to the utilites.</param>
		/// <param name="exercise">The conjoint exercise the utilities were estimated from.</param>
		/// <param name="weighting">For models with weighting, the weighting distribution provider may be provided here; otherwise it should be null.</param>
		/// <param name="locale">A culture formatter for the codes.</param>
		/// <returns>An array of constants will be returned.</returns>
		public static double[] ComputeMultiplierAdjustment(ref double[] targets, bool usemultistore, IConjointScenario scenario, IUtilityDataProvider utilities,
															double exponent, IConjointExerciseInfo exercise, IRespondentWeightingProvider weighting, CultureInfo locale)
		{
			// Targets are normalized and handed back to the caller through ref, and must be
			// ordered like the scenario's options.
			targets = targets.Normalize();

			IAttributeModel model = (utilities as IUtilityAttributeModelProvider).GetAttributeModel();	

			// NOTE: We simulate first because it will throw exceptions for incorrectly defined simulation methods
			//       used with a conjunction of utilty types [Individual / Aggregate]
			ISimulationMethod method = SimulationMethodFactory.Create(scenario.Settings.SimulationMethod, exercise, model, scenario.IncludeNoneOption, scenario.Settings);

			if(utilities.UtilityCount != model.GetCodedParameterCount(BRASATEC.Data.VariableCodingMethod.EffectsCoding, true, exercise.NoneParameter))
			{
				throw new Exception("The utility count does not match the attribute table.");
			}

			if(scenario.Options.Count() == 0)
			{
				throw new Exception("The scenario has no defined options or products.");
			}

			//Since we're only doing one context we dont really need the extra nesting, arrays do here for consistency
			var vals = scenario.Options.Select(s => s.ToOptionValues(exercise, locale).ToArray()).ToArray();

			// This copy will replace ranges with static values.
			var fixedscenario = ((ConjointScenario)scenario).Clone();
			for(int i = 0; i < vals.Length; i++)
			{
				for(int j = 0; j < vals[i].Length; j++)
				{
					if(vals[i][j].IsRange)
					{
						// Pick the default value.
						fixedscenario.Options[i].Variables[j] = vals[i][j].Default.Value.ToString(locale);
					}
				}
			}
			
			// Existing share adjustments are turned off so the multipliers are measured against
			// unadjusted shares.
			fixedscenario.Settings.ExternalEffectsSettings.UseShareAdjustment		= false;
			fixedscenario.Settings.ExternalEffectsSettings.UseMultistore			= usemultistore;

			// A single simulation is run here; there is no iteration, unlike the utility method.
			SimulationResult results =  ScenarioAnalysis.Run(fixedscenario, utilities, exponent, exercise, null, weighting, locale, null, null);
			
			if(!results.Success)
			{
				throw new Exception(results.ErrorMessage);
			}
			
			// Shares will be normalized.
			double[] shares = results.GetSimulationObjectivesBySegment("Total@INTERNAL", ObjectiveFunction.Share);

			// Multiplier is inverse share; a zero share gets 0, as SafeDivide gives.
			return targets.Select((t, x) => SafeDivide(t, shares[x])).ToArray();
		}

	}
}
