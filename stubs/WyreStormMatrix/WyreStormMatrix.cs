// Stand-in for the WyreStorm matrix, a device that can't be had here: it listens on a loopback TCP
// port, keeps a matrix's state for one model of WyreStormProtocol.Models and answers the commands
// that MatrixController sends, in the reply forms that WyreStormProtocol.Parse reads.
// Usage: WyreStormMatrix <port> [model]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EvvoNia.WyreStorm.Core;
using EvvoNia.WyreStorm.Stubs;

// Reads the port and an optional model name from the arguments, returns exit code 1 when the model
// is not found, and otherwise keeps a WyreStormMatrix open by waiting forever. Each accepted
// client gets its own serve loop: it first sends a telnet option offer, then splits the incoming
// bytes into lines and writes back the encoded answers to each line. Routes, saved presets, the
// standby flag and the client list are all read and changed under one lock. A port of 0 lets the
// listener choose a free port, which Port then reports.
int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : WyreStormProtocol.DefaultPort;
MatrixModel model = args.Length > 1 ? WyreStormProtocol.FindModel(string.Join(" ", args.Skip(1))) : WyreStormProtocol.DefaultModel;
if (model == null)
{
    Console.Error.WriteLine("Modelo desconhecido: " + string.Join(" ", args.Skip(1)));
    return 1;
}
using (var matrix = new WyreStormMatrix(model, port))
{
    Console.WriteLine("WyreStorm matrix stand-in: " + model.Name + " em 127.0.0.1:" + matrix.Port);
    await Task.Delay(-1);
}
return 0;

namespace EvvoNia.WyreStorm.Stubs
{
    public sealed class WyreStormMatrix : IDisposable
    {
        private readonly MatrixModel _model;
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly Dictionary<int, int[]> _presets = new Dictionary<int, int[]>();
        private readonly object _lock = new object();
        /// <summary>Indexed by output - 1; output n starts on input n, or on the last input.</summary>
        private readonly int[] _routes;
        private bool _standby;

        public WyreStormMatrix(MatrixModel model, int port)
        {
            _model = model;
            _routes = Enumerable.Range(1, model.Outputs).Select(o => Math.Min(o, model.Inputs)).ToArray();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        public const string Firmware = "V1.05.03";
        public int Port { get; }
        /// <summary>Receives each line that reached the matrix.</summary>
        public Action<string> Log { get; set; } = line => Console.WriteLine("<< " + line);

        public int Route(int output) { lock (_lock) return _routes[output - 1]; }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                lock (_lock) _clients.Add(client);
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            var reader = new TelnetLineReader();
            var buffer = new byte[1024];
            try
            {
                NetworkStream stream = client.GetStream();
                // uma oferta de opção (IAC WILL ECHO), como um servidor telnet
                await stream.WriteAsync(new byte[] { 255, 251, 1 });
                int read;
                while ((read = await stream.ReadAsync(buffer)) > 0)
                {
                    foreach (string line in reader.Push(buffer, 0, read, null))
                    {
                        Log(line);
                        foreach (string reply in Answer(line))
                            await stream.WriteAsync(WyreStormProtocol.Encode(reply));
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                lock (_lock) _clients.Remove(client);
                client.Close();
            }
        }

        private IEnumerable<string> Answer(string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string verb = string.Join(" ", w.Take(2)).ToUpperInvariant();
            string arg = w.Length > 2 ? w[2] : string.Empty;
            lock (_lock)
            {
                switch (verb)
                {
                    case "GET VER":
                        return new[] { "VER " + Firmware };
                    case "STANDBY":
                    case "WAKE":
                        _standby = verb == "STANDBY";
                        return new[] { verb };
                    case "GET STANDBY":
                        return new[] { _standby ? "STANDBY ON" : "STANDBY OFF" };
                    case "GET MP":
                        int output = Number(arg, _model.OutPrefix, 1, _model.Outputs);
                        if (arg.Equals("all", StringComparison.OrdinalIgnoreCase))
                            return Enumerable.Range(1, _model.Outputs).Select(RouteLine).ToList();
                        return output > 0 ? new[] { RouteLine(output) } : Error;
                    case "SET SW":
                        int input = Number(arg, _model.InPrefix, 0, _model.Inputs);
                        string target = w.Length > 3 ? w[3] : string.Empty;
                        bool all = target.Equals("all", StringComparison.OrdinalIgnoreCase);
                        output = Number(target, _model.OutPrefix, 1, _model.Outputs);
                        if (input < 0 || !all && output < 0) return Error;
                        for (int o = 1; o <= _model.Outputs; o++)
                            if (all || o == output) _routes[o - 1] = input;
                        return new[] { "SW " + _model.Input(input) + " " + (all ? "all" : _model.Output(output)) };
                    case "SAVE PRESET":
                    case "SET PRESET_V":
                    case "RESTORE PRESET":
                    case "GET PRESET_V":
                        int preset = Number(arg, string.Empty, 1, _model.Presets);
                        bool save = verb.StartsWith("S", StringComparison.Ordinal);
                        if (preset < 0 || !save && !_presets.ContainsKey(preset)) return Error;
                        if (save) _presets[preset] = (int[])_routes.Clone();
                        else _presets[preset].CopyTo(_routes, 0);
                        return new[] { save ? line : (verb.EndsWith("_V") ? "PRESET_V " : "PRESET ") + preset };
                    case "SET CEC_PWR":
                        return new[] { line.Substring(4) };
                    default:
                        return Error;
                }
            }
        }

        private static readonly string[] Error = { "ERROR" };

        private string RouteLine(int output)
        {
            return "MP " + _model.Input(_routes[output - 1]) + " " + _model.Output(output);
        }

        /// <summary>The number after the prefix, or -1 when the token is not a port from min to max.</summary>
        private static int Number(string token, string prefix, int min, int max)
        {
            int n;
            return token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(token.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out n)
                && n >= min && n <= max ? n : -1;
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_lock) _clients.ForEach(c => c.Close());
        }
    }
}
