/*
 * Method marker attribute whose uses are kept only in builds that define DEBUG.
 */
using System;
using System.Diagnostics;

namespace Foundation.Annotations
{
	[Conditional("DEBUG")]
	[AttributeUsage(AttributeTargets.Method)]
	internal sealed class InstanceInitializerAttribute : Attribute { }
}
