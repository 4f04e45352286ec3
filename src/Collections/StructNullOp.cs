/*
 * Supplies null checks and null-skipping addition for a value type T and for its nullable form; a
 * plain T value always counts as present.
 */
namespace Dorvara.Utilities.Collections {
	internal sealed class StructNullOp<T> : INullOp<T>, INullOp<T?> where T : struct {
		public bool HasValue(T value) {
			return true;
		}

		public bool AddIfNotNull(ref T accumulator, T value) {
			accumulator = Operator<T>.Add(accumulator, value);
			return true;
		}

		public bool HasValue(T? value) {
			return value.HasValue;
		}

		public bool AddIfNotNull(ref T? accumulator, T? value) {
			if (value.HasValue) {
				// A null accumulator takes the first non-null value as it is.
				accumulator = accumulator.HasValue ? Operator<T>.Add(accumulator.GetValueOrDefault(), value.GetValueOrDefault()) : value;
				return true;
			}
			return false;
		}
	}
}
