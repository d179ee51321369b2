using System.Runtime.CompilerServices;

namespace Foundation.Update.Runtime
{
	/// <summary>
	/// The hidden-string accessor. It decodes nothing: each number gives a placeholder that names it.
	/// </summary>
	internal static class ProtectedStrings
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string Get(int id) => "s" + id;
	}
}
