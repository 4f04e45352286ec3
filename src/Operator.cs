namespace Dorvara.Utilities {
	using System;
	using System.Collections.Concurrent;
	using System.Diagnostics;
	using System.Linq.Expressions;
	using System.Reflection;

	using Dorvara.Utilities.Linq;

	public static class Operator {
		public static Delegate GetConvertOperator(Type from, Type to) {
			// The source type's hash fills the low 32 bits and the target type's hash the high 32.
			// For hashes 0x11 and 0x22, the key is 0x0000002200000011.
			var key = ((ulong) (uint) from.GetHashCode()) | (((ulong) (uint) to.GetHashCode()) << 32);
			Delegate result;
			// TryGetValue is the lock-free fast path. If two threads race, GetOrAdd keeps the
			// first stored delegate, so every caller gets the same instance.
			if (!convertOperatorsCache.TryGetValue(key, out result)) {
				var closedType = typeof (Operator<,>).MakeGenericType(from, to);
				// Reading the static Convert property runs the static constructor of
				// Operator<from, to>, which builds all seven operators at once.
				var convertProperty = closedType.GetProperty("Convert");
				result = convertOperatorsCache.GetOrAdd(key, (Delegate) convertProperty.GetValue(null, null));
			}
			return result;
		}

		public static bool HasValue<T>(T value) {
			return Operator<T>.NullOp.HasValue(value);
		}
		public static bool AddIfNotNull<T>(ref T accumulator, T value) {
			return Operator<T>.NullOp.AddIfNotNull(ref accumulator, value);
		}

		static ConcurrentDictionary<ulong, Delegate> convertOperatorsCache = new ConcurrentDictionary<ulong, Delegate>();
	}
	/// <summary>
	/// In every operator except Multiply2, TResult is the left operand and accumulator and TValue
	/// the right operand. Multiply2 swaps the operand order.
	/// </summary>
	public static class Operator<TValue, TResult> {
		public static Func<TValue, TResult> Convert { get { return convert; } }
		public static Func<TResult, TValue, TResult> Add { get { return add; } }
		public static Func<TResult, TValue, TResult> Subtract { get { return subtract; } }
		public static Func<TResult, TValue, TResult> Multiply { get { return multiply; } }
		public static Func<TValue, TResult, TResult> Multiply2 { get { return multiply2; } }
		public static Func<TResult, TValue, TResult> Divide { get { return divide; } }
		public static Func<TResult, TValue, TResult> Modulo { get { return modulo; } }

		[DebuggerHidden]
		static Operator() {
			// The static constructor builds each delegate once per closed type pair, and all later
			// calls reuse it.
			convert = ExpressionUtil.CreateExpression<TValue, TResult>(body => Expression.Convert(body, typeof (TResult)));
			add = ExpressionUtil.CreateExpression<TResult, TValue, TResult>(Expression.Add, true);
			subtract = ExpressionUtil.CreateExpression<TResult, TValue, TResult>(Expression.Subtract, true);
			multiply = ExpressionUtil.CreateExpression<TResult, TValue, TResult>(Expression.Multiply, true);
			multiply2 = ExpressionUtil.CreateExpression<TValue, TResult, TResult>(Expression.Multiply, true);
			divide = ExpressionUtil.CreateExpression<TResult, TValue, TResult>(Expression.Divide, true);
			modulo = ExpressionUtil.CreateExpression<TResult, TValue, TResult>(Expression.Modulo, true);
		}

		static readonly Func<TValue, TResult> convert;
		static readonly Func<TResult, TValue, TResult> add;
		static readonly Func<TResult, TValue, TResult> subtract;
		static readonly Func<TResult, TValue, TResult> multiply;
		static readonly Func<TResult, TValue, TResult> divide;
		static readonly Func<TResult, TValue, TResult> modulo;
		static readonly Func<TValue, TResult, TResult> multiply2;
	}
}
