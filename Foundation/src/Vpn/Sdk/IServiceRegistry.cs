using System;
using System.Threading.Tasks;

namespace Foundation.Vpn.Sdk
{
    /// <summary>
    /// The built registry: services, and the named callbacks; disposing it disposes the singletons it made.
    /// </summary>
    public interface IServiceRegistry : IDisposable
    {
        T GetInstance<T>();

        /// <summary>
        /// Hands an instance back; singletons stay with the registry until it is disposed.
        /// </summary>
        Task ReleaseInstance(object instance);

        /// <summary>
        /// Runs the callback registered under <paramref name="name"/> and returns its result.
        /// </summary>
        Task<object> InvokeCallback(string name, object request);

        /// <summary>
        /// Runs the cancel callbacks that apply to the callback registered under <paramref name="name"/>.
        /// </summary>
        void CancelCallback(string name, object cancellation);
    }
}
