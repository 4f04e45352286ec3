using Xunit;

namespace Dorvara.Utilities.Tests {
	public class EvaluatorTests {
		[Fact]
		public void EvaluatesExpressionsThroughJScript() {
			Assert.Equal(42, Evaluator.EvalToInteger("6*7"));
			Assert.Equal(0.25, Evaluator.EvalToDouble("1/4"));
			Assert.Equal("ab", Evaluator.EvalToString("'a'+'b'"));
			Assert.Equal("3", Evaluator.EvalToObject("1+2"));
		}
	}
}
