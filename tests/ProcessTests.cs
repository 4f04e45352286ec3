/*
 * Runs real programs through Runtime.Process.Execute. It checks that Execute returns standard
 * output, raises ApplicationException carrying the exit code and both output streams on failure,
 * and kills the program on timeout.
 */
using System;
using System.IO;
using System.Threading;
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
			// On a timeout the program is killed: it never gets to create the file.
			var marker = Path.Combine(Path.GetTempPath(), "ProcessTests-" + Guid.NewGuid());
			Assert.Throws<TimeoutException>(() => Runtime.Process.Execute("/bin/sh", "-c \"sleep 1; touch " + marker + "\"", 200));
			// The pause outlasts the one-second sleep, so the file would exist by now had the
			// shell survived the 200 ms timeout.
			Thread.Sleep(1500);
			Assert.False(File.Exists(marker));
		}
	}
}
