namespace Calnoren.Common.Rpc.PreProcessing
{
    /// <summary>
    /// Field names of a tracking message sent by the client.
    /// </summary>
    internal static class MessageTitles
    {
        public const string EventName = "event";

        public const string TrackingProperties = "properties";
    }
}
