/*
 * Collects string and byte helpers: random alphanumeric strings, password and SHA-1 digests,
 * relative-date wording, file-name sanitising, line splitting and indenting, hex dump writing and
 * parsing, and substring counting. RandomGenerator and Sha1 are static instances shared by every
 * caller. ReadHexDump accepts the output of ToHexDump, since it skips any whitespace between byte
 * pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Security;
using Dorvara.Utilities.Collections;
using Dorvara.Annotations;

namespace Dorvara.Utilities {
	public static class StringExtensions {
		private static readonly Random RandomGenerator = new Random();
		private static readonly SHA1Managed Sha1 = new SHA1Managed();
		private static readonly HashSet<char> InvalidFileNameChars = new HashSet<char>(Path.GetInvalidFileNameChars());

		#region GenerateRandomString
		public static string GenerateRandomString(int length) {
			var builder = new StringBuilder();
			var c = '?';
			for (var i = 0; i < length; i++) {
				// Values 0 and 1 pick an upper-case letter A to Z and 2 picks a digit, so letters
				// come up about twice as often; the upper bounds of Next are exclusive.
				switch (RandomGenerator.Next(0, 3)) {
					case 0:
					case 1:
						c = (char) RandomGenerator.Next(65, 91);
						break;
					case 2:
						c = (char) RandomGenerator.Next(48, 58);
						break;
				}
				builder.Append(c);
			}
			return builder.ToString();
		}
		#endregion

		#region Hash
		public static string Hash( string pwd ) {
			// The input needs at least two characters, or Substring throws; the salted text is
			// hashed twice, the second pass running over the hex digest of the first.
			pwd = "SALT_PART_1_PLACEHOLDER" + pwd.Substring(0, 2) + "SALT_PART_2_PLACEHOLDER" + pwd.Substring(2, pwd.Length - 2) + "SALT_PART_3_PLACEHOLDER";
			pwd = FormsAuthentication.HashPasswordForStoringInConfigFile(pwd, "MD5");
			return FormsAuthentication.HashPasswordForStoringInConfigFile(pwd, "MD5");
		}

		public static int SHA1Hash( IEnumerable<char> value ) {
			return SHA1Hash(value.Select(c => (byte) c));
		}

		public static int SHA1Hash(IEnumerable<byte> value) {
			return SHA1Hash(new EnumerableByteStream(value));
		}

		public static int SHA1Hash(Stream stream) {
			var buffer = Sha1.ComputeHash(stream);
			var ret = 0;
			for (var i = 0; i < buffer.Length; i++) {
				// The 20-byte digest is folded into an int: byte i is shifted by 0, 8, 16 or 24
				// bits according to i mod 4 and XORed in, so bytes 0, 4, 8, 12 and 16 share the
				// low byte.
				ret ^= buffer[i] << (i % 4 * 8);
			}
			return ret;
		}
		#endregion

		#region NewlineToHtmlLineBreaks
		public static string NewlineToHtmlLineBreaks(string str) {
			// A null input returns null; "\r\n" becomes "\r<br/>".
			return str?.Replace("\n", "<br/>");
		}
		#endregion

		#region LiteralDateDifference
		public static string LiteralDateDifference(System.DateTime date1, System.DateTime date2) {
			// Example: 90 seconds gives "1 minute ago", 25 hours gives "1 day ago", and 50 hours
			// falls through to the date of date1; a negative span yields "Less than a minute ago".
			var span = date2 - date1;
			if (span.TotalDays < 2) {
				if (span.TotalHours <= 24) {
					if (span.TotalMinutes <= 60) {
						if (span.TotalSeconds <= 60) {
							return "Less than a minute ago";
						}
						return span.Minutes + (span.Minutes == 1 ? " minute" : " minutes") + " ago";
					}
					int hour = (int)Math.Round(span.TotalHours);
					return hour + (hour == 1 ? " hour" : " hours") + " ago";
				}
				int day = (int)Math.Round(span.TotalDays);
				return day + (day == 1 ? " day" : " days") + " ago";
			}
			return date1.ToString(date1.Year == date2.Year ? "d MMMM" : "d MMMM yyyy");
		}
		#endregion

		#region GetValidFilePath
		public static string GetValidFilePath(string arbitraryString) {
			var result = new StringBuilder(arbitraryString);
			for (int i = 0; i < result.Length; i++) {
				if (InvalidFileNameChars.Contains(result[i])) {
					result[i] = '_';
				}
			}
			return result.ToString();
		}
		#endregion

		#region ReadLines
		public static IEnumerable<string> ReadLines([NotNull] this string value) {
			string line;
			using (var reader = new StringReader(value)) {
				// The reader is only created when enumeration starts, so a null value throws then,
				// not at the call.
				while ((line = reader.ReadLine()) != null) {
					yield return line;
				}
			}
		}
		#endregion

		#region Indent
		[NotNull]
		public static string Indent([NotNull] this string text, int levels) {
			if (text == null) throw new ArgumentNullException("text");
			if (levels <= 0) return text;
			var sb = new StringBuilder();
			foreach (var line in text.ReadLines()) {
				// Do not indent empty lines
				if (line.Length > 0) {
					sb.Append(new string('\t', levels));
					sb.Append(line);
				}
				// Every line, the last included, gets a trailing newline, so "a\n\nb" at level 1
				// becomes tab-a, an empty line, then tab-b, each followed by a newline.
				sb.Append(Environment.NewLine);
			}
			return sb.ToString();
		}
		#endregion

		#region ToHexDump
		[NotNull]
		public static string ToHexDump([NotNull]this byte[] buffer, int maxColumns = -1, bool spaceBetweenBytes = true) {
			if (buffer == null) throw new ArgumentNullException("buffer");

			if (maxColumns < 0) {
				maxColumns = 140;
			}

			// Preallocate the exact amount of memory
			int length = buffer.Length*(2 + (spaceBetweenBytes ? 1 : 0));
			if (maxColumns > 0) {
				length += buffer.Length / maxColumns; // Account for the newlines
			}

			var sb = new StringBuilder(length);

			int width = 0; // The line width in characters
			foreach (var entry in buffer) {
				int padding = (spaceBetweenBytes && width > 0) ? 1 : 0;
				var valueString = string.Format("{0,2:X2}", entry);
				// With the default 140 columns and spaces, a line holds 47 bytes: 2 + 46 × 3 =
				// 140, and a 48th would reach 143.
				if (maxColumns > 0 && width + padding + valueString.Length > maxColumns) {
					sb.AppendLine();
					width = 0;
					padding = 0;
				}
				if (padding > 0) {
					sb.Append(new string(' ', padding));
				}
				sb.Append(valueString);
				width += padding + valueString.Length;
			}
			return sb.ToString();
		}

		[NotNull]
		public static byte[] ReadHexDump( [NotNull] string hexDump ) {
			if (hexDump == null) throw new ArgumentNullException("hexDump");
			if (hexDump.Length == 0) {
				return new byte[0];
			}
			var result = new List<byte>(hexDump.Length/2);
			Func<int, int> skipWhiteSpace = pos => {
				// Skip over whitespace
				while (pos < hexDump.Length && Char.IsWhiteSpace(hexDump[pos])) {
				    pos++;
				}
			    return pos;
			};
			var i = skipWhiteSpace(0);
			// Each byte needs two adjacent hex digits; whitespace is allowed only between pairs,
			// so "0A 1f" gives 10 and 31, while "0 A" or a lone trailing digit throws.
			while (i + 1 < hexDump.Length) {
				var high = HexDigitToNumber(hexDump[i]);
				var low = HexDigitToNumber(hexDump[i + 1]);
				if (high < 0 || low < 0) {
					throw new ArgumentException("hexDump");
				}
				result.Add((byte) ((high << 4) + low));
				i = skipWhiteSpace(i + 2);
			}
			if (i < hexDump.Length) {
				throw new ArgumentException("hexDump");
			}

			return result.ToArray();
		}

		private static int HexDigitToNumber(char c) {
			if (c >= '0' && c <= '9') {
				return c - '0';
			}

			if (c >= 'a' && c <= 'f') {
				return c - 'a' + 0xa;
			}

			if (c >= 'A' && c <= 'F') {
				return c - 'A' + 0xA;
			}

			return -1;
		}
		#endregion

		#region GetOccurrenceCount
		public static int GetOccurrenceCount([NotNull] this string source, [NotNull] string target) {
			if (target == null) throw new ArgumentNullException("target");
			if (source == null) throw new ArgumentNullException("source");
			// Matches may overlap, and StartsWith compares culture-sensitively: "aaa" holds "aa"
			// twice, and an empty target counts once per character of source.
			return source
				.Select((c, i) => source.Substring(i))
				.Where(sub => sub.StartsWith( target ))
				.Count();
		}
		#endregion
	}
}
