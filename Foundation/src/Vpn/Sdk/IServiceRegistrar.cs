using System;
using System.Threading.Tasks;

namespace Foundation.Vpn.Sdk
{
    /// <summary>
    /// Registers services and named callbacks into the registry being built.
    /// </summary>
    public interface IServiceRegistrar
    {
        /// <summary>
        /// One <typeparamref name="TImplementation"/>, built on first request, answers for <typeparamref name="TService"/>.
        /// </summary>
        void RegisterSingleton<TService, TImplementation>() where TImplementation : class, TService;

        void RegisterSingleton<TService>() where TService : class;

        /// <summary>
        /// Wraps the current registration of <typeparamref name="TService"/>: the decorator's constructor
        /// gets it as its <typeparamref name="TService"/> argument.
        /// </summary>
        void RegisterSingletonDecorator<TService, TDecorator>() where TDecorator : class, TService;

        /// <summary>
        /// Keeps <paramref name="callback"/> under <paramref name="name"/>; the task it returns yields a
        /// <typeparamref name="TResult"/>, answered as a <typeparamref name="TResponse"/>.
        /// </summary>
        void RegisterCallback<TResponse, TResult, TRequest>(string name, Func<TRequest, Task> callback)
            where TResult : TResponse;

        /// <summary>
        /// Runs <paramref name="onCancellation"/> when a callback answering <typeparamref name="TResponse"/>
        /// is cancelled: the one named <paramref name="withRequest"/>, or any when it is null.
        /// </summary>
        void RegisterCancelCallback<TResponse, TResult, TCancel>(string withRequest, Action<TCancel> onCancellation);
    }
}
