/*
 * Tracks and changes the Windows IPv4 default route for the client. InitRouter subscribes to
 * network-change events, deletes three host routes, captures the current gateway from the WMI
 * route table into _backup through DumpActualConfig, and sets IPEnableRouter. DropGateways and
 * RestoreGateways then delete and re-add the default route through the recorded gateway by running
 * route.exe. DumpActualConfig already drops it when Config.UseAbsoluteGuard is set. Host names
 * resolve through a DNS server from Config and are cached in _cache. A full adapter configuration
 * can be written to and read from the user registry as XML.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Xml;
using DotRas;
using EasyWMI.Controllers.root.CIMV2;
using EasyWMI.Models.root.CIMV2;
using Heijden.DNS;
using Microsoft.Win32;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;

namespace GaldaTro.Common.Types
{

    public partial class Router
    {

        #region Singleton

        /// <summary>
        /// Backing field for Default, created on first read of that property.
        /// </summary>
        private static Router _router;

        /// <summary>
        /// Lazily created shared instance. The constructor is also public, so further instances can
        /// exist, and each one subscribes its own event handlers.
        /// </summary>
        public static Router Default
        {
            get
            {
                if (_router == null)
                {
                    _router = new Router();
                }
                return _router;
            }
        }

        #endregion

        /// <summary>
        /// DNS client built on the first ResolveHost call and reused afterwards. Only its DnsServer
        /// is reset on each call.
        /// </summary>
        private Resolver _resolver;

        /// <summary>
        /// Объект содержащий сохраненные данные исходной сетевой конфигурации
        /// </summary>
        private Win32_NetworkAdapterConfiguration _backup = new Win32_NetworkAdapterConfiguration();

        /// <summary>
        /// Maps a host name to the addresses found for it. Lookups use the default ordinal
        /// comparer, so "Example.com" and "example.com" are separate entries. A host can be stored
        /// with an empty array when resolution threw.
        /// </summary>
        private readonly Dictionary<string, IPAddress[]> _cache = new Dictionary<string, IPAddress[]>(0);

        public Router()
        {
            // The static events keep a reference to this instance for as long as these
            // subscriptions stay.
            GlobalEvents.OnDisconnected += OnDisconnected;
            GlobalEvents.OnConnected += OnConnected;
        }

        private void OnConnected(object sender, OrderEventArgs args)
        {
        }

        private void OnDisconnected(object sender, OrderEventArgs args)
        {
        }

        /// <summary>
        /// Настройки маршрутизации созданы ?
        /// </summary>
        public bool BackupExists
        {
            get
            {
                // Registry.GetValue returns null when the key is missing and the "" default when
                // only the value is missing. Both cases count as no backup.
                object res = Registry.GetValue("HKEY_CURRENT_USER\\Software\\GaldaTro\\Client\\", "NetBackup", "");
                if (res == null)
                {
                    return false;
                }
                return res.ToString() != "";
            }
        }

        /// <summary>
        /// Включает свойство временного туннелирования для IP-трафика
        /// </summary>
        private void EnableRouter()
        {
            // The -1 default is returned when the value is missing. It is an int but not 0, so
            // nothing is written; a missing key gives null and returns at the type check.
            object res = Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters", "IPEnableRouter", -1);
            if ((res is int) == false)
            {
                return;
            }

            int val = (int)res;
            if (val == 0)
            {
                // The value is written only when it is exactly 0, so an existing 1 or any other
                // number is left untouched.
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters", "IPEnableRouter", 1);
            }
        }

        /// <summary>
        /// Подготовка процедуры замены таблицы маршрутизации.
        /// Поиск исходного шлюза сети.
        /// </summary>
        public bool InitRouter()
        {
            // The handlers are added on every call, so calling InitRouter twice makes
            // DumpActualConfig run twice per availability change.
            NetworkChange.NetworkAddressChanged += NetworkChangeOnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkChangeOnNetworkAvailabilityChanged;

            // remove stale DNS routes
            DeleteRoute("8.8.8.8");
            // With only an address given, DeleteRoute runs "delete <ip>", which removes every
            // route to that destination whatever its mask or gateway.
            DeleteRoute("8.8.4.4");
            DeleteRoute("203.0.113.10");

            // DumpActualConfig runs only when some interface is up. Otherwise _backup keeps
            // whatever gateway it already held, possibly none.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                DumpActualConfig();
            }

            EnableRouter();

            // Returns true unconditionally; failures of the route deletions above are not
            // reported.
            return true;
        }

        private void NetworkChangeOnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs args)
        {
            // Runs both when the network becomes available and when it is lost, so each change
            // re-reads the route table and, under UseAbsoluteGuard, drops the default route again.
            DumpActualConfig();
        }

        private void NetworkChangeOnNetworkAddressChanged(object sender, EventArgs eventArgs)
        {
        }

        /// <summary>
        /// Получает и запоминает текущие настройки системы для доступа к реестру. Поиск интернет-подключения
        /// </summary>
        private void DumpActualConfig()
        {
            // Reads every IPv4 route through WMI. The first match below depends on the order WMI
            // returns the rows.
            IP4RouteTable routetable = new IP4RouteTable();
            IList<Win32_IP4RouteTable> tables = routetable.SelectAll();

            var interfaces = NetworkInterface.GetAllNetworkInterfaces();

            // Route row whose gateway is recorded. It stays null when the lookup throws, and then
            // _backup is left as it was.
            Win32_IP4RouteTable defGate;
            try
            {
                // try to find gateway with a default route first
                Win32_IP4RouteTable result = tables.FirstOrDefault(r => r.Destination == "0.0.0.0" && r.Mask == "0.0.0.0");
                if (result == null) {
                    // there was a case when this result was null. This means that there were no default gateway found.
                    result = tables
                        .OrderBy(m => m.Metric1)
                        .FirstOrDefault(r => r.Destination != "0.0.0.0" && r.Mask != "0.0.0.0" && r.InterfaceIndex != NetworkInterface.LoopbackInterfaceIndex);
                }
                defGate = result;
            }
            catch
            {
                defGate = null;
            }

            if (defGate != null)
            {
                if (defGate.NextHop == "0.0.0.0")
                {
                    // Потеря интернета во время игры - это не проблема интернета, это проблема маршрутизации. 
                    // Шлюз стал равен 0.0.0.0 - http://www.cisco.com/en/US/tech/tk365/technologies_design_guide09186a008012084b.html
                    var gateIface = interfaces.FirstOrDefault(i => i.Supports(NetworkInterfaceComponent.IPv4) && i.GetIPProperties().GetIPv4Properties().Index == defGate.InterfaceIndex);
                    var gateAddress = gateIface == null ? null : gateIface.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    // Without a matching interface or any IPv4 unicast address nothing is recorded,
                    // and the earlier backup values stay as they were.
                    if (gateAddress != null)
                    {
                        _backup.DefaultIPGateway = new[] { gateAddress.Address.ToString() };
                        _backup.IPSubnet = new[] { gateAddress.IPv4Mask.ToString() };
                        // The cast keeps only the low 16 bits, so a metric of 70000 would be
                        // stored as 4464.
                        _backup.GatewayCostMetric = new ushort[] { (ushort)defGate.Metric1 };

                        if (Config.UseAbsoluteGuard)
                        {
                            // Deletes the default route through the address just recorded, cutting
                            // ordinary traffic until EnableTraffic re-adds it.
                            DisableTraffic();
                        }
                    }
                }
                else
                {
                    _backup.DefaultIPGateway = new[] { defGate.NextHop };
                    _backup.IPSubnet = new[] { "0.0.0.0" };
                    _backup.GatewayCostMetric = new ushort[] { (ushort)defGate.Metric1 };
                    if (Config.UseAbsoluteGuard)
                    {
                        DisableTraffic();
                    }
                }
            }
        }

        /// <summary>
        /// Делает резервную копию сетевых настроек
        /// </summary>
        private bool CreateBackup()
        {
            // Prompts until MakeBackup succeeds. OK retries the backup and Cancel gives up with
            // false, so this call blocks on the dialog while the backup keeps failing.
            if (!MakeBackup())
            {
                do
                {
                    MessageBoxResult res = MessageBox.Show("Unable to make network settings backup. Please connect to the Internet and try again",
                                                           "Retry backup", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                    if (res == MessageBoxResult.Cancel)
                    {
                        return false;
                    }
                } while (!MakeBackup());
            }
            return true;
        }

        /// <summary>
        /// True only when the active adapter's live WMI configuration matches _backup in MAC
        /// address, IP addresses, subnets and gateways. Any missing adapter or configuration gives
        /// false.
        /// </summary>
        private bool BackupValid()
        {
            if (_backup == null)
            {
                return false;
            }

            Win32_NetworkAdapter adapter = GetActiveAdapter();
            if (adapter == null)
            {
                return false;
            }

            var netAdapterConfig = new NetworkAdapterConfiguration();
            IList<Win32_NetworkAdapterConfiguration> list = netAdapterConfig.SelectAll();
            // The adapter and its configuration are joined by MAC address, as in MakeBackup and
            // GetDefaultConfig.
            Win32_NetworkAdapterConfiguration item = list.FirstOrDefault(c => c.MACAddress == adapter.MACAddress);
            if (item == null)
            {
                return false;
            }

            if ((item.MACAddress == _backup.MACAddress) &&
                ListsEqual(item.IPAddress, _backup.IPAddress) &&
                ListsEqual(item.IPSubnet, _backup.IPSubnet) &&
                ListsEqual(item.DefaultIPGateway, _backup.DefaultIPGateway))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when a gateway is known and the host is an address literal or has addresses
        /// cached or resolved. Returns false when no gateway is found or resolution comes back
        /// empty.
        /// </summary>
        public bool AddFixedRoute(string host)
        {
            IPAddress[] addrs;
            bool addCache = false;

            Win32_NetworkAdapterConfiguration config;
            // A recorded gateway in _backup is preferred. Without one, the live configuration of
            // the first adapter with a MAC and connection ID is read instead.
            if (_backup == null || _backup.DefaultIPGateway == null || _backup.DefaultIPGateway.Length == 0)
            {
                config = GetDefaultConfig();
            }
            else
            {
                config = _backup;
            }

            if (config == null)
            {
                if (_backup == null)
                {
                    Logger.Log.Error("Unable to GetDefaultConfig and backup not exists!");
                    return false;
                }
                // Falling back to _backup here reaches the gateway check below with the same empty
                // gateway list that led to GetDefaultConfig, so the call returns false.
                config = _backup;
            }

            if (config.DefaultIPGateway == null || config.DefaultIPGateway.Length == 0)
            {
                Logger.Log.Error("No default gateways found! addRoute failed.");
                return false;
            }

            IPAddress hostAddr;
            // An address literal returns true at once and is neither resolved nor cached.
            if (IPAddress.TryParse(host, out hostAddr))
            {
                return true;
            }

            if (_cache.ContainsKey(host))
            {
                addrs = _cache[host];
            }
            else
            {
                try
                {
                    addrs = ResolveHost(host);
                    // Null and empty results return false without caching, so the next call for
                    // this host tries DNS again.
                    if (addrs == null)
                    {
                        Logger.Log.Error("Unable to discover server address from host-name: empty data");
                        return false;
                    }
                    if (addrs.Length == 0)
                    {
                        Logger.Log.Error("Unable to discover server address from host-name: no items");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(ex.Message, ex);
                    // A thrown error is logged and an empty array is cached, so later calls for
                    // this host skip DNS and still return true.
                    addrs = new IPAddress[0];
                }
                addCache = true;
            }

            if (addCache)
            {
                _cache.Add(host, addrs);
            }
            return true;
        }

        public IPAddress[] ResolveHost(string host)
        {
            // http://www.i3lab.org/2014/06/5-working-free-public-dns-servers-for-general-internet/
            if (_resolver == null)
            {
                // Three retries over UDP with the library's own cache off, so every lookup not
                // found in _cache queries the server.
                _resolver = new Resolver
                    {
                        Retries = 3,
                        Recursion = true,
                        TransportType = Heijden.DNS.TransportType.Udp,
                        TimeOut = 3,
                        UseCache = false,
                    };
            }

            // Queries go to the first DNS server of BaseConf.xml rather than the system resolver, so
            // names resolve the same way whatever DNS the tunnel or adapter sets.
            _resolver.DnsServer = Config.DnsServers.FirstOrDefault();
            try
            {
                IPAddress[] result = _resolver.GetHostAddresses(host);
                // Null stands for no answer. Callers treat it the same as a DNS error, which also
                // returns null after logging.
                if (result == null || result.Length == 0)
                {
                    return null;
                }

                // ToArray hands the caller a new array rather than the resolver's result.
                return result.ToArray();
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Error on DNS " + _resolver.DnsServer + " : " + ex.Message, ex);
            }
            return null;
        }

        /// <summary>
        /// Takes the host's addresses from _cache when present, otherwise resolves them. A resolved
        /// result is not added to the cache, and an existing cache entry stays.
        /// </summary>
        public void RemoveFixedRoute(string host)
        {
            IPAddress[] addrs;

            if (_cache.ContainsKey(host))
            {
                addrs = _cache[host];
            }
            else
            {
                try
                {
                    addrs = ResolveHost(host);
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(ex.Message, ex);
                    addrs = new IPAddress[0];
                }
            }
        }

        public bool DropGateways()
        {
            // Deletes the default route through each recorded gateway; true when route did it for
            // every one.
            string[] gates = _backup.DefaultIPGateway ?? new string[0];
            // An empty gateway list yields false. The delete call is written first in the && below
            // so every gateway is still tried after a failure: with gateways A and B, A failing
            // makes the result false but B is still deleted.
            bool dropped = gates.Length > 0;
            foreach (string gate in gates)
            {
                dropped = DeleteRoute("0.0.0.0", "0.0.0.0", gate) && dropped;
            }
            return dropped;
        }

        public bool RestoreGateways()
        {
            // RestoreGateways fails when no gateway is recorded; otherwise it adds the default route
            // back through the first one and tells whether route did it.
            if (_backup.DefaultIPGateway == null || _backup.DefaultIPGateway.Length < 1)
            {
                Logger.Log.Error("Unable to restore gateway - backup.DefaultIPGateway if empty");
                return false;
            }

            // AppendRoute adds the route with -p, so the restored default route is also kept
            // across restarts. Gateways after the first are not restored.
            return AppendRoute("0.0.0.0", "0.0.0.0", _backup.DefaultIPGateway[0]);
        }

        private bool ReadBackup()
        {
            // Reads the XML written by MakeBackup. Missing key, missing value, a non-string value
            // or an empty string all return false before any parsing.
            object res = Registry.GetValue("HKEY_CURRENT_USER\\Software\\GaldaTro\\Client\\", "NetBackup", "");
            if (res == null)
            {
                return false;
            }

            if ((res is string) == false || (string)res == "")
            {
                return false;
            }

            XmlDocument doc = new XmlDocument();
            // Malformed XML makes LoadXml throw an XmlException, which is not caught here.
            doc.LoadXml((string)res);
            if (doc.DocumentElement == null)
            {
                return false;
            }

            XmlElement root = doc.DocumentElement;
            // Each field falls back to the default passed to its helper. Array fields are split on
            // "|", mirroring the join in ConfigToString. The two DHCP lease elements that
            // ConfigToString writes are not read back.
            _backup.ArpAlwaysSourceRoute = root.SelectSingleNode("ArpAlwaysSourceRoute").AsBool(false);
            _backup.ArpUseEtherSNAP = root.SelectSingleNode("ArpUseEtherSNAP").AsBool(false);
            _backup.Caption = root.SelectSingleNode("Caption").AsString("");
            _backup.DHCPEnabled = root.SelectSingleNode("DHCPEnabled").AsBool(false);
            _backup.DHCPServer = root.SelectSingleNode("DHCPServer").AsString("");
            _backup.DNSDomain = root.SelectSingleNode("DNSDomain").AsString("");
            _backup.DNSDomainSuffixSearchOrder = root.SelectSingleNode("DNSDomainSuffixSearchOrder").AsStringArray("|");
            _backup.DNSEnabledForWINSResolution = root.SelectSingleNode("DNSEnabledForWINSResolution").AsBool(false);
            _backup.DNSHostName = root.SelectSingleNode("DNSHostName").AsString("");
            _backup.DNSServerSearchOrder = root.SelectSingleNode("DNSServerSearchOrder").AsStringArray("|");
            _backup.DeadGWDetectEnabled = root.SelectSingleNode("DeadGWDetectEnabled").AsBool(false);
            _backup.DefaultIPGateway = root.SelectSingleNode("DefaultIPGateway").AsStringArray("|");
            _backup.DefaultTOS = root.SelectSingleNode("DefaultTOS").AsUShort(0);
            _backup.DefaultTTL = root.SelectSingleNode("DefaultTTL").AsUShort(0);
            _backup.Description = root.SelectSingleNode("Description").AsString("");
            _backup.DomainDNSRegistrationEnabled = root.SelectSingleNode("DomainDNSRegistrationEnabled").AsBool(false);
            _backup.ForwardBufferMemory = root.SelectSingleNode("ForwardBufferMemory").AsUInt(0);
            _backup.FullDNSRegistrationEnabled = root.SelectSingleNode("FullDNSRegistrationEnabled").AsBool(false);
            _backup.GatewayCostMetric = root.SelectSingleNode("GatewayCostMetric").AsUShortArray("|");
            _backup.IGMPLevel = root.SelectSingleNode("IGMPLevel").AsUShort(0);
            _backup.IPAddress = root.SelectSingleNode("IPAddress").AsStringArray("|");
            _backup.IPConnectionMetric = root.SelectSingleNode("IPConnectionMetric").AsUInt(0);
            _backup.IPEnabled = root.SelectSingleNode("IPEnabled").AsBool(false);
            _backup.IPFilterSecurityEnabled = root.SelectSingleNode("IPFilterSecurityEnabled").AsBool(false);
            _backup.IPPortSecurityEnabled = root.SelectSingleNode("IPPortSecurityEnabled").AsBool(false);
            _backup.IPSecPermitIPProtocols = root.SelectSingleNode("IPSecPermitIPProtocols").AsStringArray("|");
            _backup.IPSecPermitTCPPorts = root.SelectSingleNode("IPSecPermitTCPPorts").AsStringArray("|");
            _backup.IPSecPermitUDPPorts = root.SelectSingleNode("IPSecPermitUDPPorts").AsStringArray("|");
            _backup.IPSubnet = root.SelectSingleNode("IPSubnet").AsStringArray("|");
            _backup.IPUseZeroBroadcast = root.SelectSingleNode("IPUseZeroBroadcast").AsBool(false);
            _backup.Index = root.SelectSingleNode("Index").AsUInt(0);
            _backup.InterfaceIndex = root.SelectSingleNode("InterfaceIndex").AsUInt(0);
            _backup.KeepAliveInterval = root.SelectSingleNode("KeepAliveInterval").AsUInt(0);
            _backup.KeepAliveTime = root.SelectSingleNode("KeepAliveTime").AsUInt(0);
            _backup.MACAddress = root.SelectSingleNode("MACAddress").AsString("");
            _backup.MTU = root.SelectSingleNode("MTU").AsUInt(0);
            _backup.NumForwardPackets = root.SelectSingleNode("NumForwardPackets").AsUInt(0);
            _backup.PMTUBHDetectEnabled = root.SelectSingleNode("PMTUBHDetectEnabled").AsBool(false);
            _backup.PMTUDiscoveryEnabled = root.SelectSingleNode("PMTUDiscoveryEnabled").AsBool(false);
            _backup.ServiceName = root.SelectSingleNode("ServiceName").AsString("");
            return true;
        }

        /// <summary>
        /// Получает определение активного интернет-подключения
        /// </summary>
        private Win32_NetworkAdapter GetActiveAdapter()
        {
            // Lists active RAS connections and opens the user phone book before the adapter
            // lookup. The adapter picked below does not depend on them.
            RasConnection[] connections = RasConnection.GetActiveConnections();
            using (RasPhoneBook phoneBook = new RasPhoneBook())
            {
                string path = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);
                phoneBook.Open(path);
                // The user phone book may hold no entries at all.
                RasEntry entry = phoneBook.Entries.Count > 0 ? phoneBook.Entries[0] : null;

                //Идея проверки соединения: http://www.codeproject.com/Articles/13551/Retrieving-Ip-Address-associated-with-a-RAS-Dial-Up-connection
            }

            var adapter = new NetworkAdapter();
            IList<Win32_NetworkAdapter> list = adapter.SelectAll();
            // The first WMI adapter with both a MAC address and a connection ID is taken as the
            // Internet adapter, so the choice follows WMI's ordering when several qualify.
            Win32_NetworkAdapter inetAdapter = list.FirstOrDefault(a => !string.IsNullOrEmpty(a.MACAddress) && !string.IsNullOrEmpty(a.NetConnectionID));

            var netAdapterConfig = new NetworkAdapterConfiguration();
            netAdapterConfig.SelectAll();

            return inetAdapter;
        }

        /// <summary>
        /// Делает резервную копию текущих сетевых настроек
        /// </summary>
        private bool MakeBackup()
        {
            // Writes the active adapter's full configuration to HKCU as XML. Returns true only
            // when reading the value back gives the same string.
            Win32_NetworkAdapter inetAdapter = GetActiveAdapter();
            if (inetAdapter == null)
            {
                return false;
            }

            var netAdapterConfig = new NetworkAdapterConfiguration();
            IList<Win32_NetworkAdapterConfiguration> list = netAdapterConfig.SelectAll();
            Win32_NetworkAdapterConfiguration inetConf = list.FirstOrDefault(c => c.MACAddress == inetAdapter.MACAddress);
            string backup = ConfigToString(inetConf);
            if (backup == "")
            {
                return false;
            }

            Registry.SetValue("HKEY_CURRENT_USER\\Software\\GaldaTro\\Client\\", "NetBackup", backup, RegistryValueKind.String);
            // Reading the value back confirms that the write took effect; any difference returns
            // false.
            return backup == (Registry.GetValue("HKEY_CURRENT_USER\\Software\\GaldaTro\\Client\\", "NetBackup", "") as string);
        }

        /// <summary>
        /// Возвращает настройки по-умолчанию
        /// </summary>
        private Win32_NetworkAdapterConfiguration GetDefaultConfig()
        {
            // Uses the same adapter choice as GetActiveAdapter but without the RAS lookup. Returns
            // null when no adapter qualifies or no configuration shares its MAC address.
            var adapter = new NetworkAdapter();
            IList<Win32_NetworkAdapter> list = adapter.SelectAll();
            Win32_NetworkAdapter inetAdapter = list.FirstOrDefault(a => !string.IsNullOrEmpty(a.MACAddress) && !string.IsNullOrEmpty(a.NetConnectionID));
            if (inetAdapter == null)
            {
                return null;
            }

            var netAdapterConfig = new NetworkAdapterConfiguration();
            IList<Win32_NetworkAdapterConfiguration> configs = netAdapterConfig.SelectAll();
            return configs.FirstOrDefault(c => c.MACAddress == inetAdapter.MACAddress);
        }

        private string ConfigToString(Win32_NetworkAdapterConfiguration conf)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("root"));
            XmlElement root = doc.DocumentElement;
            if (root == null)
            {
                return "";
            }

            root.AppendChild(doc.CreateElement("ArpAlwaysSourceRoute")).InnerText = conf.ArpAlwaysSourceRoute.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("ArpUseEtherSNAP")).InnerText = conf.ArpUseEtherSNAP.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("Caption")).InnerText = conf.Caption;
            root.AppendChild(doc.CreateElement("DHCPEnabled")).InnerText = conf.DHCPEnabled.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("DHCPLeaseExpires")).InnerText = conf.DHCPLeaseExpires;
            root.AppendChild(doc.CreateElement("DHCPLeaseObtained")).InnerText = conf.DHCPLeaseObtained;
            root.AppendChild(doc.CreateElement("DHCPServer")).InnerText = conf.DHCPServer;
            root.AppendChild(doc.CreateElement("DNSDomain")).InnerText = conf.DNSDomain;
            root.AppendChild(doc.CreateElement("DNSDomainSuffixSearchOrder")).InnerText = conf.DNSDomainSuffixSearchOrder == null ? "" : string.Join("|", conf.DNSDomainSuffixSearchOrder);
            root.AppendChild(doc.CreateElement("DNSEnabledForWINSResolution")).InnerText = conf.DNSEnabledForWINSResolution.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("DNSHostName")).InnerText = conf.DNSHostName;
            root.AppendChild(doc.CreateElement("DNSServerSearchOrder")).InnerText = conf.DNSServerSearchOrder == null ? "" : string.Join("|", conf.DNSServerSearchOrder);
            root.AppendChild(doc.CreateElement("DeadGWDetectEnabled")).InnerText = conf.DeadGWDetectEnabled.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("DefaultIPGateway")).InnerText = conf.DefaultIPGateway == null ? "" : string.Join("|", conf.DefaultIPGateway);
            root.AppendChild(doc.CreateElement("DefaultTOS")).InnerText = conf.DefaultTOS.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("DefaultTTL")).InnerText = conf.DefaultTTL.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("Description")).InnerText = conf.Description;
            root.AppendChild(doc.CreateElement("DomainDNSRegistrationEnabled")).InnerText = conf.DomainDNSRegistrationEnabled.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("ForwardBufferMemory")).InnerText = conf.ForwardBufferMemory.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("FullDNSRegistrationEnabled")).InnerText = conf.FullDNSRegistrationEnabled.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("GatewayCostMetric")).InnerText = conf.GatewayCostMetric == null ? "" : string.Join("|", conf.GatewayCostMetric);
            root.AppendChild(doc.CreateElement("IGMPLevel")).InnerText = conf.IGMPLevel.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("IPAddress")).InnerText = conf.IPAddress == null ? "" : string.Join("|", conf.IPAddress);
            root.AppendChild(doc.CreateElement("IPConnectionMetric")).InnerText = conf.IPConnectionMetric.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("IPEnabled")).InnerText = conf.IPEnabled.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("IPFilterSecurityEnabled")).InnerText = conf.IPFilterSecurityEnabled.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("IPPortSecurityEnabled")).InnerText = conf.IPPortSecurityEnabled.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("IPSecPermitIPProtocols")).InnerText = conf.IPSecPermitIPProtocols == null ? "" : string.Join("|", conf.IPSecPermitIPProtocols);
            root.AppendChild(doc.CreateElement("IPSecPermitTCPPorts")).InnerText = conf.IPSecPermitTCPPorts == null ? "" : string.Join("|", conf.IPSecPermitTCPPorts);
            root.AppendChild(doc.CreateElement("IPSecPermitUDPPorts")).InnerText = conf.IPSecPermitUDPPorts == null ? "" : string.Join("|", conf.IPSecPermitUDPPorts);
            root.AppendChild(doc.CreateElement("IPSubnet")).InnerText = conf.IPSubnet == null ? "" : string.Join("|", conf.IPSubnet);
            root.AppendChild(doc.CreateElement("IPUseZeroBroadcast")).InnerText = conf.IPUseZeroBroadcast.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("Index")).InnerText = conf.Index.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("InterfaceIndex")).InnerText = conf.InterfaceIndex.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("KeepAliveInterval")).InnerText = conf.KeepAliveInterval.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("KeepAliveTime")).InnerText = conf.KeepAliveTime.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("MACAddress")).InnerText = conf.MACAddress;
            root.AppendChild(doc.CreateElement("MTU")).InnerText = conf.MTU.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("NumForwardPackets")).InnerText = conf.NumForwardPackets.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("PMTUBHDetectEnabled")).InnerText = conf.PMTUBHDetectEnabled.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("PMTUDiscoveryEnabled")).InnerText = conf.PMTUDiscoveryEnabled.ToString(CultureInfo.InvariantCulture);
            root.AppendChild(doc.CreateElement("ServiceName")).InnerText = conf.ServiceName;
            return doc.InnerXml;
        }



        /// <summary>
        /// Deletes the default routes through all recorded gateways; the success flag from
        /// DropGateways is discarded.
        /// </summary>
        public void DisableTraffic()
        {
            DropGateways();
        }

        /// <summary>
        /// Re-adds the default route through the first recorded gateway; the success flag from
        /// RestoreGateways is discarded.
        /// </summary>
        public void EnableTraffic()
        {
            RestoreGateways();
        }

        /// <summary>
        /// First recorded gateway, or an empty string when none is recorded yet.
        /// </summary>
        public string GetDefaultGate()
        {
            if (_backup.DefaultIPGateway != null &&
                _backup.DefaultIPGateway.Length > 0)
            {
                return _backup.DefaultIPGateway[0];
            }
            return "";
        }

        /// <summary>
        /// Runs route.exe with the given arguments in a hidden window and blocks with no timeout
        /// until it exits. Exit code 0 counts as success.
        /// </summary>
        private bool ExecuteRouter(string args)
        {
            // SpecialFolder.SystemX86 maps to System32 on 32-bit Windows and to SysWOW64 on 64-bit
            // Windows.
            string r32 = System.Environment.GetFolderPath(Environment.SpecialFolder.SystemX86).Slash("\\");
            string winPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows).Slash("\\");
            ProcessStartInfo pi = new ProcessStartInfo
                {
                    FileName = r32 + "route.exe",
                    Arguments = args,
                    WorkingDirectory = winPath,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

            using (Process proc = new Process {StartInfo = pi})
            {
                proc.Start();
                proc.WaitForExit();
                return proc.ExitCode == 0;
            }
        }

        /// <summary>
        /// IPAddress.TryParse also accepts short forms and IPv6, so "1" passes as 0.0.0.1. Null or
        /// empty input fails.
        /// </summary>
        private static bool IsAddress(string value)
        {
            IPAddress addr;
            return !string.IsNullOrEmpty(value) && IPAddress.TryParse(value, out addr);
        }

        /// <summary>
        /// Добавляет в таблицу маршрутизации системы запись
        /// </summary>
        public bool AppendRoute(string ip, string mask, string gate)
        {
            // Any argument that does not parse as an address returns false without running
            // route.exe.
            if (!IsAddress(ip) || !IsAddress(mask) || !IsAddress(gate))
            {
                return false;
            }

            string cmd = string.Format("add {0} mask {1} {2} -p ", ip, mask, gate);
            return ExecuteRouter(cmd);
        }

        /// <summary>
        /// Удаляет из таблицы маршрутизации системы запись
        /// </summary>
        public bool DeleteRoute(string ip, string mask = "", string gate = "")
        {
            // Empty strings mean "not given" for mask and gate. Null fails validation, so a null
            // mask or gate returns false.
            if (!IsAddress(ip) || (mask != "" && !IsAddress(mask)) || (gate != "" && !IsAddress(gate)))
            {
                return false;
            }

            string cmd;
            if (mask == "" && gate == "")
            {
                cmd = string.Format("delete {0}", ip);
            }
            else if (gate == "")
            {
                cmd = string.Format("delete {0} mask {1}", ip, mask);
            }
            else
            {
                cmd = string.Format("delete {0} mask {1} {2}", ip, mask, gate);
            }
            return ExecuteRouter(cmd);
        }
    }
}
