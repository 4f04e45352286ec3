namespace Dorvara.Utilities.Marshaling {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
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
}
