/*
 * Groups file-system helpers: locating the library root from an environment variable or the local
 * application data folder, temporarily switching the current directory, and probing whether a file
 * is a managed executable image. It also tests read and write access by actually opening or
 * creating files, polls until a locked file can be opened, and compares files byte by byte. The
 * only shared state touched is the process-wide current directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dorvara.Annotations;

namespace Dorvara.Utilities {
	public static class IO {
		public static readonly string AssemblyFileExtension = ".dll";

		public static readonly string DorvaraRootPathEnvironmentVariable = "DORVARA";
		public static readonly string DefaultDorvaraDirectoryName = "Dorvara";
		public static readonly string LibraryDirectoryName = "Library";
		public static readonly string LibraryBinariesDirectoryName = "bin";
		public static readonly string LibrarySourcesDirectoryName = "src";
		public static readonly string LibraryTemplatesDirectoryName = "templates";
		public static readonly string LibraryLogsDirectoryName = "logs";
		private static readonly string DefaultDorvaraRootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DefaultDorvaraDirectoryName);
		private static readonly string DefaultDorvaraLibraryRootPath = Path.Combine( DefaultDorvaraRootPath, LibraryDirectoryName);

		/// <summary>
		/// Used in a using block, the constructor switches the process current directory and
		/// Dispose restores the one seen at construction; the switch affects every thread.
		/// </summary>
		public class CurrentDirectoryChanger : IDisposable {
			private readonly string previousCurrentDirectory;

			public CurrentDirectoryChanger( string newDirectory ) {
				previousCurrentDirectory = Environment.CurrentDirectory;
				Environment.CurrentDirectory = newDirectory;
			}

			void IDisposable.Dispose() {
				Environment.CurrentDirectory = previousCurrentDirectory;
			}
		}

		public static string DorvaraLibraryRootPath {
			get {
				var dorvaraRootFromEnvironmentVariable = Environment.GetEnvironmentVariable(DorvaraRootPathEnvironmentVariable);
				// The variable is read on each access, so a change during the run takes effect at
				// once; an empty value is not treated as unset.
				return dorvaraRootFromEnvironmentVariable != null ? Path.Combine(dorvaraRootFromEnvironmentVariable, LibraryDirectoryName) : DefaultDorvaraLibraryRootPath;
			}
		}

		public static bool IsClrImage( string filePath ) {
			// Opening the file is outside the try, so a missing or locked file throws instead of
			// returning false.
			using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				try {
					var data = new byte[300];
					fs.Read(data, 0, 128);
					if (data[0] != 0x4d || data[1] != 0x5a) {
						return false;
					}

					const int peHeaderPos = 60;
					// Offset 60 of the DOS header holds the file offset of the PE signature.
					var peHeader = BitConverter.ToInt32(data, peHeaderPos);

					fs.Seek(peHeader, SeekOrigin.Begin);
					fs.Read(data, 0, 24);
					if (data[0] != 0x50 || data[1] != 0x45) {
						return false;
					}

					// The next 224 bytes are the optional header; only the PE32 magic passes, so a
					// PE32+ image returns false.
					fs.Read(data, 0, 224);
					if (data[0] != 0x0b || data[1] != 0x01) {
						return false;
					}

					const int offsetCom = 208;
					// Offset 208 within a PE32 optional header is the CLR runtime header directory
					// entry; a nonzero address marks a managed image.
					var clrHeader = BitConverter.ToInt32(data, offsetCom);
					return clrHeader != 0;
				} catch (Exception) {
					return false;
				}
			}
		}

		public static bool IsFileAccessible( string filePath ) {
			try {
				using (File.Open(filePath, FileMode.Open, FileAccess.Read)) {
					return true;
				}
			} catch {
				return false;
			}
		}

		public static bool IsDirectoryWriteable( string path ) {
			// http://stackoverflow.com/questions/1410127/c-sharp-test-if-user-has-write-access-to-a-folder
			if (null == path || !Directory.Exists(path)) {
				return false;
			}

			string testFilePath = Path.Combine(path, Guid.NewGuid().ToString());
			try {
				using (File.Open(testFilePath, FileMode.Create, FileAccess.ReadWrite)) {}
				File.Delete(testFilePath);
				return true;
			} catch {
				return false;
			}
		}

		public static void CreateWriteableDirectory( string path ) {
			if (!Directory.Exists(path)) {
				Directory.CreateDirectory(path);
			}
			if (!IsDirectoryWriteable(path)) {
				throw new UnauthorizedAccessException("Could not create a file in " + path);
			}
		}

		public static bool WaitUntilFileIsAccessible( string filePath, int timeout = -1 ) {
			if (timeout < 0) {
				timeout = 10000;
			}
			var sw = new Stopwatch();
			sw.Start();
			// Timeout 0 means no limit; the loop also ends once the file no longer exists,
			// returning false.
			while (File.Exists(filePath) && (timeout == 0 || sw.ElapsedMilliseconds < timeout)) {
				if (IsFileAccessible(filePath)) {
					return true;
				}
				Thread.Sleep(200);
			}
			return false;
		}

		public static string AppendExtension( string filePath, string extension ) {
			// The comparison ignores case, so "a.DLL" with ".dll" is returned unchanged.
			return filePath.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? filePath : (filePath + extension);
		}

		public static bool FilesAreEqual( FileInfo first, FileInfo second, long bytesToCompare = -1 ) {
			// http://stackoverflow.com/questions/968935/compare-binary-files-in-c-sharp
			if (bytesToCompare < 0) {
				if (first.Length != second.Length) {
					return false;
				}
				bytesToCompare = first.Length;
			}

			// Example: 20 bytes gives 3 chunks of 8, 8 and 4; on the short chunk both buffers keep
			// equal tail bytes from the previous chunk, so comparing all eight bytes still works.
			var iterations = (int) Math.Ceiling(bytesToCompare / 8d);
			using (var fs1 = first.OpenRead()) {
				using (var fs2 = second.OpenRead()) {
					var one = new byte[8];
					var two = new byte[8];
					long bytesRead = 0;
					for (int i = 0; i < iterations; i++) {
						int bytesToReadInIteration = 8;
						if (bytesToCompare - bytesRead < bytesToReadInIteration) {
							bytesToReadInIteration = (int) (bytesToCompare - bytesRead);
						}
						var bytesReadFor1 = fs1.Read(one, 0, bytesToReadInIteration);
						var bytesReadFor2 = fs2.Read(two, 0, bytesToReadInIteration);
						bytesRead += bytesToReadInIteration;
						if (bytesReadFor1 != bytesReadFor2 || BitConverter.ToInt64(one, 0) != BitConverter.ToInt64(two, 0)) {
							return false;
						}
					}
				}
			}

			return true;
		}
	}
}
