using System;
using System.Collections.Generic;
using System.Linq;
using Foundation.Annotations;

namespace Foundation.Common.Data
{
    /// <summary>
    /// Makes value providers from a constant or a function.
    /// </summary>
    public static class ValueProvider
    {
        public static IValueProvider<T> Create<T>(T value) => new FuncValueProvider<T>(() => value);

        /// <summary>
        /// The getter runs on each read.
        /// </summary>
        public static IValueProvider<T> Create<T>(Func<T> getter)
        {
            return new FuncValueProvider<T>(Check.NotNull(getter, nameof(getter)));
        }

        /// <summary>
        /// The getter runs on each read; its result is converted to <typeparamref name="TValue"/>
        /// (e.g. boxed when TValue is object).
        /// </summary>
        public static IValueProvider<TValue> Create<TValue, TSource>(Func<TSource> getter)
        {
            Check.NotNull(getter, nameof(getter));
            return new FuncValueProvider<TValue>(() => (TValue)(object)getter());
        }

        private sealed class FuncValueProvider<T> : IValueProvider<T>
        {
            private readonly Func<T> _getter;

            public FuncValueProvider(Func<T> getter)
            {
                _getter = getter;
            }

            public T Value => _getter();
        }
    }

    /// <summary>
    /// Views over value providers.
    /// </summary>
    public static class ValueProviderExtensions
    {
        /// <summary>
        /// Subscribes to the provider's changes when it reports them; otherwise returns false
        /// and a null subscription.
        /// </summary>
        public static bool TryObserveValueChanged<T>(this IValueProvider<T> provider, ValueEventHandler<T> handler, out IDisposable subscription)
        {
            if (provider is IValuable<T> valuable)
            {
                valuable.ValueChanged += handler;
                subscription = Disposable.Create(() => valuable.ValueChanged -= handler);
                return true;
            }

            subscription = null;
            return false;
        }

        /// <summary>
        /// A live view: <paramref name="map"/> runs on the source's current value at each read.
        /// </summary>
        public static IValueProvider<TResult> Project<TSource, TResult>(this IValueProvider<TSource> source, Func<TSource, TResult> map)
        {
            Check.NotNull(source, nameof(source));
            Check.NotNull(map, nameof(map));
            return ValueProvider.Create(() => map(source.Value));
        }

        /// <summary>
        /// At each read, the first value that is neither the default nor an empty string, in
        /// the order given; the default when there is none.
        /// </summary>
        public static IValueProvider<T> Coalesce<T>(this IEnumerable<IValueProvider<T>> providers)
        {
            var list = Check.NotNull(providers, nameof(providers)).ToArray();
            return ValueProvider.Create(() => list
                .Select(p => p.Value)
                .FirstOrDefault(v => !EqualityComparer<T>.Default.Equals(v, default) && !"".Equals(v)));
        }
    }
}
