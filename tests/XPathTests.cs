/*
 * Checks XPath-like selection over IXPathSelectable trees. A small test tree is built from compact
 * spec strings, and Select runs a path from its root and joins the Ids of the matches. Child and
 * descendant steps, unions, tag tests, attribute tests, starts-with and the syntax check are
 * covered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorvara.Modeling;
using Dorvara.Modeling.XPath;
using Xunit;

namespace Dorvara.Utilities.Tests {
	public class XPathTests {
		class Attribute : IXPathAttribute {
			public string XPathName { get; set; }
			public object Value { get; set; }
		}

		class Node : IXPathSelectable {
			public string XPathName { get; set; }
			public string Id;
			public ICollection<string> Tags { get; } = new List<string>();
			public List<Node> Children = new List<Node>();
			public List<IXPathAttribute> Attributes = new List<IXPathAttribute>();
			public IXPathSelectable[] GetChildren() { return Children.ToArray(); }
			public IXPathSelectable[] GetAllNodes() { return this.GetDescendants(); }
			public IXPathAttribute[] GetAttributes() { return Attributes.ToArray(); }
		}

		// "name:id x=1 #tag" with children
		static Node N(string spec, params Node[] children) {
			// The first part is name:id. Each further part is either #tag or key=value, and values
			// are kept as strings.
			var parts = spec.Split(' ');
			var names = parts[0].Split(':');
			var node = new Node { XPathName = names[0], Id = names[1], Children = children.ToList() };
			foreach (var part in parts.Skip(1)) {
				if (part[0] == '#')
					node.Tags.Add(part.Substring(1));
				else
					node.Attributes.Add(new Attribute { XPathName = part.Split('=')[0], Value = part.Split('=')[1] });
			}
			return node;
		}

		static readonly Node Root = N("root:r",
			N("a:a1 x=1 n=5 #red", N("b:bolt name=bolt"), N("c:c1")),
			N("a:a2 n=6", N("b:nut name=nut")),
			N("d:d1 name=box #red", N("a:a3 x=2", N("b:bar name=bar"))));

		static string Select(string path) {
			return string.Join(",", Root.SelectNodes(path).Select(node => ((Node)node).Id));
		}

		[Fact]
		public void SelectsNodesOfTheCallersTree() {
			Assert.Equal("a1,a2", Select("/a"));
			Assert.Equal("bolt,nut,bar", Select("//b"));
			Assert.Equal("bolt,nut,bar", Select("b")); // no prefix: GetAllNodes
			Assert.Equal("a1,a2,d1", Select("/*"));
			// Union results keep the order of their parts and are not de-duplicated, so a1 appears
			// twice.
			Assert.Equal("a1,a2,d1,a1", Select("/a|/d|/*[#red and @n]"));
			// A bare slash selects the root itself.
			Assert.Equal("r", Select("/"));
			Assert.Equal("", Select("/zzz"));
			Assert.Equal("", Select("/a/c/b")); // c has no children
		}

		[Fact]
		public void EvaluatesPredicates() {
			Assert.Equal("a1", Select("/a[@x]"));
			Assert.Equal("a1", Select("//a[@n=5]"));
			// Spaces around = and quotes around the value are both allowed.
			Assert.Equal("a1", Select("//a[@n = 5]"));
			Assert.Equal("a2", Select("//a[@n='6']"));
			Assert.Equal("a1,d1", Select("/*[#red]"));
			Assert.Equal("", Select("//a[@x and @n=6]"));
			Assert.Equal("a2,a3", Select("//a[@x=2 or @n=6]"));
			Assert.Equal("a1,a2,a3", Select("//a[@x=3 and @n or @n or @x]")); // and binds before or
			Assert.Equal("bolt,bar", Select("//b[starts-with(@name,'b')]"));
			Assert.Equal("bolt,bar", Select("//b[starts-with(@name, 'b')]"));
			// /a[@x] matches only a1, so only its b child is returned; with //, a3 also qualifies,
			// adding bar.
			Assert.Equal("bolt", Select("/a[@x]/b"));
			Assert.Equal("bolt,bar", Select("//a[@x]/b"));
			Assert.Equal("", Select("//a[@n<6]")); // only "=" compares
			// An unknown function throws NotSupportedException, and a wrong argument count throws
			// ArgumentException.
			Assert.Throws<NotSupportedException>(() => Select("//b[ends-with(@name,'t')]"));
			Assert.Throws<ArgumentException>(() => Select("//b[starts-with(@name)]"));
		}

		[Fact]
		public void ChecksXPathSyntax() {
			Assert.True(XPathSelectableExtensions.IsXPathValid("/a[#red]/b[@x=1]"));
			// A path without a leading slash fails validation, even though Select accepts "b".
			Assert.False(XPathSelectableExtensions.IsXPathValid("a/b"));
			Assert.False(XPathSelectableExtensions.IsXPathValid("/a[@x"));
			Assert.False(XPathSelectableExtensions.IsXPathValid(null));
		}
	}
}
