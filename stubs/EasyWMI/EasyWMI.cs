// Stand-in for EasyWMI, the typed reader of the Windows WMI classes (root\CIMV2) that Router takes
// the network configuration from. WMI is a service of Windows and is not rebuilt: this plain
// stand-in answers from the machine's adapters through System.Net.NetworkInformation, and what the
// platform does not report stays at its default.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using EasyWMI.Models.root.CIMV2;

namespace EasyWMI.Models.root.CIMV2
{
    public class Win32_IP4RouteTable
    {
        public string Destination { get; set; }
        public string Mask { get; set; }
        public string NextHop { get; set; }
        public int Metric1 { get; set; }
        public int InterfaceIndex { get; set; }
    }

    public class Win32_NetworkAdapter
    {
        public string MACAddress { get; set; }
        public string NetConnectionID { get; set; }
    }

    public class Win32_NetworkAdapterConfiguration
    {
        public bool ArpAlwaysSourceRoute { get; set; }
        public bool ArpUseEtherSNAP { get; set; }
        public string Caption { get; set; }
        public bool DHCPEnabled { get; set; }
        public string DHCPLeaseExpires { get; set; }
        public string DHCPLeaseObtained { get; set; }
        public string DHCPServer { get; set; }
        public string DNSDomain { get; set; }
        public string[] DNSDomainSuffixSearchOrder { get; set; }
        public bool DNSEnabledForWINSResolution { get; set; }
        public string DNSHostName { get; set; }
        public string[] DNSServerSearchOrder { get; set; }
        public bool DeadGWDetectEnabled { get; set; }
        public string[] DefaultIPGateway { get; set; }
        public ushort DefaultTOS { get; set; }
        public ushort DefaultTTL { get; set; }
        public string Description { get; set; }
        public bool DomainDNSRegistrationEnabled { get; set; }
        public uint ForwardBufferMemory { get; set; }
        public bool FullDNSRegistrationEnabled { get; set; }
        public ushort[] GatewayCostMetric { get; set; }
        public ushort IGMPLevel { get; set; }
        public string[] IPAddress { get; set; }
        public uint IPConnectionMetric { get; set; }
        public bool IPEnabled { get; set; }
        public bool IPFilterSecurityEnabled { get; set; }
        public bool IPPortSecurityEnabled { get; set; }
        public string[] IPSecPermitIPProtocols { get; set; }
        public string[] IPSecPermitTCPPorts { get; set; }
        public string[] IPSecPermitUDPPorts { get; set; }
        public string[] IPSubnet { get; set; }
        public bool IPUseZeroBroadcast { get; set; }
        public uint Index { get; set; }
        public uint InterfaceIndex { get; set; }
        public uint KeepAliveInterval { get; set; }
        public uint KeepAliveTime { get; set; }
        public string MACAddress { get; set; }
        public uint MTU { get; set; }
        public uint NumForwardPackets { get; set; }
        public bool PMTUBHDetectEnabled { get; set; }
        public bool PMTUDiscoveryEnabled { get; set; }
        public string ServiceName { get; set; }
    }
}

namespace EasyWMI.Controllers.root.CIMV2
{
    /// <summary>
    /// Each adapter's gateways, as default routes through its interface.
    /// </summary>
    public class IP4RouteTable
    {
        public IList<Win32_IP4RouteTable> SelectAll()
        {
            // Only a default route through each gateway is given, with Metric1 left at 0. The WMI
            // route table also holds every other route.
            return Adapter.All().SelectMany(a => a.Gateways.Select(g => new Win32_IP4RouteTable
            {
                Destination = "0.0.0.0",
                Mask = "0.0.0.0",
                NextHop = g,
                InterfaceIndex = a.Index
            })).ToList();
        }
    }

    public class NetworkAdapter
    {
        public IList<Win32_NetworkAdapter> SelectAll()
        {
            return Adapter.All().Select(a => new Win32_NetworkAdapter
            {
                MACAddress = a.Mac,
                NetConnectionID = a.Interface.Name
            }).ToList();
        }
    }

    public class NetworkAdapterConfiguration
    {
        public IList<Win32_NetworkAdapterConfiguration> SelectAll()
        {
            // Index repeats the interface index here, though in WMI it is a separate adapter
            // number. DHCP and the other fields not set keep their defaults.
            return Adapter.All().Select(a => new Win32_NetworkAdapterConfiguration
            {
                Caption = a.Interface.Description,
                Description = a.Interface.Description,
                MACAddress = a.Mac,
                IPEnabled = a.Addresses.Length > 0,
                IPAddress = a.Addresses.Select(u => u.Address.ToString()).ToArray(),
                IPSubnet = a.Addresses.Select(u => Adapter.Read(() => u.IPv4Mask.ToString()) ?? "").ToArray(),
                DefaultIPGateway = a.Gateways,
                DNSServerSearchOrder = a.Dns,
                DNSDomain = Adapter.Read(() => a.Properties.DnsSuffix),
                Index = (uint)a.Index,
                InterfaceIndex = (uint)a.Index,
                MTU = (uint)Math.Max(Adapter.Read(() => a.Properties.GetIPv4Properties().Mtu), 0)
            }).ToList();
        }
    }

    /// <summary>
    /// What the platform reports of one network interface, IPv4 only.
    /// </summary>
    internal class Adapter
    {
        public NetworkInterface Interface;
        public IPInterfaceProperties Properties;
        public string Mac;
        public int Index;
        public UnicastIPAddressInformation[] Addresses;
        public string[] Gateways;
        public string[] Dns;

        public static IEnumerable<Adapter> All()
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties properties = Read(() => ni.GetIPProperties());
                byte[] mac = Read(() => ni.GetPhysicalAddress().GetAddressBytes()) ?? new byte[0];
                yield return new Adapter
                {
                    Interface = ni,
                    Properties = properties,
                    Mac = mac.Length == 0 ? null : string.Join(":", mac.Select(b => b.ToString("X2"))),
                    Index = Read(() => properties.GetIPv4Properties().Index),
                    Addresses = Read(() => properties.UnicastAddresses.Where(u => IsV4(u.Address)).ToArray()) ?? new UnicastIPAddressInformation[0],
                    Gateways = Read(() => properties.GatewayAddresses.Select(g => g.Address).Where(IsV4).Select(g => g.ToString()).ToArray()) ?? new string[0],
                    Dns = Read(() => properties.DnsAddresses.Where(IsV4).Select(d => d.ToString()).ToArray()) ?? new string[0]
                };
            }
        }

        /// <summary>
        /// A value the platform does not report reads as its default.
        /// </summary>
        public static T Read<T>(Func<T> read)
        {
            try
            {
                return read();
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        private static bool IsV4(IPAddress address)
        {
            return address.AddressFamily == AddressFamily.InterNetwork;
        }
    }
}
