/*
 * Keeps a list of protobuf-serializable items in a temporary file rather than in memory. Add
 * appends each item, length-prefixed, at the end of the file and records where it starts. The
 * indexer seeks back to that offset and deserializes one item, and enumeration reads the items in
 * order through the indexer. Dispose closes the stream and deletes the file, and the finalizer
 * calls it as well.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ProtoBuf;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public class ProtocolBufferList<T> : ICollection<T>
    {
        /// <summary>
        /// Start position of each stored record in the file; Count and every index come from this
        /// list, not from the file.
        /// </summary>
        List<long> _offsets = new List<long>();

        private readonly string _filename;
        private FileStream _fstream;

        public ProtocolBufferList()
        {
            // Only types marked with ProtoContract are accepted; the temp file name is reserved
            // here, but the file is opened on the first Add.
            if (typeof(T).GetCustomAttributes(typeof(ProtoContractAttribute), true).Length == 0)
                throw new ArgumentException("T does not have attribute ProtoContractAttribute");
            this._filename = Path.GetTempFileName();
            Trace.WriteLine("Initiated protocol buffer list " + this._filename);
        }

        ~ProtocolBufferList()
        {
            Dispose();
        }

        public int Count
        {
            get { return this._offsets.Count; }
        }

        public void Add(T item)
        {
            if (this._fstream == null)
            {
                this._fstream = new FileStream(this._filename, FileMode.Create, FileAccess.ReadWrite);
            }

            // Length is read before the write, so the recorded offset is where the new record
            // begins. Seeking to the end matters because reads move the shared stream position.
            var pos = this._fstream.Length;
            this._fstream.Seek(0, SeekOrigin.End);
            Serializer.SerializeWithLengthPrefix<T>(this._fstream, item, PrefixStyle.Base128);
            this._offsets.Add(pos);
        }

        // protobuf-net 3 reads a repeated member back only into an ICollection<T> that is not
        // read-only. Clear and Remove drop offsets; the records stay in the file.
        public bool IsReadOnly => false;

        public void Clear()
        {
            this._offsets.Clear();
        }

        public bool Contains(T item)
        {
            return System.Linq.Enumerable.Contains(this, item);
        }

        public bool Remove(T item)
        {
            int idx = System.Linq.Enumerable.Count(System.Linq.Enumerable.TakeWhile(this, x => !EqualityComparer<T>.Default.Equals(x, item)));
            if (idx == this.Count)
                return false;
            this._offsets.RemoveAt(idx);
            return true;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            foreach (var item in this)
                array[arrayIndex++] = item;
        }

        public T this[int idx]
        {
            get
            {
                // Before any Add the offset list is empty, so this throws before touching the null
                // stream.
                if (idx < 0 || idx > _offsets.Count - 1)
                    throw new IndexOutOfRangeException();

                this._fstream.Seek(_offsets[idx], SeekOrigin.Begin);
                return Serializer.DeserializeWithLengthPrefix<T>(this._fstream, PrefixStyle.Base128);

            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            Trace.WriteLine(string.Format("SearchResultList Length {0} Bytes", this._fstream?.Length ?? 0));
            for (int i = 0; i < this.Count; i++)
            {
                yield return this[i];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void Dispose()
        {
            Trace.WriteLine("Disposing protocol buffer");
            // The stream is set to null and the file's existence is checked, so a second call,
            // such as from the finalizer, only writes the trace line.
            if (this._fstream != null)
            {
                this._fstream.Dispose();
                this._fstream = null;
            }
            if (File.Exists(this._filename))
                File.Delete(this._filename);
        }
    }
}
