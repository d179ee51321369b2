/*
 * Maps the update configurator interface to its implementation in a service registrar, after the
 * module's constructor has run its runtime setup.
 */
namespace Foundation.Update
{
    using Foundation.Vpn.Sdk;
    using Runtime;
    using System.Runtime.CompilerServices;

    public class UpdateModule : IServiceModule
    {
        [MethodImpl (MethodImplOptions.NoInlining)]
        public UpdateModule ()
        {
            // Runtime setup runs at construction, so it always precedes any call to Register.
            RuntimeHelper.Initialize ();
        }

        [MethodImpl (MethodImplOptions.NoInlining)]
        public void Register (IServiceRegistrar registrar)
        {
            Annotations.Check.NotNull (registrar, ProtectedStrings.Get (1552));

            registrar.RegisterSingleton <IUpdateConfigurator, UpdateConfigurator> ();
        }
    }
}
