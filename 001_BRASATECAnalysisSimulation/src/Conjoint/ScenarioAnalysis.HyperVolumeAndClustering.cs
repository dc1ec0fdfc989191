/*
 * Scores the rank-1 front of a multi-objective population as a hypervolume and groups numeric
 * records with two clustering algorithms. HyperVolumeCalculator.Compute flips the sign of the cost
 * column, normalizes each objective against minimums and ranges cached on its first call, and
 * hands the rows to HSOAlgorithm, which slices the space one objective at a time and recurses on
 * the rest. SimpleKMeans and SimpleHierarchical share one shape: Create stores the rows and sizes,
 * and Cluster fills Clusters (centroids) and Membership (record index to group). GetMembersOfGroup
 * and HasEmptyGroup read those results, so Cluster must run first. Both clustering classes finish
 * by relabelling groups so that label 0 is the largest group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Analysis.Simulation;
using BRASATEC.Application;
using BRASATEC;
using BRASATEC.Analysis.Simulation.Conjoint;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public static partial class ScenarioAnalysis
    {
        #region HyperVolume Calculator
        internal partial class HyperVolumeCalculator
        {
            #region Hyper Volume Hell

            /// <summary>
            /// Returns the hypervolume of the rank-1 scores in normalized space, where 0 on each
            /// objective is the minimum seen on the first call and 1 its maximum. Later calls reuse
            /// those bounds, so their values can fall below 0 or above 1 and stay on the same scale
            /// as the first call.
            /// </summary>
            public double Compute(List<MultiObjectiveOrganism> population)
            {
                // Each row is one organism's Scores and each column one objective; organisms
                // without an Evaluation or with another rank are left out.
                var matrix = population.Where(o => o.Evaluation != null && o.Evaluation.Rank == 1).Select(x => x.Evaluation.Scores).ToArray();

                // negate all of the cost scores
                if (_costidx > -1)
                {
                    for (var i = 0; i < matrix.Count(); i++)
                    {
                        // Flipping the sign puts low costs at the large end of the column, since
                        // the volume is measured upward from each column's minimum.
                        matrix[i][_costidx] *= -1.0;
                    }
                }

                // Transposed so each row holds one objective across all organisms, letting Min and
                // Max run per objective.
                var frontiermatrix = matrix.Transpose();

                // The bounds are taken only while _mins is null, so the first frontier fixes them
                // for every later call.
                if (_mins == null)
                {
                    _mins = frontiermatrix.Select(a => a.Min()).ToArray();
                    _ranges = frontiermatrix.Select((a, i) => a.Max() - _mins[i]).ToArray();
                    for (var i = 0; i < _ranges.Count(); i++)
                    {
                        // A constant objective would divide by zero; a range of 1 maps its values
                        // to 0 instead.
                        if (_ranges[i] == 0)
                        {
                            _ranges[i] = 1.0;
                        }
                    }
                }

                // With min 2 and range 4, a score of 5 becomes (5 - 2) / 4 = 0.75.
                var normalized = frontiermatrix.Select((a, i) => a.Select(v => (v - _mins[i]) / _ranges[i]).ToArray()).ToArray();

                // Transposed back so HSOAlgorithm again gets one row per organism.
                return HSOAlgorithm.Compute(normalized.Transpose());
            }

            /// <summary>
            /// Measures the union of the boxes spanned between the reference point and each point
            /// by sorting on the first coordinate, cutting the space into slabs between consecutive
            /// values, and multiplying each slab's width by the volume of the remaining coordinates
            /// of the points that cover it.
            /// </summary>
            public static class HSOAlgorithm
            {

                public static double Compute(double[][] points)
                {
                    // Negating puts each normalized point at or below the zero reference, so
                    // refpoint - point gives back the normalized value. Example: (1, 0.5) and
                    // (0.5, 1) become (-1, -0.5) and (-0.5, -1); their boxes cover 0.5 + 0.5 -
                    // 0.25 = 0.75.
                    var negPoints = points.Select(x => x.Select(y => y * -1).ToArray()).ToArray();
                    var refpoint = new double[points.ColumnCount()];
                    return InternalLoop(negPoints, refpoint);
                }

                static double InternalLoop(double[][] points, double[] refpoint)
                {
                    var columns = points.ColumnCount();

                    // In the recursive calls the single column has passed through ExtractPareto,
                    // whose first surviving row holds the smallest value, so this is the largest
                    // extent from the reference.
                    var result = (refpoint[0] - points[0][0]);

                    if (columns > 1)
                    {
                        result = 0;
                        var sorted = SortPoints(points);

                        var p = refpoint;

                        // Tracing the example: sorted is [(-1, -0.5), (-0.5, -1)]. At i = 1, h = 0
                        // - (-0.5) = 0.5 and the front of both rows' last column is [-1], adding
                        // 0.5 × 1. At i = 0, h = -0.5 - (-1) = 0.5 and the front is [-0.5], adding
                        // 0.25 for 0.75.
                        for (var i = points.RowCount() - 1; i >= 0; i--)
                        {
                            var point = sorted[i];
                            // p holds the previous point (the reference at the start), so h is the
                            // width of the slab between this point and the one nearer the
                            // reference; equal first coordinates give h = 0.
                            var h = p[0] - point[0];
                            // Rows 0..i have a first coordinate at or below this one and so cover
                            // the whole slab; dropping the first column and the rows dominated in
                            // the rest leaves a smaller problem.
                            var front = ExtractPareto(ExtractTopRight(sorted, i + 1, columns - 1));
                            // The recursion measures from the fixed reference's trailing
                            // coordinates, not from p.
                            result += h * InternalLoop(front, TakeLast(refpoint, columns - 1));
                            p = point;
                        }
                    }

                    return result;
                }

                /// <summary>
                /// Keeps each row unless some later row is no larger in any coordinate (IsLessThan);
                /// order of the input matters, since only later rows are checked.
                /// </summary>
                private static double[][] ExtractPareto(double[][] points)
                {
                    var pareto = new List<double[]>();
                    for (var i = 0; i < points.RowCount(); i++)
                    {
                        bool dominated = false;
                        for (var j = i + 1; j < points.RowCount(); j++)
                        {
                            if (IsLessThan(points[j], points[i]))
                            {
                                dominated = true;
                                break;
                            }
                        }

                        // A row equal to a later row counts as dominated, so of duplicates only
                        // the last is kept.
                        if (!dominated)
                        {
                            pareto.Add(points[i]);
                        }
                    }

                    return pareto.ToArray();
                }

                private static double[][] SortPoints(double[][] points)
                {
                    // OrderBy is a stable sort, so rows with the same first coordinate keep their
                    // input order.
                    return points.OrderBy(x => x[0]).ToArray();
                }

                private static double[][] ExtractTopRight(double[][] points, int rows, int columns)
                {
                    var extracted = points.AllocateMatrix(rows, columns);
                    var start = points.ColumnCount();
                    for (var i = 0; i < rows; i++)
                    {
                        for (var x = 0; x < columns; x++)
                        {
                            // start - columns + x skips the leading columns: with 3 source columns
                            // and columns = 2, x = 0 and 1 read source columns 1 and 2.
                            extracted[i][x] = points[i][start - columns + x];
                        }
                    }

                    return extracted;
                }

                /// <summary>
                /// True when no coordinate of x is above the one in y, so that x covers y's whole
                /// box.
                /// </summary>
                private static bool IsLessThan(double[] x, double[] y)
                {
                    for (int i = 0; i < x.Length; i++)
                    {
                        if (x[i] > y[i])
                        {
                            return false;
                        }
                    }

                    return true;
                }

                /// <summary>
                /// Returns the last count entries in order; count 0 gives an empty array.
                /// </summary>
                public static double[] TakeLast(double[] vec, int count)
                {
                    var values = new List<double>();
                    for (var j = vec.Count() - count; j < vec.Count(); j++)
                    {
                        values.Add(vec[j]);
                    }
                    return values.ToArray();
                }
            }
            #endregion

        }
        #endregion

        #region K-Means

        /// <summary>
        /// Groups the rows of Data into GroupCount groups by repeated nearest-centroid assignment
        /// and centroid averaging, starting from random centroids inside the data's bounding box.
        /// </summary>
        internal class SimpleKMeans : ISimpleClusterAlgorithm
        {
            /// <summary>
            /// Every read and write takes the lock because Parallel.For assigns records from many
            /// threads; IsDirty records whether any assignment changed since ResetDirty.
            /// </summary>
            private class MembershipHelper
            {
                private readonly object _lockobj = new object();

                private Dictionary<int, int> _membership = new Dictionary<int, int>();

                public bool IsDirty { get; private set; }

                public int this[int idx]
                {
                    get
                    {
                        lock (_lockobj)
                        {
                            if (_membership.ContainsKey(idx))
                            {
                                return _membership[idx];
                            }
                        }

                        // -1 marks a record with no assignment yet.
                        return -1;
                    }
                    set
                    {
                        lock (_lockobj)
                        {
                            // Writing the same group again leaves IsDirty untouched, which is how
                            // Cluster detects convergence.
                            if (!_membership.ContainsKey(idx) || _membership[idx] != value)
                            {
                                IsDirty = true;
                                _membership[idx] = value;
                            }
                        }
                    }
                }

                /// <summary>
                /// Not locked; Cluster calls it only between parallel passes.
                /// </summary>
                public void ResetDirty()
                {
                    IsDirty = false;
                }

                public Dictionary<int, int> ToDictionary()
                {
                    // Returns the underlying dictionary itself, which Cluster exposes as
                    // Membership after the last pass.
                    return _membership;
                }
            }

            private Random _rand;

            private SimpleKMeans()
            { }

            /// <summary>
            /// The caller's Random is used only by RandomCentroid on the calling thread, so the
            /// same seeded instance and data give the same starting centroids.
            /// </summary>
            public static SimpleKMeans Create(double[][] data, int groupcount, Random rand)
            {
                var kmeans = new SimpleKMeans
                {
                    Data = data,
                };

                kmeans.RecordCount = kmeans.Data.RowCount();
                kmeans.VariableCount = kmeans.Data.ColumnCount();
                kmeans.GroupCount = groupcount;
                kmeans._rand = rand;

                return kmeans;
            }

            public double[][] Data { get; private set; }

            public int RecordCount { get; private set; }

            public int VariableCount { get; private set; }

            public int GroupCount { get; private set; }

            public double[][] Clusters { get; private set; }

            public Dictionary<int, int> Membership { get; private set; }

            /// <summary>
            /// Counts distinct labels in Membership, so Cluster must have run; a group no record
            /// landed in lowers the count below GroupCount.
            /// </summary>
            public bool HasEmptyGroup
            {
                get
                {
                    return Membership.Values.Distinct().Count() != GroupCount;
                }
            }

            public void Cluster()
            {
                using (new TraceTimer("k-means"))
                {
                    Clusters = null;
                    Membership = null;

                    // The per-variable minimum and maximum bound where random centroids are drawn;
                    // the scan starts from record 0, so Data needs at least one row.
                    var mins = Data[0].Copy();
                    var maxs = Data[0].Copy();
                    for (var r = 1; r < RecordCount; r++)
                    {
                        for (var c = 0; c < VariableCount; c++)
                        {
                            mins[c] = Math.Min(mins[c], Data[r][c]);
                            maxs[c] = Math.Max(maxs[c], Data[r][c]);
                        }
                    }

                    double[] RandomCentroid()
                    {
                        var centroid = new double[VariableCount];
                        for (var v = 0; v < VariableCount; v++)
                        {
                            // With min 2, max 6 and NextDouble 0.25, the coordinate is 0.25 × 4 +
                            // 2 = 3.
                            centroid[v] = _rand.NextDouble() * (maxs[v] - mins[v]) + mins[v];
                        }
                        return centroid;
                    }

                    var centroids = new double[GroupCount][];
                    for (var g = 0; g < GroupCount; g++)
                    {
                        centroids[g] = RandomCentroid();
                    }

                    // build membership by closest centroid
                    const int maxLoops = 1000;

                    var membership = new MembershipHelper();
                    // update clusters until membership stops changing
                    for (int loopcount = 0; loopcount < maxLoops; loopcount++)
                    {
                        // Cleared at the start of each pass so IsDirty reflects only this pass; on
                        // the first pass every record is new, so at least two passes run.
                        membership.ResetDirty();

                        Parallel.For(0, RecordCount, (r, loopstate) =>
                        {
                            var record = Data[r];
                            var distances = centroids.Select(c => c.EuclideanDistance(record)).ToArray();

                            // assign the member to the closest centroid
                            var mindistance = distances.Min();
                            // Each iteration writes only its own record's entry and only reads the
                            // centroids, so records can be handled in any order.
                            membership[r] = distances.IndexOf(d => d == mindistance);
                        });

                        // Update the centroids
                        var counts = new int[GroupCount];
                        // Centroids are rebuilt as sums, then divided by counts; Parallel.For has
                        // returned by now, so no assignment still reads the old centroids.
                        centroids.InitializeZero();

                        for (var i = 0; i < RecordCount; i++)
                        {
                            var record = Data[i];
                            var g = membership[i];

                            for (int j = 0; j < VariableCount; j++)
                                centroids[g][j] += record[j];

                            counts[g]++;
                        }

                        for (var g = 0; g < GroupCount; g++)
                        {
                            // A group with no members is reseeded at a random point so it can
                            // attract records next pass; if this happens in the final pass,
                            // Clusters keeps that random centroid and HasEmptyGroup is true.
                            if (counts[g] == 0)
                            {
                                centroids[g] = RandomCentroid();
                            }
                            else
                            {
                                for (int v = 0; v < VariableCount; v++)
                                    centroids[g][v] /= counts[g];
                            }
                        }

                        // Convergence is judged by membership, not centroid movement: a pass where
                        // no record changed group ends the loop.
                        if (!membership.IsDirty)
                        {
                            Trace.WriteLine(string.Format("k-means converged after {0} iterations", loopcount + 1));
                            break;
                        }
                    }

                    // After 1000 passes the last assignment and centroids are kept anyway.
                    if (membership.IsDirty)
                    {
                        Trace.WriteLine("k-means did not converge");
                    }

                    Clusters = centroids;
                    Membership = membership.ToDictionary();
                    Relabel();
                }
            }

            public int[] GetMembersOfGroup(int group)
            {
                // Record indices carrying the label, ascending; an unused label gives an empty
                // array.
                return Membership.Where(kv => kv.Value == group).Select(kv => kv.Key).OrderBy(k => k).ToArray();
            }

            /// <summary>
            /// Renumbers groups by descending size, breaking ties by the larger first centroid
            /// coordinate. newgroups[k] is the old label that becomes k: counts [2, 5, 3] give [1,
            /// 2, 0], so old group 1 becomes 0, 2 becomes 1 and 0 becomes 2.
            /// </summary>
            private void Relabel()
            {
                var counts = new int[GroupCount];
                foreach (var i in Membership.Values)
                {
                    counts[i]++;
                }

                var newgroups = counts.Select((x, i) => new SizeIndexPair<int, int>(x, i)).OrderByDescending(x => x.Size).ThenByDescending(x => Clusters[x.Index][0]).Select(x => x.Index).ToArray();
                if (newgroups.SequenceEqual(Enumerable.Range(0, GroupCount)))
                    return;

                Trace.WriteLine("k-means is performing a relabel " + newgroups.FormatString());

                var newClusters = new List<double[]>();

                foreach (var i in newgroups)
                {
                    newClusters.Add(Clusters[i]);
                }

                Clusters = newClusters.ToArray();
                // Array.IndexOf inverts newgroups, mapping each old label to its new position.
                Membership = Membership.ToDictionary(k => k.Key, v => Array.IndexOf(newgroups, v.Value));

            }
        }

        #endregion

        #region Hierarchical

        /// <summary>
        /// Starts with one cluster per record and repeatedly merges the closest pair under complete
        /// linkage until GroupCount clusters remain.
        /// </summary>
        internal class SimpleHierarchical : ISimpleClusterAlgorithm
        {
            /// <summary>
            /// A set of points keyed by record index; ID is the index it was created from and
            /// survives merges in which it is the larger side.
            /// </summary>
            private class HCluster
            {
                private readonly int _veclength;

                private Dictionary<int, double[]> _datapoints = new Dictionary<int, double[]>();

                private HCluster(int veclength)
                {
                    _veclength = veclength;
                }

                public static HCluster Create(int id, double[] datapoint)
                {
                    return new HCluster(datapoint.Length)
                    {
                        ID = id,
                        _datapoints = { [id] = datapoint }
                    };
                }

                public int ID { get; private set; }

                public IEnumerable<double[]> DataPoints { get { return _datapoints.Values; } }

                public IEnumerable<int> Members { get { return _datapoints.Keys; } }

                public int DataPointCount { get { return _datapoints.Count(); } }

                /// <summary>
                /// Recomputed on each read as the mean of the member points.
                /// </summary>
                public double[] Centroid
                {
                    get
                    {
                        var centroid = new double[_veclength];

                        foreach (var arr in _datapoints.Values)
                        {
                            for (int i = 0; i < _veclength; i++)
                            {
                                centroid[i] += arr[i];
                            }
                        }

                        for (int i = 0; i < _veclength; i++)
                        {
                            centroid[i] = centroid[i] / _datapoints.Count();
                        }

                        return centroid;
                    }
                }

                /// <summary>
                /// Moves the smaller cluster's points into the larger one (the first on a size
                /// tie), which is changed in place and returned with the smaller one's ID as dead.
                /// Each record sits in one cluster, so Add meets no duplicate key.
                /// </summary>
                public static (HCluster result, int deadID) Merge(HCluster first, HCluster second)
                {
                    HCluster bigger = first;
                    HCluster smaller = second;
                    if (second.DataPointCount > first.DataPointCount)
                    {
                        bigger = second;
                        smaller = first;
                    }

                    foreach (var kv in smaller._datapoints)
                    {
                        bigger._datapoints.Add(kv.Key, kv.Value);
                    }

                    return (bigger, smaller.ID);
                }

                public static double ComputeDistanceCompleteLinkage(HCluster first, HCluster second)
                {
                    // Complete linkage: the farthest pair of members sets the distance between the
                    // two clusters.
                    double maxdistance = double.MinValue;
                    foreach (var arr1 in first.DataPoints)
                    {
                        foreach (var arr2 in second.DataPoints)
                        {
                            maxdistance = Math.Max(maxdistance, arr1.SquaredDistance(arr2));
                        }
                    }
                    return maxdistance;
                }

            }

            /// <summary>
            /// Stores no distances: it tracks only the living cluster IDs and the smallest distance
            /// passed to Set since the last PopMinimumDistance, which is why Cluster resends every
            /// pair after each merge.
            /// </summary>
            private class DistanceMatrix
            {
                private double _mindistance = double.MaxValue;

                private int _minfirst = -1;

                private int _minsecond = -1;

                private readonly object _lockobj = new object();

                private SortedSet<int> _livingclusters = new SortedSet<int>();

                public void Set(int a, int b, double distance)
                {
                    // Set runs inside Parallel.ForEach, so both updates happen under the lock;
                    // with equal distances the call that takes the lock first wins, so the merge
                    // order on ties can vary between runs.
                    lock (_lockobj)
                    {
                        _livingclusters.Add(a);
                        _livingclusters.Add(b);

                        if (distance < _mindistance)
                        {
                            _mindistance = distance;
                            _minfirst = a;
                            _minsecond = b;
                        }
                    }
                }

                public void Remove(int deadcluster)
                {
                    _livingclusters.Remove(deadcluster);
                }

                public (int first, int second, double distance) PopMinimumDistance()
                {
                    var result = _mindistance;
                    // Resetting to MaxValue lets the next round of Set calls find a new minimum;
                    // _minfirst and _minsecond keep their values until replaced.
                    _mindistance = double.MaxValue;
                    return (_minfirst, _minsecond, result);
                }

                /// <summary>
                /// Yields every pair of living clusters once, smaller ID first: pairs with cluster,
                /// then pairs among the others. Living {0, 2, 5} with cluster 2 gives (0, 2), (2,
                /// 5), (0, 5).
                /// </summary>
                public IEnumerable<(int xidx, int yidx)> GetMatchingPairs(int cluster)
                {
                    var others = _livingclusters.Except(new[] { cluster }).ToArray();

                    foreach (var x in others)
                    {
                        yield return cluster < x ? (cluster, x) : (x, cluster);
                    }

                    for (var i = 0; i < others.Length - 1; i++)
                    {
                        for (var j = i + 1; j < others.Length; j++)
                        {
                            yield return (others[i], others[j]);
                        }
                    }
                }
            }

            private SimpleHierarchical()
            { }

            public static SimpleHierarchical Create(double[][] data, int groupcount)
            {
                var hierarchical = new SimpleHierarchical
                {
                    Data = data,
                };

                hierarchical.RecordCount = hierarchical.Data.RowCount();
                hierarchical.VariableCount = hierarchical.Data.ColumnCount();
                hierarchical.GroupCount = groupcount;

                return hierarchical;
            }

            public double[][] Data { get; private set; }

            public int RecordCount { get; private set; }

            public int VariableCount { get; private set; }

            public int GroupCount { get; private set; }

            public double[][] Clusters { get; private set; }

            public Dictionary<int, int> Membership { get; private set; }

            public bool HasEmptyGroup
            {
                get
                {
                    return Membership.Values.Distinct().Count() != GroupCount;
                }
            }

            public void Cluster()
            {
                using (new TraceTimer("Hierarchical"))
                {
                    var clusters = new Dictionary<int, HCluster>();
                    // Setup initial condition
                    for (var i = 0; i < RecordCount; i++)
                    {
                        // Keys are record indices, matching each HCluster's ID.
                        clusters[i] = HCluster.Create(i, Data[i]);
                    }

                    var distances = new DistanceMatrix();
                    // All initial pair distances go through Set, leaving the closest pair ready
                    // for the first pop.
                    for (var i = 0; i < RecordCount - 1; i++)
                    {
                        for (var j = i + 1; j < RecordCount; j++)
                        {
                            distances.Set(i, j, Data[i].SquaredDistance(Data[j]));
                        }
                    }

                    while (clusters.Count() > GroupCount)
                    {
                        // Every living pair is resent after each merge, so the popped pair is the
                        // closest pair overall.
                        var (first, second, distance) = distances.PopMinimumDistance();
                        Trace.Write($"Merging {clusters.Count()}  {first}[{clusters[first].Members.ToArray().FormatString()}]+{second}[{clusters[second].Members.ToArray().FormatString()}]  {distance}");
                        var (merged, deadID) = HCluster.Merge(clusters[first], clusters[second]);

                        // Remove the absorbed cluster from the list and store the merged one
                        clusters.Remove(deadID);
                        // merged.ID is one of the two popped keys, so this overwrites the
                        // survivor's entry with the enlarged cluster.
                        clusters[merged.ID] = merged;

                        // Dropping the dead ID first keeps it out of the recomputed pairs.
                        distances.Remove(deadID);

                        // Materialized before the parallel loop because the iterator enumerates
                        // _livingclusters, which Set adds to.
                        var updates = distances.GetMatchingPairs(merged.ID).ToArray();
                        Parallel.ForEach(updates, (p, loopstate) =>
                        {
                            distances.Set(p.xidx, p.yidx, HCluster.ComputeDistanceCompleteLinkage(clusters[p.xidx], clusters[p.yidx]));
                        });

                        Trace.WriteLine($"  {updates.Count()}");
                    }

                    var clustersarray = clusters.Select(c => c.Value).ToArray();

                    Clusters = new double[GroupCount][];
                    Membership = new Dictionary<int, int>();

                    for (var i = 0; i < GroupCount; i++)
                    {
                        // Labels follow the dictionary's enumeration order until Relabel reorders
                        // them; each record of the i-th cluster gets label i.
                        Clusters[i] = clustersarray[i].Centroid;
                        foreach (var j in clustersarray[i].Members)
                        {
                            Membership[j] = i;
                        }
                    }

                    Relabel();
                }
            }

            public int[] GetMembersOfGroup(int group)
            {
                return Membership.Where(kv => kv.Value == group).Select(kv => kv.Key).OrderBy(k => k).ToArray();
            }

            /// <summary>
            /// Same renumbering as SimpleKMeans.Relabel; Clusters and Membership are reordered
            /// together so each centroid stays with its members.
            /// </summary>
            private void Relabel()
            {
                var counts = new int[GroupCount];
                foreach (var i in Membership.Values)
                {
                    counts[i]++;
                }

                var newgroups = counts.Select((x, i) => new SizeIndexPair<int, int>(x, i)).OrderByDescending(x => x.Size).ThenByDescending(x => Clusters[x.Index][0]).Select(x => x.Index).ToArray();
                if (newgroups.SequenceEqual(Enumerable.Range(0, GroupCount)))
                    return;

                Trace.WriteLine("hierarchical is performing a relabel " + newgroups.FormatString());

                var newClusters = new List<double[]>();

                foreach (var i in newgroups)
                {
                    newClusters.Add(Clusters[i]);
                }

                Clusters = newClusters.ToArray();
                Membership = Membership.ToDictionary(k => k.Key, v => Array.IndexOf(newgroups, v.Value));

            }
        }

        #endregion
    }
}
