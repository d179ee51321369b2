/*
 * Parameter-only marker attribute with no data; its presence is all it carries.
 */
using System;

namespace Foundation.Annotations
{
	[AttributeUsage(AttributeTargets.Parameter)]
	internal sealed class ValidatedNotNullAttribute : Attribute { }
}
