using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
	public static class ExponentCalculator
	{
		/// <summary>
		/// These static fields are set by ComputeExponentAdjustment and read by Sim, so Sim is only
		/// valid after that setup has run.
		/// </summary>
		private static double[][] _targets;
		private static ConjointScenarioSettings[] _settings;
		private static IUtilityDataProvider _utilities;
		private static IConjointExerciseInfo _exercise;
		private static IAttributeModel _model;
		private static double[][][] _options;
		private static bool[] _includenone;
		private static Simulator _simulator;

		#region API

		/// <summary>
		/// Calculates the exponent that minimizes the difference between the shares of preference created by the utilies for a
		/// product-category context versus the actual market shares.
		/// </summary>
		/// <param name="targets">Target, or actual market, shares.</param>
		/// <param name="usemultistore">Flag for whether to use multistore simulator settings in external effects or not.</param>
		/// <param name="tasks">The product-category combinations used to create the target shares.</param>
		/// <param name="includenone">Flag indicating if tasks included none options.</param>
		/// <param name="utilities">The utilities to be used.</param>
		/// <param name="exercise">The conjoint exercise the utilities were estimated from.</param>
		/// <param name="locale">A culture formatter for the codes, used to communicate choice task with string variable codes.</param>
		/// <returns>The exponent adjustment value.</returns>
		public static double ComputeExponentAdjustment(ref double[][] targets, bool usemultistore, int[][][] tasks, bool[] includenone, IUtilityDataProvider utilities, IConjointExerciseInfo exercise, CultureInfo locale)
		{
			// Each task becomes one scenario; includenone is read by the same index, so it needs
			// at least as many entries as tasks.
			var scenarios = tasks.Select((t, i) => HoldoutTaskConverter.ConvertTask(exercise, t, includenone[i])).ToArray();
			return ExponentCalculator.ComputeExponentAdjustment(ref targets, usemultistore, scenarios, utilities, exercise, locale);
		}

		/// <summary>
		/// Calculates the exponent that minimizes the difference between the shares of preference created by the utilies for a
		/// product-category context versus the actual market shares.
		/// </summary>
		/// <param name="targets">Target, or actual market, shares.</param>
		/// <param name="usemultistore">Flag for whether to use multistore simulator settings in external effects or not.</param>
		/// <param name="tasks">The product-category combinations used to create the target shares.</param>
		/// <param name="includenone">Flag indicating if tasks included none options.</param>
		/// <param name="utilities">The utilities to be used.</param>
		/// <param name="exercise">The conjoint exercise the utilities were estimated from.</param>
		/// <param name="locale">A culture formatter for the codes, used to communicate choice task with string variable codes.</param>
		/// <returns>The exponent adjustment value.</returns>
		public static double ComputeExponentAdjustment(ref double[][] targets, bool usemultistore, string[][][] tasks, bool[] includenone, IUtilityDataProvider utilities, IConjointExerciseInfo exercise, CultureInfo locale)
		{
			var scenarios = tasks.Select((t, i) => HoldoutTaskConverter.ConvertTask(exercise, t, includenone[i])).ToArray();
			return ExponentCalculator.ComputeExponentAdjustment(ref targets, usemultistore, scenarios, utilities, exercise, locale);
		}

		/// <summary>
		/// Calculates the exponent that minimizes the difference between the shares of preference created by the utilies for a
		/// product-category context versus the actual market shares.
		/// </summary>
		/// <param name="targets">Target, or actual market, shares.</param>
		/// <param name="usemultistore">Flag for whether to use multistore simulator settings in external effects or not.</param>
		/// <param name="scenarios">The product-category combinations represented by the target shares.</param>
		/// <param name="utilities">The utilities to be used.</param>
		/// <param name="exercise">The conjoint exercise the utilities were estimated from.</param>
		public static double ComputeExponentAdjustment(ref double[][] targets, bool usemultistore, IConjointScenario[] scenarios, IUtilityDataProvider utilities, IConjointExerciseInfo exercise, CultureInfo locale)
		{
			// The utilities must also implement IUtilityAttributeModelProvider for this cast to
			// give a model.
			_model = (utilities as IUtilityAttributeModelProvider).GetAttributeModel();

			// Utilities must line up one-to-one with the effects-coded parameters, including the
			// none parameter if the exercise has one.
			if(utilities.UtilityCount != _model.GetCodedParameterCount(BRASATEC.Data.VariableCodingMethod.EffectsCoding, true, exercise.NoneParameter))
			{
				throw new Exception("The utility count does not match the attribute table.");
			}

			// Targets are normalized in place through the ref parameter, so the caller gets the
			// normalized shares back.
			for(int t = 0; t < targets.Length; t++)
			{
				targets[t] = targets[t].Normalize();
			}

			_targets = targets;
			_utilities = utilities;
			_exercise = exercise;
			_options = new double[scenarios.Length][][];
			_settings = new ConjointScenarioSettings[scenarios.Length];

			for(int s = 0; s < scenarios.Length; s++ )
			{
				var scen = scenarios[s];

				if(scen.Options.Count() == 0)
				{
					throw new Exception("The scenario has no defined options or products.");
				}

				// Settings are cloned so that forcing multistore and share of preference below
				// leaves the caller's scenario unchanged.
				_settings[s] = scen.Settings.Clone();
				// Multistore is only turned on when it was requested and the store data is
				// complete enough for HasInfo.
				_settings[s].ExternalEffectsSettings.UseMultistore = usemultistore && _settings[s].ExternalEffectsSettings.MultiStoreSettings.HasInfo;
				_settings[s].SimulationMethod = SimulationMethod.ShareOfPreference;

				var vals = scen.Options.Select(x => x.ToOptionValues(exercise, locale).ToArray()).ToArray();
				_options[s] = CollectionExtensions.AllocateMatrix<double>(vals.RowCount(), vals.ColumnCount());

				for(int i = 0; i < vals.Length; i++)
				{
					for(int j = 0; j < vals[i].Length; j++)
					{
						// A range attribute is simulated at its default value; a fixed attribute
						// at its single value.
						if(vals[i][j].IsRange)
						{
							_options[s][i][j] = vals[i][j].Default.Value;
						}
						else
						{
							_options[s][i][j] = vals[i][j].Value.Value;
						}
					}
				}
			}

			_includenone = scenarios.Select(s => s.IncludeNoneOption).ToArray();

			_simulator = Simulator.CreateSimulator(_exercise);

			// The search runs over the base-10 log of the exponent, so the exponent spans 10^-4 to
			// 10^4 (0.0001 to 10000).
			double lbound = -4;
			double ubound = +4;
			// This starts above any distance Sim can return, because Sim clamps to Int32.MaxValue.
			// A failed simulation returns exactly that value, so it can never be picked as best.
			double bestdistance = Int32.MaxValue;
			double exponent = 0;

			// Each pass scans with a step ten times finer: 0.1, 0.01, 0.001, 0.0001. For example,
			// a best at q = 0.3 (exponent about 1.995) makes the next pass start at 0.2 with step
			// 0.01.
			for(double step = 0.1; step >= 0.0001; step /= 10.0)
			{
				double prevBest = bestdistance;
				bool found = false;

				// Half a step lets the loop reach ubound itself despite rounding as q accumulates
				// steps.
				for (double q = lbound; q <= ubound+step/2; q += step )
				{
					double exp = Math.Pow(10, q);
					double d = Sim(exp);

					if(d < bestdistance)
					{
						// The next, finer pass restarts one step below the current best, so it
						// also searches between the neighbouring grid points.
						lbound = q - step;
						bestdistance = d;
						exponent = exp;
						found = true;
					}
					else if(d > bestdistance && found)
					{
						ubound = q;
						break;
					}
				}

				// Refining stops when a pass improves the mean distance by less than 1e-5.
				if(prevBest - bestdistance < 1e-5)
				{
					break;
				}
			}

			return exponent;
		}

		#endregion API


		/// <summary>
		/// Returns the mean Euclidean distance between the target and the simulated total shares
		/// over all scenarios, for one exponent. Any failed scenario makes the whole result
		/// Int32.MaxValue.
		/// </summary>
		private static double Sim(double exponent)
		{
			var distances = new List<double>();

			for(int s = 0; s < _options.GetLength(0); s++)
			{
				var sim = SimulationMethodFactory.Create(_settings[s].SimulationMethod, _exercise, _model, _includenone[s], _settings[s]);
				SimulatorOutput res = null;

				try
				{
					if(_utilities.UtilityType == UtilityType.Aggregate)
					{
						res = _simulator.Simulate(_options[s], _utilities as IAggregateUtilities, _model, _includenone[s], exponent, sim);
					}
					else
					{
						res = _simulator.Simulate(_options[s], _utilities as IIndividualUtilities, _model, _includenone[s], exponent, sim);
					}

					if(res.Success)
					{
						distances.Add(Extensions.EuclideanDistance(_targets[s], res.SharesBySegment["Total@INTERNAL"].Shares));
					}
					else
					{
						// The finally block still disposes res before this return takes effect.
						return Int32.MaxValue;
					}
				}
				finally
				{
					if(res != null) res.Dispose();
				}
			}

			double mean = distances.Average();

			// The clamp keeps infinite or huge means within the range the search's starting
			// distance assumes.
			return Math.Max(Math.Min(mean, Int32.MaxValue), Int32.MinValue);
		}
	}
}
