using System;
using System.Linq;
using System.Xml.Linq;
using GaldaTro.Common;
using GaldaTro.Common.Connectors;
using Xunit;

namespace GaldaTro.Tests
{
    /// <summary>
    /// The provider's XML-RPC service, as SiteConnector calls it; the answers come from a local
    /// listener.
    /// </summary>
    public class SiteConnectorTests
    {
        /// <summary>
        /// Wraps one value in an XML-RPC methodResponse, the shape the service's answers take.
        /// </summary>
        private static string Result(string value) =>
            "<?xml version=\"1.0\"?><methodResponse><params><param><value>" + value + "</value></param></params></methodResponse>";

        /// <summary>
        /// An XML-RPC fault carries faultCode and faultString; the client's error message is built
        /// from faultString.
        /// </summary>
        private static string Fault(string text) =>
            "<?xml version=\"1.0\"?><methodResponse><fault><value><struct>" +
            "<member><name>faultCode</name><value><int>4</int></value></member>" +
            "<member><name>faultString</name><value><string>" + text + "</string></value></member>" +
            "</struct></value></fault></methodResponse>";

        private static string Member(string name, string value) => "<member><name>" + name + "</name><value>" + value + "</value></member>";

        private static string Servers(params (string Name, string Code)[] servers) =>
            "<array><data>" + string.Concat(servers.Select(s =>
                "<value><struct>" + Member("country_name", s.Name) + Member("country_code", "<string>" + s.Code + "</string>") + "</struct></value>")) +
            "</data></array>";

        /// <summary>
        /// The XML-RPC date form, which has no time zone; the tests build it from UTC times.
        /// </summary>
        private static string Iso(DateTime time) => "<dateTime.iso8601>" + time.ToString("yyyyMMdd'T'HH':'mm':'ss") + "</dateTime.iso8601>";

        private static (string Method, System.Collections.Generic.Dictionary<string, string> Members) Call(string body)
        {
            var call = XDocument.Parse(body).Root;
            // Value joins all the inner text, so typed values such as <string> lose their tags. A
            // name that appears twice would make ToDictionary throw.
            var members = call.Descendants("member").ToDictionary(m => (string)m.Element("name"), m => m.Element("value").Value);
            return ((string)call.Element("methodName"), members);
        }

        [Fact]
        public void DemoSignInSendsTheChoiceAndKeepsTheDemoOrder()
        {
            // Disposal at the end of the test restores the previous default proxy.
            using var service = new LocalHttpServer().AsProxy();
            service.Answer = body => Result("<struct>" +
                Member("id", "<int>77</int>") + Member("login", "demo77") + Member("password", "<string>pass77</string>") +
                Member("server", "<string>pptp.de.galdatro.example</string>") + Member("status", "pending") +
                Member("type", "standart") + Member("country_code", "de") + Member("unknown_key", "<boolean>1</boolean>") +
                Member("time_start", Iso(DateTime.UtcNow)) + Member("time_end", Iso(DateTime.UtcNow.AddHours(1))) + "</struct>");
            Config.SiteLogin = "demo@galdatro.example";
            var site = new SiteConnector { Demo = true, Country = "DE", Locale = "ru" };

            site.Connect(null, null);

            var (method, members) = Call(service.LastBody);
            Assert.Equal("demo", method);
            Assert.Equal(("demo@galdatro.example", "DE", "ru"), (members["email"], members["country"], members["locale"]));
            // The sign-in data reaches the service only inside a TLS tunnel.
            Assert.StartsWith("CONNECT vpn-service.example:443 ", service.Requests[0].Head);
            // Inside the tunnel, the inner POST follows the CONNECT head, as LocalHttpServer
            // stores them.
            Assert.Contains("\r\n\r\nPOST /RPC2 ", service.Requests[0].Head);
            var order = Assert.Single(Config.ActiveOrders);
            Assert.Equal((77, "demo77", "pass77", "pptp.de.galdatro.example"), (order.OrderId, order.Cfg.Pptp.Login, order.Cfg.Pptp.Password, order.Cfg.Pptp.Host));
            Assert.True(Config.Demo);
            Assert.True(site.Connected);

            service.Answer = body => Fault("Demo already used");
            // A fault answer surfaces as an Exception whose message carries the faultString.
            var error = Assert.Throws<Exception>(() => site.Connect(null, null));
            Assert.Equal("Connection error: Demo already used", error.Message);
        }

        [Fact]
        public void UserCountriesComeFromTheServiceOrFallBackToTheBuiltInList()
        {
            using var service = new LocalHttpServer().AsProxy();
            service.Answer = body => Result("<struct>" + Member("ip", "203.0.113.7") + Member("country_name", "Netherlands") +
                Member("country_code", "NL") + Member("defLocale", "en") + Member("available_servers", Servers(("Germany", "DE"), ("Japan", "JP"))) + "</struct>");
            Config.SiteLogin = "user@galdatro.example";
            Config.SitePassword = "secret";
            var site = new SiteConnector { Demo = false };

            Assert.True(site.DoGetUserCountries());
            var (method, members) = Call(service.LastBody);
            Assert.Equal(("getClientIP", "user@galdatro.example", "secret", "0"), (method, members["login"], members["password"], members["withConfig"]));
            Assert.Equal(("203.0.113.7", "Netherlands"), (Config.IpData.Ip, Config.IpData.Country));
            // The double space yields no empty piece, and xx matches no server so it stays as
            // written.
            Assert.Equal("Japan → Germany → xx", Config.ExpandCountries("jp  DE xx"));

            service.Answer = body => Result("<nil/>");
            // A nil result counts as a failure and leaves the country from the previous answer in
            // place.
            Assert.False(site.DoGetUserCountries());
            Assert.Equal("Netherlands", Config.IpData.Country);

            service.Answer = body => Fault("Wrong password");
            Assert.False(site.DoGetUserCountries());
            Assert.Equal("Ошибка авторизации. Проверьте правильность ввода имени и пароля.", site.Message);
            // After a failed call, Servers holds the built-in list in this order.
            Assert.Equal(new[] { "DE", "NL", "RU", "UK", "US", "LU", "CA" }, Config.IpData.Servers.Select(s => s.Code));
            Assert.Equal("Luxembourg", Config.ExpandCountries("lu"));
        }
    }
}
