/*
 * Tests NativeTools: loading a native library by bare name from given or default folders, the text
 * for a C runtime error number, and starting and stopping a profiler found by reflection. The
 * export is fetched from the returned handle with dlsym from libdl.so.2.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace Dorvara.Utilities.Tests {
	// The build puts tiny.c's shared object and the profiler stand-in at x64/ beside the tests.
	public class NativeToolsTests {
		delegate int Twice(int x);

		[DllImport("libdl.so.2")]
		static extern IntPtr dlsym(IntPtr handle, string symbol);

		[Fact]
		public void LoadsNativeLibrariesFromArchitectureFolders() {
			var baseDir = AppDomain.CurrentDomain.BaseDirectory;
			// The name resolves to x64/tiny.dll under a listed folder, the missing first folder
			// being skipped.
			var handle = NativeTools.LoadNativeLibrary("tiny", new[] { Path.Combine(baseDir, "none"), baseDir });
			Assert.NotEqual(IntPtr.Zero, handle);
			// tiny_twice doubles its argument, so 21 gives 42.
			var twice = Marshal.GetDelegateForFunctionPointer<Twice>(dlsym(handle, "tiny_twice"));
			Assert.Equal(42, twice(21));
			// The application base is searched by default; a name with a folder or a missing file gives zero.
			Assert.NotEqual(IntPtr.Zero, NativeTools.LoadNativeLibrary("tiny.dll"));
			// A name with a folder gives zero even though that file exists.
			Assert.Equal(IntPtr.Zero, NativeTools.LoadNativeLibrary(Path.Combine("x64", "tiny")));
			Assert.Equal(IntPtr.Zero, NativeTools.LoadNativeLibrary("absent", new[] { baseDir }));
			// The other default: the library binaries folder under DORVARA's Library folder.
			var root = Path.Combine(Path.GetTempPath(), "NativeToolsTests");
			// Builds Library/bin/x64 under a temp root and points DORVARA there; finally restores
			// the variable and deletes the root.
			var binaries = Directory.CreateDirectory(Path.Combine(root, "Library", "bin", "x64")).FullName;
			File.Copy(Path.Combine(baseDir, "x64", "tiny.dll"), Path.Combine(binaries, "tiny2.dll"), true);
			var previous = Environment.GetEnvironmentVariable("DORVARA");
			Environment.SetEnvironmentVariable("DORVARA", root);
			try {
				Assert.NotEqual(IntPtr.Zero, NativeTools.LoadNativeLibrary("tiny2"));
			} finally {
				Environment.SetEnvironmentVariable("DORVARA", previous);
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void GivesCrtErrorText() {
			Assert.Equal("No such file or directory", NativeTools.CrtErrorString(2));
		}

		[Fact]
		public void DrivesTheProfilerFoundUnderTheCurrentFolder() {
			// The profiler assembly is found under x64 of the current folder, so the test moves to
			// the base folder for its duration.
			using (new IO.CurrentDirectoryChanger(AppDomain.CurrentDomain.BaseDirectory)) {
				var dataCollection = Assembly.LoadFrom(Path.GetFullPath(Path.Combine("x64", "Microsoft.VisualStudio.Profiler.dll")))
					.GetType("Microsoft.VisualStudio.Profiler.DataCollection");
				Func<object> isProfiling = () => dataCollection.GetProperty("IsProfiling").GetValue(null, null);
				// StartProfiling turns profiling on at Global level; StopProfiling turns it off.
				NativeTools.StartProfiling();
				Assert.Equal(true, isProfiling());
				Assert.Equal("Global", dataCollection.GetProperty("Level").GetValue(null, null).ToString());
				NativeTools.StopProfiling();
				Assert.Equal(false, isProfiling());
			}
		}
	}
}
