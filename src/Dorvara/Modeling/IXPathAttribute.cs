namespace Dorvara.Modeling {
	/// <summary>An attribute of a selectable node, read by "@name" predicates.</summary>
	public interface IXPathAttribute : IXPathNode {
		object Value { get; }
	}
}
