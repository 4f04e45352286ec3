namespace Dorvara.Utilities.Marshaling {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.InteropServices;

	using Dorvara.Utilities.Collections;

	/// <summary>
	/// Each slot holds a pointer to a UTF-16 copy allocated with StringToHGlobalUni. Dispose frees
	/// them through Clear.
	/// </summary>
	public struct UnmanagedStringArray : IList<string>, IDisposable {
		public UnmanagedStringArray(int length) {
			this.array = new UnmanagedArray<IntPtr>(length);
		}

		/// <summary>
		/// The collection is enumerated twice, once to count and once to copy. It must yield the
		/// same items both times, or the loop writes past the allocated slots.
		/// </summary>
		public UnmanagedStringArray(IEnumerable<string> collection) {
			var count = collection.Count();
			array = new UnmanagedArray<IntPtr>(count);
			var index=0;
			foreach (var value in collection)
				this[index++] = value;
		}
		
		public void Dispose() {
			Clear();
		}

		#region IEnumerable<T>
		public IEnumerator<string> GetEnumerator() {
			return new ListEnumerator<string>(this);
		}
		IEnumerator IEnumerable.GetEnumerator() {
			return new ListEnumerator<string>(this);
		}
		#endregion
		#region ICollection<T>
		public int Count {
			get { return array.Count; }
		}
		#endregion
		#region IList<T>
		public string this[int index] {
			get { return Marshal.PtrToStringUni(array[index]); }
			set {
				// Every assignment allocates a new HGlobal block. Only Clear releases these
				// blocks.
				array[index] = Marshal.StringToHGlobalUni(value);
			}
		}
		public bool IsReadOnly { get { return false; } }

		/// <summary>
		/// Insert always throws NotSupportedException, so Add never grows the array.
		/// </summary>
		public void Add(string item) {
			Insert(Count, item);
		}
		public void Clear() {
			// Every string block is freed before the pointer array is cleared. After that, the
			// pointers are no longer reachable.
			for (int i = 0; i < array.Count; ++i)
				Marshal.FreeHGlobal(array[i]);
			array.Clear();
		}
		public bool Contains(string item) {
			return IndexOf(item) >= 0;
		}
		public void CopyTo(string[] array, int arrayIndex) {
			for (int i = 0; i < this.array.Count; ++i)
				array[arrayIndex + i] = this[i];
		}
		public bool Remove(string item) {
			throw new NotSupportedException();
		}
		public int IndexOf(string item) {
			for (int i = 0; i < array.Count; ++i)
				if (this[i].Equals(item))
					return i;
			return -1;
		}
		public void Insert(int index, string item) {
			throw new NotSupportedException();
		}
		public void RemoveAt(int index) {
			throw new NotSupportedException();
		}
		#endregion

		UnmanagedArray<IntPtr> array;
	}
}
