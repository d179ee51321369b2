/*
 * Assembly-level attribute, allowed several times per assembly, that stores the type given to its
 * constructor and exposes it.
 */
using System;

namespace Foundation.Annotations
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	internal sealed class ForceAssemblyReferenceAttribute : Attribute
	{
		private readonly Type _type;

		public ForceAssemblyReferenceAttribute(Type forcedType)
		{
			_type = forcedType;
		}

		public Type ForcedType => _type;
	}
}
