using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Security;

using ProcessHandle = System.Diagnostics.Process;

namespace Dorvara.Utilities.Runtime
{
	public static class Process
	{
		/// <summary>
		/// This returns stdout and throws on a nonzero exit code or a timeout. The timeout is in
		/// milliseconds and applies to each wait separately.
		/// </summary>
		public static string Execute(string filename, string arguments, int timeout = int.MaxValue)
		{
			using (var process = new ProcessHandle())
			{
				process.StartInfo.FileName = filename;
				process.StartInfo.Arguments = arguments;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.RedirectStandardError = true;
  
				StringBuilder output = new StringBuilder();
				StringBuilder error = new StringBuilder();
  
				using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
				{
					// Handle the data arriving asynchronously
					process.OutputDataReceived += (sender, e) =>
					{
						// A null Data marks the end of the stream and releases the wait below.
						if (e.Data == null)
						{
							outputWaitHandle.Set();
						}
						else
						{
							output.AppendLine(e.Data);
						}
					};

					using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
					{
						// Handle the data arriving asynchronously
						process.ErrorDataReceived += (sender, e) =>
						{
							if (e.Data == null)
							{
								errorWaitHandle.Set();
							}
							else
							{
								error.AppendLine(e.Data);
							}
						};

						process.Start();

						// Start to read the output/error stream asynchronously
						process.BeginOutputReadLine();
						process.BeginErrorReadLine();

						// Wait for process to exit
						if (process.WaitForExit(timeout) &&
							// Waits until all the handler have finished reading data from the stream
							outputWaitHandle.WaitOne(timeout) &&
							errorWaitHandle.WaitOne(timeout))
						{
							if (process.ExitCode != 0)
							{
								// We throw this exception so that we can get the actual error output inside of it, so it
								// can be shown to the user to inspect.
								throw new ApplicationException(string.Concat("Process exited with code ", process.ExitCode, Environment.NewLine, "Output: ", error, Environment.NewLine, output));
							}
						}
						else
						{
							// The program is ended, and its streams read to their end, before the
							// handlers' wait handles are disposed.
							if (!process.HasExited)
								process.Kill();
							process.WaitForExit();
							throw new TimeoutException();
						}
					}
				}

				return output.ToString();
			}
		}

		/// <summary>
		/// This sets the browser emulation level for this process's executable name. It returns
		/// false only on SecurityException.
		/// </summary>
		public static bool SetInternetExplorerVersionForWebControlInCurrentProcess(int desiredVersion)
		{
			var processPath = System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".exe";
			var keyPath = @"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION";
			try
			{
				var update = false;
				using (var key = Registry.LocalMachine.OpenSubKey(keyPath, false))
				{
					// A missing key is created below.
					var value = key?.GetValue(processPath);
					// This skips the write when the DWORD already matches, because opening for
					// write may need more rights.
					if (value == null || !(value is Int32) || (int)value != desiredVersion)
					{
						update = true;
					}
				}

				if (update)
				{
					using (var key = Registry.LocalMachine.OpenSubKey(keyPath, true) ?? Registry.LocalMachine.CreateSubKey(keyPath))
					{
						key.SetValue(processPath, desiredVersion, RegistryValueKind.DWord);
					}
				}
			}
			catch (SecurityException)
			{
				return false;
			}
			return true;
		}
	}
}
