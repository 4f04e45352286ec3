using System;

namespace Dorvara.Utilities.Collections {
	/// <summary>The null rule of INullOp for types that StructNullOp does not cover, given as a test of presence.</summary>
	internal sealed class PredicateNullOp<T> : INullOp<T> {
		readonly Func<T, bool> hasValue;

		public PredicateNullOp(Func<T, bool> hasValue) {
			this.hasValue = hasValue;
		}

		public bool HasValue(T value) {
			return hasValue(value);
		}

		public bool AddIfNotNull(ref T accumulator, T value) {
			if (!hasValue(value))
				return false;
			accumulator = hasValue(accumulator) ? Operator<T>.Add(accumulator, value) : value;
			return true;
		}
	}
}
