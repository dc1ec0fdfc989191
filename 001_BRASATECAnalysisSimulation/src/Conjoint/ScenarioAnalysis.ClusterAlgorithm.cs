/*
 * Declares the contract a clustering step inside ScenarioAnalysis must meet: cluster centers, a
 * member-to-group map, empty-group detection and per-group member lookup.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using BRASATEC.Application;
using BRASATEC.Data;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public static partial class ScenarioAnalysis
    {
        internal interface ISimpleClusterAlgorithm
        {
            double[][] Clusters { get; }
            Dictionary<int, int> Membership { get; }
            bool HasEmptyGroup { get; }
            int[] GetMembersOfGroup(int group);
        }
    }
}
