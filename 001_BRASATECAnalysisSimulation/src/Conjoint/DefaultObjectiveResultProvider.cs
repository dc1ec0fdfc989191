/*
 * Caches objective results in a thread-safe dictionary keyed by string arrays, matched via
 * StringArrayComparer rather than by array reference.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    internal class DefaultObjectiveResultProvider : ConcurrentDictionary<string[], ObjectivesResultItem>, IObjectiveResultProvider
    {
        public DefaultObjectiveResultProvider() : base(new StringArrayComparer()) { }
        /// <summary>
        /// The concurrency level follows the processor count, and capacity only sizes the initial
        /// table.
        /// </summary>
        public DefaultObjectiveResultProvider(int capacity) : base(System.Environment.ProcessorCount, capacity, new StringArrayComparer()) { }
        internal DefaultObjectiveResultProvider(IDictionary<string[], ObjectivesResultItem> dic)
            : base(dic, new StringArrayComparer())
        { }

        public void Add(string[] key, ObjectivesResultItem value)
        {
            // Indexer assignment overwrites an existing entry for an equal key rather than
            // throwing on a duplicate.
            this[key] = value;
        }
    }
}
