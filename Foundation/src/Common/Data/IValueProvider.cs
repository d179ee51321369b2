namespace Foundation.Common.Data
{
    /// <summary>
    /// Provides a value, read afresh on each access.
    /// </summary>
    public interface IValueProvider<T>
    {
        T Value { get; }
    }

    /// <summary>
    /// A value that can be written and that reports its changes.
    /// </summary>
    public interface IValuable<T> : IValueProvider<T>
    {
        new T Value { get; set; }

        event ValueEventHandler<T> ValueChanged;
    }
}
