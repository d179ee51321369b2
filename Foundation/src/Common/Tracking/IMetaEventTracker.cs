namespace Foundation.Common.Tracking
{
    /// <summary>
    /// Sends typed meta-events.
    /// </summary>
    public interface IMetaEventTracker
    {
        void Track<TEvent>(TEvent metaEvent) where TEvent : IMetaEvent<TEvent>;
    }
}
