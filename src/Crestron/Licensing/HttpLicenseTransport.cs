/*
 * Fetches a license URL with one shared HttpClient and returns the numeric status code and the
 * body text whatever the status is. Network failures and the 15-second timeout surface as
 * exceptions from GetAsync.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// The default transport: a plain HTTP GET.
    /// </summary>
    internal sealed class HttpLicenseTransport : ILicenseTransport
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public async Task<LicenseHttpResponse> GetAsync(string url, CancellationToken cancellationToken)
        {
            using (HttpResponseMessage response = await Client.GetAsync(url, cancellationToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The body is read before the using block disposes the response.
                return new LicenseHttpResponse((int)response.StatusCode, body);
            }
        }
    }
}
