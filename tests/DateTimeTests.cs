/*
 * Checks three helpers of the project's own DateTime class, which shares its name with
 * System.DateTime and so forces the full name for the system type: the weekend window, conversion
 * to and from Unix seconds, and the index of the fixed-length period a moment falls in.
 */
using System;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class DateTimeTests {
		[Fact]
		public void WeekendEpochAndIndex() {
			// 5 January 2024 is a Friday.
			Assert.False(DateTime.IsWeekend(new System.DateTime(2024, 1, 5, 21, 59, 59)));
			// The weekend opens at 22:00 on Friday and closes at 23:00 on Sunday, each edge probed
			// one second apart.
			Assert.True(DateTime.IsWeekend(new System.DateTime(2024, 1, 5, 22, 0, 0)));
			Assert.True(DateTime.IsWeekend(new System.DateTime(2024, 1, 6, 0, 0, 0)));
			Assert.True(DateTime.IsWeekend(new System.DateTime(2024, 1, 7, 22, 59, 59)));
			Assert.False(DateTime.IsWeekend(new System.DateTime(2024, 1, 7, 23, 0, 0)));
			Assert.False(DateTime.IsWeekend(new System.DateTime(2024, 1, 8, 12, 0, 0)));

			Assert.Equal(0UL, DateTime.ToEpochTime(new System.DateTime(1970, 1, 1)));
			// One day plus one second is 86400 + 1 = 86401.
			Assert.Equal(86401UL, DateTime.ToEpochTime(new System.DateTime(1970, 1, 2, 0, 0, 1)));
			var when = new System.DateTime(2023, 11, 14, 22, 13, 20);
			Assert.Equal(1700000000UL, DateTime.ToEpochTime(when));
			Assert.Equal(when, DateTime.FromEpochTime(1700000000UL));

			var start = new System.DateTime(2024, 1, 1);
			Assert.Equal(0UL, DateTime.IndexOfDate(start, start.AddHours(11), TimeSpan.FromHours(12)));
			// The index counts whole periods elapsed: 25 h over 12 h periods gives 2, 11 h gives
			// 0, and exactly 21 days over 7 gives 3.
			Assert.Equal(2UL, DateTime.IndexOfDate(start, start.AddHours(25), TimeSpan.FromHours(12)));
			Assert.Equal(3UL, DateTime.IndexOfDate(start, start.AddDays(21), TimeSpan.FromDays(7)));
		}
	}
}
