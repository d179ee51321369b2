using System.Runtime.CompilerServices;

namespace j5wkyNJoEQPLa8Rspw
{
	/// <summary>
	/// The hidden-string accessor. It decodes nothing: each number gives a placeholder that names it.
	/// </summary>
	internal static class HRi1oSK7k1NQfXUmwB
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string jaF3pdf1Vb(int id) => "s" + id;
	}
}

namespace GQDo1JHu0SZaSVZYoH
{
	/// <summary>
	/// The obfuscator's runtime-init call.
	/// </summary>
	internal static class y9QxMPcmpsyFBxX5WF
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void MIKDPFEDGKIIHOKIODCOCNLCPNFBIBJNKBEB() => Foundation.Update.Runtime.RuntimeHelper.Initialize();
	}
}
