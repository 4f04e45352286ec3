/*
 * Checks the search input types without a database. It covers SearchContext parsing its
 * comma-separated name:value field string, SearchResult counting rows, Decode splitting specifiers
 * such as field.param[culture], and ProcessKeywords turning free text into a full-text condition.
 */
using System;
using System.Globalization;
using Dorvara.Utilities.Database;
using Xunit;

namespace DatabaseTests {
	public class SearchInputTests {
		[Fact]
		public void SearchContextReadsItsFieldString() {
			// A null culture falls back to en, and a null sort field becomes empty.
			var sc = new SearchContext("red car", null, 11, 20, 3, "a:x,b:y", (string)null);
			Assert.Equal("red car", sc.Keywords);
			Assert.Equal(string.Empty, sc.OrderByField);
			Assert.Equal("en", sc.Culture.Name);
			Assert.Equal(new[] { 11, 20, 3 }, new[] { sc.StartIndex, sc.EndIndex, sc.CategoryId });
			Assert.Equal(2, sc.Fields.Count);
			Assert.Equal("x", sc.Fields["a"]);
			Assert.Equal("y", sc.Fields["b"]);
			Assert.Equal("de", new SearchContext("*", "name", 1, 5, 0, null, "de").Culture.Name);
			Assert.Empty(new SearchContext("*", "name", 1, 5, 0, "", "de").Fields);
			var e = Assert.Throws<ApplicationException>(() => new SearchContext("*", null, 1, 5, 0, "a:x,b", (string)null));
			Assert.Contains("b is not a valid field specifier", e.Message);
		}

		[Fact]
		public void SearchResultCountsResults() {
			// ResultCount counts whole rows of 5 values, so 10 and 11 values both give 2 and the
			// partial row is dropped; the int overload takes the count as given.
			Assert.Equal(2, new SearchResult(new string[10], new string[5]).ResultCount);
			Assert.Equal(2, new SearchResult(new string[11], new string[5]).ResultCount);
			Assert.Equal(7, new SearchResult(new string[3], 7).ResultCount);
		}

		[Fact]
		public void DecodeSplitsFieldParameterAndCulture() {
			var fr = new CultureInfo("fr");
			var ps = Functions.Decode("name", fr);
			Assert.Equal(new object[] { "name", null, "fr" }, new object[] { ps.FieldName, ps.ParameterName, ps.Culture.Name });
			ps = Functions.Decode("name[de]", fr);
			Assert.Equal(new object[] { "name", null, "de" }, new object[] { ps.FieldName, ps.ParameterName, ps.Culture.Name });
			// A bracketed culture wins over the one passed in, a null culture means en, and the
			// dot splits off the parameter name.
			ps = Functions.Decode("field.param[de]", null);
			Assert.Equal(new object[] { "field", "param", "de" }, new object[] { ps.FieldName, ps.ParameterName, ps.Culture.Name });
			ps = Functions.Decode("field.param", null);
			Assert.Equal(new object[] { "field", "param", "en" }, new object[] { ps.FieldName, ps.ParameterName, ps.Culture.Name });
			var all = Functions.Decode(new[] { "a", "b[fr]" }, null);
			Assert.Equal(new[] { "a:en", "b:fr" }, Array.ConvertAll(all, p => p.FieldName + ":" + p.Culture.Name));
			Assert.Null(Functions.Decode((string[])null, null));
			Assert.Throws<ArgumentNullException>(() => Functions.Decode((string)null, null));
		}

		[Fact]
		public void ProcessKeywordsBuildsAFullTextCondition() {
			foreach (var all in new[] { null, "", "  ", " * " })
				Assert.Equal("*", Functions.ProcessKeywords(all));
			// Words are quoted and joined with AND; a quoted phrase stays one term with its double
			// space reduced, or gives OR, and not gives AND NOT.
			Assert.Equal("\"red\" AND \"car\"", Functions.ProcessKeywords("red car"));
			Assert.Equal("\"big red\" OR \"car\" AND NOT \"blue\"", Functions.ProcessKeywords("\"big  red\" or car not blue"));
			// A leading and is dropped, & acts as AND, and a minus prefix acts as AND NOT.
			Assert.Equal("\"a\" AND \"b\" AND NOT \"c\"", Functions.ProcessKeywords("and a & b -c"));
		}
	}
}
