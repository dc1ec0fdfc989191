/*
 * Reports the segment count and labels, and gives a bool array of segment membership for each
 * respondent ID.
 */
namespace BRASATEC.Analysis.Simulation
{

    public interface ISegmentationProvider
    {
        int SegmentCount { get; }

        System.Collections.Generic.IEnumerable<string> SegmentLabels { get; }



        bool[] GetRespSegments(string id);
    }

}
