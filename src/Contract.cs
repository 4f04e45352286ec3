/*
 * Guard helpers: a false condition throws ArgumentException naming the parameter, or
 * InvalidOperationException with the given message.
 */
using System;

namespace Dorvara.Utilities {
	public static class Contract {
		public static void CheckArgument(bool condition, string parameterName) {
			if (!condition)
				throw new ArgumentException("Invalid argument", parameterName);
		}

		public static void Check(bool condition, string message) {
			if (!condition)
				throw new InvalidOperationException(message);
		}
	}
}
