/*
 * Exercises FileSet, which maps files to values keyed by full path with case ignored, so a
 * relative path and its full, differently cased form name one entry.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class FileSetTests {
		[Fact]
		public void KeysFilesByFullPathIgnoringCase() {
			var set = new FileSet<int>();
			string full = Path.Combine(Directory.GetCurrentDirectory(), "Sub", "File.TXT");
			Assert.True(set.TryAddFile(Path.Combine("Sub", "File.TXT"), 1));
			// The lower-cased full path is the same key as the relative path added above, so the
			// add is refused and value 1 stays.
			Assert.False(set.TryAddFile(full.ToLowerInvariant(), 2));
			Assert.Equal(1, set.Count);
			int value;
			Assert.True(set.TryGetValue(full.ToUpperInvariant(), out value));
			Assert.Equal(1, value);
			Assert.True(set.ContainsFile(Path.Combine("sub", "file.txt")));
			// GetFullPath returns the path as first stored, not in the caller's casing.
			Assert.Equal(full, set.GetFullPath(full.ToLowerInvariant()));
			Assert.Null(set.GetFullPath("other.txt"));
			Assert.False(set.TryGetValue("other.txt", out value));
			// A failed lookup leaves the out value at its default.
			Assert.Equal(0, value);

			Assert.True(set.TryAddFile("b.txt", 3));
			// Ordering by length fixes the order, as cwd/b.txt is shorter than cwd/Sub/File.TXT.
			Assert.Equal(new[] { Path.GetFullPath("b.txt"), full }, set.GetFullPaths().OrderBy(p => p.Length).ToArray());
			Assert.True(set.TryRemoveFile("B.TXT"));
			Assert.False(set.TryRemoveFile("b.txt"));
			Assert.True(set.TryRemoveFile(full, out value));
			Assert.Equal(1, value);
			Assert.False(set.TryRemoveFile(full, out value));
			Assert.Equal(0, set.Count);
		}
	}
}
