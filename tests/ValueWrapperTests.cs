/*
 * Checks ValueWrapper, which holds a value whose type is only known at run time. A cached factory
 * per type creates a typed ValueWrapper<T>. Values move between wrappers, boxed objects, and list
 * or array slots chosen by index, and mismatched types are rejected.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class ValueWrapperTests {
		public struct Point {
			public int X, Y;
		}

		[Fact]
		public void MovesValuesOfARunTimeType() {
			Type type = typeof(Point);
			var create = ValueWrapper.GetConstructor(type);
			Assert.Same(create, ValueWrapper.GetConstructor(type));
			ValueWrapper a = create(), b = create();
			Assert.IsType<ValueWrapper<Point>>(a);
			Assert.Equal(type, a.WrappedType);
			Assert.Equal(new Point(), a.BoxedValue);

			a.Assign((object)new Point { X = 1, Y = 2 });
			b.Assign(a);
			Assert.Equal(new Point { X = 1, Y = 2 }, b.BoxedValue);

			var list = new List<Point> { new Point { X = 3 }, new Point { X = 4 } };
			a.Assign(list, 1);
			Assert.Equal(4, ((ValueWrapper<Point>)a).Value.X);
			var array = new Point[2];
			b.CopyTo(array, 1);
			Assert.Equal(2, array[1].Y);
			a.CopyTo(list, 0);
			Assert.Equal(4, list[0].X);

			var number = ValueWrapper.GetConstructor(typeof(long))();
			// A long wrapper refuses a boxed int, a wrapper of another type and an int array, each
			// with InvalidCastException.
			Assert.Throws<InvalidCastException>(() => number.Assign((object)5));
			Assert.Throws<InvalidCastException>(() => number.Assign(a));
			Assert.Throws<InvalidCastException>(() => number.Assign(new int[1], 0));
		}
	}
}
