// Stand-in for the licence server, which is the maker's and can't be had here. It ALWAYS REFUSES:
// every key is answered as not valid, {"verdict":"Revoked"}. It serves HTTP on a loopback port
// and prints each request it gets.
// Usage: LicenseServer <port>; then EVVONIA_LICENSE_URL=http://127.0.0.1:<port>/license
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using EvvoNia.Crestron.Stubs;

int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8080;
using (var server = new RefusingLicenseServer(port))
{
    Console.WriteLine("License server stand-in (always refuses): " + server.Url);
    await Task.Delay(-1);
}

namespace EvvoNia.Crestron.Stubs
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public RefusingLicenseServer(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            _listener.Start();
            Url = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/license";
            _ = ServeAsync();
        }

        public string Url { get; }

        private async Task ServeAsync()
        {
            byte[] refusal = Encoding.UTF8.GetBytes("{\"verdict\":\"Revoked\"}");
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.RawUrl);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(refusal);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
