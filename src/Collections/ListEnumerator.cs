/*
 * Walks an IList by index starting from -1. MoveNext steps the index and is true while the index
 * is below the list's Count at that moment, Reset goes back to -1, and Dispose does nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Dorvara.Utilities.Collections {
	/// <summary>Enumerates a list by index.</summary>
	public sealed class ListEnumerator<T> : IEnumerator<T> {
		readonly IList<T> list;
		int index = -1;

		public ListEnumerator(IList<T> list) {
			this.list = list;
		}

		public T Current {
			get { return list[index]; }
		}

		object IEnumerator.Current {
			get { return Current; }
		}

		public bool MoveNext() {
			return ++index < list.Count;
		}

		public void Reset() {
			index = -1;
		}

		public void Dispose() {
		}
	}
}
