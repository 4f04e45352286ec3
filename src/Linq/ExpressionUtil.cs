using System;
using System.Diagnostics;
using System.Linq.Expressions;

namespace Dorvara.Utilities.Linq {
	/// <summary>
	/// Build failures are deferred: the returned delegate throws InvalidOperationException with the
	/// original message when it is called.
	/// </summary>
	public static class ExpressionUtil
	{
		[DebuggerHidden]
		public static Func<TArg1, TResult> CreateExpression<TArg1, TResult>( Func<Expression, UnaryExpression> body ) {
			var argExpression1 = Expression.Parameter(typeof(TArg1), "inp");
			try {
				// body receives the TArg1 parameter and must produce a node of type TResult.
				var expression = Expression.Lambda<Func<TArg1, TResult>>(body(argExpression1), argExpression1);
				return expression.Compile();
			} catch( Exception ex ) {
				var msg = ex.Message;
				return delegate {
					throw new InvalidOperationException( msg );
				};
			}
		}

		public static Func<TArg1, TArg2, TResult> CreateExpression<TArg1, TArg2, TResult>( Func<Expression, Expression, BinaryExpression> body ) {
			return CreateExpression<TArg1, TArg2, TResult>( body, false );
		}

		[DebuggerHidden]
		public static Func<TArg1, TArg2, TResult> CreateExpression<TArg1, TArg2, TResult>( Func<Expression, Expression, BinaryExpression> body, bool castArgsToResultOnFailure ) {
			var argExpression1 = Expression.Parameter(typeof(TArg1), "lhs");
			var argExpression2 = Expression.Parameter(typeof(TArg2), "rhs");
			Expression convertExpression1, convertExpression2;
			try {
				try {
					return Expression.Lambda<Func<TArg1, TArg2, TResult>>(body(argExpression1, argExpression2), argExpression1, argExpression2).Compile();
				} catch (InvalidOperationException) {
					// Could not find an implicit or explicit conversion between TArg1 and TArg2, so try going through one more step with casting everything to TResult
					if (castArgsToResultOnFailure && (typeof(TArg1) != typeof(TResult) || typeof(TArg2) != typeof(TResult))) {
						//Type might not have a implicit cast operator to TResult or convert, check to see if it already is or if it's already assignable to TResult
						if (typeof(TArg1) != typeof(TResult)) {
							// Convert throws at build time if no conversion exists, and the outer
							// catch turns that into a throwing delegate.
							convertExpression1 = Expression.Convert(argExpression1, typeof(TResult));
						} else {
							convertExpression1 = argExpression1;
						}

						if (typeof(TArg2) != typeof(TResult)) {
							convertExpression2 = Expression.Convert(argExpression2, typeof(TResult));
						} else {
							convertExpression2 = argExpression2;
						}

						// The lambda still takes TArg1 and TArg2; only the operands inside the
						// body are converted.
						return Expression.Lambda<Func<TArg1, TArg2, TResult>>(body(convertExpression1, convertExpression2), argExpression1, argExpression2).Compile();
					} else {
						// Without the retry flag, or when both arguments are already TResult, the
						// original error goes to the outer catch.
						throw;
					}
				}
			} catch (Exception ex) {
				var msg = ex.Message;
				return delegate {
					throw new InvalidOperationException( msg );
				};
			}
		}
	}
}
