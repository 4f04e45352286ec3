namespace Dorvara.Utilities {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.InteropServices;

	using Dorvara.Utilities.Runtime;
	using Dorvara.Utilities.Runtime.PInvoke;

	public static class NativeTools {
		public const string ArchitectureSubdirectoryX86 = "x86";
		public const string ArchitectureSubdirectoryX64 = "x64";

		/// <summary>The name of the subdirectory containing either the 32 or 64 bit versions of Intel-only native libraries.</summary>
		public static string ArchitectureSubdirectory { get { return IntPtr.Size == 8 ? ArchitectureSubdirectoryX64 : ArchitectureSubdirectoryX86; } }
		/// <summary>Whether or not the current process is running in 64bit mode.</summary>
		public static bool Is64BitProcess { get { return IntPtr.Size == 8; } }

		/// <summary>Loads a native library shared object in Dorvara-specific places. </summary>
		/// <returns>
		/// The raw module handle.
		/// IntPtr.Zero is returned if the method failed.
		/// </returns>
		/// <param name="fileName">
		/// The name of the DLL to load. If no extension is specified, the assembly file extension is appended.
		/// </param>
		/// <param name="directoriesToSearch">
		/// The directories to search for the given <paramref name="fileName"/>, each within its architecture subdirectory.
		/// The default is the application base directory and the library binaries directory.
		/// </param>
		/// <remarks>
		/// This is a workaround for the method that DLLImport uses, which fails to load shared objects in unexpected places
		/// (even if supplied their full path).
		/// </remarks>
		public static IntPtr LoadNativeLibrary(string fileName, IEnumerable<string> directoriesToSearch = null) {
			// Only a bare name is accepted, because each candidate is built as directory, then the
			// architecture subfolder, then fileName.
			if (fileName.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0) {
				Trace.TraceError("LoadNativeLibrary: fileName must not contain directories");
				return IntPtr.Zero;
			}

			fileName = IO.AppendExtension(fileName, IO.AssemblyFileExtension);
			if (directoriesToSearch == null)
				directoriesToSearch = new[] { AppDomain.CurrentDomain.BaseDirectory,
					Path.Combine(IO.DorvaraLibraryRootPath, IO.LibraryBinariesDirectoryName) };

			IntPtr handle;
			// Directories are tried in order, and the first successful load wins. An example
			// candidate is BaseDirectory\x64\name.dll.
			foreach (string directory in directoriesToSearch)
				if (TryLoadNativeLibrary(Path.Combine(directory, ArchitectureSubdirectory, fileName), out handle))
					return handle;
			return IntPtr.Zero;
		}
		/// <summary>Provides an export from MSVCRT.DLL to convert errno to a string.</summary>
		public static string CrtErrorString(int errorNumber) {
			try {
				// strerror returns a pointer to a CRT-owned string. It is copied immediately and
				// never freed here. Any failure, including a failed msvcrt.dll load, yields null.
				return Marshal.PtrToStringAnsi(Strerror(errorNumber));
			} catch {
				return null;
			}
		}

		#region Profiler DLL interaction
		private const int ProfileLevelGlobal = 1;
		/// <summary>
		/// Lazy caches the result. A missing file or a failed load yields null permanently for this
		/// AppDomain. The relative path resolves against the current directory, not the application
		/// base.
		/// </summary>
		static readonly Lazy<Assembly> ProfilerAssembly = new Lazy<Assembly>(delegate {
			try {
				var path = Path.Combine(ArchitectureSubdirectory, "Microsoft.VisualStudio.Profiler.dll");
				return File.Exists(path) ? Assembly.LoadFrom(path) : null;
			} catch (Exception) {
				return null;
			}
		});
		static readonly Lazy<Type> DataCollectionType = new Lazy<Type>(() => ProfilerAssembly.Value != null ? ProfilerAssembly.Value.GetType("Microsoft.VisualStudio.Profiler.DataCollection") : null);
		/// <summary>
		/// CurrentId is read once and reused by both StartProfiling and StopProfiling.
		/// </summary>
		static readonly Lazy<object> DataCollectionCurrentId = new Lazy<object>(() => DataCollectionType.Value != null ? DataCollectionType.Value.GetProperty("CurrentId").GetValue(null, null) : null);

		/// <summary>Starts profiling the application, if the profiler DLL is found..</summary>
		/// <remarks>You should still properly use the profiler APIs.</remarks>
		public static void StartProfiling() {
			// When the profiler assembly is absent, this does nothing.
			if (DataCollectionCurrentId.Value != null)
				try {
					DataCollectionType.Value.GetMethod("StartProfile").Invoke(null, new object[] { ProfileLevelGlobal, DataCollectionCurrentId.Value });
				} catch (TargetInvocationException e) {
					Trace.TraceWarning("Failed to start profiling, StartProfile threw exception: " + e.InnerException.Message);
				}
		}
		/// <summary>Stops profiling the application, if the profiler DLL is found..</summary>
		/// <remarks>You should still properly use the profiler APIs.</remarks>
		public static void StopProfiling() {
			if (DataCollectionCurrentId.Value != null)
				try {
					DataCollectionType.Value.GetMethod("StopProfile").Invoke(null, new object[] { ProfileLevelGlobal, DataCollectionCurrentId.Value });
				} catch (TargetInvocationException e) {
					Trace.TraceWarning("Failed to stop profiling, StopProfile threw exception: " + e.InnerException.Message);
				}
		}
		#endregion

		private static bool TryLoadNativeLibrary(string filePath, out IntPtr handle) {
			if (!File.Exists(filePath)) {
				handle = IntPtr.Zero;
				return false;
			}
			try {
				Trace.WriteLine(string.Format("Trying to load native library \"{0}\"...", filePath));
				// LoadLibrary runs inside the TemporaryAddToPathList scope for the library's own
				// directory. That scope is disposed whether the load returns or throws.
				using (new TemporaryAddToPathList(Path.GetDirectoryName(filePath)))
					return (handle = Kernel32.LoadLibrary(filePath)) != IntPtr.Zero;
			} catch (Exception e) {
				try {
					int errno = Marshal.GetLastWin32Error();
					Trace.WriteLine(string.Format("Failed to load native library \"{0}\" (getLastError = {1}): {2}", filePath, errno, e));
				} catch { }
				handle = IntPtr.Zero;
				return false;
			}
		}

		private const string MsvCrtDllName = "msvcrt.dll";

		/// <summary>
		/// The CRT exports use the C calling convention, so the caller cleans up the stack.
		/// </summary>
		[DllImport(MsvCrtDllName, EntryPoint = "strerror", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr Strerror(int errno);
	}
}
