using System.Xml;
using GaldaTro.Common.Types;
using Xunit;

namespace GaldaTro.Tests
{
    /// <summary>
    /// The readers the saved network backup is read back with, and the IPv4 number helpers.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void BackupReadersDropEmptyPiecesAndFallBackToDefaults()
        {
            var doc = new XmlDocument();
            // Gateways contains empty pieces. Metrics contains a non-number and 70000, which is
            // above the ushort maximum of 65535.
            doc.LoadXml("<root><Gateways>10.0.0.1||10.0.0.2|</Gateways><Metrics>5|x|70000|7</Metrics>" +
                        "<Enabled>TRUE</Enabled><Odd>yes</Odd><Ttl>70000</Ttl><Mtu>-1</Mtu><Name /></root>");
            var root = doc.DocumentElement;
            XmlNode missing = root.SelectSingleNode("Missing");

            Assert.Equal(new[] { "10.0.0.1", "10.0.0.2" }, root["Gateways"].AsStringArray("|"));
            // Bad pieces become 0 instead of being dropped, so each metric keeps its position.
            Assert.Equal(new ushort[] { 5, 0, 0, 7 }, root["Metrics"].AsUShortArray("|"));
            Assert.Empty(missing.AsStringArray("|"));
            Assert.Empty(root["Name"].AsUShortArray("|"));

            Assert.True(root["Enabled"].AsBool(false));
            // "yes" isn't boolean text, so the given default comes back.
            Assert.True(root["Odd"].AsBool(true));
            Assert.False(missing.AsBool(false));
            // 70000 doesn't fit in a ushort, so the default 64 is used.
            Assert.Equal((ushort)64, root["Ttl"].AsUShort(64));
            Assert.Equal(1500u, root["Mtu"].AsUInt(1500));
            Assert.Equal("none", root["Name"].AsString("none"));
            Assert.Equal("none", missing.AsString("none"));
        }

        [Fact]
        public void IpNumbersFormatInBothByteOrdersAndSwap()
        {
            Assert.Equal("192.168.1.10", 0xC0A8010AL.FormatIp());
            // The bytes C0 A8 01 0A are 192, 168, 1 and 10; passing true reads them starting from
            // the low byte.
            Assert.Equal("10.1.168.192", 0xC0A8010AL.FormatIp(true));
            Assert.Equal(0x0A01A8C0u, 0xC0A8010Au.Swap());
            // The signed swap masks away the sign bits its arithmetic shift brings in.
            Assert.Equal(0x010000C0, unchecked((int)0xC0000001).Swap());
        }
    }
}
