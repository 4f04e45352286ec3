// Stands in for Ewbi.FullTextSearch (outside code not served by any registry), written from its caller
// (Functions.ProcessKeywords): it turns search input into a SQL Server full-text condition for CONTAINS.
// Rules: words and "quoted phrases" become quoted terms; adjacent terms join with AND; `and`/`&`, `or`/`|` and
// `not`/`-`/`!` (the last three also as a prefix: -word) are operators, case-insensitive; NOT always joins as
// AND NOT (CONTAINS has no OR NOT); a leading or dangling operator is dropped; quotes inside words are removed.
using System.Collections.Generic;
using System.Text;

namespace Ewbi {
	public class FullTextSearch {
		private readonly string normalForm;

		public FullTextSearch(string condition) {
			var result = new StringBuilder();
			string join = null;
			bool not = false;
			foreach (string token in Tokens(condition ?? "")) {
				switch (token.ToLowerInvariant()) {
					case "and": case "&": join = "AND"; break;
					case "or": case "|": join = "OR"; break;
					case "not": case "-": case "!": not = true; break;
					default:
						if (result.Length > 0) result.Append(' ').Append(not ? "AND NOT" : join ?? "AND").Append(' ');
						result.Append('"').Append(token.Substring(1)).Append('"');
						join = null;
						not = false;
						break;
				}
			}
			normalForm = result.ToString();
		}

		public string NormalForm {
			get { return normalForm; }
		}

		// Operators as they are written; terms prefixed with '"' so that a quoted "and" stays a term.
		private static IEnumerable<string> Tokens(string s) {
			int i = 0;
			while (i < s.Length) {
				char c = s[i];
				if (char.IsWhiteSpace(c)) {
					i++;
				} else if (c == '"') {
					int end = s.IndexOf('"', i + 1);
					if (end < 0) end = s.Length;
					string phrase = string.Join(" ", s.Substring(i + 1, end - i - 1).Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries));
					if (phrase.Length > 0) yield return "\"" + phrase;
					i = end + 1;
				} else if (c == '&' || c == '|' || c == '-' || c == '!') {
					yield return c.ToString();
					i++;
				} else {
					var word = new StringBuilder();
					for (; i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '&' && s[i] != '|'; i++) {
						if (s[i] != '"') word.Append(s[i]);
					}
					string w = word.ToString();
					string lower = w.ToLowerInvariant();
					yield return lower == "and" || lower == "or" || lower == "not" ? w : "\"" + w;
				}
			}
		}
	}
}
