using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk.IoC;
using NLog;

namespace Foundation.Vpn.Sdk
{
    /// <summary>
    /// The DI registry: singletons built on first request by constructor injection, value providers, data containers and named callbacks.
    /// </summary>
    public sealed class ServiceRegistry : IServiceRegistry, IServiceRegistrar
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Build sets this, so the registry built last wins.
        /// </summary>
        private static IServiceRegistry _instance;

        private readonly object _lock = new object();
        private readonly Dictionary<Type, Registration> _registrations = new Dictionary<Type, Registration>();
        private readonly Dictionary<string, object> _valueProviders = new Dictionary<string, object>();
        private readonly Dictionary<string, IDataContainer> _containers = new Dictionary<string, IDataContainer>();
        private readonly Dictionary<string, (Type Response, Func<object, Task<object>> Invoke)> _callbacks
            = new Dictionary<string, (Type, Func<object, Task<object>>)>();
        private readonly List<(string Request, Type Response, Action<object> Cancel)> _cancelCallbacks
            = new List<(string, Type, Action<object>)>();
        private readonly List<object> _created = new List<object>();
        private IDataContainer _rootDataContainer;

        internal ServiceRegistry()
        {
        }

        /// <summary>
        /// The registry built last.
        /// </summary>
        public static IServiceRegistry Instance => Volatile.Read(ref _instance);

        public T GetInstance<T>()
        {
            // One lock covers all resolving, so each singleton is constructed at most once.
            // Monitor is reentrant, so constructors resolving on the same thread still work.
            lock (_lock)
            {
                return (T)Resolve(typeof(T));
            }
        }

        public Task ReleaseInstance(object instance)
        {
            // Every registration is a singleton that other consumers share, so it stays alive
            // until the registry itself is disposed.
            return Task.CompletedTask;
        }

        /// <summary>
        /// An unknown name throws here synchronously, before any task exists.
        /// </summary>
        public Task<object> InvokeCallback(string name, object request) => FindCallback(name).Invoke(request);

        public void CancelCallback(string name, object cancellation)
        {
            var response = FindCallback(name).Response;
            // A cancel callback matches when it was registered for this name or for any name
            // (null), and its response type is this callback's response type or a base of it. If
            // one callback throws, the ones after it are not run.
            foreach (var callback in _cancelCallbacks.Where(c => (c.Request == null || c.Request == name) && c.Response.IsAssignableFrom(response)))
            {
                callback.Cancel(cancellation);
            }
        }

        /// <summary>
        /// Disposes the singletons the registry built, the last built first.
        /// </summary>
        public void Dispose()
        {
            object[] created;
            lock (_lock)
            {
                // The list is copied and cleared under the lock, so disposers run outside it, and
                // a second Dispose finds nothing to dispose.
                created = _created.ToArray();
                _created.Clear();
            }

            // An instance is added only after everything it was built from, so reversing the order
            // disposes users before what they use.
            foreach (var instance in Enumerable.Reverse(created))
            {
                // A failing disposer is logged, and the remaining instances are still disposed. A
                // type with both interfaces is disposed only through DisposeAsync.
                try
                {
                    if (instance is IAsyncDisposable asyncDisposable)
                    {
                        asyncDisposable.DisposeAsync().AsTask().GetAwaiter().GetResult();
                    }
                    else
                    {
                        (instance as IDisposable)?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "Dispose of {0} failed.", instance.GetType());
                }
            }
        }

        /// <summary>
        /// Registering a service again replaces the earlier registration, including any decorators
        /// on it.
        /// </summary>
        void IServiceRegistrar.RegisterSingleton<TService, TImplementation>()
            => _registrations[typeof(TService)] = new Registration(typeof(TService), typeof(TImplementation), null);

        void IServiceRegistrar.RegisterSingleton<TService>()
            => _registrations[typeof(TService)] = new Registration(typeof(TService), typeof(TService), null);

        void IServiceRegistrar.RegisterSingletonDecorator<TService, TDecorator>()
        {
            // A decorator must be registered after the service it wraps. Decorators stack, and the
            // one registered last is the outermost.
            if (!_registrations.TryGetValue(typeof(TService), out var inner))
            {
                throw new InvalidOperationException($"{typeof(TDecorator)} decorates {typeof(TService)}, which is not registered.");
            }

            _registrations[typeof(TService)] = new Registration(typeof(TService), typeof(TDecorator), inner);
        }

        void IServiceRegistrar.RegisterCallback<TResponse, TResult, TRequest>(string name, Func<TRequest, Task> callback)
        {
            Check.NotNull(callback, nameof(callback));
            // A second callback with the same name replaces the first.
            _callbacks[Check.NotNull(name, nameof(name))] = (typeof(TResponse), async request =>
            {
                var task = callback((TRequest)request);
                // Awaiting first surfaces a fault as its own exception, not wrapped as reading
                // Result would wrap it. A task with no Result property gives null.
                await task.ConfigureAwait(false);
                return (TResult)task.GetType().GetProperty(nameof(Task<object>.Result))?.GetValue(task);
            });
        }

        void IServiceRegistrar.RegisterCancelCallback<TResponse, TResult, TCancel>(string withRequest, Action<TCancel> onCancellation)
        {
            Check.NotNull(onCancellation, nameof(onCancellation));
            _cancelCallbacks.Add((withRequest, typeof(TResponse), cancellation => onCancellation((TCancel)cancellation)));
        }

