using System;
using Foundation.Annotations;

namespace Foundation.Vpn.Sdk
{
    /// <summary>
    /// A set of registrations added to the registry.
    /// </summary>
    public interface IServiceModule
    {
        void Register(IServiceRegistrar registrar);
    }

    /// <summary>
    /// Modules made from a registration action.
    /// </summary>
    public static class ServiceModule
    {
        public static IServiceModule Create(Action<IServiceRegistrar> register)
        {
            return new ActionModule(Check.NotNull(register, nameof(register)));
        }

        private sealed class ActionModule : IServiceModule
        {
            private readonly Action<IServiceRegistrar> _register;

            public ActionModule(Action<IServiceRegistrar> register)
            {
                _register = register;
            }

            public void Register(IServiceRegistrar registrar) => _register(registrar);
        }
    }
}
