using System;

namespace Foundation.Common
{
    /// <summary>
    /// Carries the value of a value-changed or notification event.
    /// </summary>
    public class ValueEventArgs<T> : EventArgs
    {
        public ValueEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    /// <summary>
    /// Handles an event that carries a value.
    /// </summary>
    public delegate void ValueEventHandler<T>(object sender, ValueEventArgs<T> e);
}
