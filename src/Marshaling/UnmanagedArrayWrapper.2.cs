using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Dorvara.Utilities.Collections;

namespace Dorvara.Utilities.Marshaling
{
    #region Array Packing Classes

    /// <summary>
    /// Packs a managed array into an unmanaged representation for passing to a native DLL that takes an array param.
    /// </summary>
    public struct UnmanagedArrayWrapper
    {
        /// <summary>
        /// Marshal lays the fields out in declared order, address then length, and native code
        /// reads them in that order.
        /// </summary>
        private IntPtr address;
        private int length;

        public UnmanagedArrayWrapper(IntPtr address, int length)
        {
            this.address = address;
            this.length = length;
        }

        /// <summary>
        /// The unmanaged address of the data pinned for this array.
        /// </summary>
        public IntPtr Address
        {
            get { return address; }
        }

        /// <summary>
        /// The length of the array.
        /// </summary>
        public int Length
        {
            get { return length; }
        }

        /// <summary>
        /// Primitive <see cref="GCHandle"/> for providing the object to pass to <see cref="Marshal"/>.
        /// </summary>
        public GCHandle Wrap<T>(T[] array)
        {
            // Only arrays of blittable elements can be pinned. The caller owns the returned
            // handle, and Address is valid only until that handle is freed.
            var gcHandle = GCHandle.Alloc(array, GCHandleType.Pinned);

            // This mutates the struct itself, so call it on a variable and not on a temporary
            // copy.
            address = gcHandle.AddrOfPinnedObject();
            length = array.Length;

            return gcHandle;
        }

        public GCHandle Wrap<T>(IEnumerable<T> collection)
        {
            // The copy made by ToArray is what gets pinned, so native writes never reach the
            // source collection.
            return Wrap(collection.ToArray());
        }

        public IList<T> Cast<T>() where T : struct
        {
            // This reinterprets the same memory as elements of T with the same length. The view
            // does not own the memory and never frees it.
            return new UnmanagedArrayWrapper<T>(address, length);
        }
    }

    /// <summary>
    /// A read-only view over native memory owned elsewhere. Copying it copies only the pointer and
    /// the length.
    /// </summary>
    internal struct UnmanagedArrayWrapper<T> : IList<T> where T : struct
    {
        private IntPtr address;
        private int length;

        public UnmanagedArrayWrapper(IntPtr address, int length)
        {
            this.address = address;
            this.length = length;
        }

        public IntPtr Address
        {
            get { return address; }
        }

        #region Implementation of IEnumerable

        public IEnumerator<T> GetEnumerator()
        {
            return new ListEnumerator<T>(this);
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return new ListEnumerator<T>(this);
        }
        #endregion

        #region Implementation of ICollection<T>

        public int Count
        {
            get { return length; }
        }

        public T this[int index]
        {
            // Elements are read at index times SizeOf(T) from address. The index must lie between
            // 0 and Count-1.
            get { return ((IntPtr)address + Marshal.SizeOf(typeof(T)) * index).ToStructure<T>(); }
            // Writes are rejected. The owning UnmanagedArray writes through Marshal directly.
            set { throw new InvalidOperationException(); }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public void Add(T item)
        {
            throw new InvalidOperationException();
        }

        public void Clear()
        {
            throw new InvalidOperationException();
        }

        public bool Contains(T item)
        {
            return IndexOf(item) >= 0;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            for (var i = 0; i < length; i++)
                array[arrayIndex + i] = this[i];
        }

        public bool Remove(T item)
        {
            throw new InvalidOperationException();
        }
        #endregion

        #region Implementation of IList<T>

        public int IndexOf(T item)
        {
            for (var i = 0; i < length; i++)
            {
                if (this[i].Equals(item))
                    return i;
            }
            return -1;
        }

        public void Insert(int index, T item)
        {
            throw new InvalidOperationException();
        }

        public void RemoveAt(int index)
        {
            throw new InvalidOperationException();
        }
        #endregion
    }
    #endregion
}
