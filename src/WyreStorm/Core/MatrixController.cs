/*
 * Keeps a TCP session to a WyreStorm matrix and mirrors its routes, standby, last preset and
 * firmware in memory. Configure starts RunAsync on the thread pool, which connects with a timeout
 * and, after each loss, waits a backoff that doubles from ReconnectMin up to ReconnectMax. While
 * connected, RunConnectionAsync runs a reader that turns incoming lines into state, a writer that
 * drains the command queue with a gap between commands, and a poller that re-queries the device
 * and ends the session when it stays silent; whichever of the three finishes first cancels the
 * others. Public commands are queued only when CommandsAllowed permits and a connection is up, and
 * they update local state right away. Shared fields are read and written under _lock, and
 * StateChanged and OutputChanged are raised after the lock is released.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.WyreStorm.Core
{
    public sealed class MatrixController : IDisposable
    {
        /// <summary>
        /// Used only through Log, which ignores a null delegate and swallows anything it throws.
        /// </summary>
        private readonly Action<string> _log;

        /// <summary>
        /// A non-null value marks a running connection loop: Configure uses it to skip a restart to
        /// the same target, and Stop takes it and sets it to null.
        /// </summary>
        private CancellationTokenSource _runCts;
        private Task _runTask = Task.CompletedTask;
        private string _host = string.Empty;
        private int _port = WyreStormProtocol.DefaultPort;
        private MatrixState _state;
        private MatrixModel _model = WyreStormProtocol.DefaultModel;
        private string _lastError = string.Empty;
        /// <summary>
        /// Seconds until the next attempt while Disconnected, and 0 in the other states.
        /// </summary>
        private int _retrySeconds;
        private string _firmware = string.Empty;
        /// <summary>
        /// Null until the device reports standby or a standby command is queued.
        /// </summary>
        private bool? _standby;
        /// <summary>
        /// 0 until a preset is reported or recalled.
        /// </summary>
        private int _lastPreset;
        /// <summary>
        /// Indexed by output number from 1 to MaxPorts, so slot 0 is unused; -1 means the route is
        /// not known.
        /// </summary>
        private readonly int[] _routes = new int[WyreStormProtocol.MaxPorts + 1];
        /// <summary>
        /// True only while RunConnectionAsync is active; Enqueue refuses commands while it is
        /// false.
        /// </summary>
        private bool _connected;
        private bool _disposed;
        /// <summary>
        /// Updated on every successful read; PollLoopAsync compares it with the clock to detect a
        /// silent device.
        /// </summary>
        private DateTime _lastReceive = DateTime.UtcNow;

        // comunicação com a matriz
        private readonly ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();
        /// <summary>
        /// Released once per queued command, so the writer wakes once for each item in _queue.
        /// </summary>
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        // leitura e escrita dividem o stream: só uma escrita por vez
        private readonly SemaphoreSlim _writeGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shared between the read loop and RunConnectionAsync, which clears it for each new
        /// connection, so it is only used under _lock.
        /// </summary>
        private readonly TelnetLineReader _reader = new TelnetLineReader();
        private readonly object _lock = new object();

        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan ReconnectMin { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan ReconnectMax { get; set; } = TimeSpan.FromSeconds(60);
        public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(30);
        /// <summary>
        /// The silence limit is PollInterval times this count; with the defaults that is 30 s × 3 =
        /// 90 s without any received byte.
        /// </summary>
        public int SilentPollsBeforeReconnect { get; set; } = 3;
        /// <summary>
        /// Delay before the re-read that follows a preset recall.
        /// </summary>
        public TimeSpan RefreshAfterBulk { get; set; } = TimeSpan.FromMilliseconds(1500);
        public int CommandGapMs { get; set; } = WyreStormProtocol.DefaultGapMs;

        // comandos só enfileiram com a plataforma licenciada
        public Func<bool> CommandsAllowed { get; set; } = () => true;

        /// <summary>
        /// Raised on the caller's thread for commands and on the read-loop thread for device
        /// replies, so handlers must not assume a UI thread.
        /// </summary>
        public event Action StateChanged;
        /// <summary>
        /// Carries the output number whose route changed.
        /// </summary>
        public event Action<int> OutputChanged;

        public MatrixController(Action<string> log)
        {
            _log = log;
            // Marks every route unknown (-1) before any reply arrives.
            ClearRoutes();
        }

        // ---------------- estado ----------------

        public MatrixState State { get { lock (_lock) { return _state; } } }
        public bool IsOnline { get { return State == MatrixState.Online; } }
        public string Host { get { lock (_lock) { return _host; } } }
        public int Port { get { lock (_lock) { return _port; } } }
        public MatrixModel Model { get { lock (_lock) { return _model; } } }
        public string LastError { get { lock (_lock) { return _lastError; } } }
        public int RetrySeconds { get { lock (_lock) { return _retrySeconds; } } }
        public bool? Standby { get { lock (_lock) { return _standby; } } }
        public string Firmware { get { lock (_lock) { return _firmware; } } }
        public int LastPreset { get { lock (_lock) { return _lastPreset; } } }

        /// <summary>
        /// Returns -1 for an output outside 1..MaxPorts and for a route that is not yet known.
        /// </summary>
        public int Route(int output)
        {
            lock (_lock)
            {
                return output >= 1 && output <= WyreStormProtocol.MaxPorts ? _routes[output] : -1;
            }
        }

        /// <summary>
        /// Models are compared by reference. A different model clears every route, and if the
        /// session is online a full query is queued to fill them again.
        /// </summary>
        public void SetModel(MatrixModel model)
        {
            if (model == null) return;
            bool changed;
            lock (_lock)
            {
                changed = !ReferenceEquals(_model, model);
                _model = model;
                if (changed) ClearRoutes();
            }

            if (changed)
            {
                StateChanged?.Invoke();
                RaiseAllOutputs();
                // The routes were just cleared, so they are read back from the device.
                if (IsOnline) RefreshAll();
            }
        }

        // ---------------- conexão ----------------

        public void Configure(string host, int port)
        {
            // Trimmed so that a host with surrounding spaces counts as the same target.
            host = (host ?? string.Empty).Trim();
            lock (_lock)
            {
                if (_disposed) return;
                // A running loop to the same host and port is left alone.
                if (_runCts != null && host == _host && port == _port) return;   // mesmo destino
            }
            // Called outside _lock because it waits for the loop task, and that task needs _lock
            // for SetState.
            Stop();

            lock (_lock)
            {
                _host = host;
                _port = port;
                // An empty host stops the controller and leaves it NotConfigured, which Stop
                // already set.
                if (string.IsNullOrEmpty(host)) return;

                _runCts = new CancellationTokenSource();
                var ct = _runCts.Token;
                _runTask = Task.Run(() => RunAsync(host, port, ct));
            }
        }

        /// <summary>
        /// Stop clears _runCts first, so Configure does not treat the unchanged target as already
        /// running and starts a fresh loop.
        /// </summary>
        public void Restart()
        {
            string host; int port;
            lock (_lock) { host = _host; port = _port; }
            Stop();
            Configure(host, port);
        }

        /// <summary>
        /// Cancels the loop, waits up to 5 s for it and ignores any error it ends with. The state
        /// is set to NotConfigured even when no loop was running.
        /// </summary>
        public void Stop()
        {
            CancellationTokenSource cts;
            Task task;
            lock (_lock)
            {
                cts = _runCts;
                task = _runTask;
                _runCts = null;
            }
            if (cts != null)
            {
                cts.Cancel();
                try { task.Wait(TimeSpan.FromSeconds(5)); } catch { }
                cts.Dispose();
            }
            SetState(MatrixState.NotConfigured, null, 0);
        }

        private async Task RunAsync(string host, int port, CancellationToken ct)
        {
            // With the defaults the waits between attempts are 5, 10, 20, 40, 60, 60… seconds.
            TimeSpan backoff = ReconnectMin;
            while (!ct.IsCancellationRequested)
            {
                SetState(MatrixState.Connecting, null, 0);
                var tcp = new TcpClient { NoDelay = true };
                string error = null;
                try
                {
                    var connect = tcp.ConnectAsync(host, port);
                    // The delay ends early when ct is cancelled; that case also differs from
                    // connect, so a TimeoutException is thrown and then swallowed by the bare
                    // catch because ct is cancelled.
                    if (await Task.WhenAny(connect, Task.Delay(ConnectTimeout, ct)).ConfigureAwait(false) != connect)
                        throw new TimeoutException("tempo de conexão esgotado");
                    await connect.ConfigureAwait(false);

                    // Keep-alive is best effort; a failure here does not end the session.
                    try { tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); } catch { }

                    // The backoff is reset only after a successful connect, so a dropped session
                    // retries after ReconnectMin.
                    backoff = ReconnectMin;
                    error = await RunConnectionAsync(tcp.GetStream(), ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Unwraps an AggregateException so the stored error shows the inner message.
                    error = ex is AggregateException && ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                }
                catch
                {
                }
                finally
                {
                    tcp.Close();
                    lock (_lock) { _connected = false; }
                }

                // On cancellation the loop exits without reporting Disconnected; Stop sets the
                // final state.
                if (ct.IsCancellationRequested) break;
                // Rounded up for display, for example a backoff of 2.5 s shows as 3 s.
                int retry = (int)Math.Ceiling(backoff.TotalSeconds);
                Log("WyreStorm desconectada (" + (error ?? "?") + "), nova tentativa em " + retry + " s");
                SetState(MatrixState.Disconnected, error, retry);
                try { await Task.Delay(backoff, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
                // Doubles the backoff and caps it at ReconnectMax.
                backoff = TimeSpan.FromTicks(Math.Min(ReconnectMax.Ticks, backoff.Ticks * 2));
                error = null;
            }
        }

        /// <summary>
        /// Commands queued for an earlier connection are discarded. Extra counts left on _signal
        /// are harmless because the writer skips a wake-up when the queue is empty.
        /// </summary>
        private async Task<string> RunConnectionAsync(Stream stream, CancellationToken ct)
        {
            string discarded;
            while (_queue.TryDequeue(out discarded)) { }

            // The reader and the receive time are reset before _connected becomes true, so the
            // first poll does not see the silence of the previous session.
            lock (_lock)
            {
                _reader.Clear();
                _lastReceive = DateTime.UtcNow;
                _connected = true;
            }
            Log("WyreStorm conectada em " + Host + ":" + Port + " (" + Model.Name + ")");
            SetState(MatrixState.Online, string.Empty, 0);

            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                var reader = ReadLoopAsync(stream, linked.Token);
                var writer = WriteLoopAsync(stream, linked.Token);
                var poll = PollLoopAsync(linked.Token);

                // Queued after the loops start, so the writer is ready to pick up the version
                // query and the full refresh.
                Enqueue(WyreStormProtocol.QueryVersion);
                RefreshAll();

                // The first loop to end, by fault or by return, ends the session; the linked token
                // stops the other two, and their own exceptions are ignored.
                var finished = await Task.WhenAny(reader, writer, poll).ConfigureAwait(false);
                linked.Cancel();
                try { await Task.WhenAll(reader, writer, poll).ConfigureAwait(false); } catch { }

                // A faulted loop supplies its message, such as the poller's timeout or the
                // reader's closed-connection error; a loop that completed or was cancelled gives
                // "conexão fechada".
                Exception ex = finished.Exception == null ? null : finished.Exception.InnerException;
                return ex == null ? "conexão fechada" : ex.Message;
            }
        }

        private async Task ReadLoopAsync(Stream stream, CancellationToken ct)
        {
            var buffer = new byte[1024];
            // Disposing the stream on cancellation makes a pending read finish, so the loop can
            // notice the token.
            using (ct.Register(() => stream.Dispose()))
            {
                while (!ct.IsCancellationRequested)
                {
                    int read;
                    try { read = await stream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false); }
                    catch (ObjectDisposedException) when (ct.IsCancellationRequested) { return; }

                    // A read of 0 bytes means the remote side closed the connection.
                    if (read <= 0) throw new IOException("conexão fechada pela matriz");

                    var reply = new List<byte>();
                    IList<string> lines;
                    lock (_lock)
                    {
                        _lastReceive = DateTime.UtcNow;
                        // Push runs under _lock because RunConnectionAsync clears the same reader;
                        // it returns complete lines and fills reply with any bytes to send back.
                        lines = _reader.Push(buffer, 0, read, reply);
                    }
                    // Bytes the reader produces as a reply are written straight back, bypassing
                    // the queue and the command gap, but not the writer's gate.
                    if (reply.Count > 0)
                    {
                        var bytes = reply.ToArray();
                        // Waits for _writeGate so these bytes do not interleave with a command the
                        // writer is sending.
                        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
                        try { await stream.WriteAsync(bytes, 0, bytes.Length, ct).ConfigureAwait(false); }
                        finally { _writeGate.Release(); }
                    }
                    // Lines are handled outside the lock because HandleLine takes _lock itself and
                    // raises events. A line that throws is logged and skipped.
                    foreach (var line in lines)
                    {
                        try { HandleLine(line); }
                        catch (Exception ex) { Log("Erro ao tratar '" + line + "': " + ex.Message); }
                    }
                }
            }
        }

        /// <summary>
        /// Sends one queued command per signal, encoded by the protocol class, then pauses
        /// CommandGapMs before the next one.
        /// </summary>
        private async Task WriteLoopAsync(Stream stream, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // Throws when the session is cancelled, which ends the loop.
                await _signal.WaitAsync(ct).ConfigureAwait(false);
                string command;
                if (!_queue.TryDequeue(out command)) continue;

                byte[] bytes = WyreStormProtocol.Encode(command);
                await _writeGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    await stream.WriteAsync(bytes, 0, bytes.Length, ct).ConfigureAwait(false);
                    await stream.FlushAsync(ct).ConfigureAwait(false);
                }
                finally { _writeGate.Release(); }
                // CommandGapMs is read on each pass, so a change applies to the next command.
                if (CommandGapMs > 0) await Task.Delay(CommandGapMs, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The first poll comes one PollInterval after connecting. While commands are not allowed,
        /// both the refresh and the silence check are skipped.
        /// </summary>
        private async Task PollLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
                if (!Allowed()) continue;

                DateTime last;
                lock (_lock) { last = _lastReceive; }
                // For example, with PollInterval 30 s and 3 silent polls, no byte received for
                // over 90 s ends the session with "matriz sem resposta".
                if (DateTime.UtcNow - last > TimeSpan.FromTicks(PollInterval.Ticks * SilentPollsBeforeReconnect))
                    throw new TimeoutException("matriz sem resposta");

                RefreshAll();
            }
        }

        // ---------------- protocolo in ----------------

        private bool Allowed()
        {
            // A null delegate allows commands; a delegate that throws blocks them.
            try { return CommandsAllowed == null || CommandsAllowed(); }
            catch { return false; }
        }

        /// <summary>
        /// Returns false when commands are blocked or no connection is up; the queue has no size
        /// limit.
        /// </summary>
        private bool Enqueue(string cmd)
        {
            if (!Allowed()) return false;
            lock (_lock) { if (!_connected) return false; }
            _queue.Enqueue(cmd);
            _signal.Release();
            return true;
        }

        /// <summary>
        /// Lines the protocol cannot parse are ignored. Each kind updates its field and raises an
        /// event only when the value changed.
        /// </summary>
        internal void HandleLine(string line)
        {
            MatrixMessage message = WyreStormProtocol.Parse(line);
            if (message == null) return;

            switch (message.Kind)
            {
                case MatrixMessageKind.Route:
                    // saída 0: todas as saídas
                    if (message.Output == 0)
                    {
                        // Output 0 applies to the current model's outputs, 1 to Model.Outputs.
                        int outputs = Model.Outputs;
                        for (int o = 1; o <= outputs; o++) SetRoute(o, message.Input);
                    }
                    else SetRoute(message.Output, message.Input);
                    break;

                case MatrixMessageKind.Standby:
                    SetStandby(message.Flag);
                    break;

                case MatrixMessageKind.Preset:
                    bool presetChanged;
                    lock (_lock) { presetChanged = _lastPreset != message.Input; _lastPreset = message.Input; }
                    if (presetChanged) StateChanged?.Invoke();
                    break;

                case MatrixMessageKind.Version:
                    bool firmwareChanged;
                    lock (_lock) { firmwareChanged = _firmware != message.Text; _firmware = message.Text; }
                    if (firmwareChanged) StateChanged?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Accepts any output up to MaxPorts, not only the model's outputs.
        /// </summary>
        private void SetRoute(int output, int input)
        {
            if (output < 1 || output > WyreStormProtocol.MaxPorts) return;
            bool changed;
            lock (_lock)
            {
                changed = _routes[output] != input;
                _routes[output] = input;
            }
            if (changed) OutputChanged?.Invoke(output);
        }

        private void SetStandby(bool standby)
        {
            bool changed;
            lock (_lock)
            {
                changed = _standby != standby;
                _standby = standby;
            }
            if (changed) StateChanged?.Invoke();
        }

        private void ClearRoutes()
        {
            // Resets slot 0 as well; callers hold _lock or run in the constructor.
            for (int i = 0; i < _routes.Length; i++) _routes[i] = -1;
        }

        private void RaiseAllOutputs()
        {
            // Raises an event for every slot up to MaxPorts, so listeners refresh outputs the
            // model does not have too.
            for (int o = 1; o <= WyreStormProtocol.MaxPorts; o++) OutputChanged?.Invoke(o);
        }

        // ---------------- comandos ----------------

        /// <summary>Route output to input (0 = off when the model supports it).</summary>
        public bool SetRouteCommand(int output, int input)
        {
            MatrixModel model = Model;
            // Bounds come from the current model; input 0 means off.
            if (output < 1 || output > model.Outputs || input < 0 || input > model.Inputs) return false;
            if (input == 0 && !model.SupportsOff) return false;
            if (!Enqueue(WyreStormProtocol.Switch(model, input, output))) return false;
            // Local state changes only after the command is queued; a later device reply updates
            // it again through HandleLine.
            SetRoute(output, input);
            return true;
        }

        public bool RouteAll(int input)
        {
            MatrixModel model = Model;
            if (input < 0 || input > model.Inputs) return false;
            if (input == 0 && !model.SupportsOff) return false;
            if (!Enqueue(WyreStormProtocol.SwitchAll(model, input))) return false;
            for (int o = 1; o <= model.Outputs; o++) SetRoute(o, input);
            return true;
        }

        /// <summary>Power on/off the display connected to an output. No confirmation comes back.</summary>
        public bool DisplayPower(int output, bool on)
        {
            MatrixModel model = Model;
            if (output < 1 || output > model.Outputs) return false;
            bool sent = false;
            // The |= operator does not short-circuit, so each command is tried; the result is true
            // when at least one was queued.
            foreach (string cmd in WyreStormProtocol.CecPower(model, output, on)) sent |= Enqueue(cmd);
            return sent;
        }

        /// <summary>Power all displays.</summary>
        public bool DisplayPowerAll(bool on)
        {
            bool sent = false;
            foreach (string cmd in WyreStormProtocol.CecPowerAll(Model, on)) sent |= Enqueue(cmd);
            return sent;
        }

        /// <summary>
        /// A preset can change many routes, so routes are not guessed; RefreshLater reads them back
        /// after RefreshAfterBulk.
        /// </summary>
        public bool RecallPreset(int preset)
        {
            MatrixModel model = Model;
            if (preset < 1 || preset > model.Presets) return false;
            if (!Enqueue(WyreStormProtocol.RecallPreset(model, preset))) return false;
            lock (_lock) { _lastPreset = preset; }
            StateChanged?.Invoke();
            RefreshLater();
            return true;
        }

        public bool SavePreset(int preset)
        {
            MatrixModel model = Model;
            if (preset < 1 || preset > model.Presets) return false;
            // Nothing changes locally; the device stores its current routes.
            return Enqueue(WyreStormProtocol.SavePreset(model, preset));
        }

        public bool SetStandbyCommand(bool standby)
        {
            if (!Model.SupportsStandby) return false;
            if (!Enqueue(standby ? WyreStormProtocol.Standby : WyreStormProtocol.Wake)) return false;
            SetStandby(standby);
            return true;
        }

        /// <summary>Read every route and the standby state back.</summary>
        public bool RefreshAll()
        {
            // The result depends only on the route query; the standby query's outcome is not
            // checked.
            if (!Enqueue(WyreStormProtocol.QueryAll())) return false;
            if (Model.SupportsStandby) Enqueue(WyreStormProtocol.QueryStandby);
            return true;
        }

        private void RefreshLater()
        {
            // Not tied to the session token; if the connection has dropped by then, Enqueue simply
            // returns false.
            Task.Delay(RefreshAfterBulk).ContinueWith(_ =>
            {
                try { RefreshAll(); } catch { }
            }, TaskScheduler.Default);
        }

        private void SetState(MatrixState state, string error, int retrySeconds)
        {
            bool changed;
            lock (_lock)
            {
                // A null error keeps the previous LastError, while the empty string that
                // RunConnectionAsync passes for Online clears it. For example, Disconnected with
                // "timeout" after Online sets LastError and raises the event.
                changed = _state != state || _retrySeconds != retrySeconds || (error != null && error != _lastError);
                _state = state;
                _retrySeconds = retrySeconds;
                if (error != null) _lastError = error;
            }
            if (changed) StateChanged?.Invoke();
        }

        private void Log(string message)
        {
            try { _log?.Invoke(message); } catch { }
        }

        /// <summary>
        /// A second call returns at once; setting _disposed makes later Configure calls do nothing.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
            }
            Stop();
        }
    }
}
