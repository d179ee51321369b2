using Foundation.Annotations;

namespace Foundation.Common.Tracking
{
    /// <summary>
    /// Turns a meta-event into a named event with properties and hands it to an <see cref="IEventTracker"/>.
    /// </summary>
    public class MetaEventTracker : IMetaEventTracker
    {
        private readonly IEventTracker _eventTracker;

        public MetaEventTracker(IEventTracker eventTracker)
        {
            _eventTracker = Check.NotNull(eventTracker, nameof(eventTracker));
        }

        public void Track<TEvent>(TEvent metaEvent) where TEvent : IMetaEvent<TEvent>
        {
            var metadata = TrackMetadata.Create(metaEvent);
            _eventTracker.Track(metadata.EventName, metadata.Properties);
        }
    }
}
