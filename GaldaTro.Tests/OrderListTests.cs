using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using GaldaTro.Common;
using GaldaTro.Common.Connectors;
using GaldaTro.Common.Types;
using Xunit;

namespace GaldaTro.Tests
{
    /// <summary>
    /// Drives Config's static order list through UpdateOrders and checks both lists and the
    /// OnOrderChanged events.
    /// </summary>
    public class OrderListTests
    {
        private static readonly string Nl = Environment.NewLine;

        /// <summary>
        /// A config_archive as the service sends it: a base64 zip of one file per protocol.
        /// </summary>
        internal static string Archive(params (string Name, string Text)[] files)
        {
            var stream = new MemoryStream();
            // leaveOpen true keeps the MemoryStream usable after the zip is disposed. The zip
            // writes its central directory only on dispose, so ToArray must come after this block.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var file in files)
                {
                    using var entry = zip.CreateEntry(file.Name).Open();
                    // On .NET, code page 1251 needs the provider that TestSetup registers.
                    var bytes = Encoding.GetEncoding(1251).GetBytes(file.Text);
                    entry.Write(bytes, 0, bytes.Length);
                }
            }
            return Convert.ToBase64String(stream.ToArray());
        }

        /// <summary>
        /// The order starts 30 days ago and ends daysLeft days from now; a negative daysLeft gives
        /// an end time that has already passed.
        /// </summary>
        internal static OrderEntry Order(int id, string status, int daysLeft, string config = "")
        {
            return new OrderEntry
            {
                Id = id, Status = status, Type = "standart", CountryCodes = "de", Config = config,
                TimeStart = DateTime.Now.AddDays(-30), TimeEnd = DateTime.Now.AddDays(daysLeft)
            };
        }

        [Fact]
        public void SyncFillsTheListsWithParsedSettingsAndTellsEachChange()
        {
            var changes = new List<(OrderChange, int)>();
            // Records every change in the order the events are raised.
            OrderChangedHandler record = (change, order) => changes.Add((change, order.OrderId));
            GlobalEvents.OnOrderChanged += record;
            try
            {
                // Orders is static and shared with other tests, so this test starts from an empty
                // list.
                Config.ClearOrders();
                var config = Archive(
                    ("pptp.txt", "login: pptpuser" + Nl + "password: pptp:pass" + Nl + "host: pptp.galdatro.example"),
                    ("l2tp.txt", "login: l2tpuser" + Nl + "key:" + Nl + "password: l2tppass" + Nl + "host: l2tp.galdatro.example"),
                    ("client.ovpn", "client" + Nl + "remote vpn.galdatro.example 1194"));
                // withConfig true makes this first sync parse the archive.
                Config.UpdateOrders(new List<OrderEntry> { Order(1, "active", 10, config), Order(2, "expired", -1) }, true);

                var active = Assert.Single(Config.ActiveOrders);
                Assert.Equal(1, active.OrderId);
                // A value keeps the colons it holds, and may be empty.
                Assert.Equal(("pptpuser", "pptp:pass", "pptp.galdatro.example"), (active.Cfg.Pptp.Login, active.Cfg.Pptp.Password, active.Cfg.Pptp.Host));
                Assert.Equal(("l2tpuser", "", "l2tppass", "l2tp.galdatro.example"),
                    (active.Cfg.L2Tp.Login, active.Cfg.L2Tp.Key, active.Cfg.L2Tp.Password, active.Cfg.L2Tp.Host));
                Assert.Contains("remote vpn.galdatro.example 1194", Encoding.GetEncoding(1251).GetString(active.Cfg.Ovpn.File));
                Assert.Equal(2, Assert.Single(Config.ExpiredOrders).OrderId);

                // Order 1 keeps its status, order 2 is renewed, then order 1 is gone.
                var renewed = Order(2, "active", 30);
                // withConfig false; the assertion below shows that the settings parsed earlier
                // survive this sync.
                Config.UpdateOrders(new List<OrderEntry> { Order(1, "active", 9), renewed }, false);
                Assert.Equal(new[] { 1, 2 }, Config.ActiveOrders.ConvertAll(o => o.OrderId));
                Assert.Equal("pptpuser", Config.ActiveOrders[0].Cfg.Pptp.Login);
                Config.UpdateOrders(new List<OrderEntry> { renewed }, false);

                // The first sync raises two Adds. The second raises Modify for order 1, whose
                // status is unchanged, and Update for order 2, which goes from expired to active.
                // The third removes order 1 before it walks the new list, so Remove comes before
                // Modify.
                Assert.Equal(new[]
                {
                    (OrderChange.Add, 1), (OrderChange.Add, 2), (OrderChange.Modify, 1), (OrderChange.Update, 2),
                    (OrderChange.Remove, 1), (OrderChange.Modify, 2)
                }, changes);
                Assert.Equal(2, Assert.Single(Config.ActiveOrders).OrderId);
                Assert.Empty(Config.ExpiredOrders);
            }
            finally
            {
                // The event is static, so a handler left attached would keep adding to this list
                // during later tests.
                GlobalEvents.OnOrderChanged -= record;
            }
        }

        [Fact]
        public void OrderLineRules()
        {
            Config.ClearOrders();
            // A past end time makes an order expired whatever the service says; an unknown status
            // puts it in neither list.
            Config.UpdateOrders(new List<OrderEntry> { Order(41, "active", -1), Order(42, "blocked", 5) }, false);
            Assert.Equal(41, Assert.Single(Config.ExpiredOrders).OrderId);
            Assert.Empty(Config.ActiveOrders);

            // Known keys map to display names, while "cascade4" has no case and passes through
            // unchanged.
            Assert.Equal(("Standart", "Double", "Triple", "cascade4"),
                (Config.FixOrderType("standart"), Config.FixOrderType("cascade2"), Config.FixOrderType("cascade3"), Config.FixOrderType("cascade4")));
        }
    }
}
