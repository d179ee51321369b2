namespace Foundation.Common.Threading
{
    /// <summary>
    /// Helpers for leaving the caller's synchronization context.
    /// </summary>
    public static class ContextEx
    {
        /// <summary>
        /// Continues on the thread pool; with <paramref name="alwaysYield"/> false a pool thread without context stays put.
        /// </summary>
        public static SwitchToThreadPool SwitchToThreadPool(bool alwaysYield)
        {
            return new SwitchToThreadPool(alwaysYield);
        }
    }
}
