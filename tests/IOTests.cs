/*
 * Tests the IO helpers: the library root path, spotting managed images, byte comparison of files,
 * adding extensions, checking and making writeable folders, waiting for file access, and a scope
 * that changes the current folder. The constructor makes a temp folder, Dispose deletes it, and
 * Write puts text files there.
 */
using System;
using System.IO;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class IOTests : IDisposable {
		readonly string dir = Path.Combine(Path.GetTempPath(), "IOTests");

		public IOTests() {
			Directory.CreateDirectory(dir);
		}

		public void Dispose() {
			Directory.Delete(dir, true);
		}

		FileInfo Write(string name, string text) {
			string path = Path.Combine(dir, name);
			File.WriteAllText(path, text);
			return new FileInfo(path);
		}

		[Fact]
		public void LibraryRootFollowsTheDorvaraVariable() {
			// The variable is process-wide, so its old value is put back in finally.
			string saved = Environment.GetEnvironmentVariable("DORVARA");
			try {
				Environment.SetEnvironmentVariable("DORVARA", dir);
				Assert.Equal(Path.Combine(dir, "Library"), IO.DorvaraLibraryRootPath);
				// With DORVARA unset the root is Dorvara/Library under local application data.
				Environment.SetEnvironmentVariable("DORVARA", null);
				string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
				Assert.Equal(Path.Combine(local, "Dorvara", "Library"), IO.DorvaraLibraryRootPath);
			} finally {
				Environment.SetEnvironmentVariable("DORVARA", saved);
			}
		}

		[Fact]
		public void RecognisesClrImagesAndComparesFiles() {
			// The library's own assembly counts as a managed image; a file beginning "MZ" without
			// a PE header, or plain text, does not.
			Assert.True(IO.IsClrImage(typeof(IO).Assembly.Location));
			var text = Write("a.txt", "MZ but no PE header here, nothing more");
			Assert.False(IO.IsClrImage(text.FullName));
			Assert.False(IO.IsClrImage(Write("b.txt", "plain text").FullName));

			var same = Write("same.txt", "MZ but no PE header here, nothing more");
			var differs = Write("differs.txt", "MZ but no PE header here, nothing morE");
			var shorter = Write("shorter.txt", "MZ but no PE");
			Assert.True(IO.FilesAreEqual(text, same));
			Assert.False(IO.FilesAreEqual(text, differs));
			Assert.False(IO.FilesAreEqual(text, shorter));
			// The third argument limits comparison to the first bytes: "MZ but no PE" is 12
			// characters, so it matches, while "PX" differs within them; without a limit,
			// differing lengths make files unequal.
			Assert.True(IO.FilesAreEqual(text, shorter, 12));
			Assert.False(IO.FilesAreEqual(text, Write("c.txt", "MZ but no PX"), 12));

			Assert.Equal("lib.dll", IO.AppendExtension("lib", IO.AssemblyFileExtension));
			// An extension already present, in any casing, is not added again.
			Assert.Equal("lib.DLL", IO.AppendExtension("lib.DLL", IO.AssemblyFileExtension));
			Assert.Equal("notes.txt", IO.AppendExtension("notes", ".txt"));
		}

		[Fact]
		public void ChecksFoldersAndFileAccess() {
			string sub = Path.Combine(dir, "a", "b");
			// False for a folder that does not exist and for null; CreateWriteableDirectory then
			// makes the missing parents and leaves the folder empty.
			Assert.False(IO.IsDirectoryWriteable(sub));
			Assert.False(IO.IsDirectoryWriteable(null));
			IO.CreateWriteableDirectory(sub);
			Assert.True(IO.IsDirectoryWriteable(sub));
			Assert.Empty(Directory.GetFileSystemEntries(sub));

			string file = Write("f.txt", "x").FullName, missing = Path.Combine(dir, "missing");
			Assert.True(IO.IsFileAccessible(file));
			Assert.False(IO.IsFileAccessible(missing));
			Assert.True(IO.WaitUntilFileIsAccessible(file));
			// For a missing file the wait returns false instead of blocking.
			Assert.False(IO.WaitUntilFileIsAccessible(missing));

			string before = Environment.CurrentDirectory;
			// Disposing the changer restores the earlier current folder.
			using (new IO.CurrentDirectoryChanger(sub))
				Assert.Equal(Path.GetFullPath(sub), Environment.CurrentDirectory);
			Assert.Equal(before, Environment.CurrentDirectory);
		}
	}
}
