using System;
using System.Collections.Generic;

namespace Foundation.Common.Data
{
    /// <summary>
    /// An observable value cell; a cell made by a data container stores every change there.
    /// </summary>
    public sealed class Valuable<T> : IValuable<T>
    {
        private readonly object _lock = new object();
        private readonly IEqualityComparer<T> _comparer;
        private readonly Action<T> _store;
        private T _value;

        internal Valuable(T value, IEqualityComparer<T> comparer, Action<T> store)
        {
            _value = value;
            _comparer = comparer ?? EqualityComparer<T>.Default;
            _store = store;
        }

        /// <summary>
        /// Raised after a value that the comparer finds different has been set.
        /// </summary>
        public event ValueEventHandler<T> ValueChanged;

        public T Value
        {
            get
            {
                lock (_lock)
                {
                    return _value;
                }
            }
            set => SetValue(value);
        }

        public void SetValue(T value) => Set(value, true);

        internal void Set(T value, bool store)
        {
            lock (_lock)
            {
                // The new value is kept even when the comparer finds it equal; it is then
                // neither stored nor reported.
                var changed = !_comparer.Equals(_value, value);
                _value = value;
                if (!changed)
                {
                    return;
                }

                if (store)
                {
                    _store?.Invoke(value);
                }
            }

            ValueChanged?.Invoke(this, new ValueEventArgs<T>(value));
        }
    }

    /// <summary>
    /// Makes value cells that are not stored anywhere.
    /// </summary>
    public static class Valuable
    {
        public static Valuable<T> Create<T>(T value) => new Valuable<T>(value, null, null);

        /// <summary>
        /// Follows <paramref name="source"/> and reports only the changes that
        /// <paramref name="comparer"/> finds; a value set on the proxy is written to the source
        /// when the source is writable.
        /// </summary>
        public static Valuable<T> CreateProxy<T>(IValueProvider<T> source, IEqualityComparer<T> comparer)
        {
            var proxy = new Valuable<T>(source.Value, comparer, value =>
            {
                if (source is IValuable<T> valuable)
                {
                    valuable.Value = value;
                }
            });
            source.TryObserveValueChanged((sender, e) => proxy.Set(e.Value, false), out _);
            return proxy;
        }
    }
}
