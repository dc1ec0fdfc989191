/*
 * Holds the configuration for external effects: the share-adjustment method with its per-option
 * multipliers or utility offsets, multistore store data, and per-respondent product awareness.
 * ExternalEffectsProcessor.Create reads these flags. HasInfo decides whether the multistore data
 * is complete enough for the multistore branch to be used. Each class has a Clone that rebuilds
 * the object member by member, copying arrays and dictionaries through Copy.
 */
using System;

using BRASATEC;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
	public class MultiStoreSimulatorSettings
	{
		/// <summary>
		/// This is stored as a double and replaces the entry for any option a respondent is unaware
		/// of.
		/// </summary>
		public const double UnavailableUtility = int.MinValue;

		public enum DataType
		{
			[System.ComponentModel.Description("Granular store information")]
			Granular,
			[System.ComponentModel.Description("Average product availability")]
			Marginal,
		};

		/// <summary>
		/// Marginal data needs a non-empty MarginalProductAvailability. Granular data needs a
		/// non-empty StoreAvailability plus either a non-empty StoreHitProbability or a non-empty
		/// RespondentStoreHitProbabilities. The UseRespondentStoreHitProbabilities flag plays no
		/// part in this check.
		/// </summary>
		public bool HasInfo
		{
			get
			{
				if(Type == DataType.Marginal)
				{
					if(MarginalProductAvailability == null || MarginalProductAvailability.Length == 0)
					{
						return false;
					}
					else
					{
						return true;
					}
				}
				else
				{
					if(StoreAvailability == null || StoreAvailability.Length == 0)
					{
						return false;
					}
					else if(StoreHitProbability == null || StoreHitProbability.Length == 0)
					{
						if((RespondentStoreHitProbabilities == null || RespondentStoreHitProbabilities.Count == 0))
						{
							return false;
						}
					}
					return true;
				}
			}
		}

		public DataType Type { get; set; }
		
		public int TripCount { get; set; }

		public float[] MarginalProductAvailability { get; set; }

		public string[] StoreLabels { get; set; }

		public bool[][] StoreAvailability { get; set; }

		public float[] StoreHitProbability { get; set; }

		public bool UseRespondentStoreHitProbabilities { get; set; }

		public SerializableDictionary<string, float[]> RespondentStoreHitProbabilities { get; set; }

		/// <summary>
		/// A new object defaults to Marginal data with no availability array, so HasInfo stays
		/// false until data is set.
		/// </summary>
		public MultiStoreSimulatorSettings()
		{
			Type = DataType.Marginal;
			TripCount = 500;
			UseRespondentStoreHitProbabilities = false;
		}

		public MultiStoreSimulatorSettings Clone()
		{
			MultiStoreSimulatorSettings o = new MultiStoreSimulatorSettings();

			o.Type = Type;
			o.TripCount = TripCount;

			// Members that are null in the source stay null in the copy, because the new object
			// leaves them unset.
			if(MarginalProductAvailability != null)
			{
				o.MarginalProductAvailability = MarginalProductAvailability.Copy();
			}
			if(StoreLabels != null)
			{
				o.StoreLabels = StoreLabels.Copy();
			}
			if(StoreAvailability != null)
			{
				o.StoreAvailability = StoreAvailability.Copy();
			}
			if(StoreHitProbability != null)
			{
				o.StoreHitProbability = StoreHitProbability.Copy();
			}
			o.UseRespondentStoreHitProbabilities = UseRespondentStoreHitProbabilities;
			if(RespondentStoreHitProbabilities != null)
			{
				o.RespondentStoreHitProbabilities = RespondentStoreHitProbabilities.Copy();
			}

			return o;
		}
	}

	public class ExternalEffectsSettings
	{
		public bool UseShareAdjustment { get; set; }

		public ShareAdjustmentMethod ShareAdjustmentMethod { get; set; }

		public double[] MultiplierAdjustments { get; set; }

		public double[] UtilityAdjustments { get; set; }

		public double[] TargetShares { get; set; }

		public bool UseMultistore { get; set; }

		public MultiStoreSimulatorSettings MultiStoreSettings { get; set; }

		public bool UseProductAwareness { get; set; }

		public SerializableDictionary<string, bool[]> RespondentProductAwareness { get; set; }

		/// <summary>
		/// TargetShares is left null. RespondentProductAwareness starts as an empty map, so the
		/// awareness lookup works without a null check.
		/// </summary>
		public ExternalEffectsSettings()
		{
			UseShareAdjustment = false;
			ShareAdjustmentMethod = ShareAdjustmentMethod.Utility;
			MultiplierAdjustments = null;
			UtilityAdjustments = null;
			UseMultistore = false;
			MultiStoreSettings = new MultiStoreSimulatorSettings();
			UseProductAwareness = false;
			RespondentProductAwareness = new SerializableDictionary<string, bool[]>();
		}

		/// <summary>
		/// If the source MultiStoreSettings or RespondentProductAwareness is null, the clone keeps
		/// the fresh empty instances its constructor made instead of null. The copy's
		/// MultiStoreSettings therefore reports Marginal data with HasInfo false.
		/// </summary>
		public ExternalEffectsSettings Clone()
		{
			ExternalEffectsSettings o = new ExternalEffectsSettings();

			o.UseShareAdjustment = UseShareAdjustment;
			o.ShareAdjustmentMethod = ShareAdjustmentMethod;
			if(MultiplierAdjustments != null)
			{
				o.MultiplierAdjustments = MultiplierAdjustments.Copy();
			}
			if(UtilityAdjustments != null)
			{
				o.UtilityAdjustments = UtilityAdjustments.Copy();
			}
			if(TargetShares != null)
			{
				o.TargetShares = TargetShares.Copy();
			}
			o.UseMultistore = UseMultistore;
			if(MultiStoreSettings != null)
			{
				o.MultiStoreSettings = MultiStoreSettings.Clone();
			}
			o.UseProductAwareness = UseProductAwareness;
			if(RespondentProductAwareness != null)
			{
				o.RespondentProductAwareness = RespondentProductAwareness.Copy();
			}

			return o;
		}
	}
}
