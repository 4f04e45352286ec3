/*
 * Keeps a list of strings as unmanaged UTF-16 copies in global memory, holding one pointer per
 * item in an UnmanagedArray<IntPtr>. The indexer copies strings in and out, freeing the old copy
 * before storing a new one. Dispose frees every copy through Clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Dorvara.Utilities.Collections;

namespace Dorvara.Utilities.Marshaling
{
    /// <summary>
    /// Exposes a collection of unmanaged strings using the <see cref="IList{T}"/> interface.
    /// </summary>
    public struct UnmanagedStringArray : IList<string>, IDisposable
    {
        private UnmanagedArray<IntPtr> array;

        public UnmanagedStringArray(int length)
        {
            array = new UnmanagedArray<IntPtr>(length);
        }

        public UnmanagedStringArray(IEnumerable<string> collection)
        {
            // The collection is enumerated twice: once to size the pointer array and once to fill
            // it through the indexer.
            int count = collection.Count();
            array = new UnmanagedArray<IntPtr>(count);
            var i = 0;
            foreach (var value in collection)
                this[i++] = value;
        }

        #region Implementation of IEnumerable

        public void Dispose()
        {
            Clear();
        }

        public IEnumerator<string> GetEnumerator()
        {
            return new ListEnumerator<string>(this);
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return new ListEnumerator<string>(this);
        }
        #endregion

        #region Implementation of ICollection<T>

        public int Count
        {
            get { return array.Count; }
        }

        public string this[int index]
        {
            get { return Marshal.PtrToStringUni(array[index]); }
            // Setting null stores IntPtr.Zero, which the getter reads back as null. Each set
            // allocates a new copy that Clear or a later set must free.
            set { Marshal.FreeHGlobal(array[index]); array[index] = Marshal.StringToHGlobalUni(value); }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(string item)
        {
            Insert(Count, item);
        }

        public void Clear()
        {
            // Each copy is freed before the pointer array itself is cleared, because afterwards
            // the pointers are no longer reachable.
            for (var i = 0; i < array.Count; i++)
                Marshal.FreeHGlobal(array[i]);
            array.Clear();
        }

        public bool Contains(string item)
        {
            return IndexOf(item) >= 0;
        }

        public void CopyTo(string[] array, int arrayIndex)
        {
            // Each string is read back into a new managed copy.
            for (var i = 0; i < this.array.Count; i++)
                array[arrayIndex + i] = this[i];
        }

        public bool Remove(string item)
        {
            throw new NotImplementedException();
        }
        #endregion

        #region Implementation of IList<T>

        public int IndexOf(string item)
        {
            for (var i = 0; i < array.Count; i++)
            {
                var value = this[i];
                // Null entries are skipped, so searching for null returns -1.
                if (value != null && value.Equals(item))
                    return i;
            }
            return -1;
        }

        public void Insert(int index, string item)
        {
            throw new NotImplementedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
