/*
 * Fetches a URL asynchronously into a LicenseHttpResponse, taking a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Crestron.Licensing
{
    public interface ILicenseTransport
    {
        Task<LicenseHttpResponse> GetAsync(string url, CancellationToken cancellationToken);
    }
}
