using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;

namespace BRASATEC.Data.Conjoint
{
    /// <summary>
    /// A rows by columns matrix kept row after row in a temporary memory-mapped file, which is
    /// released and deleted on Dispose.
    /// </summary>
    public class MemoryMappedMatrix<T> : IDisposable
        where T : struct
    {
        private MemoryMappedFile _file;
        private MemoryMappedViewAccessor _view;
        private int _columns;
        private int _size = Unsafe.SizeOf<T>();

        private MemoryMappedMatrix() { }

        /// <summary>
        /// Creates a matrix of default values on a new temporary file.
        /// </summary>
        public static MemoryMappedMatrix<T> Create(int rows, int columns)
        {
            MemoryMappedMatrix<T> matrix = new MemoryMappedMatrix<T>() { _columns = columns };
            // An empty file cannot be mapped, so the file has at least one element's room.
            long capacity = Math.Max(1L, (long)rows * columns) * matrix._size;
            FileStream stream = new FileStream(Path.GetTempFileName(), FileMode.Open, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
            matrix._file = MemoryMappedFile.CreateFromFile(stream, null, capacity, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
            matrix._view = matrix._file.CreateViewAccessor();
            return matrix;
        }

        /// <summary>
        /// The element at the given row and column.
        /// </summary>
        public T this[int row, int column]
        {
            get
            {
                _view.Read(Offset(row, column), out T value);
                return value;
            }
            set { _view.Write(Offset(row, column), ref value); }
        }

        /// <summary>
        /// Copies out one whole row.
        /// </summary>
        public T[] GetRow(int row)
        {
            T[] values = new T[_columns];
            _view.ReadArray(Offset(row, 0), values, 0, _columns);
            return values;
        }

        /// <summary>
        /// Releases the mapping; closing the file deletes it.
        /// </summary>
        public void Dispose()
        {
            _view?.Dispose();
            _file?.Dispose();
            _view = null;
            _file = null;
        }

        private long Offset(int row, int column)
        {
            return ((long)row * _columns + column) * _size;
        }
    }
}
