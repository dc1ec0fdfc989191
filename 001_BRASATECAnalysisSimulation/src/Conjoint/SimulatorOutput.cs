/*
 * Collects the result of one simulation run: a success flag with error message, warnings, summary
 * values, shares per segment and, when added, per-respondent results. Instances come only from
 * Create or Fail because the constructor is private; Fail sets Success to false and stores the
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BRASATEC.Analysis.Simulation.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    internal class SimulatorOutput : IDisposable
    {
        public bool Success { get; private set; } = true;

        private List<string> _warnings = new List<string>();

        private Dictionary<string, SimulationShareInfo> _shares = new Dictionary<string, SimulationShareInfo>();

        private SimulatorOutput()
        { }

        public static SimulatorOutput Create()
        {
            return new SimulatorOutput();
        }

        public static SimulatorOutput Fail(string error)
        {
            return new SimulatorOutput()
            {
                Success = false,
                ErrorMessage = error
            };
        }

        public string ErrorMessage { get; set; }

        public IEnumerable<string> Warnings => this._warnings;

        public void AddWarning(string warning)
        {
            // Null or empty warnings are dropped.
            if (!string.IsNullOrEmpty(warning))
            {
                this._warnings.Add(warning);
            }
        }


        public Dictionary<string, object> SummaryInfo { get; set; }

        public IDictionary<string, SimulationShareInfo> SharesBySegment => this._shares;

        public void AddShares(string segment, SimulationShareInfo shareinfo)
        {
            // Indexer assignment, so a segment name seen again replaces its earlier shares.
            this._shares[segment] = shareinfo;
        }

        // set internally when we run a simulation with individual results
        public ProtocolBufferList<IndividualShareInfo> IndividualResults { get; private set; }
        public Dictionary<int, int> IndividualIndices { get; private set; }
        /// <summary>
        /// IndividualIndices maps idx to the entry's position in IndividualResults: idx 7 then 3
        /// map 7→0 and 3→1. Dictionary.Add throws on a repeated idx before the result is stored.
        /// </summary>
        public void AddIndividual(int idx, string id, bool[] segmentmembership, double[] shares)
        {
            // Both collections are created together on the first individual, so they stay null
            // when no individuals are added.
            if(IndividualResults == null)
            {
                IndividualResults = new ProtocolBufferList<IndividualShareInfo>();
                IndividualIndices = new Dictionary<int, int>();
            }
            // id is included in result
            this.IndividualIndices.Add(idx, this.IndividualIndices.Count);
            this.IndividualResults.Add(new IndividualShareInfo { ID = id, SegmentMembership = segmentmembership, Shares = shares });
        }

        /// <summary>
        /// Dispose does nothing, so a using block around an instance releases nothing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
