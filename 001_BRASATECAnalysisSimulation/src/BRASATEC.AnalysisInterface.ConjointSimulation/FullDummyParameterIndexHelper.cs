using System;
using System.Linq;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.AnalysisInterface.ConjointSimulation
{
    /// <summary>
    /// Finds an attribute level's utility in a utility vector laid out as UtilitySet reads it.
    /// </summary>
    public class FullDummyParameterIndexHelper
    {
        private int[] _widths;
        private int[] _offsets;

        private FullDummyParameterIndexHelper() { }

        /// <summary>
        /// Indexes utility vectors of the model.
        /// </summary>
        public static FullDummyParameterIndexHelper Create(IAttributeModel model)
        {
            int[] widths = Enumerable.Range(0, model.AttributeCount).Select(attidx => model.GetAttributeLinearLevelCount(attidx, false)).ToArray();
            return new FullDummyParameterIndexHelper { _widths = widths, _offsets = widths.Select((width, attidx) => widths.Take(attidx).Sum()).ToArray() };
        }

        /// <summary>
        /// The index of the level's utility: the one coefficient of a linear attribute for any level,
        /// and -1 for an attribute without utilities (calculated).
        /// </summary>
        public int GetIndex(int attIdx, int levelIdx0Based)
        {
            return _widths[attIdx] == 0 ? -1 : _offsets[attIdx] + Math.Min(levelIdx0Based, _widths[attIdx] - 1);
        }
    }
}
