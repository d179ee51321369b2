namespace Foundation.Common.Tracking
{
    /// <summary>
    /// Marks an interface of properties as an event; made with DataContract.Create, sent with <see cref="IMetaEventTracker"/>.
    /// </summary>
    public interface IMetaEvent<TSelf> where TSelf : IMetaEvent<TSelf>
    {
    }
}
