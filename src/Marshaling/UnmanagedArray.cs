/*
 * Allocates one block of unmanaged memory from the process heap, sized for a given number of T
 * values in their marshaled layout, and exposes it through IList<T>. Each constructor allocates
 * the block, then writes every element with Marshal.StructureToPtr. The indexer setter overwrites
 * an element in place. Reads, Count, Address and enumeration all go through the
 * UnmanagedArrayWrapper field. Clear destroys each element and frees the block, and Dispose calls
 * Clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Dorvara.Utilities.Marshaling
{
    /// <summary>
    /// Exposes unmanaged data using the <see cref="IList{T}"/> interface.
    /// </summary>
    public struct UnmanagedArray<T> : IList<T>, IDisposable where T : struct
    {
        private UnmanagedArrayWrapper<T> array;

        public UnmanagedArray(int length)
        {
            // A struct constructor must assign every field, so this resets them all first; when
            // length is zero or negative nothing is allocated.
            this = new UnmanagedArray<T>();
            if (length > 0)
            {
                array = Allocate(length);
                // AllocHGlobal leaves the memory uninitialized, so each slot gets default(T)
                // before any read or DestroyStructure touches it.
                for (var i = 0; i < array.Count; i++)
                    InitElement(i, default(T));
            }
        }

        public UnmanagedArray(IEnumerable<T> collection)
        {
            this = new UnmanagedArray<T>();
            // The collection is enumerated twice, once by Count() and once by foreach, so it must
            // yield the same items both times.
            int count = collection.Count();
            if (count > 0)
            {
                array = Allocate(count);
                var index = 0;
                foreach (var value in collection)
                    InitElement(index++, value);
            }
        }

        private static UnmanagedArrayWrapper<T> Allocate(int length)
        {
            // Size is length times the marshaled size of T; for an 8-byte T and length 4 this asks
            // for 32 bytes.
            IntPtr ptr = Marshal.AllocHGlobal(length * Marshal.SizeOf(typeof(T)));
            return new UnmanagedArrayWrapper<T>(ptr, length);
        }

        private void InitElement(int index, T value)
        {
            // fDeleteOld is false because the slot holds no earlier structure whose unmanaged
            // parts would need releasing.
            Marshal.StructureToPtr(value, array.Address + Marshal.SizeOf(typeof(T)) * index, false);
        }
        #region Implementation of IEnumerable

        public IntPtr Address
        {
            get { return array.Address; }
        }

        public void Dispose()
        {
            Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return array.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return array.GetEnumerator();
        }
        #endregion

        #region Implementation of ICollection<T>

        public int Count
        {
            get { return array.Count; }
        }

        public T this[int index]
        {
            get { return array[index]; }
            // Element i starts at Address plus size times i, so index 3 of an 8-byte T is at
            // Address + 24; passing true releases whatever the old element referenced before
            // writing.
            set { Marshal.StructureToPtr(value, array.Address + Marshal.SizeOf(typeof(T)) * index, true); }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(T item)
        {
            Insert(Count, item);
        }

        public void Clear()
        {
            // Work happens only while a nonzero address is held; afterwards the field is replaced
            // by a default wrapper.
            if (array.Address != IntPtr.Zero)
            {
                var size = Marshal.SizeOf(typeof(T));
                for (var i = 0; i < array.Count; i++)
                    Marshal.DestroyStructure(array.Address + size * i, typeof(T));
                Marshal.FreeHGlobal(array.Address);
                array = new UnmanagedArrayWrapper<T>();
            }
        }

        public bool Contains(T item)
        {
            return IndexOf(item) >= 0;
        }

        /// <summary>
        /// Copies Count elements, read through the indexer, into array starting at arrayIndex, so
        /// the destination needs that much room.
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex)
        {
            for (var i = 0; i < this.array.Count; i++)
                array[arrayIndex + i] = this[i];
        }

        public bool Remove(T item)
        {
            throw new NotImplementedException();
        }
        #endregion

        #region Implementation of IList<T>

        public int IndexOf(T item)
        {
            for (var i = 0; i < array.Count; i++)
            {
                // A linear scan using T.Equals that returns the first matching index, or -1 if
                // none matches.
                if (this[i].Equals(item))
                    return i;
            }
            return -1;
        }

        public void Insert(int index, T item)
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
