namespace Calnoren.Service.Diagnostics
{
    /// <summary>
    /// The service's troubleshooting checks (run by name through the registry's callbacks).
    /// </summary>
    public interface IServiceDiagnostics
    {
    }
}
