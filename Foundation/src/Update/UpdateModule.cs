namespace Foundation.Update
{
    using Foundation.Vpn.Sdk;
    using ProtectedStrings = j5wkyNJoEQPLa8Rspw.HRi1oSK7k1NQfXUmwB;
    using System.Runtime.CompilerServices;

    public class UpdateModule : IServiceModule
    {
        [MethodImpl (MethodImplOptions.NoInlining)]
        public UpdateModule ()
        {
            GQDo1JHu0SZaSVZYoH.y9QxMPcmpsyFBxX5WF.MIKDPFEDGKIIHOKIODCOCNLCPNFBIBJNKBEB ();
        }

        [MethodImpl (MethodImplOptions.NoInlining)]
        public void Register (IServiceRegistrar registrar)
        {
            // Throws before registering anything when the registrar is missing, so a null
            // container never leaves the update service half-registered.
            Annotations.Check.NotNull (registrar, ProtectedStrings.jaF3pdf1Vb (1552));

            // Registered as a singleton, so every consumer shares one update configurator
            // instance.
            registrar.RegisterSingleton <IUpdateConfigurator, UpdateConfigurator> ();
        }
    }
}
