/*
 * Holds its own copy of an attribute table, taken once in Create, together with a coding method
 * per attribute that can be changed and a list of attribute pairs with no repeats. The
 * IAttributeModel getters answer straight from the per-attribute arrays. GetAttributeVariableType,
 * GetAttributeLinearLevelCount and GetCodedParameterCount branch on the coding methods, the last
 * two through ParameterCount. They work this out anew on each call, so a count taken before a
 * later SetAttributeCodingMethod or AddInteraction no longer matches the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRASATEC.Data.Conjoint
{
    /// <summary>
    /// A copy of an attribute table with a coding method per attribute and a list of interactions.
    /// </summary>
    public class AttributeModel : IAttributeModel
    {
        /// <summary>
        /// Parallel arrays indexed by attribute; they all have AttributeCount entries.
        /// </summary>
        private string[] _labels;
        private bool[] _isprice;
        private string[][] _levellabels;
        private double[][] _levelvalues;
        /// <summary>
        /// Level values as the source reports them with withprice set, kept apart from the plain
        /// values so either form can be asked for.
        /// </summary>
        private double[][] _pricelevelvalues;
        private AttributeCodingMethod[] _codingmethods;
        /// <summary>
        /// Each entry is a two-element pair of attribute indices; AddInteraction keeps reversed
        /// pairs out.
        /// </summary>
        private readonly List<int[]> _interactions = new List<int[]>();

        private AttributeModel() { }

        /// <summary>
        /// Copies the attribute table. A source model also gives its coding methods and
        /// interactions; otherwise every attribute is CategoricalWithLevelNumbers.
        /// </summary>
        public static AttributeModel Create(IAttributeInfo source)
        {
            var atts = Enumerable.Range(0, source.AttributeCount).ToArray();
            // Null when the source is only an IAttributeInfo; the null-conditional calls below
            // then fall back to the categorical default and to zero interactions.
            var sourcemodel = source as IAttributeModel;
            var model = new AttributeModel
            {
                _labels = atts.Select(source.GetAttributeLabel).ToArray(),
                _isprice = atts.Select(source.GetAttributeIsPrice).ToArray(),
                _levellabels = atts.Select(a => Enumerable.Range(0, source.GetAttributeLevelCount(a)).Select(l => source.GetAttributeLevelLabel(a, l)).ToArray()).ToArray(),
                _levelvalues = atts.Select(a => source.GetAttributeLevelValues(a, false).ToArray()).ToArray(),
                _pricelevelvalues = atts.Select(a => source.GetAttributeLevelValues(a, true).ToArray()).ToArray(),
                _codingmethods = atts.Select(a => sourcemodel?.GetAttributeCodingMethod(a) ?? AttributeCodingMethod.CategoricalWithLevelNumbers).ToArray()
            };
            // The loop runs only when sourcemodel is not null, so the call inside it is on a real
            // model.
            for (int i = 0; i < (sourcemodel?.InteractionCount ?? 0); i++)
            {
                int attribute1 = 0;
                int attribute2 = 0;
                sourcemodel.GetInteraction(i, ref attribute1, ref attribute2);
                // Goes through AddInteraction rather than the list, so repeats in the source, in
                // either order, are dropped.
                model.AddInteraction(attribute1, attribute2);
            }
            return model;
        }

        /// <summary>
        /// Sets how the attribute is coded.
        /// </summary>
        public void SetAttributeCodingMethod(int attIdx, AttributeCodingMethod method)
        {
            // Changes later answers of GetAttributeVariableType and of both parameter counts for
            // this attribute.
            _codingmethods[attIdx] = method;
        }

        /// <summary>
        /// Adds an interaction between two attributes, unless the model already has it.
        /// </summary>
        public void AddInteraction(int attribute1, int attribute2)
        {
            // Order does not matter: with {2, 5} stored, adding (5, 2) or (2, 5) does nothing.
            if (!_interactions.Any(interaction => (interaction[0] == attribute1 && interaction[1] == attribute2) || (interaction[0] == attribute2 && interaction[1] == attribute1)))
            {
                _interactions.Add(new[] { attribute1, attribute2 });
            }
        }

        public int AttributeCount
        {
            get { return _labels.Length; }
        }

        public string GetAttributeLabel(int attIdx)
        {
            return _labels[attIdx];
        }

        public int GetAttributeLevelCount(int attIdx)
        {
            // The level count comes from the labels, not from the level values.
            return _levellabels[attIdx].Length;
        }

        public string GetAttributeLevelLabel(int attIdx, int levelIdx)
        {
            return _levellabels[attIdx][levelIdx];
        }

        public IEnumerable<string> GetAttributeLevelLabels(int attIdx)
        {
            // Returns the stored array itself, not a copy.
            return _levellabels[attIdx];
        }

        public double GetAttributeLevelValue(int attIdx, int levelIdx, bool withprice)
        {
            return GetAttributeLevelValues(attIdx, withprice)[levelIdx];
        }

        public double[] GetAttributeLevelValues(int attIdx, bool withprice = false)
        {
            // Returns the stored array, so a caller writing into it changes the model.
            return withprice ? _pricelevelvalues[attIdx] : _levelvalues[attIdx];
        }

        public bool GetAttributeIsPrice(int attIdx)
        {
            return _isprice[attIdx];
        }

        public int InteractionCount
        {
            get { return _interactions.Count; }
        }

        public void GetInteraction(int idx, ref int attribute1, ref int attribute2)
        {
            attribute1 = _interactions[idx][0];
            attribute2 = _interactions[idx][1];
        }

        public AttributeCodingMethod GetAttributeCodingMethod(int attIdx)
        {
            return _codingmethods[attIdx];
        }

        /// <summary>
        /// Continuous for attributes coded as a function of their value (linear, log, piecewise),
        /// categorical otherwise.
        /// </summary>
        public VariableDataType GetAttributeVariableType(int attIdx)
        {
            switch (_codingmethods[attIdx])
            {
                case AttributeCodingMethod.PiecewiseLinear:
                case AttributeCodingMethod.Linear_MeanDiff:
                case AttributeCodingMethod.Log_MeanDiff:
                case AttributeCodingMethod.Linear_Raw:
                    return VariableDataType.Continuous;
                default:
                    return VariableDataType.Categorical;
            }
        }

        public int GetAttributeLinearLevelCount(int attIdx, bool withprice)
        {
            // For example, a CategoricalWithLevelNumbers attribute with 4 values gives 4,
            // Linear_Raw gives 1 and Calculated_Attribute gives 0; other coding methods throw in
            // ParameterCount.
            return IsLevelCoded(attIdx) ? GetAttributeLevelValues(attIdx, withprice).Length : ParameterCount(attIdx, VariableCodingMethod.DummyFull, true);
        }

        /// <summary>
        /// Counts the columns Simulator.OptionCoder.Code writes: the level count for level-coded
        /// attributes (one less for a categorical attribute under Dummy or EffectsCoding unless
        /// include_final_non_reference is set), one for linear attributes, none for calculated ones;
        /// the product of both widths per interaction without a calculated attribute; one for none.
        /// </summary>
        public int GetCodedParameterCount(VariableCodingMethod method, bool include_final_non_reference, bool includenone)
        {
            int count = Enumerable.Range(0, AttributeCount).Sum(a => ParameterCount(a, method, include_final_non_reference));
            foreach (var interaction in _interactions)
            {
                // An interaction with a calculated attribute adds no columns, as that attribute
                // has none to multiply.
                if (_codingmethods[interaction[0]] != AttributeCodingMethod.Calculated_Attribute && _codingmethods[interaction[1]] != AttributeCodingMethod.Calculated_Attribute)
                {
                    // Example: under Dummy without the final level, categorical attributes of 3
                    // and 4 levels give 2 × 3 = 6 interaction columns.
                    count += ParameterCount(interaction[0], method, include_final_non_reference) * ParameterCount(interaction[1], method, include_final_non_reference);
                }
            }
            // The none parameter comes last, after all attribute and interaction columns.
            return count + (includenone ? 1 : 0);
        }

        private bool IsLevelCoded(int attIdx)
        {
            // Only these two methods have one utility per level value; all others are handled by
            // ParameterCount.
            return _codingmethods[attIdx] == AttributeCodingMethod.CategoricalWithLevelNumbers || _codingmethods[attIdx] == AttributeCodingMethod.PiecewiseLinear;
        }

        private int ParameterCount(int attIdx, VariableCodingMethod method, bool includefinal)
        {
            switch (_codingmethods[attIdx])
            {
                case AttributeCodingMethod.Calculated_Attribute:
                    return 0;
                case AttributeCodingMethod.CategoricalWithLevelNumbers:
                    // Example: 4 levels give 3 columns under EffectsCoding without includefinal,
                    // and 4 with includefinal or under DummyFull.
                    return GetAttributeLevelCount(attIdx) - (includefinal || method == VariableCodingMethod.DummyFull ? 0 : 1);
                case AttributeCodingMethod.PiecewiseLinear:
                    // Piecewise-linear has one column per level whatever the coding method or
                    // flag.
                    return GetAttributeLevelCount(attIdx);
                case AttributeCodingMethod.Linear_MeanDiff:
                case AttributeCodingMethod.Log_MeanDiff:
                case AttributeCodingMethod.Linear_Raw:
                    return 1;
                default:
                    // Every other coding method, Dummy and Effects among them, ends here, so both
                    // counts throw for such an attribute.
                    throw new Exception("Unknown attribute coding method");
            }
        }
    }
}
