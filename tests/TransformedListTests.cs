/*
 * Checks that TransformedList computes each element on read from its parameters. Array parameters
 * are indexed by the element's index and other parameters are passed whole, and caching and CopyTo
 * must give the same values either way.
 */
using System;
using System.Linq;
using Dorvara.Utilities.Collections;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class TransformedListTests {
		[Fact]
		public void TransformsElementWiseParametersOnRead() {
			int calls = 0;
			var list = new TransformedList<string> {
				Parameters = new object[] { new[] { 1, 2, 3 }, "x" },
				IsArrayParameter = new[] { true, false },
				Transformation = (self, p) => { calls++; return p[1] + ":" + p[0]; },
				Count = 3
			};
			// Element 1 takes p[0] = 2 from the array and p[1] = "x" unchanged, giving "x:2".
			Assert.Equal("x:2", list[1]);
			Assert.Equal("x:2", list[1]);
			Assert.Equal(2, calls); // uncached: every read transforms again
			Assert.Throws<NotSupportedException>(() => list[0] = "y");

			list.UsesCache = true;
			calls = 0;
			Assert.Equal("x:3", list[2]);
			Assert.Equal("x:3", list[2]);
			Assert.Equal(1, calls);
			list.Parameters = new object[] { new[] { 7, 8, 9 }, "y" }; // new parameters drop the cache
			Assert.Equal("y:9", list[2]);
			Assert.Equal(2, calls);
		}

		[Fact]
		public void CopyToGivesTheSameArraySingleAndMultiThreaded() {
			// 37 elements: 16 threads of 2 and one more for the remaining 5.
			var list = new TransformedList<int> {
				Parameters = new object[] { Enumerable.Range(0, 37).ToList(), 10 },
				IsArrayParameter = new[] { true, false },
				Transformation = (self, p) => (int)p[0] * (int)p[1] + 1,
				Count = 37,
				SingleThreaded = true,
				UsesCache = true
			};
			// The destination is two slots longer and CopyTo starts at index 2, so the first two
			// slots must stay 0. A List<int> also serves as an array parameter.
			var single = new int[39];
			list.CopyTo(single, 2);
			list.SingleThreaded = false;
			var multi = new int[39];
			list.CopyTo(multi, 2);
			Assert.Equal(new[] { 0, 0 }.Concat(Enumerable.Range(0, 37).Select(i => i * 10 + 1)), single);
			Assert.Equal(single, multi);
		}
	}
}
