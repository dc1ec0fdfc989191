/*
 * Builds weighted average utility reports, one UtilityConvert per segment label. Each respondent's
 * utilities are added, with that respondent's weight, to every segment the respondent belongs to.
 * Missing segmentation or weighting providers fall back to defaults. When a parent attribute table
 * is given, the attribute model is that table merged with the utilities' own model.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BRASATEC;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public class AverageUtilityReportInfo
    {
        private Dictionary<string, UtilityConvert> _segments = new Dictionary<string, UtilityConvert>();
        public IEnumerable<string> SegmentLabels
        {
            get { return _segments.Keys; }
        }

        public IDictionary<string, UtilityConvert> SegmentedUtilityReports
        {
            get { return _segments; }
        }

        /// <summary>
        /// A private constructor means instances come only from Create.
        /// </summary>
        private AverageUtilityReportInfo() { }
        public static AverageUtilityReportInfo Create(IIndividualUtilities utilities, IAttributeInfo parentattinfo = null, ISegmentationProvider segments = null, IRespondentWeightingProvider weighting = null)
        {
            segments = segments ?? new DefaultSegmentProvider();
            weighting = weighting ?? new DefaultRespondentWeightingProvider();

            AverageUtilityReportInfo report = new AverageUtilityReportInfo();
            IAttributeModel attmodel = null;
            if (parentattinfo == null)
                attmodel = utilities.GetAttributeModel();
            else
                attmodel = parentattinfo.MergeModels(utilities.GetAttributeModel());

            // Labels are captured once in an array, so position s in the GetRespSegments result
            // lines up with segmentlabels[s].
            var segmentlabels = segments.SegmentLabels.ToArray();
            foreach (var s in segmentlabels) 
            {
                report._segments[s] = UtilityConvert.Create(attmodel, utilities.ContainsNoneParameter);
            }

            for (int resp = 0; resp < utilities.RespondentCount; resp++)
            {
                UtilityRecord rec = utilities.GetRespondent(resp);

                // respwt starts at 1 and is passed by ref, so it keeps 1 unless the provider
                // assigns a value.
                double respwt = 1;
                //special case - when UtilityFile has a UtilityRunResponse set -- use it.  Failing that, try the weighting provider, or simply use 1.
                if (weighting is UtilityRunRespondentWeighting)
                {
                    respwt = rec.Weight;
                }
                else
                {
                    weighting.GetWeight(rec.ID, ref respwt);
                }

                // Zero weights pass this check, but one negative weight aborts the whole report.
                if (respwt < 0)
                    throw new Exception(string.Format("Respondent '{0}' has a weight less than zero ({1}).  Negative weights are not allowed.", rec.ID, respwt));

                var segs = segments.GetRespSegments(rec.ID);
                // A respondent flagged in several segments adds to each of them, and one flagged
                // in none adds to no report.
                for (int s = 0; s < segmentlabels.Length; s++)
                {
                    if (segs[s])
                        report._segments[segmentlabels[s]].AddRecord(rec.Utilities, respwt);
                }
            }

            return report;
        }
    }
}
