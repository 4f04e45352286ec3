/*
 * Tests the static helpers of Functions: extension methods that find XML attributes or child
 * elements by name with case ignored, range and membership checks, small array and string
 * builders, a semicolon-joined address format, string-to-type conversion with a query form, and
 * sizing of a folder tree. Only the folder test touches the disk, and it removes its folder in a
 * finally block.
 */
using System;
using System.IO;
using System.Xml;
using Dorvara.Utilities.Database;
using Xunit;

namespace DatabaseTests {
	public class FunctionsHelperTests {
		static XmlNode Node(string xml) {
			var doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc.DocumentElement;
		}

		[Fact]
		public void ReadsXmlAttributesAndChildren() {
			var node = Node("<item Name='n1' flag='true'><!-- count --><Count>42</Count><off>false</off><sub><x/></sub></item>");
			// "name" finds the Name attribute and "COUNT" the text of the Count child, so
			// attributes and child elements are both searched; with neither, the result is an
			// empty string.
			Assert.Equal("n1", node.FindAttribute("name"));
			Assert.Equal("42", node.FindAttribute("COUNT"));
			Assert.Equal(string.Empty, node.FindAttribute("missing"));
			// FindAttributeNode returns a child element in any casing and null when none matches.
			Assert.Equal("sub", node.FindAttributeNode("sub").Name);
			Assert.Equal("Count", node.FindAttributeNode("count").Name);
			Assert.Equal("Count", node.FindAttributeNode("Count").Name);
			Assert.Null(node.FindAttributeNode("missing"));
			// The default is used only when the name is absent; a present "false" child beats a
			// default of true.
			Assert.True(node.FindAttributeBool("flag", false));
			Assert.False(node.FindAttributeBool("missing", false));
			Assert.True(node.FindAttributeBool("missing", true));
			Assert.False(node.FindAttributeBool("off", true));
			Assert.Equal(42, node.FindAttributeInt("count"));
			// A missing name yields Functions.InvalidInt instead of throwing.
			Assert.Equal(Functions.InvalidInt, node.FindAttributeInt("missing"));
			// StripComments removes comment nodes in place and returns the same node; the OuterXml
			// check shows only the comment gone.
			Assert.Same(node, node.StripComments());
			Assert.Equal("<item Name=\"n1\" flag=\"true\"><Count>42</Count><off>false</off><sub><x /></sub></item>", node.OuterXml);
		}

		[Fact]
		public void ChecksRangesAndMembership() {
			Assert.True(Functions.DateValid(new DateTime(1753, 1, 1)));
			Assert.False(Functions.DateValid(new DateTime(1752, 12, 31)));
			Assert.False(Functions.DateValid(new DateTime(3000, 1, 1)));
			// InRange bounds are inclusive: 5 lies within 1 to 5.
			Assert.True(Functions.InRange(5, 1, 5));
			Assert.False(Functions.InRange(0.5f, 1f, 2f));
			Assert.True(Functions.InRange(1.5m, 1m, 2m));
			var names = new[] { "a", "b" };
			var specs = new[] { new ParamSpecifier("a", null, null) };
			Assert.True(Functions.Contains(names, "b"));
			Assert.False(Functions.Contains(names, "c"));
			// A null array contains nothing, while ContainsOrNull counts a null or empty array as
			// matching any name.
			Assert.False(Functions.Contains((string[])null, "a"));
			Assert.True(Functions.Contains(specs, "a"));
			Assert.False(Functions.Contains(specs, "b"));
			Assert.False(Functions.Contains((ParamSpecifier[])null, "a"));
			Assert.True(Functions.ContainsOrNull((string[])null, "c"));
			Assert.True(Functions.ContainsOrNull(new string[0], "c"));
			Assert.False(Functions.ContainsOrNull(names, "c"));
			Assert.True(Functions.ContainsOrNull(new ParamSpecifier[0], "b"));
			Assert.False(Functions.ContainsOrNull(specs, "b"));
			// Digits with at most one decimal point pass, a leading point included; a sign, a
			// second point or null fail.
			Assert.True(Functions.IsPositiveNumber("12"));
			Assert.True(Functions.IsPositiveNumber(".5"));
			Assert.True(Functions.IsPositiveNumber("1.5"));
			Assert.False(Functions.IsPositiveNumber("1.2.3"));
			Assert.False(Functions.IsPositiveNumber("-1"));
			Assert.False(Functions.IsPositiveNumber(null));
		}

