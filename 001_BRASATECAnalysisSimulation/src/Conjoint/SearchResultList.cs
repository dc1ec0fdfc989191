/*
 * Collects search result items in one of two stores chosen once at creation: a bounded list kept
 * sorted by a single objective score, or a temporary file of length-prefixed protocol buffer
 * records, with an in-memory copy held until the file grows past 128 MiB. The outer class forwards
 * every call to its chosen store through a private interface, so callers see the same count,
 * positional indexer, key lookup, enumeration and disposal either way. Key lookups scan items in
 * enumeration order for a matching ID. Dispose, or the finalizer, releases the store, and the
 * file-backed store closes and deletes its temporary file.
 */
using System.Linq;

namespace BRASATEC.Analysis.Simulation.Conjoint {
    public class SearchResultList : SearchResultList.ISearchResultListImpl, System.Collections.Generic.IEnumerable<SearchResultList.SearchResultListItem>, System.Collections.IEnumerable, System.IDisposable {

        /// <summary>
        /// Assigned by Create and set to null by Dispose.
        /// </summary>
        private SearchResultList.ISearchResultListImpl _impl;

        /// <summary>
        /// Private so that instances come only from Create, which always assigns a store.
        /// </summary>
        private SearchResultList() {
        }

        /// <summary>
        /// For example, one objective with limit 50 and one segment label gives the sorted list,
        /// while limit -1, a limit of 1000 or more, two objectives or several segment labels give
        /// the file-backed store.
        /// </summary>
        internal static BRASATEC.Analysis.Simulation.Conjoint.SearchResultList Create(
            BRASATEC.Analysis.Simulation.Conjoint.ObjectiveFunction[] searchobjectives,
            int expectedsearchresultcount,
            int searchresultlimit,
            System.Collections.Generic.IEnumerable<string> segmentlabels) {

            var searchresultlist = new BRASATEC.Analysis.Simulation.Conjoint.SearchResultList();

            // All three conditions must hold for the bounded list; any other combination falls to
            // the file store.
            if (searchobjectives.Count() == 1
                && searchresultlimit != -1 && searchresultlimit < 1000
                && segmentlabels.Count() == 1) {

                searchresultlist._impl = new SearchResultList.ListImpl(searchobjectives[0], searchresultlimit);

            } else {

                searchresultlist._impl = new SearchResultList.ProtoBufImpl();
            }
            return searchresultlist;
        }

        public int Count {
            get {
                return this._impl.Count;
            }
        }

        /// <summary>
        /// Goes through the interface, so with the sorted list the ranked insertion and trimming
        /// run rather than a plain append.
        /// </summary>
        public void Add(SearchResultList.SearchResultListItem item) {
            this._impl.Add(item);
        }

        public SearchResultList.SearchResultListItem this[int idx] {
            get {
                return this._impl[idx];
            }
        }

        /// <summary>
        /// The key is read as first part, item ID, third part; fewer than three strings make the
        /// store's array access throw.
        /// </summary>
        public ObjectivesResultItem this[params string[] key] {
            get {
                return this._impl[key];
            }
        }

        public bool ContainsObjectivesResultItem(params string[] key) {
            return this._impl.ContainsObjectivesResultItem(key);
        }

        public System.Collections.Generic.IEnumerator<SearchResultList.SearchResultListItem> GetEnumerator() {
            return this._impl.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return this._impl.GetEnumerator();
        }

        /// <summary>
        /// Setting the store to null makes a second call, such as the finalizer's after an explicit
        /// Dispose, do nothing.
        /// </summary>
        public void Dispose() {
            if (this._impl != null) {
                this._impl.Dispose();
                this._impl = null;
            }
        }

        ~SearchResultList() {
            this.Dispose();
        }

        /// <summary>
        /// Protocol buffer tags 1 to 5 identify the fields in the file records, so a record must be
        /// read with the same numbering it was written with.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class SearchResultListItem {

            [ProtoBuf.ProtoMember(1)]
            public string ID { get; set; }

            [ProtoBuf.ProtoMember(2)]
            public int Index { get; set; }

            [ProtoBuf.ProtoMember(3)]
            public OptionVariableValueTuple[] OptionVariableValues { get; set; }

