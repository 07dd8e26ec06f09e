using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// The driver's licence: asks the licence server about the key, keeps the last verdict in the
    /// store and re-checks on a timer. Only a verdict of Ok from the server makes it valid.
    /// </summary>
    public sealed class EvvoNiaLicense : IDisposable
    {
        private const string RecheckTimer = "recheck";
        private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(12);
        /// <summary>The server answers with a JSON body such as {"verdict":"Ok"}.</summary>
        private static readonly Regex VerdictRegex = new Regex("\"verdict\"\\s*:\\s*\"([A-Za-z]+)\"", RegexOptions.CultureInvariant);

        private readonly LicenseConfig _config;
        private readonly ILicenseHost _host;
        private readonly Action<string> _log;
        private readonly ILicenseStore _store;
        private readonly ILicenseTransport _transport;
        private readonly ILicenseScheduler _scheduler;
        private readonly object _lock = new object();

        private string _key = string.Empty;
        private string _locale;
        private LicenseVerdict _verdict;
        /// <summary>When the server gave the verdict; default while none is known.</summary>
        private DateTime _checkedUtc;
        private bool _unreachable;
        private CancellationTokenSource _pending;
        private bool _disposed;

        public event Action<LicenseStatus> StatusChanged;

        /// <summary>
        /// A null store, transport or scheduler is replaced by the default one: a file store, HTTP
        /// and real timers.
        /// </summary>
        public EvvoNiaLicense(LicenseConfig config, ILicenseHost host, Action<string> log,
            ILicenseStore store, ILicenseTransport transport, ILicenseScheduler scheduler)
        {
            _config = config;
            _host = host;
            _log = log;
            _locale = config.Locale;
            _store = store ?? new FileLicenseStore();
            _transport = transport ?? new HttpLicenseTransport();
            _scheduler = scheduler ?? new TimerLicenseScheduler();
        }

        public bool IsValid { get { lock (_lock) return _verdict == LicenseVerdict.Ok; } }

        public string Text { get { lock (_lock) return Describe(); } }

        public void Start(string key)
        {
            SetLicenseKey(key);
            if (!_scheduler.IsRunning(RecheckTimer))
                _scheduler.Start(RecheckTimer, RecheckInterval, true, () => CheckNow());
        }

        /// <summary>The next texts are in this locale's language.</summary>
        public void SetLocale(string locale)
        {
            lock (_lock) _locale = locale;
        }

        /// <summary>
        /// A new key starts from the verdict stored for it, if any, and is checked at once; the
        /// same key again changes nothing.
        /// </summary>
        public void SetLicenseKey(string key)
        {
            key = (key ?? string.Empty).Trim();
            lock (_lock)
            {
                if (_disposed || (key == _key && _pending != null)) return;
                _key = key;
                _checkedUtc = default(DateTime);
                _unreachable = false;
                // The store holds "verdict|ticks|key"; a verdict kept for another key is not used.
                string[] stored = (key.Length == 0 ? string.Empty : _store.Get(_config.PersistKey) ?? string.Empty).Split(new[] { '|' }, 3);
                long ticks;
                if (stored.Length == 3 && stored[2] == key && Enum.TryParse(stored[0], out _verdict)
                    && long.TryParse(stored[1], NumberStyles.None, CultureInfo.InvariantCulture, out ticks))
                    _checkedUtc = new DateTime(ticks, DateTimeKind.Utc);
                else
                    _verdict = LicenseVerdict.Unknown;
            }
            CheckNow();
        }

        /// <summary>
        /// Asks the server now, abandoning any pending request. An empty key asks nothing and says a
        /// key is needed.
        /// </summary>
        public Task CheckNow()
        {
            CancellationTokenSource cts;
            string key;
            lock (_lock)
            {
                if (_disposed) return Task.CompletedTask;
                _pending?.Cancel();
                key = _key;
                cts = _pending = new CancellationTokenSource();
            }
            if (key.Length == 0)
            {
                Log("Licença: chave não informada");
                Raise();
                return Task.CompletedTask;
            }
            return CheckAsync(key, cts.Token);
        }

        private async Task CheckAsync(string key, CancellationToken token)
        {
            LicenseVerdict? verdict = null;
            try
            {
                LicenseHttpResponse response = await _transport.GetAsync(Url(key), token).ConfigureAwait(false);
                verdict = Read(response);
                if (verdict == null)
                    Log("Licença: resposta inválida do servidor (HTTP " + response.StatusCode + ")");
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                Log("Servidor de licenças inacessível: " + ex.Message);
            }
            catch (Exception)
            {
                return;
            }

            lock (_lock)
            {
                // An answer for a key that has since changed, or after Dispose, is dropped.
                if (token.IsCancellationRequested || _disposed) return;
                // Without an answer the last verdict stays, and the text says the server was not
                // reached.
                _unreachable = verdict == null;
                if (verdict != null)
                {
                    _verdict = verdict.Value;
                    _checkedUtc = _scheduler.UtcNow;
                    _store.Set(_config.PersistKey, _verdict + "|" + _checkedUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|" + key);
                }
            }
            Log("Licença: " + Text);
            Raise();
        }

        /// <summary>Only a 200 answer carrying a known verdict counts; anything else reads null.</summary>
        private static LicenseVerdict? Read(LicenseHttpResponse response)
        {
            Match match = VerdictRegex.Match(response?.Body ?? string.Empty);
            LicenseVerdict verdict;
            return response != null && response.StatusCode == 200 && match.Success
                && Enum.TryParse(match.Groups[1].Value, true, out verdict) ? verdict : (LicenseVerdict?)null;
        }

        private string Url(string key)
        {
            return _config.ServerUrl
                + "?key=" + Uri.EscapeDataString(key)
                + "&class=" + Uri.EscapeDataString(_config.DriverClass ?? string.Empty)
                + "&version=" + Uri.EscapeDataString(_config.DriverVersion ?? string.Empty)
                + "&name=" + Uri.EscapeDataString(_config.DriverName ?? string.Empty)
                + "&products=" + Uri.EscapeDataString(string.Join(",", _config.Products.Select(p => p.Key + ":" + p.Value.Code)))
                + "&mac=" + Uri.EscapeDataString(_host.Mac ?? string.Empty)
                + "&instance=" + Uri.EscapeDataString(_host.InstanceId ?? string.Empty)
                + "&system=" + Uri.EscapeDataString(_host.SystemType + " " + _host.SystemVersion)
                + "&project=" + Uri.EscapeDataString(_host.ProjectName ?? string.Empty);
        }

        private string Describe()
        {
            bool en = _locale != null && _locale.StartsWith("en", StringComparison.OrdinalIgnoreCase);
            if (_key.Length == 0) return en ? "Enter the license key" : "Informe a chave de licença";
            string text;
            switch (_verdict)
            {
                case LicenseVerdict.Ok: text = en ? "License valid" : "Licença válida"; break;
                case LicenseVerdict.Pending: text = en ? "License pending activation" : "Licença aguardando ativação"; break;
                case LicenseVerdict.Revoked: text = en ? "License refused" : "Licença recusada"; break;
                default:
                    if (!_unreachable) return en ? "Checking license..." : "Verificando licença...";
                    text = en ? "license not verified" : "licença não verificada";
                    break;
            }
            if (!_unreachable) return text;
            // The last verdict is kept while the server can't be reached, with the day it was given.
            if (_checkedUtc != default(DateTime))
                text += (en ? " (checked " : " (verificada em ") + _checkedUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")";
            return (en ? "License server unreachable - " : "Servidor de licenças inacessível - ") + text;
        }

        private void Raise()
        {
            LicenseStatus status;
            lock (_lock)
            {
                status = new LicenseStatus(Describe(), _verdict == LicenseVerdict.Ok,
                    _key.Length == 0 ? "no key" : _verdict + (_unreachable ? " (unreachable)" : string.Empty));
            }
            StatusChanged?.Invoke(status);
        }

        private void Log(string message)
        {
            try { _log?.Invoke(message); } catch { }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                _pending?.Cancel();
            }
            _scheduler.Stop(RecheckTimer);
            _scheduler.Dispose();
        }
    }
}
