namespace Calnoren.Service.Common
{
    /// <summary>
    /// Tells whether the previous run of the service ended cleanly, and marks this run.
    /// </summary>
    internal interface IGracefulChecker
    {
        bool IsRunning { get; set; }

        bool IsGraceful { get; }
    }
}
