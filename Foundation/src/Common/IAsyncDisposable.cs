using System.Threading.Tasks;

namespace Foundation.Common
{
    /// <summary>
    /// An object released asynchronously.
    /// </summary>
    public interface IAsyncDisposable
    {
        ValueTask DisposeAsync();
    }
}
