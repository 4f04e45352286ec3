namespace Dorvara.Utilities {
	interface INullOp<T> {
		/// <summary>
		/// Says whether the value counts as present, with the same meaning of null as AddIfNotNull.
		/// </summary>
		bool HasValue(T value);
		/// <summary>
		/// Adds the value to the accumulator if the value is not null (not an 
		/// empty list, not an empty string, not null, not MaxValue for long, 
		/// not NaN for double).
		/// </summary>
		/// <returns>
		/// Returns true if the value was not null.
		/// </returns>
		bool AddIfNotNull(ref T accumulator, T value);
	}
}
