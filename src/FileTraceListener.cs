namespace Dorvara.Utilities {
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Text;
	using System.Threading;

	using Dorvara.Utilities.Properties;

	/// <summary>A Trace listener that writes to a file, with compacting.</summary>
	public class FileTraceListener : TextWriterTraceListener {
		public const TraceEventType DefaultTraceLevel = TraceEventType.Verbose;

		public static readonly string DefaultLogFileName = "Trace.log";

		/// <summary>
		/// 1024000 bytes is 1000 KiB. When appending, a file larger than this is truncated instead
		/// of extended.
		/// </summary>
		const int MaximumLogFileSize = 1024000;
		#region Public Members
		public int ErrorsCount { get { return this.errorsCount; } set { this.errorsCount = value; } }
		public TraceEventType MaxTraceLevel { get; set; }
		#endregion

		bool isOnNewLine = true;
		readonly Stopwatch stopwatch;
		readonly bool autoFlush;

		FileStream file;
		int errorsCount;
		private FileTraceListener(FileStream file, string name = null, bool autoFlush = true)
				: base (file, name) {
			this.TraceOutputOptions = TraceOptions.None; // we'll use our own format that's shorter, yet more informative
			this.file = file;
			this.autoFlush = autoFlush;
			this.stopwatch = Stopwatch.StartNew();
		}

		public static FileTraceListener Create(string logFileDirectory = null, string logFileName = null, bool? deleteExistingLog = null, bool autoFlush = true, string name = null) {
			// A null deleteExistingLog is treated as true, so each run starts a fresh log.
			if (!deleteExistingLog.HasValue)
				deleteExistingLog = true;
			FileStream file = PrepareLogFile(logFileDirectory ?? Path.Combine(IO.DorvaraLibraryRootPath, IO.LibraryLogsDirectoryName), logFileName ?? DefaultLogFileName, deleteExistingLog.Value);
			// Null means none of the ten candidate paths could be opened.
			if (file == null)
				return null;

			var result = new FileTraceListener(file, name, autoFlush) {
				MaxTraceLevel = Settings.Default.FileTraceListener_MaxTraceLevel
			};
			// When appending, a ruler line separates this session from the previous one.
			if (!deleteExistingLog.Value) {
				result.Writer.WriteLine("\n-------------------------------------------------------------------------------");
				result.Writer.WriteLine("New log begins on " + DateTime.Now);
			} else
				result.Writer.WriteLine("Log begins on " + DateTime.Now);
			return result;
		}

		private static FileStream PrepareLogFile(string logFileDirectory, string logFileName, bool deleteExistingLog) {
			if (String.IsNullOrWhiteSpace(logFileName))
				logFileName = "Trace.log";

			if (!String.IsNullOrWhiteSpace(logFileDirectory))
				try {
					Directory.CreateDirectory(logFileDirectory);
					logFileName = Path.Combine(logFileDirectory, logFileName);
				} catch {
					Trace.TraceWarning("Could not use log file directory: " + logFileDirectory);
					logFileDirectory = String.Empty;
				}
			else
				logFileDirectory = String.Empty;

			FileStream file = null;
			// The loop tries Trace.log, then Trace.1.log through Trace.9.log, and the first file
			// that opens wins. FileShare.Read means a second writer fails here and moves on to the
			// next name.
			for (int i = 0; i < 10; ++i) {
				string pathToTry = i == 0 ? logFileName : Path.Combine(logFileDirectory, Path.GetFileNameWithoutExtension(logFileName) + "." + i + Path.GetExtension(logFileName));
				try {
					if (!deleteExistingLog) {
						file = File.Open(pathToTry, FileMode.Append, FileAccess.Write, FileShare.Read);
						// Reopening with FileMode.Create truncates the oversized file to zero.
						if (file.Length > MaximumLogFileSize) {
							file.Dispose();
							file = File.Open(pathToTry, FileMode.Create, FileAccess.Write, FileShare.Read);
						}
					} else
						file = File.Open(pathToTry, FileMode.Create, FileAccess.Write, FileShare.Read);
					break;
				} catch { }
			}
			return file;
		}

		#region TraceListener overrides
		public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id) {
			this.TraceEvent(eventCache, source, eventType, id, String.Empty);
		}

		public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message) {
			// Critical (1) and Error (2) have the lowest TraceEventType values, so this counts
			// both. Interlocked keeps the count exact when events arrive on several threads.
			if (eventType <= TraceEventType.Error)
				Interlocked.Increment(ref this.errorsCount);
			WriteLine(message, eventType);
		}

		public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args) {
			this.TraceEvent(eventCache, source, eventType, id, String.Format(format, args));
		}

		public override void Write(string message) {
			Write(message, TraceEventType.Verbose);
		}
		public override void WriteLine(string message) {
			WriteLine(message, TraceEventType.Verbose);
		}

		protected override void Dispose(bool disposing) {
			// The listener unregisters itself first so that Trace stops routing messages to a
			// disposed writer.
			Trace.Listeners.Remove(this);
			base.Dispose(disposing);
		}
		#endregion
		private void Write(string message, TraceEventType eventType) {
			// Less severe types have higher values, so anything above MaxTraceLevel is dropped.
			// The string overloads log as Verbose.
			if (eventType > MaxTraceLevel)
				return;

			base.Write(message);
			// This flag records whether the next WriteLine starts a fresh line and therefore gets
			// a header.
			this.isOnNewLine = message.EndsWith("\n", StringComparison.Ordinal);

			if (this.autoFlush)
				DoFlush();
		}
		private void WriteLine(string message, TraceEventType eventType) {
			if (eventType > MaxTraceLevel)
				return;

			if (String.IsNullOrEmpty(message))
				base.WriteLine(String.Empty);
			else {
				var newLineAtEnd = message.EndsWith("\n", StringComparison.Ordinal);
				// Only one trailing "\n" is removed, because base.WriteLine adds its own.
				if (newLineAtEnd)
					message = message.Substring(0, message.Length - 1);
				if (this.isOnNewLine)
					base.WriteLine(AddHeader(message, eventType));
				else
					base.WriteLine(message);
			}
			this.isOnNewLine = true;

			if (this.autoFlush)
				DoFlush();
		}
		string AddHeader(string message, TraceEventType eventType) {
			// While TraceOutputOptions stays None, as the constructor sets it, no header is added.
			if (TraceOutputOptions == TraceOptions.None)
				return message;

			var header = new StringBuilder(message.Length + 100);
			header.Append('[');
			// The header holds the first letter of the event type, such as "W" for Warning. With
			// both options set, it looks like "[W     42 002A ] text".
			header.Append(eventType.ToString().ToUpper()[0]);
			if (TraceOutputOptions.HasFlag(TraceOptions.Timestamp)) {
				header.Append(' ');
				// The elapsed milliseconds are right-aligned in six characters, so 42 becomes "
				// 42".
				header.Append(string.Format("{0,6}", this.stopwatch.ElapsedMilliseconds));
			}
			if (TraceOutputOptions.HasFlag(TraceOptions.ThreadId)) {
				header.Append(' ');
				// The managed thread id is shown as four hex digits, so 42 becomes "002A".
				header.Append(string.Format("{0:X4}", Thread.CurrentThread.ManagedThreadId));
			}

			header.Append(" ] ");
			header.Append(message);
			return header.ToString();
		}

		private void DoFlush() {
			this.Writer.Flush();
			// Flush(true) also flushes the operating system buffers, so lines written before a
			// crash are on disk.
			this.file.Flush(true);
		}
	}
}
