/*
 * Gives one fixed en-US culture for culture-independent formatting.
 */
using System.Globalization;

namespace Dorvara.Utilities
{
	public static class Globalization
	{
		public static readonly CultureInfo EnUsFormatter = new CultureInfo("en-US");
	}
}
