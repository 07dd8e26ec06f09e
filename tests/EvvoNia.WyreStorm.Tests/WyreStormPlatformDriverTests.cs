/*
 * Runs WyreStormPlatformDriver end to end against a local WyreStormMatrix. Configuration is
 * applied as one "name=value; ..." string, and commands go through the driver or its output
 * sub-controllers. Every published property lands in _published, which Expect polls. A test that
 * calls Licensed first gets licenses backed by LicenseDoubles, whose server answers Ok. The
 * refused-license test instead sets an environment variable to a local refusing server. Dispose
 * stops the driver before the matrix.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using EvvoNia.Crestron.Licensing;
using EvvoNia.Crestron.Stubs;
using EvvoNia.WyreStorm.Core;
using EvvoNia.WyreStorm.CrestronDriver;
using EvvoNia.WyreStorm.Stubs;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace EvvoNia.WyreStorm.Tests
{
    public class WyreStormPlatformDriverTests : IDisposable
    {
        /// <summary>
        /// Keyed by entity and property name, as in "$root connectionStatus" or "output_2
        /// tileStatus", and holding the latest value as text.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _published = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentQueue<string> _received = new ConcurrentQueue<string>();
        private readonly WyreStormMatrix _matrix;
        private readonly WyreStormPlatformDriver _driver;

        public WyreStormPlatformDriverTests()
        {
            // Port 0 picks a free port, and the matrix starts each output n on input n.
            _matrix = new WyreStormMatrix(WyreStormProtocol.FindModel("MX-0808-H2A"), 0) { Log = _received.Enqueue };
            var logger = new DriverControllerLogger(line => { });
            var args = new DriverControllerCreationArgs("t1", AppContext.BaseDirectory, logger);
            _driver = new WyreStormPlatformDriver(args, new DriverImplementationResources(logger))
            {
                ControllerSetup = c => { c.CommandGapMs = 0; c.RefreshAfterBulk = TimeSpan.FromMilliseconds(100); },
            };
            _driver.PropertyChanged += (key, id, value) => _published[key + " " + id] = value.ToString();
        }

        public void Dispose()
        {
            _driver.Dispose();
            _matrix.Dispose();
        }

        private void Licensed()
        {
            var doubles = new LicenseDoubles();
            _driver.LicenseFactory = config => new EvvoNiaLicense(config, new CrestronLicenseHost("t1", null, null), null, doubles, doubles, doubles);
        }

        private ConfigurationItemErrors Apply(string values)
        {
            // A later value of the same name wins.
            var items = new Dictionary<string, DriverEntityValue?>();
            // Each part must hold one '=' with the name before it. An empty value such as
            // "IpAddress= " becomes an empty string.
            foreach (string[] pair in values.Split(';').Select(p => p.Split('=')))
                items[pair[0].Trim()] = new DriverEntityValue(pair[1].Trim());
            // Returns null when the configuration is accepted, otherwise the per-item errors.
            return _driver.ConfigurationController.ApplyConfiguration(Action.Apply, "main", items);
        }

        private void Run(string entity, string command, params string[] parameters)
        {
            // "$root" addresses the driver itself. Any other name is the key of an output
            // sub-controller, such as output_2.
            var target = entity == "$root" ? _driver : _driver.SubControllers[entity].Entity;
            target.ExecuteCommand(command, parameters.Select(p => p.Split('='))
                .ToDictionary(p => p[0], p => (DriverEntityValue?)new DriverEntityValue(p[1])));
        }

        private void Expect(string property, string value)
        {
            Wait.Until(() => _published.TryGetValue(property, out string current) && current == value, property + " = " + value);
        }

        private string Connect(string extra = "")
        {
            // extra must start with "; " to join the list, which is how the callers pass it.
            return "IpAddress=127.0.0.1; TcpPort=" + _matrix.Port + "; Model=MX-0808-H2A; Language=en; LicenseKey=KEY" + extra;
        }

        [Fact]
        public void ConfigurationConnectsAndPublishesTheMatrixAndItsOutputs()
        {
            Licensed();
            // Output 1 starts on input 1, so its tile shows input 1's configured name. Output 2's
            // configured name becomes its managed device's name.
            Assert.Null(Apply(Connect("; InputName1=Apple TV; OutputName2=Sala")));

            Expect("$root connectionStatus", "Connected");
            Expect("$root deviceInfo", "MX-0808-H2A (8x8) - Firmware " + WyreStormMatrix.Firmware);
            Expect("$root outputsSummary", "8 outputs / 8 inputs");
            Expect("$root licenseStatus", "License valid");
            Expect("output_1 tileStatus", "Apple TV");
            Assert.Equal(Enumerable.Range(1, 8), _driver.Children.Keys.OrderBy(o => o));
            Assert.Equal(8, _driver.ManagedDevices.Count);
            Assert.Equal("Sala", _driver.ManagedDevices["output_2"].Name);
            Assert.Equal("8", _driver.SubControllers["output_8"].Entity.GetPropertyValue("source").ToString());
        }

        [Fact]
        public void CommandsReachTheMatrixAndTilesFollowIt()
        {
            Licensed();
            Apply(Connect());
            Expect("output_8 source", "8");

            Run("output_2", "extension:setPropertyValue", "property=source", "value=3");
            Wait.Until(() => _matrix.Route(2) == 3, "route at the matrix");
            // An input with no configured name shows as "Input n".
            Expect("output_2 tileStatus", "Input 3");

            Run("$root", "savePreset", "Preset=1");
            Run("$root", "routeAll", "Source=5");
            Wait.Until(() => _matrix.Route(8) == 5, "route all at the matrix");
            Run("$root", "extension:doCommand", "command=recallPreset", "Preset=1");
            // Preset 1 was saved with output 2 on input 3 and output 8 on input 8, so the recall
            // undoes routeAll.
            Wait.Until(() => _matrix.Route(2) == 3, "preset recalled at the matrix");
            Expect("output_8 source", "8");
            Expect("$root presetStatus", "Last: 1 / 3");

            // Setting isAwake to false is expected to send STANDBY and to add " - standby" to
            // deviceInfo.
            Run("$root", "extension:setPropertyValue", "property=isAwake", "value=false");
            Wait.Until(() => _received.Contains("STANDBY"), "standby at the matrix");
            Expect("$root isAwake", "false");
            Expect("$root deviceInfo", "MX-0808-H2A (8x8) - Firmware " + WyreStormMatrix.Firmware + " - standby");
        }

        [Fact]
        public void ConfigurationRulesForAddressModelAndLanguage()
        {
            Licensed();
            ConfigurationItemErrors errors = Apply("IpAddress= ; Model=MX-0808-H2A");
            Assert.Equal("The matrix IP address is required.", errors.ItemErrors["IpAddress"]);
            Assert.Equal("Enter the matrix IP", _driver.ConnectionStatus);

            // An unknown model is accepted but falls back to a four-output default, which
            // outputsSummary names.
            Assert.Null(Apply(Connect() + "; Model=MX-9999"));
            Expect("$root outputsSummary", "Unknown model \"MX-9999\", using MX-0404-HDBT-H2A-KIT");
            Assert.Equal(4, _driver.SubControllers.Count);

            Apply("Model=MXV-0408-H2A");
            Assert.Equal(8, _driver.SubControllers.Count);
            Apply("Model=MX-0404-H2A");
            // Going from eight outputs to four removes the extra sub-controllers and managed
            // devices.
            Assert.Equal(new[] { "output_1", "output_2", "output_3", "output_4" }, _driver.SubControllers.Keys.OrderBy(k => k));
            Assert.Equal(4, _driver.ManagedDevices.Count);
            Expect("$root outputsSummary", "4 outputs / 4 inputs");

            Apply("Language=pt-BR");
            // Labels and status texts switch to the language set by Language.
            Expect("$root lblConnection", "Conexão");
            Expect("output_4 lblSource", "Fonte");
            Expect("$root connectionStatus", "Conectado");
        }

        [Fact]
        public void ARefusedLicenceBlocksCommands()
        {
            // Binds port 0 only to learn a free port, then frees that port for
            // RefusingLicenseServer.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (var server = new RefusingLicenseServer(port))
            {
                // No LicenseFactory is set here, so the test relies on the driver's own license
                // reading this variable to reach the local server.
                Environment.SetEnvironmentVariable("EVVONIA_LICENSE_URL", server.Url);
                // The default store then keeps its file in a temporary folder, not the user's.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "evvonia-tests"));
                Apply(Connect());
                Expect("$root licenseStatus", "License refused");
                Expect("$root connectionStatus", "Connected - commands blocked (license)");

                Run("output_2", "setSource", "value=3");
                Run("$root", "wake");
                Assert.False(_driver.Send(c => c.RefreshAll()));
                Assert.Equal(2, _matrix.Route(2));
                // The link is up, yet the matrix must have received no line at all, not even a
                // query.
                Assert.Empty(_received);
            }
        }
    }
}
