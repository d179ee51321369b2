// Stand-in for the Windows group policy that names the certificates the VPN should prefer: no such
// policy exists here, so there are no preferences.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Foundation.Vpn.Security
{
    /// <summary>The certificate policies the VPN prefers.</summary>
    public interface ICertificatePolicyProvider
    {
        Task<IEnumerable<string>> QueryCertificatePolicyPreferences();
    }

    /// <summary>The certificate policy stand-in.</summary>
    public sealed class CertificatePolicyProvider : ICertificatePolicyProvider
    {
        public Task<IEnumerable<string>> QueryCertificatePolicyPreferences() => Task.FromResult(Enumerable.Empty<string>());
    }
}
