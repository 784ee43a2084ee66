using System.Collections.Generic;
using System.Threading;
using DotRas;
using GaldaTro.Common;
using GaldaTro.Common.Connectors;
using Xunit;

namespace GaldaTro.Tests
{
    public class RasConnectorTests
    {
        [Fact]
        public void PptpDialConnectsTheOrderAndDisconnectLeavesItDisconnected()
        {
            var config = OrderListTests.Archive(("pptp.txt", "login: pptpuser\npassword: pptppass\nhost: 192.0.2.10".Replace("\n", System.Environment.NewLine)));
            var order = new InternalOrderEntry(OrderListTests.Order(31, "active", 10, config));
            var connected = new ManualResetEventSlim();
            OrderEventHandler onConnected = (sender, args) =>
            {
                if (args.Order == order)
                    connected.Set();
            };
            GlobalEvents.OnConnected += onConnected;
            // A dial announces its connection to watchers only once its DialCompleted handler has
            // run, so a hang-up after that can't pull the connection from under that handler.
            var announced = new ManualResetEventSlim();
            var watcher = new RasConnectionWatcher();
            watcher.Connected += (sender, args) => announced.Set();
            watcher.EnableRaisingEvents = true;
            try
            {
                // Set up as InternalOrderEntry.BeginConnect sets up a PPTP connection.
                var ras = new RasConnector(order)
                {
                    Strategy = RasVpnStrategy.PptpOnly,
                    Login = order.Cfg.Pptp.Login,
                    Password = order.Cfg.Pptp.Password,
                    ServerName = order.Cfg.Pptp.Host
                };
                var states = new List<string>();
                ras.OnTextEvent += (sender, message) => { lock (states) states.Add(message); };

                Assert.True(ras.DoConnect(), ras.Message);
                Assert.True(connected.Wait(5000));
                Assert.True(announced.Wait(5000));
                lock (states)
                    Assert.Contains("Phone number: 192.0.2.10", states);

                ras.DoDisconnect();
                Assert.Equal(InternalStatus.Disconnected, order.ConnectStatus);
                Assert.Empty(RasConnection.GetActiveConnections());

                // After a restart the order's own connector takes over the live connection, as
                // BeginDisconnect uses it (BeginDisconnect names a WPF type, so it can't run here).
                announced.Reset();
                Assert.True(ras.DoConnect(), ras.Message);
                Assert.True(announced.Wait(5000));
                var restored = new InternalOrderEntry(OrderListTests.Order(31, "active", 10, config));
                restored.SetRasEntry(RasConnection.GetActiveConnections()[0]);
                restored._ras.DoDisconnect();
                Assert.Equal(InternalStatus.Disconnected, restored.ConnectStatus);
                Assert.Empty(RasConnection.GetActiveConnections());
            }
            finally
            {
                GlobalEvents.OnConnected -= onConnected;
                watcher.EnableRaisingEvents = false;
            }
        }
    }
}
