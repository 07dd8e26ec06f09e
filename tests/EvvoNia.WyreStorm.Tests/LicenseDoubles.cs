/*
 * Plays store, transport and scheduler for EvvoNiaLicense in memory. Stored records what the
 * license persists, Urls records each request, and Answer decides each reply.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvvoNia.Crestron.Licensing;

namespace EvvoNia.WyreStorm.Tests
{
    /// <summary>The tests' own store, transport and scheduler for EvvoNiaLicense.</summary>
    internal sealed class LicenseDoubles : ILicenseStore, ILicenseTransport, ILicenseScheduler
    {
        public readonly Dictionary<string, string> Stored = new Dictionary<string, string>();
        public readonly List<string> Urls = new List<string>();
        /// <summary>What the server answers; null makes it unreachable.</summary>
        public Func<string, Task<LicenseHttpResponse>> Answer = url => Task.FromResult(Verdict("Ok"));

        public static LicenseHttpResponse Verdict(string verdict)
        {
            return new LicenseHttpResponse(200, "{\"verdict\":\"" + verdict + "\"}");
        }

        public EvvoNiaLicense Create(string locale = "English")
        {
            var config = new LicenseConfig { PersistKey = "TEST", Locale = locale, ServerUrl = "http://license.test/check" };
            // The same object fills the store, transport and scheduler roles.
            return new EvvoNiaLicense(config, new CrestronLicenseHost("t1", "p", null), null, this, this, this);
        }

        public string Get(string key) { return Stored.TryGetValue(key, out string value) ? value : null; }
        public void Set(string key, string value) { Stored[key] = value; }

        public Task<LicenseHttpResponse> GetAsync(string url, CancellationToken cancellationToken)
        {
            Urls.Add(url);
            // This throws synchronously before any task exists, after the url has already been
            // recorded.
            if (Answer == null) throw new System.Net.Http.HttpRequestException("unreachable");
            return Answer(url);
        }

        /// <summary>
        /// Start does nothing, so no timer-driven recheck ever fires. Checks happen only when a
        /// test calls Start, CheckNow or SetLicenseKey.
        /// </summary>
        public void Start(string name, TimeSpan interval, bool repeat, Action callback) { }
        public void Stop(string name) { }
        public bool IsRunning(string name) { return false; }
        /// <summary>
        /// A fixed clock keeps the status texts the same whenever the tests run.
        /// </summary>
        public DateTime UtcNow { get { return new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc); } }
        public void Dispose() { }
    }
}
