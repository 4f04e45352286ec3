/*
 * Exercises the generic Operator helpers: typed conversion and arithmetic for one or two type
 * arguments, the cached convert delegate, and AddIfNotNull. AddIfNotNull adds into a ref target
 * only when the right side counts as a value, and it replaces a target that holds none. A missing
 * operator shows up as InvalidOperationException when it is used, not when it is looked up.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class OperatorTests {
		/// <summary>
		/// Money declares only +, which is enough for AddIfNotNull to reach a user-defined operator
		/// on a reference type.
		/// </summary>
		class Money {
			public readonly int Cents;
			public Money(int cents) { Cents = cents; }
			public static Money operator +(Money a, Money b) { return new Money(a.Cents + b.Cents); }
		}

		[Fact]
		public void ConvertsAndComputes() {
			Assert.Equal(3.0, Operator<int, double>.Convert(3));
			var convert = (Func<int, double>)Operator.GetConvertOperator(typeof(int), typeof(double));
			Assert.Equal(4.0, convert(4));
			// Same shows that the lookup is cached: a second request returns the very same
			// delegate instance.
			Assert.Same(convert, Operator.GetConvertOperator(typeof(int), typeof(double)));

			Assert.Equal(9, Operator<int, int>.Add(7, 2));
			Assert.Equal(5, Operator<int, int>.Subtract(7, 2));
			Assert.Equal(14, Operator<int, int>.Multiply(7, 2));
			Assert.Equal(14, Operator<int, int>.Multiply2(2, 7));
			// int division truncates, so 7 / 2 gives 3 and leaves 1 for Modulo.
			Assert.Equal(3, Operator<int, int>.Divide(7, 2));
			Assert.Equal(1, Operator<int, int>.Modulo(7, 2));
			// int and double have no common operator, so both sides are cast to the result type.
			Assert.Equal(3.5, Operator<int, double>.Add(1.5, 2));
			Assert.Equal(1.75, Operator<int, double>.Divide(3.5, 2));
			Assert.Equal(1.5m, Operator<decimal>.Add(1m, 0.5m));

			// A missing operator fails only when it is called.
			var subtract = Operator<string, string>.Subtract;
			Assert.Throws<InvalidOperationException>(() => subtract("a", "b"));
			Assert.Throws<InvalidOperationException>(() => Operator<string, int>.Convert("1"));
		}

		[Fact]
		public void AddsOnlyPresentValues() {
			int i = 1;
			Assert.True(Operator.HasValue(0));
			Assert.True(Operator.AddIfNotNull(ref i, 2));
			Assert.Equal(3, i);

			int? n = null;
			Assert.False(Operator.HasValue(n));
			Assert.False(Operator.AddIfNotNull(ref n, null));
			// A null target is replaced by the first present value rather than added to: null then
			// 4 gives 4, and 4 + 5 gives 9.
			Assert.True(Operator.AddIfNotNull(ref n, 4));
			Assert.True(Operator.AddIfNotNull(ref n, 5));
			Assert.Equal(9, n);

			long l = long.MaxValue;
			// long.MaxValue counts as no value, unlike int 0 above, so MaxValue + 6 is never
			// computed: l simply becomes 6, then 7.
			Assert.False(Operator.HasValue(l));
			Assert.False(Operator.AddIfNotNull(ref l, long.MaxValue));
			Assert.True(Operator.AddIfNotNull(ref l, 6L));
			Assert.True(Operator.AddIfNotNull(ref l, 1L));
			Assert.Equal(7L, l);

			double d = double.NaN;
			Assert.False(Operator.AddIfNotNull(ref d, double.NaN));
			Assert.True(Operator.AddIfNotNull(ref d, 0.5));
			Assert.True(Operator.AddIfNotNull(ref d, 0.25));
			Assert.Equal(0.75, d);

			string s = null;
			Assert.False(Operator.HasValue(""));
			Assert.False(Operator.AddIfNotNull(ref s, ""));
			Assert.True(Operator.AddIfNotNull(ref s, "a"));
			Assert.True(Operator.AddIfNotNull(ref s, "b"));
			Assert.Equal("ab", s);

			Assert.False(Operator.HasValue(new List<int>()));
			Assert.False(Operator.HasValue((int[])null));
			Assert.True(Operator.HasValue(new[] { 1 }));
			List<int> list = new List<int>(), one = new List<int> { 1 };
			Assert.True(Operator.AddIfNotNull(ref list, one));
			// An empty list target is swapped for the added list itself, as Same shows, rather
			// than a new list being built.
			Assert.Same(one, list);

			Money m = null;
			Assert.False(Operator.HasValue(m));
			Assert.False(Operator.AddIfNotNull(ref m, null));
			Assert.True(Operator.AddIfNotNull(ref m, new Money(10)));
			Assert.True(Operator.AddIfNotNull(ref m, new Money(5)));
			Assert.Equal(15, m.Cents);
		}
	}
}
