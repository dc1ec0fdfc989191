/*
 * Assigns each respondent to segments built from the selected demographic variables and their
 * chosen categories. Create falls back to the single total segment when nothing is selected.
 * Otherwise the constructor builds the labels: the total, then one label per combination of chosen
 * category labels joined with " & ", then a final other column. It also picks one of four bucket
 * evaluators, depending on whether one or several variables are chosen and whether any of them is
 * a logic variable. GetRespSegments returns one flag per label, where total is set, the evaluator
 * fills the combination flags, other is set when none match, and each row is cached by id under a
 * lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Application;
using BRASATEC.Data;

namespace BRASATEC.Analysis.Simulation
{
    internal static class SegmentationProviderExtensions
    {
        /// <summary>
        /// Returns the value of the first category matching both labels and throws when the pair is
        /// absent. For logic variables this value is the logic text later run by
        /// ScriptLogicEvaluator.
        /// </summary>
        public static string GetCategoryValue(this IDemographicProvider demographicprovider, string variablelabel, string categorylabel)
        {
            foreach (var v in demographicprovider.DemographicVariables)
            {
                if (v.Label == variablelabel)
                {
                    foreach (var c in v.Categories)
                    {
                        if (c.Label == categorylabel)
                        {
                            return c.Value;
                        }
                    }
                }
            }

            throw new Exception(string.Format("Cannot find category {0} in variable {1}", categorylabel, variablelabel));
        }
    }

    public class SegmentationProvider : ISegmentationProvider
    {
        private readonly IDemographicProvider _demographicprovider;
        private readonly Dictionary<string, string[]> _selecteddemographics;
        private readonly int _selecteddemographiccount;
        private readonly bool _haslogicvariables;

        private readonly object _lockobj = new object();
        /// <summary>
        /// Each row is keyed by respondent id, and entries are added but never removed for the life
        /// of the provider.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, BitArray> _cachedvalues = new Dictionary<string, BitArray>();

        private readonly IBucketEvaluator _evaluator;

        private SegmentationProvider(IDemographicProvider demographics, Dictionary<string, string[]> selecteddemographics, System.Globalization.CultureInfo locale)
        {
            _demographicprovider = demographics;
            _selecteddemographics = selecteddemographics;
            _selecteddemographiccount = selecteddemographics.Count();
            // This is true only when at least one selected variable has type Logic;
            // ContinuousLogic and other types do not count.
            _haslogicvariables = _demographicprovider
                .DemographicVariables
                .Any(v => v.VariableType == VariableDataType.Logic && selecteddemographics.Keys.Contains(v.Label));

            var segmentlabels = new List<string>()
            {
                SegmentationProviderConstants.TotalColumnLabel
            };

            // Labels are built from category labels, while the evaluators match category values.
            // Label k+1 and evaluator flag k must describe the same combination. The evaluators
            // size their flags as the product of the chosen category counts, so for example 2 × 3
            // = 6 combinations, plus total and other, gives a SegmentCount of 8.
            foreach (var combo in CombinationEnumerator<string>.Create(
                    selecteddemographics
                    .Select(x => x.Value)
                    .ToArray())
                .GetCombinations())
            {
                segmentlabels.Add(string.Join(" & ", combo));
            }

            segmentlabels.Add(SegmentationProviderConstants.OtherColumnLabel);

            this.SegmentLabels = segmentlabels;
            this.SegmentCount = this.SegmentLabels.Count();

            // Single evaluators expect exactly one selected variable, and the multiple ones are
            // used for two or more.
            if (_selecteddemographiccount == 1)
            {
                if (!_haslogicvariables)
                {
                    _evaluator = new SingleCategoricalBucketEvaluator(demographics, selecteddemographics, locale);
                }
                else
                {
                    _evaluator = new SingleLogicBucketEvaluator(demographics, selecteddemographics, locale);
                }
            }
            else
            {
                if (!_haslogicvariables)
                {
                    _evaluator = new MultipleCategoricalBucketEvaluator(demographics, selecteddemographics, locale);
                }
                else
                {
                    _evaluator = new MultipleLogicBucketEvaluator(demographics, selecteddemographics, locale);
                }
            }
        }

        public static ISegmentationProvider Create(IDemographicProvider demographics, System.Collections.Generic.Dictionary<string, string[]> selecteddemographics, System.Globalization.CultureInfo locale)
        {
            if (selecteddemographics.Count() == 0)
            {
                return new DefaultSegmentProvider();
            }
            else
            {
                return new SegmentationProvider(demographics, selecteddemographics, locale);
            }
        }

        public int SegmentCount
        {
            get;
            private set;
        }

        public IEnumerable<string> SegmentLabels
        {
            get;
            private set;
        }

        /// <summary>
        /// The whole lookup and fill runs under the lock, so the cache and the evaluators serve one
        /// thread at a time. A fresh array is returned on every call.
        /// </summary>
        public bool[] GetRespSegments(string id)
        {
            lock (_lockobj)
            {
                bool[] segments = new bool[this.SegmentCount];

                if (_cachedvalues.ContainsKey(id))
                {
                    _cachedvalues[id].CopyTo(segments, 0);
                }
                else
                {
                    // The total flag is set before the respondent lookup, so even an unknown id is
                    // counted in the total and, through the check below, in other.
                    segments[0] = true;

                    var respondent = _demographicprovider.GetRespondent(id);

                    if (respondent != null)
                    {
                        // Evaluator flags are copied from index 1, so an evaluator must return
                        // exactly one flag per combination label, leaving the last slot free for
                        // other.
                        _evaluator.Evaluate(respondent).CopyTo(segments, 1);
                    }

                    // Index 0 is skipped because total is set here. For example, with 4 slots and
                    // evaluator flags [false, false], the row becomes [true, false, false, true].
                    if (segments.Where((v, i) => i > 0).All(v => !v))
                    {
                        segments[this.SegmentCount - 1] = true;
                    }

                    // BitArray copies the flags, so later edits to the returned array do not reach
                    // the cache.
                    _cachedvalues[id] = new BitArray(segments);
                }

                return segments;
            }
        }

        /// <summary>
        /// Turns one respondent's values into one flag per combination, in label order.
        /// </summary>
        private interface IBucketEvaluator
        {
            bool[] Evaluate(Dictionary<string, string> demographics);
        }

        private class SingleCategoricalBucketEvaluator : IBucketEvaluator
        {
            private readonly string _variablelabel;
            private readonly string[] _categoryvalues;
            private readonly int _includedcategorycount;

            public SingleCategoricalBucketEvaluator(IDemographicProvider demographics, Dictionary<string, string[]> selecteddemographics, System.Globalization.CultureInfo locale)
            {
                // Single throws unless exactly one variable has the selected label.
                var variable = demographics.DemographicVariables.Single(v => v.Label == selecteddemographics.Single().Key);
                var includedcategories = selecteddemographics.Single().Value;

                _variablelabel = variable.Label;
                // Kept in the selection's order, which is the order of the labels.
                _categoryvalues = variable.Categories
                    .Where(c => includedcategories.Contains(c.Label))
                    .OrderBy(c => Array.IndexOf(includedcategories, c.Label))
                    .Select(c => c.Value)
                    .ToArray();
                _includedcategorycount = _categoryvalues.Count();
            }

            /// <summary>
            /// The dictionary indexer throws when the respondent has no entry for the variable. A
            /// value matching no chosen category leaves every flag false, which sends the
            /// respondent to other.
            /// </summary>
            public bool[] Evaluate(Dictionary<string, string> demographics)
            {
                bool[] evals = new bool[_includedcategorycount];

                int index = _categoryvalues.IndexOf(v => v == demographics[_variablelabel]);
                if (index != -1)
                {
                    evals[index] = true;
                }

                return evals;
            }
        }

        private class MultipleCategoricalBucketEvaluator : IBucketEvaluator
        {
            private readonly string[] _variablelabels;
            private readonly int _bucketcount;
            private readonly string[][] _combos;

            public MultipleCategoricalBucketEvaluator(IDemographicProvider demographics, Dictionary<string, string[]> selecteddemographics, System.Globalization.CultureInfo locale)
            {
                // Variables follow the dictionary's key order and categories the order they were
                // chosen in, not the provider's order, so the combinations agree with the labels.
                var selecteddemographicvariables = demographics.DemographicVariables.Where(v => selecteddemographics.ContainsKey(v.Label)).OrderBy(v => selecteddemographics.Keys.IndexOf(k => k == v.Label)).ToArray();
                _variablelabels = selecteddemographicvariables.Select(v => v.Label).ToArray();
                // The count is the product of the chosen category counts, for example 2 and 3 give
                // 6; at least two selections always reach this class, so Aggregate has input.
                _bucketcount = selecteddemographics.Values.Select(a => a.Count()).Aggregate((x, y) => x * y);

                var enumerator = CombinationEnumerator<string>.Create(
                    selecteddemographicvariables.Select(v => v.Categories
                        .Where(c => selecteddemographics[v.Label].Contains(c.Label))
                        .OrderBy(c => Array.IndexOf(selecteddemographics[v.Label], c.Label))
                        .Select(c => c.Value)
                        .ToArray())
                        .ToArray());

                _combos = enumerator.GetCombinations().ToArray();
            }

            public bool[] Evaluate(Dictionary<string, string> demographics)
            {
                bool[] evals = new bool[_bucketcount];

                // Values are taken in _variablelabels order so each position lines up with the
                // same position in every combination. The CompareTo used here returns a bool for
                // each combination.
                string[] respondentvalues = demographics.GetValuesAsOrderedArray(_variablelabels, true);
                for (int c = 0; c < _combos.Count(); c++)
                {
                   evals[c] = respondentvalues.CompareTo(_combos[c]);
                }

                return evals;
            }
        }

        private class SingleLogicBucketEvaluator : IBucketEvaluator
        {
            private readonly string[] _includedcategorylogic;
            private readonly int _includedcategorycount;
            private readonly System.Globalization.CultureInfo _locale;

            public SingleLogicBucketEvaluator(IDemographicProvider demographics, Dictionary<string, string[]> selecteddemographics, System.Globalization.CultureInfo locale)
            {
                // Each chosen category label is turned into its logic text, kept in selection
                // order so it lines up with the labels.
                _includedcategorylogic = selecteddemographics.Single().Value
                    .Select(c => demographics.GetCategoryValue(selecteddemographics.Single().Key, c))
                    .ToArray();
                _includedcategorycount = _includedcategorylogic.Count();
                _locale = locale;
            }

            /// <summary>
            /// Unlike the categorical case, several flags can be true when the logic of more than
            /// one category matches.
            /// </summary>
            public bool[] Evaluate(Dictionary<string, string> demographics)
            {
                bool[] evals = new bool[_includedcategorycount];

                for (int c = 0; c < _includedcategorycount; c++)
                {
                    evals[c] = ScriptLogicEvaluator.IsMatch(demographics, _includedcategorylogic[c], _locale);
                }

                return evals;
            }
        }

        private class MultipleLogicBucketEvaluator : IBucketEvaluator
        {
            private readonly Dictionary<string, string[]> _includedcategorylogic;
            private readonly Dictionary<string, DemographicVariable> _variables;
            private readonly int _bucketcount;
            private readonly System.Globalization.CultureInfo _locale;

            public MultipleLogicBucketEvaluator(IDemographicProvider demographics, Dictionary<string, string[]> selecteddemographics, System.Globalization.CultureInfo locale)
            {
                // Logic texts and variables are keyed by variable label, and both are built from
                // the same selection.
                _includedcategorylogic = selecteddemographics.ToDictionary(k => k.Key, v => v.Value.Select(c => demographics.GetCategoryValue(v.Key, c)).ToArray());
                _variables = selecteddemographics.ToDictionary(k => k.Key, v => demographics.DemographicVariables.Where(d => d.Label == v.Key).Single());
                _bucketcount = selecteddemographics.Values.Select(a => a.Count()).Aggregate((x, y) => x * y);
                _locale = locale;
            }

            public bool[] Evaluate(Dictionary<string, string> demographics)
            {
                var variablematches = new List<bool[]>();

                foreach (var label in _variables.Keys)
                {
                    DemographicVariable variable = _variables[label];
                    var vallogic = _includedcategorylogic[label];
                    var evals = new bool[vallogic.Count()];

                    // A categorical variable in a mixed selection is matched by exact value, so it
                    // sets at most one of its flags.
                    if (variable.VariableType == VariableDataType.Categorical)
                    {
                        int index = vallogic.IndexOf(l => l == demographics[label]);
                        if (index >= 0)
                        {
                            evals[index] = true;
                        }
                    }
                    else if (variable.VariableType == VariableDataType.Logic)
                    {
                        for (int j = 0; j < vallogic.Count(); j++)
                        {
                            evals[j] = ScriptLogicEvaluator.IsMatch(demographics, vallogic[j], _locale);
                        }
                    }
                    else
                    {
                        // Any other variable type, such as Continuous, throws here at the first
                        // respondent evaluated rather than at construction.
                        throw new Exception("Invalid demographic type for this operation.");
                    }

                    variablematches.Add(evals);
                }

                // Each combination takes one flag from each variable's array and is true only when
                // all of its flags are true. So a respondent lands in a combination only if every
                // one of its variables matched the corresponding category.
                return CombinationEnumerator<bool>.Create(variablematches.ToArray()).GetCombinations().ToArray().Select(a => a.All(b => b)).ToArray();
            }
        }
    }
}
