/*
 * Holds the pieces of a genetic search over product scenarios: the state of the design-constraint
 * manager and the selection, mutation and setup steps of the search controller. The constraint
 * manager keeps its rules, its prohibited combinations and a cache of option sets, and exposes
 * swappable handlers whose defaults report nothing wrong. Culling drops organisms that have no
 * evaluation, then keeps the best ones up to a size limit. Mutation redraws single genes from each
 * dynamic field's allowed values. Gene j is paired with the j-th key of _dynamicfields, both here
 * and when the seeding counts are built, so that key order fixes the chromosome layout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Data.Conjoint;
using BRASATEC.Application;
using BRASATEC.Data;
namespace BRASATEC.Analysis.Simulation.Conjoint
{
	public static partial class ScenarioAnalysis
	{
		#region Nested Types

		private partial class DesignConstraintsManager
		{
			private IAttributeInfo _attinfo;
			private List<AlternativeSpecificRule> _altspecrules = new List<AlternativeSpecificRule>();
			private List<ProhibitedCombination> _prohibitions = new List<ProhibitedCombination>();
			private ConditionalPriceCoder _condPriceCoder;
			private const int NA = 0;
			private const int AllLevels = -1;

			private List<Tuple<int, double, int[]>> _basicaltspectransforms;
			private List<Tuple<int, double, int>> _advancedaltspectransforms;
			private List<IGrouping<int, Tuple<int, double, int>>> _advancedaltspectransformgroups;
			/// <summary>
			/// DoubleMatrixComparer decides equality here, not reference equality of the jagged
			/// arrays.
			/// </summary>
			private HashSet<double[][]> _cachedoptionsets = new HashSet<double[][]>(new DoubleMatrixComparer());
			/// <summary>
			/// A HashSet is not thread-safe, so any concurrent use of _cachedoptionsets needs to go
			/// through this lock.
			/// </summary>
			private readonly object _cachedoptionsetlock = new object();

			#region Handler Methods

			/// <summary>
			/// The default handlers accept every option set: nothing is reported as prohibited, no
			/// violating rows are found and no price adjustment is made, until they are replaced.
			/// </summary>
			public HasViolationsHandler ViolatesAltSpecRules = (options => ViolationResult.NotProhibited(null));

			public HasViolationsHandler IsProhibited = (options => ViolationResult.NotProhibited(null));

			public FindViolatorsHandler FindAltSpecViolators = (options => new int[] { });

			public FindViolatorsHandler FindProhibitedRows = (options => new int[] { });

			private ConditionalPriceHandler AdjustForConditionalPrice = ((ref double[] variablevalues) => { });

			/// <summary>
			/// Unlike the handlers above, this one has no default and stays null until it is
			/// assigned.
			/// </summary>
			public ApplyModificationHandler ApplyAlternativeSpecificRules;

			#endregion Handler Methods

			private DesignConstraintsManager()
			{
			}
		}

		/// <summary>
		/// Handles the organics and their natural selection processes.
		/// </summary>
		private partial class SearchController
		{
			#region Handler Methods

			private delegate bool AlternativeSpecificModifierHandler(ref double[][] optionset);

			private delegate System.Collections.Generic.Dictionary<string, double[]> ScoringHandler(double[][] optionset, SimulatorOutput result);

			private delegate System.Collections.Generic.Dictionary<string, double[]> TargetedScoringHandler(double[][] optionset, SimulatorOutput result, params int[] productstoscore);

			private delegate bool TargetedValidationPostSimCheckHandler(double[][] optionset, SimulatorOutput result, params int[] dynamics);

			private delegate bool TargetedValidationPreSimCheckHandler(double[][] optionset, params int[] dynamics);

			private delegate bool ValidationPostSimCheckHandler(double[][] optionset, SimulatorOutput result);

			private delegate bool ValidationPreSimCheckHandler(double[][] optionset);

			#endregion Handler Methods

			#region Methods

			private void CullPopulationMultipleObjectives(ref List<MultiObjectiveOrganism> population,
				int maxpopulationsize)
			{
				// Null evaluations are removed before sorting, so an organism that was never
				// scored can't survive a cull.
				population = population.Where(o => o.Evaluation != null)
					.OrderByDescending(o => o.Evaluation)
					.Take(maxpopulationsize).AsList();
			}

			private void CullPopulationSingleObjective(
				ref List<SingleObjectiveOrganism> population,
				int maxpopulationsize)
			{
				// Only the first objective is checked; Cost keeps the lowest evaluations and any
				// other objective keeps the highest.
				if (_settings.SearchSettings.Objectives.First() == ObjectiveFunction.Cost)
				{
					population = population.Where(o => o.Evaluation != null)
						.OrderBy(o => o.Evaluation)
						.Take(maxpopulationsize)
						.AsList();
				}
				else
				{
					population = population.Where(o => o.Evaluation != null)
						.OrderByDescending(x => x.Evaluation)
						.Take(maxpopulationsize)
						.AsList();
				}
			}

			/// <summary>
			/// Each gene of each offspring mutates on its own with probability MutationRate. The
			/// gene count comes from the first offspring, so an empty list throws.
			/// </summary>
			private void MutateOffspring<T>(ref List<T> offspring, Random rand)
				where T : OrganismBase, new()
			{
				var keys = _dynamicfields.Keys.AsArray();
				var n = offspring.First().Chromosomes.Count(); 
				for (int i = 0; i < offspring.Count(); i++)
				{
					for (int j = 0; j < n; j++)
					{
						if (rand.NextDouble() < _settings.SearchSettings.MutationRate)
						{
							var key = keys[j];
							// key[1] is checked against _continuousattributes to choose how the
							// gene is redrawn.
							var attribute = key[1];
							var scenarioOption = _dynamicfields[key];

							if (_continuousattributes.Contains(attribute))
							{
								// simple mutation here
								if (scenarioOption.Increment.HasValue)
								{
									// A continuous attribute with an Increment is treated like a
									// discrete one and draws from its listed Values.
									var values = scenarioOption.Values;
									offspring[i].Chromosomes[j] = values[rand.Next(values.Count())];
								}
								else
								{
									// With no increment, a value group is chosen at random, then a
									// uniform value in [min, max) of that group. For a group {2,
									// 5, 3} the range is 3, so the result is 2 + 3r.
									var index = rand.Next(scenarioOption.ValueGroups.Count());
									var values = scenarioOption.ValueGroups[index];
									var range = values.Max() - values.Min();
									offspring[i].Chromosomes[j] = rand.NextDouble() * range + values.Min();
								}
							}
							else
							{
								var values = scenarioOption.Values;
								offspring[i].Chromosomes[j] = values[rand.Next(values.Length)];
							}
						}
					}
				}
			}

			#endregion Methods

			#region Static methods

			/// <summary>
			/// A tie returns false, so an equal score never counts as better.
			/// </summary>
			private static bool Better<T>(double score1, double score2, ObjectiveFunction objective)
				where T : OrganismBase, new()

			{
				if (objective == ObjectiveFunction.Cost) return score1 < score2;
				return score1 > score2;
			}

			/// <summary>
			/// mask lists the row indices to drop. With 4 rows and mask {1, 3}, rows 0 and 2 are
			/// returned in their order. The rows are the same array references, not copies.
			/// </summary>
			private static double[][] ExtractTargetOptionset<T>(double[][] optionset, int[] mask) where T : OrganismBase, new()
			{
				//Get just the option set
				var masked = new List<double[]>();
				for (int i = 0; i < optionset.RowCount(); i++)
				{
					if (!mask.Contains(i))
					{
						masked.Add(optionset[i]);
					}
				}

				return masked.ToArray();
			}

			/// <summary>
			/// Counts the indices below the given value that are not dynamic products.
			/// </summary>
			/// <param name="endindex">the index up to which to count</param>
			/// <returns></returns>
			private int CountOfNotMaskedFields<T>(int endindex) where T : OrganismBase, new()
			{
				// For example, with _dynamicproducts {1, 3} and endindex 4, only indices 0 and 2
				// are counted, giving 2.
				var count = 0;
				for (int i=0; i<endindex; i++)
				{
					
					// Counts indices in [0, endindex) that are not dynamic products; zero
					// or a negative bound gives 0.
					if (!_dynamicproducts.Contains(i))
					{
						count++;	
					}
				}
				
				return count;
			}

			/// <summary>
			/// Creates an array that is used for generating the seed combo, by identifying the number of possible
			/// values for each attribute allowed to vary in the search.
			/// </summary>
			/// <param name="maskedproducts">the products allowed to vary in the search.</param>
			/// <returns></returns>
			private int[] GenerateVariables<T>(int[] maskedproducts) where T : OrganismBase, new()
			{
				var counts = new List<int>();
				foreach (var key in _dynamicfields.Keys)
				{
					// key[0] is matched against maskedproducts. A matching field gets a count of
					// 1, so it has a single choice. Any other field gets the number of its Values.
					// Fields (0, a) with 3 values and (1, b) with 4 values, with maskedproducts
					// {0}, give [1, 4].
					if (maskedproducts.Contains(key[0]))
					{
						//This indicates that this is a variable attribute of a masked product
						counts.Add(1);	
					}
					else
					{
						//Otherwise this is an attribute of a free product
						var opt = _dynamicfields[key]; //Get the list of all possible alternatives
						counts.Add(opt.Values.Count());	
					}
				}

				return counts.ToArray();
			}

			#endregion Static methods
		}

		#endregion Nested Types
	}
}
