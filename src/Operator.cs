using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Dorvara.Utilities.Collections;
using Dorvara.Utilities.Linq;

namespace Dorvara.Utilities
{
	/// <summary>
	/// Helper class for Operator generic class.
	/// </summary>
	public static class Operator
	{
		/// <summary>
		/// Cache of delegates that convert item of one type to item of another.
		/// </summary>
		static ConcurrentDictionary<Tuple<Type, Type>, Delegate> convertOperatorsCache = new ConcurrentDictionary<Tuple<Type, Type>, Delegate>();

		/// <summary>
		/// Returns compiled delegate for conversion of TValue objects to TResult objects.
		/// </summary>
		public static Delegate GetConvertOperator(Type from, Type to)
		{
			var key = Tuple.Create(from, to);
			Delegate d;
			// Only a cache miss pays for the reflection below.
			if (!convertOperatorsCache.TryGetValue(key, out d))
			{
				// The types are known only at run time, so the closed Operator type is built by
				// reflection. Reading Convert runs its static initializer, which compiles the
				// delegate.
				Type t = typeof(Operator<,>).MakeGenericType(new Type[] { from, to });
				System.Reflection.PropertyInfo p = t.GetProperty("Convert");
				// GetOrAdd makes concurrent callers end up with the same cached delegate. A
				// delegate built by a thread that loses the race is discarded.
				d = convertOperatorsCache.GetOrAdd(key, (Delegate)p.GetValue(null, null));
			}
			// The result is a Func of from and to, typed only as Delegate. Callers cast it or call
			// DynamicInvoke.
			return d;
		}

		/// <summary>
		/// Returns true if value is not null.
		/// </summary>
		public static bool HasValue<T>(T value)
		{
			return Operator<T>.NullOp.HasValue(value);
		}

		/// <summary>
		/// Adds value to accumulator if value is not null.
		/// </summary>
		/// <returns>Returns true if value is not null, false otherwise.</returns>
		public static bool AddIfNotNull<T>(ref T accumulator, T value)
		{
			return Operator<T>.NullOp.AddIfNotNull(ref accumulator, value);
		}
	}

	/// <summary>
	/// Class that provides generic access to basic mathematical operators.
	/// </summary>
	/// <typeparam name="TValue">The type of values that are supported by generic operators. Normally this type should implement basic mathematical operators.</typeparam>
	/// <typeparam name="TResult">The type of results of generic operators.</typeparam>
	public static class Operator<TValue, TResult>
	{
		/// <summary>
		/// The default converter delegate.
		/// </summary>
		static readonly Func<TValue, TResult> convert = ExpressionUtil.CreateExpression<TValue, TResult>(body => Expression.Convert(body, typeof(TResult)));

		/// <summary>
		/// Generic "+" operator.
		/// </summary>
		static readonly Func<TResult, TValue, TResult> add = ExpressionUtil.CreateExpression<TResult, TValue, TResult>(Expression.Add, true);

		/// <summary>
		/// Generic "-" operator.
		/// </summary>
		static readonly Func<TResult, TValue, TResult> subtract = ExpressionUtil.CreateExpression<TResult, TValue, TResult>(Expression.Subtract, true);

		/// <summary>
		/// Generic "*" operator.
		/// </summary>
		static readonly Func<TResult, TValue, TResult> multiply = ExpressionUtil.CreateExpression<TResult, TValue, TResult>(Expression.Multiply, true);

        /// <summary>
        /// Generic "*" operator.
        /// </summary>
        static readonly Func<TValue, TResult, TResult> multiply2 = ExpressionUtil.CreateExpression<TValue, TResult, TResult>(Expression.Multiply, true);

        /// <summary>
		/// Generic "/" operator.
		/// </summary>
		static readonly Func<TResult, TValue, TResult> divide = ExpressionUtil.CreateExpression<TResult, TValue, TResult>(Expression.Divide, true);

		/// <summary>
		/// Generic "%" operator.
		/// </summary>
		static readonly Func<TResult, TValue, TResult> modulo = ExpressionUtil.CreateExpression<TResult, TValue, TResult>(Expression.Modulo, true);

		/// <summary>
		/// Returns delegate that converts values of the TValue type to the TResult type.
		/// </summary>
		public static Func<TValue, TResult> Convert
		{
			// Each operator field is static readonly. It is built once per TValue/TResult pair,
			// when the type is first touched, and is shared after that.
			get { return convert; }
		}

		/// <summary>
		/// Returns delegate that adds values of the TValue type to values of the TResult type.
		/// </summary>
		public static Func<TResult, TValue, TResult> Add
		{
			// The TResult accumulator comes first, so Add(sum, item) gives sum + item.
			get { return add; }
		}

		/// <summary>
		/// Returns delegate that subtracts values of the TValue type from values of the TResult type.
		/// </summary>
		public static Func<TResult, TValue, TResult> Subtract
		{
			get { return subtract; }
		}

		/// <summary>
		/// Returns delegate that multiplies values of the TValue type by values of the TResult type.
		/// </summary>
		public static Func<TResult, TValue, TResult> Multiply
		{
			get { return multiply; }
		}

        /// <summary>
        /// Returns delegate that multiplies values of the TValue type by values of the TResult type.
        /// </summary>
        public static Func<TValue, TResult, TResult> Multiply2
        {
            // This is the same product as Multiply with the operands swapped: TValue on the left
            // and TResult on the right.
            get { return multiply2; }
        }

        /// <summary>
        /// Returns delegate that divides values of the TValue type by values of the TResult type.
        /// </summary>
        public static Func<TResult, TValue, TResult> Divide
		{
			// The TResult dividend comes first and the TValue divisor second.
			get { return divide; }
		}

		/// <summary>
		/// Returns delegate that performs modulo division of values of the TValue type by values of the TResult type.
		/// </summary>
		public static Func<TResult, TValue, TResult> Modulo
		{
			get { return modulo; }
		}
	}

	/// <summary>
	/// Generic "+" of two values of one type, and the meaning of null for that type.
	/// </summary>
	public static class Operator<T>
	{
		// String has no + operator of its own (C# compiles it to Concat), so strings are concatenated.
		static readonly Func<T, T, T> add = typeof(T) == typeof(string) ? (Func<T, T, T>)(object)(Func<string, string, string>)string.Concat : ExpressionUtil.CreateExpression<T, T, T>(Expression.Add, true);

		/// <summary>
		/// Chosen from T as INullOp defines null: structs and nullable structs, long at MaxValue,
		/// double at NaN, empty strings and collections, and null references.
		/// </summary>
		internal static readonly INullOp<T> NullOp = CreateNullOp();

		public static Func<T, T, T> Add
		{
			get { return add; }
		}

		static INullOp<T> CreateNullOp()
		{
			Type type = typeof(T);
			if (type == typeof(long))
				return (INullOp<T>)(object)new PredicateNullOp<long>(value => value != long.MaxValue);
			if (type == typeof(double))
				return (INullOp<T>)(object)new PredicateNullOp<double>(value => !double.IsNaN(value));
			Type structType = Nullable.GetUnderlyingType(type) ?? type;
			if (structType.IsValueType)
				return (INullOp<T>)Activator.CreateInstance(typeof(StructNullOp<>).MakeGenericType(structType));
			if (type == typeof(string))
				return (INullOp<T>)(object)new PredicateNullOp<string>(value => !string.IsNullOrEmpty(value));
			if (typeof(IEnumerable).IsAssignableFrom(type))
				return new PredicateNullOp<T>(value => value != null && ((IEnumerable)value).GetEnumerator().MoveNext());
			return new PredicateNullOp<T>(value => value != null);
		}
	}
}
