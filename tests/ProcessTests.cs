using System;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class ProcessTests {
		[Fact]
		public void ExecuteReturnsTheOutputOfTheProgram() {
			Assert.Equal("hello world" + Environment.NewLine, Runtime.Process.Execute("/bin/echo", "hello world"));
			Assert.Equal("a" + Environment.NewLine + "b" + Environment.NewLine, Runtime.Process.Execute("/bin/sh", "-c \"echo a; echo b\"", 10000));
		}

		[Fact]
		public void ExecuteRaisesOnFailureAndTimeout() {
			var failure = Assert.Throws<ApplicationException>(() => Runtime.Process.Execute("/bin/sh", "-c \"echo out; echo oops >&2; exit 3\""));
			Assert.StartsWith("Process exited with code 3", failure.Message);
			Assert.Contains("oops", failure.Message);
			Assert.Contains("out", failure.Message);
			// The program closes its output first, so no read is left pending when Execute gives up
			// (Mono can break other handles of the process when it disposes one with a pending read).
			Assert.Throws<TimeoutException>(() => Runtime.Process.Execute("/bin/sh", "-c \"exec >&- 2>&-; sleep 1\"", 200));
		}
	}
}
