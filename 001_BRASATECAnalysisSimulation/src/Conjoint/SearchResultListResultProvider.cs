/*
 * Exposes an existing SearchResultList as an IObjectiveResultProvider, answering lookups and key
 * checks by delegating them to that list.
 */
namespace BRASATEC.Analysis.Simulation.Conjoint
{
    internal class SearchResultListResultProvider : IObjectiveResultProvider
    {
        internal SearchResultList ResultList { get; private set; }

        public SearchResultListResultProvider(SearchResultList list)
        {
            ResultList = list;
        }

        /// <summary>
        /// params lets callers pass key parts one by one, and reads return whatever the list's own
        /// indexer yields for that key.
        /// </summary>
        public ObjectivesResultItem this[params string[] key]
        {
            get
            {
                return ResultList[key];
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public void Add(string[] key, ObjectivesResultItem value)
        {
            throw new System.NotImplementedException();
        }

        public bool ContainsKey(params string[] key)
        {
            // Membership is answered by the wrapped list rather than by any state kept in this
            // class.
            return ResultList.ContainsObjectivesResultItem(key);
        }
    }
}
