/*
 * Static date helpers: a weekend test, whole-second conversion to and from seconds since the Unix
 * epoch, and bucketing a date into fixed intervals.
 */
using System;

namespace Dorvara.Utilities {
	[CLSCompliant(false)]
	public static class DateTime {
		public static bool IsWeekend( System.DateTime time ) {
			// Weekend runs from Friday 22:00 through Sunday 22:59, since hour 22 still matches.
			return time.DayOfWeek == DayOfWeek.Friday && time.Hour >= 22 ||
					time.DayOfWeek == DayOfWeek.Saturday ||
					time.DayOfWeek == DayOfWeek.Sunday && time.Hour <= 22;
		}

		public static ulong ToEpochTime( System.DateTime dateTime ) {
			var epoch = new System.DateTime(1970, 1, 1);
			return (ulong) dateTime.Subtract(epoch).TotalSeconds;
		}

		public static System.DateTime FromEpochTime( ulong time ) {
			return new System.DateTime(1970, 1, 1).AddSeconds(time);
		}

		public static ulong IndexOfDate( System.DateTime dateStart, System.DateTime date, TimeSpan interval ) {
			var startEpoch = ToEpochTime(dateStart);
			var dateEpoch = ToEpochTime(date);
			var intervalSeconds = (ulong) interval.TotalSeconds;
			// Example: start 00:00, date 02:30 and a one-hour interval give 9000 / 3600 = 2.
			return (dateEpoch - startEpoch) / intervalSeconds;
		}
	}
}
