/*
 * Helpers that inspect types for collection behavior: arrays by their element type, other types by
 * the IEnumerable<T> they are or implement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Dorvara.Utilities {
	public static class Reflection {
		public static bool IsEnumerable(Type type) {
			return typeof(IEnumerable).IsAssignableFrom(type);
		}

		/// <summary>The T of the IEnumerable&lt;T&gt; that the type is or implements, or null.</summary>
		public static Type GetCollectionElementType(Type type) {
			if (type.IsArray)
				return type.GetElementType();
			// The type itself comes first, so a bare IEnumerable<int> gives int; string gives char
			// through IEnumerable<char>.
			var enumerable = new[] { type }.Concat(type.GetInterfaces())
				.FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>));
			return enumerable == null ? null : enumerable.GetGenericArguments()[0];
		}
	}
}
