namespace Dorvara.Utilities.Marshaling {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;

	using Dorvara.Utilities.Collections;

	/// <summary>Wraps an array in unmanaged memory, as a read-only collection.</summary>
	/// <typeparam name="T">
	/// The type of elements in the collection.
	/// </typeparam>
	public struct UnmanagedArrayWrapper<T> : IList<T> where T : struct {
		public UnmanagedArrayWrapper(IntPtr address, int length) {
			this.address = address;
			this.length = length;
		}

		/// <summary>
		/// Counts elements from address until one equals terminatingValue; the terminator itself is
		/// not counted. For 5, 7, 0 with terminator 0, Count is 2. A zero address gives Count 0,
		/// and a missing terminator keeps reading past the array.
		/// </summary>
		public static UnmanagedArrayWrapper<T> Create(IntPtr address, T terminatingValue) {
			var result = new UnmanagedArrayWrapper<T>(address, 0);
			while (address != IntPtr.Zero && !result[result.length].Equals(terminatingValue))
				result.length += 1;
			return result;
		}

		public IntPtr Address {
			get { return this.address; }
		}

		#region IEnumerable<T>
		public IEnumerator<T> GetEnumerator() {
			return new ListEnumerator<T>(this);
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return new ListEnumerator<T>(this);
		}
		#endregion
		#region ICollection<T>
		public int Count {
			get { return this.length; }
		}
		#endregion
		#region IList<T>
		public T this[int index] {
			get {
				// A zero address throws here rather than reading from address zero.
				if (this.address == IntPtr.Zero)
					throw new NullReferenceException();
				// Element i sits at Marshal.SizeOf(T) * i bytes from the start. For a 4-byte T and
				// index 3, that is address + 12. The index is not checked against Count.
				return (this.address + Marshal.SizeOf(typeof(T)) * index).ToStructure<T>();
			}
			set {
				throw new InvalidOperationException();
			}
		}
		public bool IsReadOnly { get { return true; } }

		public void Add(T item) {
			throw new InvalidOperationException();
		}
		public void Clear() {
			throw new InvalidOperationException();
		}
		public bool Contains(T item) {
			return IndexOf(item) >= 0;
		}
		public void CopyTo(T[] array, int arrayIndex) {
			for (int i = 0; i < this.length; ++i)
				array[arrayIndex + i] = this[i];
		}
		public bool Remove(T item) {
			throw new InvalidOperationException();
		}
		public int IndexOf(T item) {
			for (int i = 0; i < this.length; ++i)
				if (this[i].Equals(item))
					return i;
			return -1;
		}
		public void Insert(int index, T item) {
			throw new InvalidOperationException();
		}
		public void RemoveAt(int index) {
			throw new InvalidOperationException();
		}
		#endregion

		readonly IntPtr address;
		int length;
	}
}
