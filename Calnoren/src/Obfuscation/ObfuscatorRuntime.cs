using System;
using System.Runtime.CompilerServices;

namespace MGKBCNCGJBMBMCNDCPFDAIBGIANPOKNBJNPP
{
    /// <summary>
    /// The hidden-string accessor. It decodes nothing: each number gives a placeholder that names it.
    /// </summary>
    internal static class PMGHKJMFFJJOGAGDICELDLBMPBALANDDKCGB
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string COMJHLHHFNNLPOCNJJOBOJAAAOIIPJOFPCBF(int id) => "s" + id;
    }
}

namespace AFADBNNFGIEMJAKJOKMJKAPFINHAKFPMJDMH
{
    /// <summary>
    /// The obfuscator's runtime-init call; it has nothing to set up.
    /// </summary>
    internal static class GILDHMPEPAMPHDJCMAAJNJHADJEFCPMEHEPD
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LGKLJBGFDFCIJHLLMLDHJKFELAFEGLLDFLOC()
        {
        }
    }
}

namespace PNGGACGHMLCJJDCEILGAOMAIKCLOLCBLHDFF
{
    /// <summary>
    /// The argument guard under its obfuscated name.
    /// </summary>
    internal static class JAHMFCBCGAMDLCNANBNMKCPFBGBNFHNKEJLI
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static T LHPGIMFIOKCHCNMICGNGMBJGLFNAGINEJFIG<T>(T value, string paramName) where T : class
            => Foundation.Common.Guard.NotNull(value, paramName);
    }
}
