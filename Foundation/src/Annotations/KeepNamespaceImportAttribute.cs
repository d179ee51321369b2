/*
 * Class or struct attribute, repeatable, that stores the type given to its constructor; because of
 * Conditional("DEBUG"), its uses are kept only when DEBUG is defined.
 */
using System;
using System.Diagnostics;

namespace Foundation.Annotations
{
	[Conditional("DEBUG")]
	[AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class,AllowMultiple = true)]
	internal sealed class KeepNamespaceImportAttribute : Attribute
	{
		private readonly Type _type;

		public KeepNamespaceImportAttribute(Type namespaceType)
		{
			_type = namespaceType;
		}

		public Type NamespaceType => _type;
	}
}
