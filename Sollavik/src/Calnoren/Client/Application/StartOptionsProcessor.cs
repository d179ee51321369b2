namespace Calnoren.Client.Application
{
    /// <summary>
    /// Carries out start options that need no running app.
    /// </summary>
    public static class StartOptionsProcessor
    {
        /// <summary>
        /// True when the options were fully handled here and the program should end.
        /// </summary>
        public static bool ProcessOptions(StartOptions options)
        {
            // No option the client knows is carried out without the app: the arguments the
            // service passes (hidden strings) go on to the app, so every start continues.
            return false;
        }
    }
}
