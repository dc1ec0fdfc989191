using System.Linq;

namespace BRASATEC.Data.Conjoint
{
    /// <summary>
    /// A utility vector read attribute by attribute, in the layout of its model: one utility per
    /// level of a level-coded attribute, one for a linear one, none for a calculated one.
    /// </summary>
    public class UtilitySet
    {
        private IAttributeModel _model;
        private double[] _values;

        private UtilitySet() { }

        /// <summary>
        /// Reads the values in the layout of the model.
        /// </summary>
        public static UtilitySet Create(IAttributeModel model, double[] values)
        {
            return new UtilitySet { _model = model, _values = values };
        }

        /// <summary>
        /// The utilities of one attribute.
        /// </summary>
        public double[] GetAttributeValues(int attIdx)
        {
            int offset = Enumerable.Range(0, attIdx).Sum(attidx => _model.GetAttributeLinearLevelCount(attidx, false));
            return _values.Skip(offset).Take(_model.GetAttributeLinearLevelCount(attIdx, false)).ToArray();
        }
    }
}