        /// <summary>
        /// A ready instance is never constructed or added to _created, so Dispose leaves it to
        /// whoever created it.
        /// </summary>
        internal void RegisterInstance(Type serviceType, object instance)
            => _registrations[serviceType] = new Registration(serviceType, instance.GetType(), null) { Instance = instance };

        internal void RegisterRootDataContainer(IDataContainer root)
        {
            _rootDataContainer = root;
            RegisterInstance(typeof(IDataContainer), root);
        }

        internal void RegisterValueProvider(string key, object provider) => _valueProviders[key] = provider;

        /// <summary>
        /// Makes this the registry that <see cref="Instance"/> answers with, and initializes every
        /// registered <see cref="IServiceControls"/>.
        /// </summary>
        internal void Build()
        {
            // The registry is published before Initialize runs, so initialization code can already
            // reach it through Instance.
            Volatile.Write(ref _instance, this);
            // Selection goes by implementation type, so for a decorated service the outermost
            // decorator decides. Initialize runs outside the lock, so it may resolve other
            // services.
            var controls = _registrations.Values.Where(r => typeof(IServiceControls).IsAssignableFrom(r.Implementation)).ToList();
            foreach (var registration in controls)
            {
                IServiceControls instance;
                lock (_lock)
                {
                    instance = (IServiceControls)GetOrCreate(registration);
                }

                instance.Initialize();
            }
        }

        private (Type Response, Func<object, Task<object>> Invoke) FindCallback(string name)
        {
            return _callbacks.TryGetValue(name, out var callback)
                ? callback
                : throw new KeyNotFoundException($"No callback is registered as '{name}'.");
        }

        private object Resolve(Type type)
        {
            return _registrations.TryGetValue(type, out var registration)
                ? GetOrCreate(registration)
                : throw new InvalidOperationException($"No service is registered as {type}.");
        }

        private object GetOrCreate(Registration registration)
        {
            // Instance is set only after construction finishes, so constructor dependencies must
            // not form a cycle. A cycle recurses until the stack overflows.
            if (registration.Instance == null)
            {
                var instance = Construct(registration);
                foreach (var property in instance.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var setter = property.GetSetMethod(true);
                    // Properties whose setter carries ExternallyAttribute are injected, even
                    // through non-public setters. The property type must be registered, or
                    // resolving throws.
                    if (setter != null && setter.IsDefined(typeof(ExternallyAttribute), false))
                    {
                        setter.Invoke(instance, new[] { Resolve(property.PropertyType) });
                    }
                }

                registration.Instance = instance;
                _created.Add(instance);
            }

            return registration.Instance;
        }

        /// <summary>
        /// Uses the public or internal constructor with the most parameters that the registry can all supply.
        /// </summary>
        private object Construct(Registration registration)
        {
            var missing = new List<string>();
            // Private and protected constructors are skipped. Ties in parameter count keep
            // reflection order, and missing collects names from every rejected constructor for the
            // error message.
            var constructors = registration.Implementation
                .GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(c => c.IsPublic || c.IsAssembly || c.IsFamilyOrAssembly)
                .OrderByDescending(c => c.GetParameters().Length);
            foreach (var constructor in constructors)
            {
                var parameters = constructor.GetParameters();
                var unsupplied = parameters.Where(p => !CanSupply(p, registration.Inner)).Select(p => p.Name).ToList();
                if (unsupplied.Count == 0)
                {
                    return constructor.Invoke(parameters.Select(p => Supply(p, registration.Inner)).ToArray());
                }

                missing.AddRange(unsupplied);
            }

            throw new InvalidOperationException(
                $"No constructor of {registration.Implementation} can be satisfied; missing: {string.Join(", ", missing)}.");
        }

        private bool CanSupply(ParameterInfo parameter, Registration inner)
        {
            var key = parameter.GetCustomAttribute<KeyAttribute>();
            if (key != null)
            {
                // KeyAttribute takes precedence, and the provider must be an instance of the
                // parameter type.
                return _valueProviders.TryGetValue(key.Key, out var provider) && parameter.ParameterType.IsInstanceOfType(provider);
            }

            if (parameter.IsDefined(typeof(ContainerAttribute)))
            {
                return _rootDataContainer != null;
            }

            // For a decorator, a parameter of its own service type is filled with the wrapped
            // registration. Resolving the service itself would return the decorator again.
            return parameter.ParameterType == inner?.Service || _registrations.ContainsKey(parameter.ParameterType);
        }

        private object Supply(ParameterInfo parameter, Registration inner)
        {
            var key = parameter.GetCustomAttribute<KeyAttribute>();
            if (key != null)
            {
                // Every consumer of a key gets the same provider object.
                return _valueProviders[key.Key];
            }

            var container = parameter.GetCustomAttribute<ContainerAttribute>();
            if (container != null)
            {
                // Each named container is opened once and then shared by every parameter with that
                // name.
                if (!_containers.TryGetValue(container.Name, out var named))
                {
                    _containers[container.Name] = named = _rootDataContainer.Open(container.Name);
                }

                return named;
            }

            return parameter.ParameterType == inner?.Service ? GetOrCreate(inner) : Resolve(parameter.ParameterType);
        }

        private sealed class Registration
        {
            public Registration(Type service, Type implementation, Registration inner)
            {
                Service = service;
                Implementation = implementation;
                Inner = inner;
            }

            public Type Service { get; }

            public Type Implementation { get; }

            /// <summary>
            /// The registration a decorator wraps.
            /// </summary>
            public Registration Inner { get; }

            public object Instance { get; set; }
        }
    }
}
