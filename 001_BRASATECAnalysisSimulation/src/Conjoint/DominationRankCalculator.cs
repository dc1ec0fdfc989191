/*
 * Assigns each organism a 1-based non-domination rank, keyed by its ID, from its objective scores,
 * using one of two methods. CalculateParetoStyle repeatedly finds the organisms that no other
 * remaining organism dominates, gives them the current rank and removes them until none are left.
 * CalculateBBOSStyle passes the work to the nested BBOS class. BBOS uses MergeSort to order
 * organism indices by each objective, then walks those orders from the largest score down and
 * places each organism by searching a per-objective, size-balanced tree of rank nodes. Larger
 * scores are better on every objective except Cost, where a smaller score is better.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using BRASATEC;
using BRASATEC.Application;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    internal static class DominationRankCalculator
    {
        /// <summary>
        /// Returns 1 when y dominates x and 0 otherwise, so adding it up over every other organism
        /// gives the number of organisms that dominate x.
        /// </summary>
        private delegate int IsDominatedHandler(IDominationRankObjectivesProvider x, IDominationRankObjectivesProvider y, ObjectiveFunction[] objectives);
        /// <summary>
        /// Ranks start at 1 and each front gets the next number. Example with two larger-is-better
        /// objectives: P(3,3), Q(2,2), R(3,1); P dominates both Q and R, so P gets 1. In the next
        /// round neither Q nor R dominates the other, so both get 2. Organisms that share an ID are
        /// never compared with each other and end up under one key.
        /// </summary>
        public static Dictionary<string, int> CalculateParetoStyle(IEnumerable<IDominationRankObjectivesProvider> collection, ObjectiveFunction[] objectives)
        {
            var retval = new Dictionary<string, int>();
            var lockobj = new object();
            // A private list, so the RemoveAll below shrinks only this working set and not the
            // caller's sequence.
            List<IDominationRankObjectivesProvider> internalcollection = collection.ToList();
            int rank = 1;
            IsDominatedHandler isdominated = IsDominated;
            // With Cost among the objectives, the test that treats a lower cost as better is used;
            // otherwise every objective is compared as larger-is-better.
            if (objectives.Contains(ObjectiveFunction.Cost)) isdominated = IsDominatedWithCost;
            while(internalcollection.Count() > 0)
            {
                Trace.WriteLine(String.Format("Beginning search for rank {0} with {1} organisms", rank, internalcollection.Count()));
                TraceTimer algorithmtimer = new TraceTimer(String.Format("Rank {0} timer", rank));
                List<string> undominated = new List<string>();
                // Each organism is checked in parallel against the whole remaining list. The list
                // is only read here and is changed only after the loop ends, while the shared
                // undominated list is guarded by lockobj.
                Parallel.ForEach(internalcollection,x =>
                {
                    int dominanceByOthers = 0;
                    foreach(IDominationRankObjectivesProvider y in internalcollection)
                    {
                        // Comparing by ID skips the organism itself, and also any other entry
                        // carrying the same ID.
                        if (x.ID != y.ID)
                        {
                            dominanceByOthers += isdominated(x, y, objectives);
                        }
                    }
                    // A count of zero means nothing left dominates x, so it belongs to the current
                    // front.
                    if (dominanceByOthers == 0)
                    {
                        lock (lockobj)
                        {
                            undominated.Add(x.ID);
                        }
                    }
                });
                if (undominated.Count() > 0)
                {
                    Trace.WriteLine(String.Format("Found {0} undominated organisms", undominated.Count()));
                    foreach(string undominatedID in undominated)
                    {
                        retval[undominatedID] = rank;
                    }
                    ++rank;
                    // The front is removed only after its ranks are stored, so the next round
                    // looks for the following front among what remains.
                    internalcollection.RemoveAll(x => undominated.Contains(x.ID));
                }
                else
                {
                    // When a round finds no undominated organism, every remaining one shares the
                    // current rank and the loop ends.
                    foreach(IDominationRankObjectivesProvider lastorganism in internalcollection)
                    {
                        retval[lastorganism.ID] = rank;
                    }
                    break;
                }
                algorithmtimer.Finish();
            }
            Trace.WriteLine("Finished domination rank calculation");
            return retval;
        }
        public static Dictionary<string,int> CalculateBBOSStyle(IEnumerable<IDominationRankObjectivesProvider> collection, ObjectiveFunction[] objectives)
        {
            return new BBOS().Compute(collection, objectives);
        }
        /// <summary>
        /// Cost-aware domination test: y dominates x when its cost is no higher, every other score
        /// is no lower, and at least one score differs. Example with [Value, Cost], x = (5, 10), y
        /// = (5, 8): the value ties, y's cost is not above 10, and the costs differ, so the result
        /// is 1.
        /// </summary>
        private static int IsDominatedWithCost(IDominationRankObjectivesProvider x, IDominationRankObjectivesProvider y, ObjectiveFunction[] objectives)
        {
            bool identicalobjectives = true;
            for (int objindex = 0; objindex < objectives.Length; ++objindex)
            {
                if (objectives[objindex] == ObjectiveFunction.Cost)
                {
                    // A higher cost in y means y cannot dominate x, so the test stops early.
                    if (y.ObjectiveScores[objindex] > x.ObjectiveScores[objindex]) return 0;
                }
                else
                {
                    if (y.ObjectiveScores[objindex] < x.ObjectiveScores[objindex]) return 0;
                }
                identicalobjectives &= (y.ObjectiveScores[objindex] == x.ObjectiveScores[objindex]);
            }
            // Identical score vectors never dominate each other, so duplicates land in the same
            // front.
            if (identicalobjectives) return 0;
            return 1;
        }
        /// <summary>
        /// Same test with every objective treated as larger-is-better: returns 1 only when y is at
        /// least x everywhere and strictly greater somewhere.
        /// </summary>
        private static int IsDominated(IDominationRankObjectivesProvider x, IDominationRankObjectivesProvider y, ObjectiveFunction[] objectives)
        {
            bool identicalobjectives = true;
            for (int objindex = 0; objindex < objectives.Length; ++objindex)
            {
                if (y.ObjectiveScores[objindex] < x.ObjectiveScores[objindex]) return 0;
                identicalobjectives &= (y.ObjectiveScores[objindex] == x.ObjectiveScores[objindex]);
            }
            if (identicalobjectives) return 0;
            return 1;
        }
        /// <summary>
        /// Per-call state for one bounded dominance level sort. CalculateBBOSStyle creates a fresh
        /// instance each time, and the fields below are shared by Compute, BoundedSort, Rebalance
        /// and the rotations for that run.
        /// </summary>
        private class BBOS
        {
            // If cost is included, invert costs and run as maximization
            // Perform mergesort for each objective ascending.
            // Store results into a 2D array 
            // Calculate lexicographical ordering (faster for later algorithms)
            private IDominationRankObjectivesProvider[] _population;
            private ObjectiveFunction[] _objectives;
            // Dictionary with values as their assigned rank
            private Dictionary<string, int> _ranks = new Dictionary<string, int>();
            private MergeSort _mergesort = new MergeSort();
            private int _populationcount;
            private int _objectivecount;
            private int[] _lexicographicalorder;
            /// <summary>
            /// Rebalance rotates a subtree when one side holds fewer than alpha times the organisms
            /// of the other side, that is under 20 percent.
            /// </summary>
            private readonly double _alpha = .2;
            /// <summary>
            /// Root of each objective's rank tree; it changes when a rotation reaches the top, and
            /// every search in BoundedSort starts here.
            /// </summary>
            private BoundedBinaryTree[] _treehead;
            /// <summary>
            /// Scratch values for Rebalance: subtree sizes of the grandchildren moved by a rotation
            /// and the recomputed sizes of the rotated nodes.
            /// </summary>
            private int _t2;
            private int _t3;
            private int _t4;
            private int _sizeA2;
            private int _sizeB2;
            private int _left_size;
            private int _right_size;
            /// <summary>
            /// Set when Rebalance rotates, which is what makes it go on to the parent.
            /// </summary>
            private bool _flipbit;
            /// <summary>
            /// Comparison tallies gathered from the sorts and the dominance tests; the ranks do not
            /// depend on them.
            /// </summary>
            private double _comparison;
            private double _comparison_rank;
            public BBOS()
            {}
            /// <summary>
            /// Returns ranks keyed by organism ID. Larger-is-better is assumed throughout, so a
            /// Cost objective is handled by negating that score on new SimpleObjectiveScoresInfo
            /// entries. For example, costs 10 and 8 become -10 and -8, and the cheaper one now has
            /// the larger score.
            /// </summary>
            public Dictionary<string,int> Compute(IEnumerable<IDominationRankObjectivesProvider> population, ObjectiveFunction[] objectives)
            {
                if (objectives.Contains(ObjectiveFunction.Cost))
                {
                    // Only the one index costidx is negated.
                    int costidx = objectives.IndexOf(x => x == ObjectiveFunction.Cost);
                    var array = population.AsArray();
                    _population = new IDominationRankObjectivesProvider[population.Count()];
                    for (int popidx = 0; popidx < population.Count(); ++popidx)
                    {
                        _population[popidx] = new SimpleObjectiveScoresInfo { ID = array[popidx].ID, ObjectiveScores = array[popidx].ObjectiveScores.Copy() };
                        _population[popidx].ObjectiveScores[costidx] *= -1.0;
                    }
                }
                else
                {
                    // Without Cost, the array from AsArray is used as is, and its scores are only
                    // read by the code below.
                    _population = population.AsArray();
                }

                _objectives = objectives;
                _populationcount = population.Count();
                _objectivecount = objectives.Count();
                // Initialize must precede BoundedSort, which sets Ranks and starts the sorts that
                // read the population passed here.
                _mergesort.Initialize(_population, objectives);
                _lexicographicalorder = new int[_populationcount];
                BoundedSort();
                // BoundedSort stores 0-based ranks; adding 1 matches the 1-based ranks of
                // CalculateParetoStyle.
                return _ranks.ToDictionary(k => k.Key, v => v.Value + 1);
            }
            /// <summary>
            /// Bounded Dominance Level Sort Algorithm
            /// </summary>
            private void BoundedSort()
            {
                // An empty population has no rank nodes to build and leaves _ranks empty.
                if (_populationcount == 0) return;
                // List of booleans initialized to all false
                bool[] examined = new bool[_populationcount];
                // Store pointers to nodes for objectives
                // 2D Array, objectives by organisms
                BoundedBinaryTree[,] objectiveNodes = new BoundedBinaryTree[_objectivecount, _populationcount];
                // Sorted organism indices
                // 2D Array, organisms by objectives
                int[,] ranks = new int[_populationcount, _objectivecount];
                // Initialize objective trees
                _treehead = new BoundedBinaryTree[_objectivecount];
                // One counter per objective, starting at 0 and lowered each time that objective's
                // column is the first to reach an organism in the forward scan below. The most
                // negative counter belongs to the column that reached the most organisms first.
                List<double> minranks = new List<double>(new double[_objectivecount]);
                // Objective indices 0 to count-1, later ordered by SortBest using minranks.
                int[] bestoverallrank = new int[_objectivecount];
                // Each objective gets a chain of empty rank nodes: rank 0 at the root, and each
                // next rank as the RightNode of the one before. An in-order walk therefore lists
                // ranks ascending, and a node's left side holds lower ranks. Rank is not changed
                // after this, so objectiveNodes[obj, r] stays the node for rank r however
                // rotations reshape the tree.
                for (int obj = 0; obj < _objectivecount; ++obj)
                {
                    _treehead[obj] = new BoundedBinaryTree { Data = new LinkedList() };
                    objectiveNodes[obj, 0] = _treehead[obj];
                    objectiveNodes[obj, 0].Rank = 0;
                    // Create dummy nodes for all organisms
                    for (int ob = 1; ob < _populationcount; ++ob)
                    {
                        // Identity order before sorting; row 0 stays 0 from the array's default.
                        ranks[ob, obj] = ob;
                        objectiveNodes[obj, ob] = new BoundedBinaryTree();
                        objectiveNodes[obj, ob - 1].RightNode = objectiveNodes[obj, ob];
                        objectiveNodes[obj, ob].Parent = objectiveNodes[obj, ob - 1];
                        objectiveNodes[obj, ob].Data = new LinkedList();
                        objectiveNodes[obj, ob].Rank = ob;
                    }
                    bestoverallrank[obj] = obj;
                }
                // Highest rank used so far in each objective's tree; it starts at 0 and grows by
                // one only when an organism is dominated at that rank.
                int[] maxrank = new int[_objectivecount];
                // The same array object is handed over and sorted in place. Afterwards ranks[p,
                // obj] is the organism at position p when sorted ascending by objective obj.
                _mergesort.Ranks = ranks;
                SortPopulationByObjectives();
                int organismnumber = 0;
                // Walks the sorted positions row by row, across all objectives, until every
                // organism has been reached once, so organismnumber ends at the population count.
                for (int ob = 0; ob < _populationcount; ++ob)
                {
                    for (int obj = 0; obj < _objectivecount; ++obj)
                    {
                        int organismindex = ranks[ob, obj];

                        if (!examined[organismindex])
                        {
                            organismnumber++;
                            // First organism to reference this organism
                            examined[organismindex] = true;
                            minranks[obj]--;
                        }
                    }
                    if (organismnumber == _populationcount) break;
                }
                // Cleared so that, in the placement pass, examined means the organism already has
                // a rank.
                for (int ob = 0; ob < _populationcount; ++ob)
                {
                    examined[ob] = false;
                }
                // Setting BestRank also replaces the sorter's helper array with one sized for
                // objective indices, so this has to come after the population sorts above.
                _mergesort.SetMinRanks(minranks);
                _mergesort.BestRank = bestoverallrank;
                _mergesort.SortBest(0, _objectivecount-1);
                bestoverallrank = _mergesort.BestRank;
                // Placement pass: rows run from the largest scores down, visiting each objective's
                // column in turn. Example, organisms 0(1,5), 1(2,2), 2(3,3): the sorted columns
                // are [0,1,2] and [1,2,0]. Row 2 puts organism 2 at rank 0 of tree 0 and organism
                // 0 at rank 0 of tree 1. In row 1, organism 1 is dominated by 2 at rank 0, which
                // is maxrank, so it opens rank 1. Organism 2, already ranked, is added to tree 1's
                // rank 0. Row 0 only adds known organisms. Compute then returns 1, 2, 1.
                for (int ob = organismnumber - 1; ob >= 0; --ob)
                {
                    for (int obj = 0; obj < _objectivecount; ++obj)
                    {
                        int organismindex = ranks[ob, obj];
                        // An organism already ranked through another column keeps its rank. It is
                        // only added to this objective's node for that rank, so later organisms
                        // searching this tree are tested against it.
                        if (examined[organismindex])
                        {
                            {
                                // Organism already looked at before for a more important objective
                                // Get the organism's rank
                                objectiveNodes[obj, _ranks[_population[organismindex].ID]].Data.AddStart(organismindex);
                                objectiveNodes[obj, _ranks[_population[organismindex].ID]].Size++;
                                // Update max rank if the new one is higher
                                if (_ranks[_population[organismindex].ID] > maxrank[obj])
                                    maxrank[obj] = _ranks[_population[organismindex].ID];
                                // Adjust the rank of all dominant parent nodes
                                for (var ptr = objectiveNodes[obj, _ranks[_population[organismindex].ID]].Parent; ptr != null; ptr = ptr.Parent)
                                {
                                    ptr.Size++;
                                }
                                continue;
                            }
                        }

                        // First meeting: the rank is found by searching this objective's tree from
                        // its root.
                        examined[organismindex] = true;
                        // Set node to the root node
                        var node = _treehead[obj];
                        // Binary search over ranks. If nobody stored at a node's rank dominates
                        // the organism, a lower rank to the left is tried; if someone does, a
                        // higher rank to the right is tried, until no further child exists in that
                        // direction.
                        while (true)
                        {
                            // Check if the organism dominates anything on current node rank
                            bool dominated = false;
                            for (var currentdata = node.Data.Start; currentdata != null; currentdata = currentdata.Link)
                            {
                                if (Dominates(currentdata.Data, organismindex))
                                {
                                    dominated = true;
                                    break;
                                }
                            }
                            // If not, this organism belongs to the current rank
                            if (!dominated) // New organism
                            {
                                // No lower rank left to try, so the organism takes this node's
                                // rank.
                                if (node.LeftNode == null)
                                {

                                    _ranks[_population[organismindex].ID] = node.Rank;

                                    node.Data.AddStart(organismindex);
                                    // Adjust the size of all other dominant parent ranks
                                    for (var ptr = node; ptr != null; ptr = ptr.Parent)
                                    {
                                        ptr.Size++;
                                    }
                                    // Rebalancing starts only after more than three ranks exist,
                                    // and only when the node has a grandparent.
                                    if (maxrank[obj] > 2)
                                    {
                                        if(node.Parent != null)
                                        if(node.Parent.Parent != null)
                                            Rebalance(node.Parent.Parent, obj);
                                    }
                                    break;
                                }
                                else
                                {
                                    node = node.LeftNode;
                                }
                            }
                            else
                            {
                                // Dominated here, but higher ranks are already in use, so the
                                // search moves right.
                                if (node.Rank < maxrank[obj])
                                {
                                    // Move on
                                    if (node.RightNode == null)
                                    {
                                        // No node to the right: the organism goes one rank above
                                        // this node, into the rank node looked up by number rather
                                        // than through the tree.
                                        _ranks[_population[organismindex].ID] = node.Rank + 1;
                                        objectiveNodes[obj, _ranks[_population[organismindex].ID]].Data.AddStart(organismindex);
                                        // Adjust the rank of all dominant parent nodes
                                        for (var ptr = objectiveNodes[obj, _ranks[_population[organismindex].ID]]; ptr != null; ptr = ptr.Parent)
                                        {
                                            ptr.Size++;
                                        }
                                        if (maxrank[obj] > 2)
                                        if (node.Parent != null)
                                            Rebalance(node.Parent, obj);
                                        break;
                                    }
                                    node = node.RightNode;
                                }
                                else
                                {
                                    // Dominated at the highest rank in use, so a new rank one
                                    // above it is opened for this organism.
                                    maxrank[obj]++;
                                    _ranks[_population[organismindex].ID] = maxrank[obj];
                                    objectiveNodes[obj, _ranks[_population[organismindex].ID]].Data.AddStart(organismindex);
                                    objectiveNodes[obj, _ranks[_population[organismindex].ID]].Size++;
                                    for (var ptr = node; ptr != null; ptr = ptr.Parent)
                                    {
                                        ptr.Size++;
                                    }
                                    if (maxrank[obj] > 2)
                                    if (node.Parent != null)
                                        Rebalance(node.Parent, obj);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Size-balance check for the subtree at headnode. When one side's Size is under _alpha
            /// times the other's, a single or double rotation moves weight to the light side, and
            /// the rotated nodes' sizes are recomputed first. Example: left 1 and right 9 give 1
            /// &lt; 1.8, so it rotates left.
            /// </summary>
            private void Rebalance(BoundedBinaryTree headnode, int obj)
            {
                _flipbit = false;
                if (headnode.RightNode == null) { _right_size = 0; }
                else                            {   _right_size = headnode.RightNode.Size; }
                if (headnode.LeftNode == null)  { _left_size = 0; }
                else                            { _left_size = headnode.LeftNode.Size; }

                // Left side too light: rotate to the left, using a double rotation when the right
                // child has a left child.
                if (_left_size < _alpha * _right_size)
                {
                    if (headnode.RightNode.LeftNode != null)
                    {
                        if (headnode.RightNode.LeftNode.LeftNode == null) { _t3 = 0; } 
                            else { _t3 = headnode.RightNode.LeftNode.LeftNode.Size; }

                        if (headnode.RightNode.LeftNode.RightNode == null){ _t4 = 0; }
                            else { _t4 = headnode.RightNode.LeftNode.RightNode.Size; }

                        // New sizes: headnode keeps its left side plus _t3, and the right child
                        // keeps its right side plus _t4. The middle grandchild, which becomes the
                        // subtree root, gets the total the headnode had before.
                        _sizeA2 = _t3 + headnode.Size - headnode.RightNode.Size; 
                        _sizeB2 = _t4 + headnode.RightNode.Size - headnode.RightNode.LeftNode.Size;
                        headnode.Size = _sizeA2; 
                        headnode.RightNode.Size = _sizeB2; 
                        headnode.RightNode.LeftNode.Size = _sizeA2 + _sizeB2 + headnode.RightNode.LeftNode.Size - (_t3 + _t4);
                        headnode = DoubleRightLeftRotation(headnode);
                        _flipbit = true;
                    }
                    else
                    {
                        if (headnode.RightNode.LeftNode == null) { _t2 = 0; }
                        else { _t2 = headnode.RightNode.LeftNode.Size; }
                        // Example: headnode Size 10 with right child Size 9 and no grandchild
                        // between them gives _sizeA2 = 10 + 0 - 9 = 1 for the old head. The right
                        // child gets 9 + 1 - 0 = 10 and becomes the subtree root.
                        _sizeA2 = headnode.Size + _t2 - headnode.RightNode.Size;
                        headnode.Size = _sizeA2;
                        headnode.RightNode.Size = (headnode.RightNode.Size + _sizeA2 - _t2);
                        headnode = RotateLeft(headnode);
                        _flipbit = true;
                    }
                }
                else if (_right_size < _alpha * _left_size)
                {
                    // Mirror case for a light right side.
                    if (headnode.LeftNode.RightNode != null)
                    {
                        if (headnode.LeftNode.RightNode.LeftNode == null) { _t3 = 0; }
                            else { _t3 = headnode.LeftNode.RightNode.LeftNode.Size; }

                        if (headnode.LeftNode.RightNode.RightNode == null) { _t4 = 0; }
                            else { _t4 = headnode.LeftNode.RightNode.RightNode.Size; }

                        _sizeA2 = _t4 + headnode.Size - headnode.LeftNode.Size;
                        _sizeB2 = _t3 + headnode.LeftNode.Size - headnode.LeftNode.RightNode.Size;
                        headnode.LeftNode.RightNode.Size = headnode.LeftNode.RightNode.Size - (_t3 + _t4) + _sizeA2 + _sizeB2;
                        headnode.Size = _sizeA2;
                        headnode.LeftNode.Size = _sizeB2;
                        headnode = DoubleLeftRightRotation(headnode);
                        _flipbit = true;
                    }
                    else
                    {
                        if (headnode.LeftNode.RightNode == null) { _t2 = 0; }
                            else { _t2 = headnode.LeftNode.RightNode.Size; }
                        _sizeA2 = headnode.Size + _t2 - headnode.LeftNode.Size;
                        headnode.Size = _sizeA2;
                        headnode.LeftNode.Size = (headnode.LeftNode.Size + _sizeA2 - _t2);
                        headnode = RotateRight(headnode);
                        _flipbit = true;
                    }
                }
                // Only a rotation sends the check on up to the parent; when the subtree has no
                // parent, its top becomes the objective's new root.
                if (headnode.Parent != null)
                {
                    if (_flipbit)
                    {
                        Rebalance(headnode.Parent, obj);
                    }
                }
                else
                {
                    _treehead[obj] = headnode;
                }
            }
            /// <summary>
            /// Single left rotation: a's right child b takes a's place, and a becomes b's left
            /// child, taking b's old left subtree as its right one, which keeps rank order. Sizes
            /// are not touched here; Rebalance sets them before the call.
            /// </summary>
            private BoundedBinaryTree RotateLeft(BoundedBinaryTree a)
            {
                BoundedBinaryTree b = a.RightNode;
                // b must copy a's parent before a.Parent is overwritten below.
                b.Parent = a.Parent;
                a.RightNode = b.LeftNode;
                // Make sure that the child is not null
                // Children could be null if the node is the last node in the tree
                if (a.RightNode != null)
                {
                    a.RightNode.Parent = a;
                }
                b.LeftNode = a;
                a.Parent = b;
                if(b.Parent != null)
                {
                    // The old parent link that pointed to a is moved to b; any link that is not
                    // the right one is taken to be the left.
                    if(b.Parent.RightNode == a)
                    {
                        b.Parent.RightNode = b;
                    }
                    else
                    {
                        b.Parent.LeftNode = b;
                    }
                }
                return b;
            }
            /// <summary>
            /// Mirror of RotateLeft: a's left child takes a's place and a becomes its right child.
            /// </summary>
            private BoundedBinaryTree RotateRight(BoundedBinaryTree a)
            {
                BoundedBinaryTree b = a.LeftNode;
                b.Parent = a.Parent;
                a.LeftNode = b.RightNode;
                if(a.LeftNode != null)
                {
                    a.LeftNode.Parent = a;
                }
                b.RightNode = a;
                a.Parent = b;
                if (b.Parent != null)
                {
                    if (b.Parent.RightNode == a)
                    {
                        b.Parent.RightNode = b;
                    }
                    else
                    {
                        b.Parent.LeftNode = b;
                    }
                }
                return b;
            }
            /// <summary>
            /// Right-left rotation: b, the left child of a's right child c, moves to the top with a
            /// on its left and c on its right. b's left subtree goes to a's right, and b's right
            /// subtree to c's left.
            /// </summary>
            private BoundedBinaryTree DoubleRightLeftRotation(BoundedBinaryTree a)
            {
                BoundedBinaryTree b = a.RightNode.LeftNode;
                BoundedBinaryTree c = a.RightNode;
                a.RightNode = b.LeftNode;
                b.LeftNode = a;

                if (a.RightNode != null)
                {
                    a.RightNode.Parent = a;
                }

                c.LeftNode = b.RightNode;
                b.RightNode = c;

                if (c.LeftNode != null)
                {
                    c.LeftNode.Parent = c;
                }

                // Parents are set after the children are rearranged, with a's old parent read
                // before a.Parent is changed.
                b.Parent = a.Parent;
                c.Parent = b;
                a.Parent = b;
                if (b.Parent != null)
                {
                    if (b.Parent.RightNode == a)
                    {
                        b.Parent.RightNode = b;
                    }
                    else
                    {
                        b.Parent.LeftNode = b;
                    }
                }
                return b;
            }
            /// <summary>
            /// Mirror of the right-left rotation, lifting the right child of a's left child.
            /// </summary>
            private BoundedBinaryTree DoubleLeftRightRotation(BoundedBinaryTree a)
            {
                BoundedBinaryTree b = a.LeftNode.RightNode;
                BoundedBinaryTree c = a.LeftNode;
                a.LeftNode = b.RightNode;
                b.RightNode = a;

                if (a.LeftNode != null)
                {
                    a.LeftNode.Parent = a;
                }

                c.RightNode = b.LeftNode;
                b.LeftNode = c;

                if (c.RightNode != null)
                {
                    c.RightNode.Parent = c;
                }

                b.Parent = a.Parent;
                c.Parent = b;
                a.Parent = b;
                if (b.Parent != null)
                {
                    if (b.Parent.RightNode == a)
                    {
                        b.Parent.RightNode = b;
                    }
                    else
                    {
                        b.Parent.LeftNode = b;
                    }
                }
                return b;
            }
            /// <summary>
            /// True when organism x scores at least as high as y on every objective and higher on
            /// at least one. Example: x = (4, 2), y = (3, 2) gives true. Identical vectors give
            /// false, so equal organisms share a rank.
            /// </summary>
            private bool Dominates(int x, int y)
            {
                bool allequal = true;
                for (int obj = 0; obj < _objectivecount; ++obj)
                {
                    if (_population[x].ObjectiveScores[obj] < _population[y].ObjectiveScores[obj])
                    {
                        // Counts comparisons into _comparison_rank only; the result does not use
                        // it.
                        _comparison_rank++;
                        return false;
                    }
                    else if(allequal) if (_population[x].ObjectiveScores[obj] != _population[y].ObjectiveScores[obj])
                    {
                        _comparison_rank += 2; // Counts the worst case number of comparisons
                        allequal = false;
                    }
                }
                return !allequal;
            }
            /* 
             * Merge sort the population by each objective.
             * Create ranks to determine the order that the population should be sorted.
             * Ties in later objectives are broken by the lexicographical order of the first sort.
             */ 
            private void SortPopulationByObjectives()
            {
                // Objective 0 is sorted first, with ties broken by comparing whole score vectors
                // in objective order.
                _mergesort.Sort(0);
                var ranks = _mergesort.Ranks;
                // Builds a map from organism index to sorted position for objective 0. The
                // organism at position 0 keeps its default 0, so the loop can start at 1.
                for(int org = 1; org < _populationcount; ++org)
                {
                    _lexicographicalorder[ranks[org,0]] = org;
                }
                _mergesort.LexicographicalOrder = _lexicographicalorder;
                // Every other objective breaks ties by that position, so tied organisms are
                // ordered the same way in each of these columns.
                for (int objective = 1; objective < _objectivecount; ++objective)
                {
                    _mergesort.SortSpecific(objective);
                    _comparison += _mergesort.Comparison;
                }
            }
            /* 
             * Linked List created to quickly add nodes
             * If they are of the same rank, there will often be comparisons that need to be made first
             * to add to the front of the list.
             */
            private class LinkedList
            {
                /// <summary>
                /// Newest entry first: AddStart prepends in constant time, so the dominance scan in
                /// BoundedSort checks the latest organisms of a rank first.
                /// </summary>
                public Node Start { get; set; }
                public void AddStart(int val)
                {
                    Start = new Node(val, Start);
                }
            }
            private class Node
            {
                public int Data { get; set; }
                public Node Link { get; set; }
                public Node(int d, Node n)
                {
                    Data = d;
                    Link = n;
                }
            }
            // Each node in this tree consists of all the elements of a tree of a single rank
            // That is, instead of having one node per organism, a node will contain multiple organisms.
            // This is because they will all have the same rank values in any other collection
            private class BoundedBinaryTree
            {
                /*
                 * Tightly bounded in size, built from below instead of from above
                 */
                public BoundedBinaryTree()
                {
                    Parent = null;
                    LeftNode = null;
                    RightNode = null;
                    Size = 0;
                    Rank = 0;
                    Data = null;
                }
                /// <summary>
                /// Raised on a node and on nodes above it whenever an organism is stored; Rebalance
                /// treats it as the subtree's weight.
                /// </summary>
                public int Size { get; set; }
                /// <summary>
                /// Rank number fixed when the node is created in BoundedSort.
                /// </summary>
                public int Rank { get; set; }
                public LinkedList Data { get; set; }
                public BoundedBinaryTree LeftNode { get; set; }
                public BoundedBinaryTree RightNode { get; set; }
                public BoundedBinaryTree Parent { get; set; }
            }
            /*
             * Top down merge sort of organism indices, one objective at a time.
             */
            private class MergeSort
            {
                private IDominationRankObjectivesProvider[] _population;
                private ObjectiveFunction[] _objectives;
                private int _populationcount;
                private int _objectivecount;
                /// <summary>
                /// Scratch copy of the range being merged. Initialize sizes it for the population,
                /// and it is resized to the objective count once BestRank is set.
                /// </summary>
                private int[] _helper;
                private int _objective;

                private List<double> _minranks;
                private int[] _bestrank;
                /// <summary>
                /// Positions by objectives: each column holds organism indices and is sorted on its
                /// own.
                /// </summary>
                public int[,] Ranks { get; set; }
                /// <summary>
                /// Maps organism index to position in the objective-0 sort; it must be set before
                /// SortSpecific.
                /// </summary>
                public int[] LexicographicalOrder { get; set; }
                public int[] BestRank { get => _bestrank; set { _bestrank = value; _helper = new int[value.Length]; } }
                /// <summary>
                /// Comparisons counted during the last Sort or SortSpecific; each of them resets
                /// it.
                /// </summary>
                public int Comparison { get; private set; }
                public void Initialize(IDominationRankObjectivesProvider[] population, ObjectiveFunction[] objectives)
                {
                    _population = population;
                    _populationcount = _population.Count();
                    _helper = new int[_populationcount];
                    _objectives = objectives;
                    _objectivecount = _objectives.Count();
                }
                public void SetMinRanks(List<double> minranks)
                {
                    _minranks = minranks;
                }
                public void Sort(int objective)
                {
                    _objective = objective;
                    Comparison = 0;
                    MergeSortStandard(0, _populationcount - 1);
                }
                public void SortSpecific(int objective)
                {
                    _objective = objective;
                    Comparison = 0;
                    MergeSortSpecific(0, _populationcount - 1);
                }

                /// <summary>
                /// Sorts the objective indices in BestRank ascending by their _minranks counters,
                /// over the inclusive range low to high.
                /// </summary>
                public void SortBest(int low, int high)
                {
                    if (low < high)
                    {
                        int middle = low + (high - low) / 2;
                        SortBest(low, middle);
                        SortBest(middle + 1, high);
                        MergeBest(low, middle, high);
                    }
                }
                private void MergeSortStandard(int low, int high)
                {
                    // check if low is smaller then high, if not then the array is sorted
                    if (low < high)
                    {
                        // Get the index of the element which is in the middle
                        int middle = low + (high - low) / 2;
                        // Sort the left side of the array
                        MergeSortStandard(low, middle);
                        // Sort the right side of the array
                        MergeSortStandard(middle + 1, high);
                        // Combine them both
                        MergeStandard(low, middle, high);
                    }
                }
                /// <summary>
                /// Merges two sorted halves of one Ranks column. The range is copied into _helper,
                /// then the lower score is taken first, and an equal score goes to
                /// DominatesLexicographically. Example: scores 2 and 5 put the organism with 2
                /// first.
                /// </summary>
                private void MergeStandard(int low, int middle, int high)
                {
                    for (int i = low; i <= high; ++i)
                    {
                        _helper[i] = Ranks[i,_objective];
                    }
                    int left = low, right = middle + 1, current = low;
                    while (left <= middle && right <= high)
                    {
                        if (_population[_helper[left]].ObjectiveScores[_objective] < _population[_helper[right]].ObjectiveScores[_objective])
                        {
                            Comparison++;
                            Ranks[current,_objective] = _helper[left];
                            left++;
                        }
                        else if (_population[_helper[left]].ObjectiveScores[_objective] > _population[_helper[right]].ObjectiveScores[_objective])
                        {
                            Comparison += 2;
                            Ranks[current, _objective] = _helper[right];
                            right++;
                        }
                        else
                        {
                            Comparison += 2;
                            // Equal vectors return true, so the left entry is kept first and the
                            // merge stays stable.
                            if(DominatesLexicographically(_helper[left], _helper[right]))
                            {
                                Ranks[current, _objective] = _helper[left];
                                left++;
                            }
                            else
                            {
                                Ranks[current, _objective] = _helper[right];
                                right++;
                            }
                        }
                        current++;
                    }
                    while (left <= middle)
                    {
                        Ranks[current,_objective] = _helper[left];
                        current++;
                        left++;
                    }
                    while (right <= high)
                    {
                        Ranks[current,_objective] = _helper[right];
                        current++;
                        right++;
                    }
                }
                private void MergeSortSpecific(int low, int high)
                {
                    // check if low is smaller then high, if not then the array is sorted
                    if (low < high)
                    {
                        // Get the index of the element which is in the middle
                        int middle = low + (high - low) / 2;
                        // Sort the left side of the array
                        MergeSortSpecific(low, middle);
                        // Sort the right side of the array
                        MergeSortSpecific(middle + 1, high);
                        // Combine them both
                        MergeSpecific(low, middle, high);
                    }
                }
                private void MergeSpecific(int low, int middle, int high)
                {
                    for (int i = low; i <= high; ++i)
                    {
                        _helper[i] = Ranks[i, _objective];
                    }
                    int left = low, right = middle + 1, current = low;
                    while (left <= middle && right <= high)
                    {
                        if (_population[_helper[left]].ObjectiveScores[_objective] < _population[_helper[right]].ObjectiveScores[_objective])
                        {
                            Comparison++;
                            Ranks[current, _objective] = _helper[left];
                            left++;
                        }
                        else if (_population[_helper[left]].ObjectiveScores[_objective] > _population[_helper[right]].ObjectiveScores[_objective])
                        {
                            Comparison += 2;
                            Ranks[current, _objective] = _helper[right];
                            right++;
                        }
                        else
                        {
                            Comparison += 2;
                            // Ties go to the organism that came earlier in the objective-0 sort.
                            if (LexicographicalOrder[_helper[left]] < LexicographicalOrder[_helper[right]])
                            {
                                Ranks[current, _objective] = _helper[left];
                                left++;
                            }
                            else
                            {
                                Ranks[current, _objective] = _helper[right];
                                right++;
                            }
                        }
                        current++;
                    }
                    while (left <= middle)
                    {
                        Ranks[current, _objective] = _helper[left];
                        current++;
                        left++;
                    }
                    while (right <= high)
                    {
                        Ranks[current, _objective] = _helper[right];
                        current++;
                        right++;
                    }
                }
                /*
                 * To be used only when ranks are less than 2. Therefore, only possibilities are equal or less.
                 */
                private void MergeBest(int low, int middle, int high)
                {
                    // Objective indices with the lower _minranks come first; on a tie, the right
                    // element is taken first.
                    for (int i = low; i <= high; ++i)
                    {
                        _helper[i] = BestRank[i];
                    }
                    int left = low, right = middle + 1, current = low;
                    while (left <= middle && right <= high)
                    {
                        if (_minranks[_helper[left]] < _minranks[_helper[right]])
                        {
                            BestRank[current] = _helper[left];
                            left++;
                        }
                        else
                        {
                            BestRank[current] = _helper[right];
                            right++;
                        }
                        current++;
                    }
                    while (left <= middle)
                    {
                        BestRank[current] = _helper[left];
                        current++;
                        left++;
                    }
                    while (right <= high)
                    {
                        BestRank[current] = _helper[right];
                        current++;
                        right++;
                    }
                }
                /// <summary>
                /// True when p1's score vector is lexicographically no greater than p2's: the first
                /// objective where they differ decides, with the lower score first. Example: (1, 9)
                /// against (1, 4) decides on objective 1 and returns false.
                /// </summary>
                private bool DominatesLexicographically(int p1, int p2)
                {
                    for (int obj = 0; obj < _objectivecount; ++obj)
                    {
                        Comparison++;
                        if (_population[p1].ObjectiveScores[obj] != _population[p2].ObjectiveScores[obj])
                        {
                            if (_population[p1].ObjectiveScores[obj] < _population[p2].ObjectiveScores[obj])
                                return true;
                            else return false;
                        }
                    }
                    return true;
                }
            }
        }
    }
}
