/*
 * Drives MatrixController against a local WyreStormMatrix on a free loopback port. Commands must
 * reach the matrix and their effects must come back into the controller. A dropped link must be
 * retried until a new matrix on the same port answers, and a CommandsAllowed gate that returns
 * false or throws must stop commands. The matrix changes on other threads, so results are polled
 * with Wait.Until.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using EvvoNia.WyreStorm.Core;
using EvvoNia.WyreStorm.Stubs;
using Xunit;

namespace EvvoNia.WyreStorm.Tests
{
    public class MatrixControllerTests
    {
        private static readonly MatrixModel Model = WyreStormProtocol.FindModel("MX-0808-H2A");
        private readonly ConcurrentQueue<string> _received = new ConcurrentQueue<string>();

        /// <summary>
        /// Port 0 lets the system pick a free port, and Log queues every line the matrix receives.
        /// </summary>
        private WyreStormMatrix StartMatrix(int port = 0)
        {
            return new WyreStormMatrix(Model, port) { Log = _received.Enqueue };
        }

        private static MatrixController Connect(WyreStormMatrix matrix)
        {
            var controller = new MatrixController(null) { CommandGapMs = 0, ReconnectMin = TimeSpan.FromMilliseconds(200), RefreshAfterBulk = TimeSpan.FromMilliseconds(100) };
            controller.SetModel(Model);
            controller.Configure("127.0.0.1", matrix.Port);
            // The matrix starts each output n on input n and awake. Route(8) == 8 and Standby
            // false therefore show that the controller has read that state back.
            Wait.Until(() => controller.Firmware == WyreStormMatrix.Firmware && controller.Route(8) == 8 && controller.Standby == false, "firmware, routes and standby");
            Assert.Equal(MatrixState.Online, controller.State);
            return controller;
        }

        [Fact]
        public void RoutesPresetsAndStandbyReachTheMatrixAndComeBack()
        {
            using (var matrix = StartMatrix())
            using (var controller = Connect(matrix))
            {
                Assert.True(controller.SetRouteCommand(2, 5));
                Wait.Until(() => matrix.Route(2) == 5, "route at the matrix");
                Assert.True(controller.SavePreset(1));
                Assert.True(controller.RouteAll(3));
                Wait.Until(() => matrix.Route(8) == 3 && controller.Route(8) == 3, "route all");

                Assert.True(controller.RecallPreset(1));
                // Preset 1 was saved with output 2 on input 5 and output 1 still on input 1, so
                // the recall must undo RouteAll(3).
                Wait.Until(() => controller.Route(2) == 5 && controller.Route(1) == 1, "routes read back after the recall");
                Assert.Equal(1, controller.LastPreset);

                Assert.True(controller.SetStandbyCommand(true));
                Wait.Until(() => _received.Contains("STANDBY"), "standby at the matrix");
                Assert.False(controller.SetRouteCommand(9, 1));
                Assert.False(controller.RecallPreset(4));
            }
        }

        [Fact]
        public void DroppedLinkRetriesAndReconnects()
        {
            // This matrix is not in a using block because it is disposed mid-test to drop the
            // link. Its port is then reused for the next matrix.
            var matrix = StartMatrix();
            int port = matrix.Port;
            using (var controller = Connect(matrix))
            {
                matrix.Dispose();
                // Either state passes, since the controller may already be reconnecting.
                Wait.Until(() => controller.State == MatrixState.Disconnected || controller.State == MatrixState.Connecting, "disconnect");
                Wait.Until(() => controller.RetrySeconds > 0, "a retry");
                Assert.False(controller.SetRouteCommand(1, 2));
                using (StartMatrix(port))
                    Wait.Until(() => controller.IsOnline, "reconnect");
            }
        }

        [Fact]
        public void CommandsAreRefusedWhileNotAllowed()
        {
            using (var matrix = StartMatrix())
            using (var controller = Connect(matrix))
            {
                controller.CommandsAllowed = () => false;
                Assert.False(controller.SetRouteCommand(1, 2));
                Assert.False(controller.RefreshAll());
                // A gate that throws is expected to count as a refusal.
                controller.CommandsAllowed = () => { throw new InvalidOperationException(); };
                Assert.False(controller.SetStandbyCommand(true));
                // Output 1 is still on its starting input, which shows that nothing got through.
                Assert.Equal(1, matrix.Route(1));
            }
        }
    }
}
