/*
 * Writes trace output to a log file, dropping events less severe than MaxTraceLevel and flushing
 * to disk after each write when the stream is a file. Create gets the file from PrepareLogFile,
 * writes a start banner and applies the configured level. Every TraceEvent overload counts errors
 * and ends in the private WriteLine. The isOnNewLine flag is shared with Write and decides whether
 * AddHeader may prefix a line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Dorvara.Utilities.Properties;

namespace Dorvara.Utilities
{
	/// <summary>
	/// Trace listener that directs tracing or debugging output to a file.
	/// </summary>
	public class FileTraceListener : TextWriterTraceListener
	{
		public const TraceEventType DefaultTraceLevel = TraceEventType.Verbose;

		public static readonly string DefaultLogFileName = "Trace.log";
		/// <summary>
		/// This is the size limit in bytes for an appended log. A file already larger than 1024000
		/// bytes is truncated when it is opened for appending, rather than grown further.
		/// </summary>
		const int MaximumLogFileSize = 1024000;

		public static FileTraceListener Create(string logFileDirectory = null, string logFileName = null, bool deleteExistingLog = true, bool autoFlush = true, string name = null)
		{
			var file = PrepareLogFile(logFileDirectory ?? Path.Combine(IO.DorvaraLibraryRootPath, IO.LibraryLogsDirectoryName), logFileName ?? DefaultLogFileName, deleteExistingLog);
			// Null here means none of the candidate names could be opened, so no listener is made.
			if (file == null)
				return null;
			var listener = new FileTraceListener(file, name, autoFlush);
			if (!deleteExistingLog)
			{
				listener.Writer.WriteLine("\n-------------------------------------------------------------------------------");
				listener.Writer.WriteLine("New log begins on " + System.DateTime.Now);
			}
			else
			{
				listener.Writer.WriteLine("Log begins on " + System.DateTime.Now);
			}
			listener.MaxTraceLevel = Settings.Default.FileTraceListener_MaxTraceLevel;
			return listener;
		}

		readonly Stream file;
		readonly bool autoFlush;
		readonly Stopwatch stopwatch;
		int errorsCount;
		TraceEventType maxTraceLevel;

		/// <summary>
		/// Counts Critical and Error events seen by TraceEvent. The count is taken before the level
		/// check, so events filtered out by MaxTraceLevel are counted too.
		/// </summary>
		public int ErrorsCount { get { return errorsCount; } set { errorsCount = value; } }

		/// <summary>
		/// This is the most verbose level written. TraceEventType values grow as severity drops
		/// (Critical 1, Error 2, Warning 4, Information 8, Verbose 16), so with Warning set, Error
		/// passes and Information is dropped.
		/// </summary>
		public TraceEventType MaxTraceLevel { get => maxTraceLevel; set => maxTraceLevel = value; }

		bool isOnNewLine = true;

		FileTraceListener(Stream file, string name = null, bool autoFlush = true)
			: base(file, name)
		{
			TraceOutputOptions = TraceOptions.None;
			this.file = file;
			this.autoFlush = autoFlush && file is FileStream;
			// The writer buffers text, so it must pass each write on to the file before Flush(true).
			((StreamWriter)Writer).AutoFlush = this.autoFlush;
			stopwatch = Stopwatch.StartNew();
		}

		protected override void Dispose(bool disposing)
		{
			// The listener is taken out of the global listener collection first, so Trace calls no
			// longer reach a disposed writer.
			Trace.Listeners.Remove(this);
			base.Dispose(disposing);
		}

		public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
		{
			TraceEvent(eventCache, source, eventType, id, string.Empty);
		}

		public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
		{
			// Count errors
			if (eventType <= TraceEventType.Error)
				Interlocked.Increment(ref errorsCount);
			WriteLine(message, eventType);
		}

		public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
		{
			TraceEvent(eventCache, source, eventType, id, string.Format(format, args));
		}

		public override void Write(string message)
		{
			Write(message, TraceEventType.Verbose);
		}

		void Write(string message, TraceEventType eventType)
		{
            if (eventType > MaxTraceLevel)
				return;

            base.Write(message);
			isOnNewLine = message.EndsWith("\n", StringComparison.Ordinal);
			// Flush(true) pushes the data through the operating system's buffers to disk.
			if (autoFlush)
				((FileStream)file).Flush(true);
		}

		public override void WriteLine(string message)
		{
			WriteLine(message, TraceEventType.Verbose);
		}

		void WriteLine(string message, TraceEventType eventType)
		{
            if (eventType > MaxTraceLevel)
				return;

            if (string.IsNullOrEmpty(message))
			{
				base.WriteLine(string.Empty);
			}
			else
			{
				// A single trailing \n is stripped because WriteLine adds its own line end, and
				// such messages are written without a header.
				bool hasNewLine = message.EndsWith("\n", StringComparison.Ordinal);
				if (hasNewLine)
					message = message.Substring(0, message.Length - 1);
				// Example: after Write("a") leaves isOnNewLine false, WriteLine("b") finishes that
				// line as "ab" with no header in between.
				if (isOnNewLine && !hasNewLine)
					base.WriteLine(AddHeader(message, eventType));
				else
					base.WriteLine(message);
			}
			isOnNewLine = true;
			if (autoFlush)
				((FileStream)file).Flush(true);
		}

		string AddHeader(string message, TraceEventType eventType)
		{
			// The constructor sets TraceOutputOptions to None, so headers appear only if a caller
			// turns options on later.
			if (TraceOutputOptions == TraceOptions.None)
				return message;
			StringBuilder result = new StringBuilder(message.Length + 100);
			result.Append('[');
			result.Append(eventType.ToString().ToUpper()[0]);
			if (TraceOutputOptions.HasFlag(TraceOptions.Timestamp))
			{
				result.Append(' ');
				// Milliseconds since the listener was built, right-aligned in six characters. With
				// ThreadId also set, thread 10 after 1234 ms gives "[E   1234 000A ]".
				result.Append(string.Format("{0,6}", stopwatch.ElapsedMilliseconds));
			}
			if (TraceOutputOptions.HasFlag(TraceOptions.ThreadId))
			{
				result.Append(' ');
				result.Append(string.Format("{0:X4}", Thread.CurrentThread.ManagedThreadId));
			}
			result.Append(" ]");
			result.Append(message.IndexOf("\n", StringComparison.Ordinal) >= 0 ? Environment.NewLine : " ");
			result.Append(message);
			return result.ToString();
		}

		public static FileStream PrepareLogFile(string logFileDirectory, string logFileName, bool deleteExistingLog)
		{
			// Make sure file name is not empty
			if (string.IsNullOrWhiteSpace(logFileName))
				logFileName = DefaultLogFileName;
			// Make sure directory name is valid
			if (string.IsNullOrWhiteSpace(logFileDirectory))
			{
				logFileDirectory = string.Empty;
			}
			else
			{
				try
				{
					Directory.CreateDirectory(logFileDirectory);
					logFileName = Path.Combine(logFileDirectory, logFileName);
				}
				catch
				{
					// A directory that cannot be created is abandoned, and the bare file name is
					// used instead.
					Trace.TraceWarning("Could not use log file directory: " + logFileDirectory);
					logFileDirectory = string.Empty;
				}
			}
			FileStream file = null;
			for (int i = 0; i < 10; i++)
			{
				// Candidates are the given name, then numbered variants in the same directory:
				// Trace.log, Trace.1.log, up to Trace.9.log.
				string fileName = i == 0 ? logFileName : Path.Combine(logFileDirectory, Path.GetFileNameWithoutExtension(logFileName) + '.' + i + Path.GetExtension(logFileName));
				try
				{
					if (!deleteExistingLog)
					{
						file = File.Open(fileName, FileMode.Append, FileAccess.Write, FileShare.Read);
						if (file.Length > MaximumLogFileSize)
						{
							file.Dispose();
							file = File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.Read);
						}
					}
					else
					{
						// The log is emptied only once this listener holds it, so a refused open
						// leaves another writer's log whole.
						file = File.Open(fileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
						file.SetLength(0);
					}
				}
				catch
				{
					file = null;
					// A refused open moves on to the next numbered name, for example when another
					// process holds the file for writing. After ten failures null is returned.
					continue;
				}
				break;
			}
			return file;
		}
	}
}
