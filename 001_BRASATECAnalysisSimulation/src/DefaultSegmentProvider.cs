/*
 * Supplies a one-segment segmentation in which each respondent falls only in the total column;
 * SegmentationProvider.Create returns it when no demographics are selected.
 */
using System.Collections.Generic;

namespace BRASATEC.Analysis.Simulation
{
    /// <summary>
    /// Returns the default segmentation.
    /// </summary>
    internal class DefaultSegmentProvider : ISegmentationProvider
    {
        public int SegmentCount
        {
            get { return 1; }
        }

        public IEnumerable<string> SegmentLabels
        {
            get { return new string[] { SegmentationProviderConstants.TotalColumnLabel }; }
        }

        /// <summary>
        /// The id is ignored, and the one-element array matches SegmentCount of 1 and marks the
        /// total segment.
        /// </summary>
        public bool[] GetRespSegments(string id)
        {
            return new bool[] { true };
        }
    }
}
