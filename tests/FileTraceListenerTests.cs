/*
 * Tests a trace listener that logs to a file in a given folder: which events pass its level
 * filter, how lines look with and without headers, how errors are counted, and how it picks a file
 * name, appends or starts over. The constructor makes a temp folder and Dispose deletes it with
 * its contents, and xUnit builds the class anew for each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class FileTraceListenerTests : IDisposable {
		readonly string dir = Path.Combine(Path.GetTempPath(), "FileTraceListenerTests");

		public FileTraceListenerTests() {
			Directory.CreateDirectory(dir);
		}

		public void Dispose() {
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// FileShare.ReadWrite lets the log be read while the listener still holds it open for
		/// writing.
		/// </summary>
		string Read(string name) {
			using (var s = new FileStream(Path.Combine(dir, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				return new StreamReader(s).ReadToEnd();
		}

		[Fact]
		public void WritesFilteredEventsWithHeaders() {
			using (var listener = FileTraceListener.Create(dir)) {
				// At the default Information level the WriteLine below is dropped; it only passes
				// once the level is raised to Verbose.
				Assert.Equal(TraceEventType.Information, listener.MaxTraceLevel);
				listener.WriteLine("verbose line");
				listener.TraceEvent(null, "src", TraceEventType.Information, 1, "info {0}", 1);
				listener.TraceEvent(null, "src", TraceEventType.Error, 2, "bad");
				listener.TraceEvent(null, "src", TraceEventType.Critical, 3);
				listener.TraceEvent(null, "src", TraceEventType.Warning, 4, "warned");
				// Error and Critical each count as an error; Information and Warning do not.
				Assert.Equal(2, listener.ErrorsCount);
				listener.TraceOutputOptions = TraceOptions.Timestamp | TraceOptions.ThreadId;
				listener.TraceEvent(null, "src", TraceEventType.Warning, 5, "headed");
				listener.TraceEvent(null, "src", TraceEventType.Error, 6, "two\nlines");
				listener.MaxTraceLevel = TraceEventType.Verbose;
				listener.Write("part ");
				listener.WriteLine("rest");

				string log = Read("Trace.log");
				Assert.StartsWith("Log begins on ", log);
				Assert.DoesNotContain("verbose line", log);
				string nl = Environment.NewLine;
				// The Critical event has no message yet still writes an empty line, hence the
				// double newline after "bad".
				Assert.Contains(nl + "info 1" + nl + "bad" + nl + nl + "warned" + nl, log);
				// With Timestamp and ThreadId set, events get a bracketed header of a type letter,
				// a number and four hex digits; the two-line error starts below its header with
				// its inner \n kept, and Write then WriteLine join into one unheaded line.
				Assert.Matches(@"\[W +\d+ [0-9A-F]{4} \] headed\r?\n\[E +\d+ [0-9A-F]{4} \]\r?\ntwo\nlines\r?\npart rest\r?\n$", log);
			}
		}

		[Fact]
		public void FallsBackToNumberedNamesAndAppends() {
			// The second listener cannot open Trace.log held by the first, so it writes
			// Trace.1.log instead.
			var first = FileTraceListener.Create(dir);
			var second = FileTraceListener.Create(dir);
			second.TraceEvent(null, "src", TraceEventType.Information, 1, "second");
			Assert.StartsWith("Log begins on ", Read("Trace.log")); // the refused open left the first log whole
			Assert.True(File.Exists(Path.Combine(dir, "Trace.1.log")));
			Assert.Contains("second", Read("Trace.1.log"));
			first.Dispose();
			second.Dispose();

			using (var appended = FileTraceListener.Create(dir, "Trace.log", false))
				appended.TraceEvent(null, "src", TraceEventType.Information, 1, "again");
			string log = Read("Trace.log");
			// With false as the last argument the listener appends: a blank line, 79 dashes and a
			// "New log begins on" line follow the old content.
			Assert.Matches(@"^Log begins on .*\r?\n\n-{79}\r?\nNew log begins on .*\r?\nagain\r?\n$", log);

			// A 1024001-byte log is not kept even with append asked for; the file then begins with
			// the separator, and a null name still means Trace.log.
			File.WriteAllText(Path.Combine(dir, "Trace.log"), new string('x', 1024001));
			FileTraceListener.Create(dir, null, false).Dispose();
			Assert.StartsWith("\n---", Read("Trace.log"));
		}
	}
}