		[Fact]
		public void BuildsArraysAndStrings() {
			Assert.Equal("1,2,3", Functions.Unroll<int>(new[] { 1, 2, 3 }));
			// Unroll joins with commas, skips null items and gives null, not an empty string, for
			// an empty array.
			Assert.Equal("a,b", Functions.Unroll<string>(new[] { "a", null, "b" }));
			Assert.Null(Functions.Unroll<string>(new string[0]));
			Assert.Equal(new[] { 1, 22 }, Functions.ToInt("1", "22"));
			Assert.Equal(new[] { 5 }, Functions.Array(5));
			var a = new[] { 1 };
			// When one side is null the other array itself is returned; otherwise a new joined
			// array.
			Assert.Same(a, Functions.Combine(null, a));
			Assert.Same(a, Functions.Combine(a, null));
			Assert.Equal(new[] { 1, 2, 3 }, Functions.Combine(a, new[] { 2, 3 }));
			// "id" goes first, ahead of the given names; with null only "id" remains.
			Assert.Equal(new[] { "id", "a", "b" }, Functions.AppendIdField("a", "b"));
			Assert.Equal(new[] { "id" }, Functions.AppendIdField(null));
			Assert.Equal(9, Functions.LangLCID(null));
			Assert.Equal(0x0C, Functions.LangLCID("fr"));
		}

		[Fact]
		public void ParsesAddressStrings() {
			string country = null, state = null, city = null, street = null, zip = null;
			var s = Functions.MakeAddressString("NL", "NH", "Haarlem", "Grote Markt 1", "2011");
			Assert.Equal("NL;NH;Haarlem;Grote Markt 1;2011", s);
			Functions.ParseAddressString(s, ref country, ref state, ref city, ref street, ref zip);
			Assert.Equal(new[] { "NL", "NH", "Haarlem", "Grote Markt 1", "2011" }, new[] { country, state, city, street, zip });
			// Parts missing from a short string become empty strings, and every ref argument is
			// overwritten.
			Functions.ParseAddressString("BE;VB", ref country, ref state, ref city, ref street, ref zip);
			Assert.Equal(new[] { "BE", "VB", "", "", "" }, new[] { country, state, city, street, zip });
		}

		[Fact]
		public void ConvertsStringsAndQueries() {
			Assert.Equal(5, Functions.StringToType<int>("5"));
			Assert.Equal(true, Functions.StringToType<bool>("True"));
			Assert.Equal("x", Functions.StringToType<string>("x"));
			// int, bool and string convert; double is refused with ApplicationException.
			Assert.Throws<ApplicationException>(() => Functions.StringToType<double>("1"));
			string query = "none";
			Assert.Equal(7, Functions.QueryOrValue<int>("7", ref query));
			Assert.Equal("none", query);
			// After the "q:" prefix the query text goes out through the ref argument and ":3"
			// supplies the value; with no value, as next, the result is the type's default, and a
			// plain value leaves the ref untouched.
			Assert.Equal(3, Functions.QueryOrValue<int>("q:SELECT n FROM t:3", ref query));
			Assert.Equal("SELECT n FROM t", query);
			Assert.False(Functions.QueryOrValue<bool>("q:SELECT b", ref query));
			Assert.Equal("SELECT b", query);
			Assert.Null(Functions.QueryOrValue<string>(null, ref query));
		}

		[Fact]
		public void MeasuresAFolderTreeAndAssignedObjects() {
			var dir = Path.Combine(Path.GetTempPath(), "FunctionsHelperTests");
			Directory.CreateDirectory(Path.Combine(dir, "a", "b"));
			try {
				File.WriteAllBytes(Path.Combine(dir, "f"), new byte[10]);
				File.WriteAllBytes(Path.Combine(dir, "a", "g"), new byte[20]);
				File.WriteAllBytes(Path.Combine(dir, "a", "b", "h"), new byte[5]);
				// Size adds file lengths through every subfolder: 10 + 20 + 5 = 35.
				Assert.Equal(35, Functions.Size(new DirectoryInfo(dir)));
			} finally {
				Directory.Delete(dir, true);
			}
			// Assigned is false for null and for a Note with Id left at its default, true once Id
			// is set.
			Assert.False(Functions.Assigned(null));
			Assert.False(Functions.Assigned(new Note()));
			Assert.True(Functions.Assigned(new Note { Id = 4 }));
		}
	}
}
