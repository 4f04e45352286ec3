/*
 * Checks the string helpers, called both through String and through StringExtensions. The areas
 * are random strings and hashes, HTML line breaks, file-name cleaning, line reading and indenting,
 * substring counting, hex dumps and relative date text. The date test pins the thread culture so
 * month names are predictable, and restores it afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class StringTests {
		[Fact]
		public void MakesRandomStringsAndHashes() {
			// Both entry points must give exactly 200 characters, drawn only from upper-case
			// letters and digits.
			foreach (var random in new[] { String.GenerateRandomString(200), StringExtensions.GenerateRandomString(200) })
				Assert.Matches("^[A-Z0-9]{200}$", random);
			Assert.Equal("", StringExtensions.GenerateRandomString(0));

			// Hash is deterministic and case-sensitive: changing one letter changes the result,
			// and the output is 32 upper-case hex digits.
			Assert.Equal(StringExtensions.Hash("secret"), StringExtensions.Hash("secret"));
			Assert.NotEqual(StringExtensions.Hash("secret"), StringExtensions.Hash("secreT"));
			Assert.Matches("^[0-9A-F]{32}$", StringExtensions.Hash("pw"));
			Assert.Equal(String.Hash("secret"), String.Hash("secret"));
			Assert.NotEqual(String.Hash("secret"), String.Hash("Secret"));

			// SHA1Hash returns an int, and the string, byte-array and stream overloads must agree
			// for this input, while a one-letter change must not.
			int hash = StringExtensions.SHA1Hash("abc");
			Assert.Equal(hash, StringExtensions.SHA1Hash(new byte[] { 97, 98, 99 }));
			Assert.Equal(hash, StringExtensions.SHA1Hash(new MemoryStream(new byte[] { 97, 98, 99 })));
			Assert.NotEqual(hash, StringExtensions.SHA1Hash("abd"));
		}

		[Fact]
		public void FormatsText() {
			Assert.Equal("a<br/>b", String.NewlineToHtmlLineBreaks("a\nb"));
			Assert.Equal("a<br/>b<br/>", StringExtensions.NewlineToHtmlLineBreaks("a\nb\n"));
			Assert.Null(StringExtensions.NewlineToHtmlLineBreaks(null));
			Assert.Null(String.NewlineToHtmlLineBreaks(null));

			char[] invalid = Path.GetInvalidFileNameChars();
			// Every character Path reports as invalid in file names becomes one underscore, so the
			// length is kept and the extension survives.
			Assert.Equal("x" + new string('_', invalid.Length) + ".txt", StringExtensions.GetValidFilePath("x" + new string(invalid) + ".txt"));

			Assert.Equal(new[] { "a", "b", "", "c" }, "a\r\nb\n\nc".ReadLines().ToArray());
			string nl = Environment.NewLine;
			// Indent prefixes every line, even an empty one, with one tab per level and ends each
			// line with Environment.NewLine. At level 0 the text, with its \n, comes back
			// untouched.
			Assert.Equal("\t\ta" + nl + nl + "\t\tb" + nl, "a\n\nb".Indent(2));
			Assert.Equal("a\nb", "a\nb".Indent(0));
			Assert.Throws<ArgumentNullException>(() => ((string)null).Indent(1));

			// Overlapping matches count: "aa" occurs in "aaaa" at offsets 0, 1 and 2, giving 3.
			Assert.Equal(3, "aaaa".GetOccurrenceCount("aa"));
			Assert.Equal(0, "abc".GetOccurrenceCount("x"));
			Assert.Throws<ArgumentNullException>(() => "abc".GetOccurrenceCount(null));
		}

		[Fact]
		public void DumpsAndReadsHex() {
			var bytes = new byte[] { 0x01, 0xAB, 0xFF, 0x7E, 0x00 };
			Assert.Equal("01 AB FF 7E 00", bytes.ToHexDump());
			// The first argument limits line length in characters: "01 AB" is 5 characters, so two
			// bytes fit per line. With spacing off, 4 characters also hold two bytes.
			string wrapped = bytes.ToHexDump(5);
			Assert.Equal(string.Join(Environment.NewLine, "01 AB", "FF 7E", "00"), wrapped);
			string packed = bytes.ToHexDump(4, false);
			Assert.Equal(string.Join(Environment.NewLine, "01AB", "FF7E", "00"), packed);
			// ReadHexDump accepts both layouts, lower case and surrounding whitespace. It returns
			// an empty array for empty text and rejects a non-hex digit with ArgumentException.
			Assert.Equal(bytes, StringExtensions.ReadHexDump(wrapped));
			Assert.Equal(bytes, StringExtensions.ReadHexDump(" " + packed.ToLowerInvariant() + "\n"));
			Assert.Empty(StringExtensions.ReadHexDump(""));
			Assert.Throws<ArgumentException>(() => StringExtensions.ReadHexDump("01 AG"));
		}

		[Fact]
		public void DescribesDateDifferences() {
			var saved = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
			try {
				var start = new System.DateTime(2020, 3, 5, 12, 0, 0);
				// Exactly 60 seconds still counts as under a minute, and 24 hours still counts in
				// hours. At 48 hours the text switches to the start date as day and month, and at
				// 400 days the year is added.
				var cases = new[] {
					Tuple.Create(TimeSpan.FromSeconds(60), "Less than a minute ago"),
					Tuple.Create(TimeSpan.FromSeconds(90), "1 minute ago"),
					Tuple.Create(TimeSpan.FromMinutes(45), "45 minutes ago"),
					Tuple.Create(TimeSpan.FromMinutes(61), "1 hour ago"),
					Tuple.Create(TimeSpan.FromHours(24), "24 hours ago"),
					Tuple.Create(TimeSpan.FromHours(30), "1 day ago"),
					Tuple.Create(TimeSpan.FromHours(40), "2 days ago"),
					Tuple.Create(TimeSpan.FromDays(2), "5 March"),
					Tuple.Create(TimeSpan.FromDays(400), "5 March 2020"),
				};
				foreach (var c in cases) {
					Assert.Equal(c.Item2, String.LiteralDateDifference(start, start + c.Item1));
					Assert.Equal(c.Item2, StringExtensions.LiteralDateDifference(start, start + c.Item1));
				}
			} finally {
				Thread.CurrentThread.CurrentCulture = saved;
			}
		}
	}
}