            /// <summary>
            /// The sorted list's comparer ranks items by element 0 of the first value in this
            /// dictionary.
            /// </summary>
            [ProtoBuf.ProtoMember(4)]
            public System.Collections.Generic.Dictionary<string, double[]> ObjectiveScores { get; set; } = new System.Collections.Generic.Dictionary<string, double[]>();

            /// <summary>
            /// A fresh two-string array is built for each lookup, so key equality comes from
            /// StringArrayComparer.
            /// </summary>
            [ProtoBuf.ProtoMember(5)]
            public System.Collections.Generic.Dictionary<string[], ObjectivesResultItem> OptionResults { get; set; } = new System.Collections.Generic.Dictionary<string[], ObjectivesResultItem>(new StringArrayComparer());

            /// <summary>
            /// Each new item gets a fresh GUID string as its ID, the value that key lookups match
            /// against key[1].
            /// </summary>
            public SearchResultListItem() {
                this.ID = System.Guid.NewGuid().ToString();
            }
        }

        /// <summary>
        /// Appends each item as a Base128 length-prefixed record to a temporary file through a task
        /// queue, recording each record's start offset, and also keeps items in _results until the
        /// file passes Threshold.
        /// </summary>
        private class ProtoBufImpl : SearchResultList.ISearchResultListImpl {

            private delegate BRASATEC.Analysis.Simulation.Conjoint.SearchResultList.SearchResultListItem GetItemHandler(int idx);

            /// <summary>
            /// 134,217,728 bytes; the file size beyond which reads switch to the file and Add stops
            /// keeping items in memory.
            /// </summary>
            private const long Threshold = 128 * (long)1024 * (long)1024;

            private readonly string _filename;
            private System.IO.FileStream _fstream;
            /// <summary>
            /// Cached read path; null means it is chosen again at the next indexed read.
            /// </summary>
            private GetItemHandler _getItem;
            /// <summary>
            /// Holds the items added while the file was still under Threshold.
            /// </summary>
            private System.Collections.Generic.List<SearchResultListItem> _results = new System.Collections.Generic.List<SearchResultListItem>();
            /// <summary>
            /// Start offset of each written record; its count is the store's count, and the list
            /// also serves as the lock guarding the stream position.
            /// </summary>
            private System.Collections.Generic.List<long> _offsets = new System.Collections.Generic.List<long>();
            private BRASATEC.Application.TaskQueue _queue = new BRASATEC.Application.TaskQueue();

            public ProtoBufImpl() {

                // GetTempFileName creates an empty unique file; Add reopens it with
                // FileMode.Create and Dispose deletes it.
                this._filename = System.IO.Path.GetTempFileName();
                System.Diagnostics.Trace.WriteLine("Initiated protocol buffer search result list " + this._filename);
            }

            ~ProtoBufImpl() {
                this.Dispose();
            }

            public int Count {
                get {

                    // _offsets gains an entry only inside the queued write, not at the moment Add
                    // is called.
                    return this._offsets.Count;
                }
            }

