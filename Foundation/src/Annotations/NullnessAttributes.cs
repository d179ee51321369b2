using System;

namespace Foundation.Annotations
{
	/// <summary>
	/// Marks a value that is never null.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
	internal sealed class NotNullAttribute : Attribute { }

	/// <summary>
	/// Marks a value that may be null.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
	internal sealed class CanBeNullAttribute : Attribute { }
}
