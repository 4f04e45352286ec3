using System.Collections.Generic;

namespace Dorvara.Modeling {
	/// <summary>A node of a model tree that XPathSelectableExtensions can select from.</summary>
	public interface IXPathSelectable : IXPathNode {
		/// <summary>The tags that "#tag" predicates test.</summary>
		ICollection<string> Tags { get; }
		IXPathSelectable[] GetChildren();
		/// <summary>The nodes that a path without a leading "/" searches.</summary>
		IXPathSelectable[] GetAllNodes();
		IXPathAttribute[] GetAttributes();
	}
}