            public void Add(SearchResultList.SearchResultListItem item) {

                if (this._fstream == null) {
                    this._fstream = new System.IO.FileStream(this._filename, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
                }

                // The record's offset is the file length at the time Add runs, taken before the
                // write is queued.
                var preoffset = this._fstream.Length;

                // The first item is always kept in memory; after that, items are kept only while
                // the file is under Threshold, so at 130 MiB with ten records a new item goes to
                // the file alone.
                if (this._offsets.Count() == 0 || preoffset < Threshold) {
                    this._results.Add(item);
                } else {
                    // Later reads must come from the file, so the read path is chosen again.
                    this._getItem = null;
                }

                this._queue.Enqueue(() => {

                    // A read may have left the position inside the file, so each record is
                    // written at the end; the lock keeps reads off the stream meanwhile.
                    lock (this._offsets) {
                        this._fstream.Seek(0, System.IO.SeekOrigin.End);
                        // The Base128 length prefix lets the reader deserialize exactly one record
                        // starting at a stored offset.
                        ProtoBuf.Serializer.SerializeWithLengthPrefix(this._fstream, item, ProtoBuf.PrefixStyle.Base128);
                        this._offsets.Add(preoffset);
                    }
                    return System.Threading.Tasks.Task.FromResult(0);
                });
            }

            public SearchResultList.SearchResultListItem this[int idx] {
                get {

                    // Checked against _offsets, so an index whose write has not yet run is out of
                    // range; this also keeps _fstream non-null below, since offsets exist only
                    // after Add has opened it.
                    if (idx < 0 || idx > this._offsets.Count - 1) throw new System.IndexOutOfRangeException();

                    // The read path is chosen from the file length at the first indexed read,
                    // and kept until Add stops holding items in memory.
                    if (this._getItem == null) {
                        System.Diagnostics.Trace.WriteLine($"SearchResultList Length {this._fstream.Length} Bytes");
                        // Strictly greater than Threshold selects the file: at 200 MiB record x is
                        // read by seeking to _offsets[x], at 1 MiB _results[x] is returned.
                        if (this._fstream.Length > Threshold) {
                            this._getItem = x => {
                                lock (this._offsets) {
                                    // Taken under the writer's lock, so a queued write cannot move
                                    // the position between the seek and the read.
                                    this._fstream.Seek(this._offsets[x], System.IO.SeekOrigin.Begin);
                                    return ProtoBuf.Serializer.DeserializeWithLengthPrefix<SearchResultListItem>(this._fstream, ProtoBuf.PrefixStyle.Base128);
                                }
                            };
                        } else {
                            this._getItem = x => this._results[x];
                        }
                    }
                    return this._getItem(idx);
                }
            }

            public ObjectivesResultItem this[params string[] key] {
                get {

                    // key[1] is the item ID; key[0] and key[2] form the OptionResults key.
                    var id = key[1];

                    // Enumerates this store, so past Threshold every item up to the match is read
                    // back from the file.
                    foreach (var result in this) {
                        if (result.ID == id) {

                            var combinedkey = new string[] { key[0], key[2] };
                            // The first item with the ID decides; if it lacks the combined key,
                            // the dictionary throws KeyNotFoundException instead of the scan going
                            // on.
                            return result.OptionResults[combinedkey];
                        }
                    }
                    throw new System.Collections.Generic.KeyNotFoundException();
                }
            }

            /// <summary>
            /// Same scan as the indexer, but returns false when no item has the ID or when the
            /// first matching item lacks the combined key.
            /// </summary>
            public bool ContainsObjectivesResultItem(params string[] key) {

                var id = key[1];

                foreach (var result in this) {
                    if (result.ID == id) {

                        var combinedkey = new string[] { key[0], key[2] };
                        return result.OptionResults.ContainsKey(combinedkey);
                    }
                }
                return false;
            }

            public System.Collections.Generic.IEnumerator<SearchResultList.SearchResultListItem> GetEnumerator() {
                // With no Add yet there is no stream, so the empty _results is enumerated.
                if (this._fstream == null) return this._results.GetEnumerator();
                System.Diagnostics.Trace.WriteLine($"SearchResultList Length {this._fstream.Length} Bytes");
                // Decided on each call, using the same strict comparison as the indexer.
                if (this._fstream.Length > Threshold) {
                    return this.GetStreamEnumerator();
                } else {
                    return this._results.GetEnumerator();
                }
            }

            private System.Collections.Generic.IEnumerator<SearchResultList.SearchResultListItem> GetStreamEnumerator() {
                int i = 0;
                // Count is read again on each step, so records whose writes run during the
                // enumeration are included.
                while (i < this.Count) {
                    yield return this[i];
                    i++;
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return this.GetEnumerator();
            }

            /// <summary>
            /// Called by both the finalizer and the outer Dispose; the null check and File.Exists
            /// make a repeated call do nothing.
            /// </summary>
            public void Dispose() {

                System.Diagnostics.Trace.WriteLine($"Disposing protocol buffer");
                if (this._fstream != null) {
                    this._fstream.Dispose();
                    this._fstream = null;
                }
                if (System.IO.File.Exists(this._filename)) System.IO.File.Delete(this._filename);
            }
        }

        /// <summary>
        /// Keeps at most the limit of items, ordered best first by one objective score, and relies
        /// on List storage for Count, the positional indexer and enumeration.
        /// </summary>
        private class ListImpl : System.Collections.Generic.List<SearchResultList.SearchResultListItem>, SearchResultList.ISearchResultListImpl {

            private readonly int _searchresultlimit;
            private ItemComparer _comparer;

            public ListImpl(ObjectiveFunction objective, int searchresultlimit) {

                System.Diagnostics.Trace.WriteLine("Initiated list-based search result list");
                this._searchresultlimit = searchresultlimit;
                // One slot above the limit, because an insert can briefly exceed it before the
                // trim.
                this.Capacity = this._searchresultlimit + 1;
                // Cost objectives rank lower scores first; any other objective ranks higher scores
                // first.
                this._comparer = new ItemComparer(objective == ObjectiveFunction.Cost);
            }

            /// <summary>
            /// Explicit implementation, reached only through the interface; the this.Add calls
            /// inside it resolve to List.Add, the plain append.
            /// </summary>
            void SearchResultList.ISearchResultListImpl.Add(SearchResultList.SearchResultListItem item) {

                if (this.Count == 0) {
                    this.Add(item);
                    return;
                }

                // When full, an item ranked worse than the current last is dropped at once; a tie
                // goes on to insertion, lands after the last item and is then trimmed.
                if (this.Count == this._searchresultlimit) {
                    var compare = this._comparer.Compare(this[this._searchresultlimit - 1], item);
                    if (compare == -1) { // stored item is better, ignore item
                        return;
                    }
                }

                // The new item goes after every stored item that ranks ahead or equal; e.g. cost,
                // limit 3, scores 2, 5, 7 and a new 4: it is inserted at index 1, giving 2, 4, 5,
                // 7, and the trim removes 7.
                int i = 0;
                while (i < this.Count && this._comparer.Compare(this[i], item) != 1) i++;
                if (i == this.Count) {
                    this.Add(item);
                } else {
                    this.Insert(i, item);
                }
                while (this.Count > this._searchresultlimit) this.RemoveAt(this._searchresultlimit);
            }

            /// <summary>
            /// Same lookup as the file store, scanning the list in ranked order.
            /// </summary>
            public ObjectivesResultItem this[params string[] key] {
                get {

                    var id = key[1];

                    foreach (var result in this) {
                        if (result.ID == id) {

                            var combinedkey = new string[] { key[0], key[2] };
                            return result.OptionResults[combinedkey];
                        }
                    }
                    throw new System.Collections.Generic.KeyNotFoundException();
                }
            }

            public bool ContainsObjectivesResultItem(params string[] key) {

                var id = key[1];

                foreach (var result in this) {
                    if (result.ID == id) {

                        var combinedkey = new string[] { key[0], key[2] };
                        return result.OptionResults.ContainsKey(combinedkey);
                    }
                }
                return false;
            }

            /// <summary>
            /// Nothing to release; the items live only in the list.
            /// </summary>
            public void Dispose() { }

            private class ItemComparer : System.Collections.Generic.IComparer<SearchResultList.SearchResultListItem> {

                private readonly bool _iscost;

                public ItemComparer(bool iscost) {
                    this._iscost = iscost;
                }

                /// <summary>
                /// Returns -1 when x ranks ahead of y; an item with an empty ObjectiveScores makes
                /// First throw.
                /// </summary>
                public int Compare(SearchResultList.SearchResultListItem x, SearchResultList.SearchResultListItem y) {

                    // Uses element 0 of whichever value the dictionary yields first.
                    var xscore = x.ObjectiveScores.Values.First()[0];
                    var yscore = y.ObjectiveScores.Values.First()[0];

                    // With cost, 3 against 5 gives -1, so 3 ranks first; otherwise 5 against 3
                    // gives -1.
                    if (xscore > yscore) return this._iscost ?  1 : -1;
                    if (xscore < yscore) return this._iscost ? -1 : 1;
                    return 0;
                }
            }
        }

        /// <summary>
        /// The contract both stores fulfil, and the only path by which the outer class reaches
        /// them.
        /// </summary>
        private interface ISearchResultListImpl : System.Collections.Generic.IEnumerable<SearchResultList.SearchResultListItem>, System.Collections.IEnumerable, System.IDisposable {

            int Count { get; }

            void Add(SearchResultList.SearchResultListItem item);

            BRASATEC.Analysis.Simulation.Conjoint.SearchResultList.SearchResultListItem this[int idx] { get; }

            ObjectivesResultItem this[params string[] key] { get; }

            bool ContainsObjectivesResultItem(params string[] key);
        }
    }
}
