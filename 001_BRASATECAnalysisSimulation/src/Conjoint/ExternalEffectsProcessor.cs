/*
 * Chooses and builds the external-effects step that a simulation applies to each respondent's
 * values and to the aggregated shares. Create reads the flags in ExternalEffectsSettings and
 * returns one of seven private implementations. Each one has an aggregate hook, which runs on the
 * SimulationShareInfo bucket, and an individual hook, which can rewrite a respondent's array
 * through its ref parameter. Multiplier variants act only on the aggregate bucket, utility
 * variants add offsets per respondent, and multistore variants pass each respondent's array to a
 * MultiStoreSimulator. Product awareness is folded into whichever step is chosen instead of being
 * stacked as a separate layer.
 */
using System;
using System.Linq;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
	internal class ExternalEffectsProcessor
	{
		/// <summary>
		/// Multistore comes first, but only when it is requested and HasInfo is true. Share
		/// adjustment comes next, then awareness alone. If UseMultistore is set but the store data
		/// is empty, the call drops into the non-multistore branches. For example, UseMultistore
		/// true with HasInfo false, UseShareAdjustment true and method Utility returns a plain
		/// Utility step. An unknown ShareAdjustmentMethod throws in either branch.
		/// </summary>
		public static IExternalEffects Create(ExternalEffectsSettings settings, int optioncount, IAttributeModel model, bool noneoption, SimulationMethod method)
		{
			if(settings.UseMultistore && settings.MultiStoreSettings.HasInfo)	// Breaking this down to make the logic simpler to read
			{
				if(settings.UseShareAdjustment)
				{
					switch(settings.ShareAdjustmentMethod)
					{
						case ShareAdjustmentMethod.Multiplier:
							return new MultiplierPlusMultistore(settings, optioncount, model, noneoption, method);

						case ShareAdjustmentMethod.Utility:
							return new UtilityPlusMultistore(settings, optioncount, model, noneoption, method);

						default:
							throw new Exception("Invalid external effects method");
					}
				}
				// This is multistore without share adjustment. If awareness is enabled, its map
				// goes into the multistore simulator rather than into a wrapper.
				return new Multistore(settings, optioncount, model, noneoption, method);
			}
			else if(settings.UseShareAdjustment)
			{
				switch(settings.ShareAdjustmentMethod)
				{
					case ShareAdjustmentMethod.Multiplier:
						return new Multiplier(settings);

					case ShareAdjustmentMethod.Utility:
						return new Utility(settings);

					default:
						throw new Exception("Invalid external effects method");
				}
			}
			else if (settings.UseProductAwareness)
			{
				return new ProductAwareness(settings);
			}
			
			// When no flag is set, both hooks leave their input untouched.
			return new None();
		}

		private class None : IExternalEffects
		{
			public None()
			{
			}

			public void ApplyAggregateAdjustment(ref SimulationShareInfo sharebucket)
			{
			}

			public void ApplyIndividualAdjustment(string id, ref double[] shares)
			{
			}
		}

		private class ProductAwareness : IExternalEffects
		{
			private ExternalEffectsSettings _settings;

			public ProductAwareness(ExternalEffectsSettings settings)
			{
				_settings = settings;
			}

			public void ApplyAggregateAdjustment(ref SimulationShareInfo sharebucket)
			{
			}

			public void ApplyIndividualAdjustment(string id, ref double[] shares)
			{
				// A respondent missing from the awareness map keeps their values unchanged.
				if(_settings.RespondentProductAwareness.ContainsKey(id))
				{
					bool[] awareness = new bool[shares.Length];
					awareness.Initialize(true);

					bool[] awarenessparams = _settings.RespondentProductAwareness[id];
					// Each position is ANDed with the respondent's flag for that option. The loop
					// stops at the shorter array, so options past the end of the flag list keep
					// their starting value.
					for(int k = 0; k < awareness.Length && k < awarenessparams.Length; k++)
					{
						awareness[k] &= awarenessparams[k];
					}

					// An option the respondent is unaware of gets UnavailableUtility
					// (int.MinValue) in place of its value. A new array is built here, so the ref
					// parameter is what carries it back to the caller.
					shares = shares.Select((s, i) => awareness[i] ? s : MultiStoreSimulatorSettings.UnavailableUtility).ToArray();
				}
			}
		}

		private class Multiplier : IExternalEffects
		{
			private readonly ExternalEffectsSettings _settings;
			private readonly double[] _adjustments;
			private ProductAwareness _awareness;

			public Multiplier(ExternalEffectsSettings settings)
			{
				_settings = settings;

				// Negative multipliers are rejected when the object is built. A null list means no
				// multipliers and is stored as an empty array.
				if(_settings.MultiplierAdjustments != null)
				{
					if(_settings.MultiplierAdjustments.Any(x => x < 0))
					{
						throw new Exception("External Effects using a multiplier method cannot use a negative value for an adjustment.");
					}
					else
					{
						_adjustments = _settings.MultiplierAdjustments;
					}
				}
				else
				{
					_adjustments = new double[0];
				}

				if(_settings.UseProductAwareness)
				{
					_awareness = new ProductAwareness(_settings);
				}
			}

			/// <summary>
			/// Multipliers are applied once, to the aggregated bucket. The individual hook only
			/// handles awareness.
			/// </summary>
			public void ApplyAggregateAdjustment(ref SimulationShareInfo sharebucket)
			{
				sharebucket.ApplyMultiplier(_adjustments);
			}

			public void ApplyIndividualAdjustment(string id, ref double[] shares)
			{
				if(_awareness != null)
				{
					_awareness.ApplyIndividualAdjustment(id, ref shares);
				}
			}
		}

		/// <summary>
		/// The utility in RUM is defined as Exp(u), so a utility of 0.693 corresponds to a 2x increase.
		/// </summary>
		private class Utility : IExternalEffects
		{
			private readonly ExternalEffectsSettings _settings;
			private double[] _adjustments;
			private ProductAwareness _awareness;

			public Utility(ExternalEffectsSettings settings)
			{
				_settings = settings;

				if(_settings.UtilityAdjustments != null)
				{
					_adjustments = _settings.UtilityAdjustments;
				}
				else
				{
					_adjustments = new double[0];
				}

				if(_settings.UseProductAwareness)
				{
					_awareness = new ProductAwareness(_settings);
				}
			}

			public void ApplyAggregateAdjustment(ref SimulationShareInfo sharebucket)
			{
			}

			public void ApplyIndividualAdjustment(string id, ref double[] shares)
			{
				// Offsets are added in place, up to the shorter of the two arrays, so a short
				// offset list leaves later options unchanged. Example: values {1, 2, 3} with
				// offsets {0.5, -0.5} give {1.5, 1.5, 3}.
				for(int i = 0; i < shares.Length && i < _adjustments.Length; i++)
				{
					shares[i] += _adjustments[i];
				}

				// Awareness runs after the offsets, so an unaware option ends at
				// UnavailableUtility and is not shifted by its offset.
				if(_awareness != null)
				{
					_awareness.ApplyIndividualAdjustment(id, ref shares);
				}
			}
		}

		private class Multistore : IExternalEffects
		{
			private readonly MultiStoreSimulatorSettings _settings;
			private MultiStoreSimulator _sim;

			public Multistore(ExternalEffectsSettings settings, int optioncount, IAttributeModel model, bool noneoption, SimulationMethod method)
			{
				_settings = settings.MultiStoreSettings;

				_sim = MultiStoreSimulator.Create(_settings, optioncount, model, noneoption, settings.UseProductAwareness ? settings.RespondentProductAwareness : null, method);
			}

			public void ApplyAggregateAdjustment(ref SimulationShareInfo sharebucket)
			{
			}

			public void ApplyIndividualAdjustment(string id, ref double[] shares)
			{
				// The multistore simulator's output replaces the respondent's array.
				shares = _sim.Simulate(id, shares);
			}
		}

		/// <summary>
		/// This splits the work: multipliers act on the aggregate bucket, and multistore acts on
		/// each respondent. Awareness reaches the simulator through its constructor.
		/// </summary>
		private class MultiplierPlusMultistore : IExternalEffects
		{
			private readonly ExternalEffectsSettings _settings;
			private readonly double[] _adjustments;
			private MultiStoreSimulator _sim;

			public MultiplierPlusMultistore(ExternalEffectsSettings settings, int optioncount, IAttributeModel model, bool noneoption, SimulationMethod method)
			{
				_settings = settings;
				_sim = MultiStoreSimulator.Create(_settings.MultiStoreSettings, optioncount, model, noneoption, settings.UseProductAwareness ? settings.RespondentProductAwareness : null, method);

				if(_settings.MultiplierAdjustments != null)
				{
					if(_settings.MultiplierAdjustments.Any(x => x < 0))
					{
						throw new Exception("External Effects using a multiplier method cannot use a negative value for an adjustment.");
					}
					else
					{
						_adjustments = _settings.MultiplierAdjustments;
					}
				}
				else
				{
					_adjustments = new double[0];
				}
			}

			public void ApplyAggregateAdjustment(ref SimulationShareInfo sharebucket)
			{
				sharebucket.ApplyMultiplier(_adjustments);
			}

			public void ApplyIndividualAdjustment(string id, ref double[] shares)
			{
				shares = _sim.Simulate(id, shares);
			}
		}

		private class UtilityPlusMultistore : IExternalEffects
		{
			private readonly ExternalEffectsSettings _settings;
			private double[] _adjustments;
			private MultiStoreSimulator _sim;

			public UtilityPlusMultistore(ExternalEffectsSettings settings, int optioncount, IAttributeModel model, bool noneoption, SimulationMethod method)
			{
				_settings = settings;
				_sim = MultiStoreSimulator.Create(_settings.MultiStoreSettings, optioncount, model, noneoption, settings.UseProductAwareness ? settings.RespondentProductAwareness : null, method);

				if(_settings.UtilityAdjustments != null)
				{
					_adjustments = _settings.UtilityAdjustments;
				}
				else
				{
					_adjustments = new double[0];
				}
			}

			public void ApplyAggregateAdjustment(ref SimulationShareInfo sharebucket)
			{
			}

			public void ApplyIndividualAdjustment(string id, ref double[] shares)
			{
				// Offsets are added before the multistore simulation, so the simulator works on
				// the adjusted values.
				for(int i = 0; i < shares.Length && i < _adjustments.Length; i++)
				{
					shares[i] += _adjustments[i];
				}

				shares = _sim.Simulate(id, shares);
			}
		}
	}
}
