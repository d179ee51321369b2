using System.Runtime.CompilerServices;

namespace Calnoren
{
    /// <summary>
    /// The hidden-string accessor. It decodes nothing: each number gives a placeholder that names it.
    /// </summary>
    internal static class ProtectedStrings
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string Get(int id) => "s" + id;
    }

    /// <summary>
    /// The runtime-init call; it has nothing to set up.
    /// </summary>
    internal static class RuntimeHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize()
        {
        }
    }
}
