namespace Dorvara.Modeling {
	/// <summary>A node that an XPath step matches by name.</summary>
	public interface IXPathNode {
		string XPathName { get; }
	}
}
