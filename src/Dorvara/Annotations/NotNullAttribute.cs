using System;

namespace Dorvara.Annotations {
	/// <summary>Marks a parameter, return value or member that is never null.</summary>
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class NotNullAttribute : Attribute {
	}
}
