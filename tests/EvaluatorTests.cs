using System;
using System.Reflection;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class EvaluatorTests {
		[Fact]
		public void EvaluatesExpressionsThroughJScript() {
			Assert.Equal(42, Evaluator.EvalToInteger("6*7"));
			Assert.Equal(0.25, Evaluator.EvalToDouble("1/4"));
			Assert.Equal("ab", Evaluator.EvalToString("'a'+'b'"));
			Assert.Equal("3", Evaluator.EvalToObject("1+2"));
			// A result that is not an integer does not parse; a script error comes wrapped by the reflection call.
			Assert.Throws<FormatException>(() => Evaluator.EvalToInteger("1/4"));
			Assert.Throws<TargetInvocationException>(() => Evaluator.EvalToObject("1+"));
		}
	}
}
