/*
 * Keeps the client's settings and its current order list in static state shared by the whole
 * process. Load fills per-user settings from the current user's registry key and common settings
 * from BaseConf.xml. Save writes the per-user settings back to that registry key. UpdateOrders
 * merges a server order list into the private Orders list and raises a GlobalEvents.OrderChanged
 * event for each add, change or removal. Other members manage the Windows Run entry, a HotRestart
 * window snapshot, the stored gate and the last used order. Until Load runs, readers see the field
 * initializers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml;
using GaldaTro.Common.Connectors;
using GaldaTro.Common.Types;

using Microsoft.Win32;

namespace GaldaTro.Common
{
    public static class Config
    {
        #region Fields

        public static string gate = String.Empty;
        public const string SiteUrl = "http://galdatro.example";
        /// <summary>
        /// Default used until Load finds /configuration/stats/statsUri in BaseConf.xml; BugsUrl is
        /// overridden the same way by /configuration/bugsUri.
        /// </summary>
        public static string StatsUrl = "http://galdatro.example/appstats/";
        public static string BugsUrl = "http://galdatro.example/bugs/";

        /// <summary>
        /// The relative form is for Registry.CurrentUser.OpenSubKey and the full form is for the
        /// static Registry.GetValue/SetValue calls, so both must name the same key.
        /// </summary>
        public const string RegRoot = @"Software\GaldaTro\Client\";
        public const string RegRootFull = @"HKEY_CURRENT_USER\Software\GaldaTro\Client\";

        public static bool CheckForUpdates;

        public static bool AutoReconnect;
        public static bool StartLastUsed;
        public static bool UseGuard;
        /// <summary>
        /// Value name under the Run key that SetAutorun writes or deletes and IsAutorun looks for.
        /// </summary>
        public const string AutoRunKey = "GaldaTro Client";

        public static bool ManualDisconnect;

        public static bool UseAbsoluteGuard;

        public static bool Demo;

        /// <summary>
        /// Public backing fields: assigning them directly skips the guard in the SiteLogin and
        /// SitePassword setters.
        /// </summary>
        public static string _SiteLogin = String.Empty;
        public static string _SitePassword = String.Empty;

        /// <summary>
        /// Returns "" when the client key is missing or has no Gate value.
        /// </summary>
        public static string DefaultGate
        {
            get
            {
                using (RegistryKey rKey = Registry.CurrentUser.OpenSubKey(RegRoot, true))
                {
                    if (rKey == null)
                        return "";
                    return (string) rKey.GetValue("Gate", "");
                }
            }
            set
            {
                // Writes only while the stored Gate is empty and the new value is non-empty. For
                // example, with no Gate stored, setting "A" stores it, and a later "B" is ignored
                // because the getter now returns "A". Nothing is written if the client key does
                // not exist yet, because OpenSubKey does not create it.
                if (DefaultGate == "" && !String.IsNullOrEmpty(value))
                {
                    RegistryKey rKey = Registry.CurrentUser.OpenSubKey(RegRoot, true);
                    if (rKey == null)
                        return;
                    rKey.SetValue("Gate", value, RegistryValueKind.String);
                    rKey.Close();
                }
            }
        }

        public static bool AutoRun
        {
            get { return IsAutorun(); }
            set { SetAutorun(value); }
        }

        public static string SiteLogin
        {
            get { return _SiteLogin; }
            set
            {
                // Once a login is set, assigning "" leaves it unchanged. For example, "bob" then
                // "" stays "bob". A null value passes this check and is stored.
                if (_SiteLogin != "" && value == "")
                    return;
                _SiteLogin = value;
            }
        }

        public static string SitePassword
        {
            get { return _SitePassword; }
            set
            {
                if (_SitePassword != "" && value == "")
                    return;
                _SitePassword = value;
            }
        }
        public static bool SaveLogin;
        /// <summary>
        /// Only UpdateOrders, ClearOrders and the demo overload change this list. ActiveOrders and
        /// ExpiredOrders return new filtered lists that hold the same entry objects.
        /// </summary>
        static readonly List<InternalOrderEntry> Orders = new List<InternalOrderEntry>();
        public static UserIpData IpData;

        public static string UpdateBaseUri = String.Empty;
        public static bool UpdateSystemEnabled;
        public static bool RemoveUntouched;

        public static string TapId = String.Empty;
        public static string TapName = String.Empty;

        public static bool Authorized;
        /// <summary>
        /// The static constructor creates this folder.
        /// </summary>
        public static string LogPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\GaldaTro\Logs\";
        /// <summary>
        /// Load clears this list and refills it from /configuration/net/ping/uri.
        /// </summary>
        public static List<string> PingServers = new List<string>(0);
        public static InternalOrderEntry ActiveOrder;
        public static int UpdateDelta = 10;

        /// <summary>
        /// Load replaces this from /configuration/net/xmlrpcTimeout and turns values of zero or
        /// below back into 5000.
        /// </summary>
        public static int XmlRpcTimeout = 5000;

        /// <summary>
        /// Load clears this list whenever BaseConf.xml has a root element. If the file has no
        /// /configuration/net/dns/ip nodes, the list ends up empty and this default is lost.
        /// </summary>
        public static List<string> DnsServers = new List<string>(new[] { "8.8.8.8" });

        public static string TextLogon = String.Empty;
        public static string TextTop = String.Empty;

        public static string TextDemo = String.Empty; 
        #endregion

        public static List<InternalOrderEntry> ActiveOrders
        {
            get { return Orders.Where(o => o.Status == OrderStatus.Active).ToList(); }
        }

        public static List<InternalOrderEntry> ExpiredOrders
        {
            get { return Orders.Where(o => o.Status == OrderStatus.Expired).ToList(); }
        }

        public static bool HotRestart
        {
            get
            {
                // The snapshot exists once the setter has written the HotRestart subkey.
                using (RegistryKey rkeyHr = Registry.CurrentUser.OpenSubKey(RegRoot + "HotRestart"))
                    return rkeyHr != null;
            }
            set
            {
                // Setting true records the main window's type name, whether it is visible and
                // Authorized. With no main window, CurrentWindow is "" and WindowVisible is
                // "True". Nothing is written if the client key is missing.
                if (value)
                {
                    RegistryKey rkey = Registry.CurrentUser.OpenSubKey(RegRoot, true);
                    if (rkey == null)
                        return;
                    RegistryKey rkeyHr = rkey.CreateSubKey("HotRestart");
                    if (rkeyHr == null)
                        return;
                    // Application.Current is dereferenced, so this needs a running WPF
                    // application.
                    rkeyHr.SetValue("CurrentWindow", (Application.Current.MainWindow != null) ? Application.Current.MainWindow.GetType().ToString() : "");
                    rkeyHr.SetValue("WindowVisible", (Application.Current.MainWindow == null) ? "True" : ((Application.Current.MainWindow.Visibility == Visibility.Visible) ? "True" : "False"));
                    rkeyHr.SetValue("Authorized", Authorized);
                    rkeyHr.Close();
                    rkey.Close();
                    return;
                }
                // Setting false removes the snapshot. The false argument keeps DeleteSubKey from
                // throwing when there is no snapshot to delete.
                RegistryKey mKey = Registry.CurrentUser.OpenSubKey(RegRoot, true);
                if (mKey == null)
                    return;
                mKey.DeleteSubKey("HotRestart", false);
                mKey.Close();
            }
        }

        /// <summary>
        /// Runs before any Config member is first used. CreateDirectory also creates missing parent
        /// folders of LogPath.
        /// </summary>
        static Config()
        {
            if(!System.IO.Directory.Exists(LogPath))
                System.IO.Directory.CreateDirectory(LogPath);
        }

        /// <summary>
        /// The local flag reloads per-user values from the registry and the common flag reloads
        /// BaseConf.xml. The two are independent, and "Configuration loaded" is logged either way.
        /// </summary>
        public static void Load(bool local, bool common, string root = null)
        {
            if (local)
            {
                // Registry.GetValue returns null when the whole key is missing, so SafeStr's
                // default covers that case and GetValue's default covers a missing value. The
                // SiteLogin guard keeps a stored "" from clearing a login that is already set.
                SiteLogin = SafeStr(Registry.GetValue(RegRootFull, "SiteLogin", ""), "");
                SitePassword = SafeStr(Registry.GetValue(RegRootFull, "SitePassword", ""), "");
                // CheckForUpdates becomes true when the key is missing and false when only the
                // value is missing; UseGuard is the reverse. Boolean.Parse throws on any text
                // other than True or False, in any case.
                CheckForUpdates = Boolean.Parse(SafeStr(Registry.GetValue(RegRootFull, "CheckForUpdates", "False"), "True"));
                SaveLogin = Boolean.Parse(SafeStr(Registry.GetValue(RegRootFull, "SaveLogin", "False"), "False"));
                AutoReconnect = Boolean.Parse(SafeStr(Registry.GetValue(RegRootFull, "AutoReconnect", "False"), "False"));
                StartLastUsed = Boolean.Parse(SafeStr(Registry.GetValue(RegRootFull, "StartLastUsed", "False"), "False"));
                UseGuard = Boolean.Parse(SafeStr(Registry.GetValue(RegRootFull, "UseGuard", "True"), "False"));
            }
            if (common)
            {
                // Uses the executing assembly's folder when root is null or whitespace. The file
                // name is appended with a backslash.
                string configPath = ((String.IsNullOrWhiteSpace(root))
                    ? System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                    : root) + @"\BaseConf.xml";
                // Without the file, all common settings and CommonConfigLoaded keep their current
                // values.
                if (System.IO.File.Exists(configPath))
                {
                    XmlDocument xml = new XmlDocument();
                    // With no resolver, the XmlDocument does not fetch external DTDs or entities
                    // while loading.
                    xml.XmlResolver = null;
                    xml.Load(configPath);
                    if (xml.DocumentElement != null)
                    {
                        // Each node is optional, and a missing node leaves the current value in
                        // place.
                        XmlNode uriNode = xml.SelectSingleNode("/configuration/bugsUri");
                        if (uriNode != null)
                        {
                            BugsUrl = uriNode.InnerText;
                            Logger.Log.Info("Bugs server uri: " + BugsUrl);
                        }

                        XmlNode statsUrlNode = xml.SelectSingleNode("/configuration/stats/statsUri");
                        if (statsUrlNode != null)
                        {
                            StatsUrl = statsUrlNode.InnerText;
                            Logger.Log.Info("Stats server uri: " + StatsUrl);
                        }

                        XmlNode updateNode = xml.SelectSingleNode("/configuration/update/baseUri");
                        if (updateNode != null)
                        {
                            UpdateBaseUri = updateNode.InnerText;
                            Logger.Log.Info("Update server uri: " + UpdateBaseUri);
                        }
                        XmlNode updateDelta = xml.SelectSingleNode("/configuration/update/delta");
                        if (updateDelta != null)
                        {
                            // int.Parse and bool.Parse throw on malformed text. Load then stops
                            // partway: later settings are not read and CommonConfigLoaded is not
                            // set.
                            UpdateDelta = int.Parse(updateDelta.InnerText);
                            Logger.Log.Info("Update delta: " + UpdateDelta);
                        }

                        XmlNode updateEnabled = xml.SelectSingleNode("/configuration/update/enabled");
                        if (updateEnabled != null)
                        {
                            UpdateSystemEnabled = bool.Parse(updateEnabled.InnerText);
                            Logger.Log.Info("Update system enabled: " + UpdateSystemEnabled);
                        }

                        XmlNode updateRemove = xml.SelectSingleNode("/configuration/update/remove");
                        if (updateRemove != null)
                        {
                            RemoveUntouched = bool.Parse(updateRemove.InnerText);
                            Logger.Log.Info("Remove untouched files: " + RemoveUntouched);
                        }

                        XmlNode tapNode = xml.SelectSingleNode("/configuration/tap/id");
                        if (tapNode != null)
                        {
                            TapId = tapNode.InnerText;
                            Logger.Log.Info("Driver ID loaded: " + TapId);
                        }
                        XmlNode tapNameNode = xml.SelectSingleNode("/configuration/tap/name");
                        if (tapNameNode != null)
                        {
                            TapName = tapNameNode.InnerText;
                            Logger.Log.Info("Driver interface name: " + TapName);
                        }
                        XmlNode textLogonNode = xml.SelectSingleNode("/configuration/text/logon");
                        // These texts are taken only when the node's first child is a CDATA
                        // section, so plain text content is ignored.
                        if (textLogonNode != null && textLogonNode.FirstChild != null && textLogonNode.FirstChild is XmlCDataSection)
                        {
                            TextLogon = textLogonNode.FirstChild.Value;
                        }
                        XmlNode textTopNode = xml.SelectSingleNode("/configuration/text/top");
                        if (textTopNode != null && textTopNode.FirstChild != null && textTopNode.FirstChild is XmlCDataSection)
                        {
                            TextTop = textTopNode.FirstChild.Value;
                        }
                        XmlNode textDemoNode = xml.SelectSingleNode("/configuration/text/demo");
                        if (textDemoNode != null && textDemoNode.FirstChild != null && textDemoNode.FirstChild is XmlCDataSection)
                        {
                            TextDemo = textDemoNode.FirstChild.Value;
                        }
                        PingServers.Clear();
                        XmlNodeList pingsList = xml.SelectNodes("/configuration/net/ping/uri");
                        if(pingsList != null)
                        foreach (XmlNode xmlNode in pingsList)
                        {
                            PingServers.Add(xmlNode.InnerText);
                        }

                        DnsServers.Clear();
                        XmlNodeList dnsList = xml.SelectNodes("/configuration/net/dns/ip");
                        if(dnsList != null)
                        foreach (XmlNode xmlNode in dnsList)
                        {
                            DnsServers.Add(xmlNode.InnerText);
                        }

                        XmlNode xmlrpcTimeoutNode = xml.SelectSingleNode("/configuration/net/xmlrpcTimeout");
                        if (xmlrpcTimeoutNode != null)
                        {
                            XmlRpcTimeout = int.Parse(xmlrpcTimeoutNode.InnerText);
                            // For example, "0" or "-100" becomes 5000; "3000" is kept.
                            if (XmlRpcTimeout <= 0) XmlRpcTimeout = 5000;
                            Logger.Log.Info("XmlRpc Timeout: " + XmlRpcTimeout);
                        }
                        // Set only when the file exists, has a root element and every value
                        // parsed.
                        CommonConfigLoaded = true;
                    }
                }
            }

            Logger.Log.Info("Configuration loaded");
        }

        /// <summary>
        /// Writes only the per-user settings; Gate and LastUsedOrder are stored by their own
        /// members. Registry.SetValue creates the key if needed. Booleans are written as invariant
        /// "True"/"False", which Load's Boolean.Parse reads back.
        /// </summary>
        public static void Save()
        {
            // When SaveLogin is false, empty strings overwrite any stored login and password.
            Registry.SetValue(RegRootFull, "SiteLogin", SaveLogin ? SiteLogin : "");
            Registry.SetValue(RegRootFull, "SitePassword", SaveLogin ? SitePassword : "");
            Registry.SetValue(RegRootFull, "SaveLogin", SaveLogin.ToString(CultureInfo.InvariantCulture));
            Registry.SetValue(RegRootFull, "CheckForUpdates", CheckForUpdates.ToString(CultureInfo.InvariantCulture));
            Registry.SetValue(RegRootFull, "AutoReconnect", AutoReconnect.ToString(CultureInfo.InvariantCulture));
            Registry.SetValue(RegRootFull, "StartLastUsed", StartLastUsed.ToString(CultureInfo.InvariantCulture));
            Registry.SetValue(RegRootFull, "UseGuard", UseGuard.ToString(CultureInfo.InvariantCulture));
        }

        static string SafeStr(object obj, string def)
        {
            return obj == null ? def : obj.ToString();
        }

        /// <summary>
        /// Merges the server list into Orders. The first loop runs backwards so RemoveAt does not
        /// skip the next entry, and each Remove event is raised while the entry is still in the
        /// list. Each incoming order then updates its matching entry or is added as a new entry
        /// with an Add event. If two incoming orders share an Id, the second updates the entry the
        /// first one created.
        /// </summary>
        public static void UpdateOrders(List<OrderEntry> orders, bool withConfig)
        {
            for (int i = Orders.Count - 1; i >= 0; i--)
            {
                if (!orders.Any(o => o.Id == Orders[i].OrderId))
                {
                    GlobalEvents.OrderChanged(OrderChange.Remove, Orders[i]);
                    Orders.RemoveAt(i);
                }
            }
            foreach (OrderEntry order in orders)
            {
                InternalOrderEntry exOrder = Orders.FirstOrDefault(o => o.OrderId == order.Id);
                if (exOrder != null)
                {
                    // The status is compared before UpdateFrom runs. For example, Active to
                    // Expired raises Update, while an order that stays Active raises Modify.
                    if (exOrder.Status == order.GetStatus())
                    {
                        exOrder.UpdateFrom(order, withConfig, false);
                        GlobalEvents.OrderChanged(OrderChange.Modify, exOrder);
                    }
                    else
                    {
                        exOrder.UpdateFrom(order, withConfig, false);
                        GlobalEvents.OrderChanged(OrderChange.Update, exOrder);
                    }
                }
                else
                {
                    InternalOrderEntry intOrder = new InternalOrderEntry(order);
                    Orders.Add(intOrder);
                    GlobalEvents.OrderChanged(OrderChange.Add, intOrder);
                }
            }
        }

        /// <summary>
        /// The demo path uses only the first entry. The status argument is applied only when the
        /// list is empty, and no OrderChanged events are raised.
        /// </summary>
        public static void UpdateOrders(DemoOrderEntry order, InternalStatus status)
        {
            if(Orders.Count < 1)
                Orders.Add(new InternalOrderEntry(order){ConnectStatus  = status});
            else
            {
                Orders[0].UpdateFrom(order);
            }
        }

        /// <summary>
        /// Unlike UpdateOrders, this raises no Remove events.
        /// </summary>
        public static void ClearOrders()
        {
            Orders.Clear();
        }

        /// <summary>
        /// Accepts either a string or an int value, since SetLastUsedOrder writes the raw OrderId.
        /// A missing value gives "-1" and a missing key gives null, and both return -1. A
        /// non-numeric string makes int.Parse throw.
        /// </summary>
        public static int GetLastUsedOrder()
        {
            object orderS = Registry.GetValue(RegRootFull, "LastUsedOrder", "-1");
            if (orderS is string)
            {
                return int.Parse((string)orderS);
            }
            if (orderS is int)
            {
                return (int)orderS;
            }
            return -1;
        }

        /// <summary>
        /// CreateSubKey opens the Run key with write access, or creates it. Enabling stores the
        /// entry assembly's path. Disabling tolerates a missing value because of the false
        /// argument. Returns false, after logging, if writing fails.
        /// </summary>
        public static bool SetAutorun(bool autorun)
        {
            var process = Assembly.GetEntryAssembly().Location;
            var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run\");
            if (key == null)
                return false;
            try
            {
                if (autorun)
                    key.SetValue(AutoRunKey, process);
                else
                    key.DeleteValue(AutoRunKey, false);
            }
            catch (Exception e)
            {
                Logger.Log.Error(e.Message, e);
                return false;
            }
            finally
            {
                key.Close();
            }
            return true;
        }

        public static bool IsAutorun()
        {
            // Only checks that the value name exists, not that it points at this executable.
            var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run\");
            if (key == null)
                return false;
            try
            {
                return key.GetValueNames().Any(n => n == AutoRunKey);
            }
            catch (Exception e)
            {
                Logger.Log.Error(e.Message, e);
                return false;
            }
            finally
            {
                key.Close();
            }
        }

        public static void SetLastUsedOrder(InternalOrderEntry order)
        {
            Registry.SetValue(RegRootFull, "LastUsedOrder", order.OrderId);
        }

        public static bool CommonConfigLoaded;
        /// <summary>
        /// Splits on spaces and replaces each code with the Name of the first server in IpData
        /// whose Code matches it, ignoring case and surrounding spaces. Unknown codes stay as they
        /// are. For example, "us  de" with servers US and DE named "USA" and "Germany" gives "USA →
        /// Germany". IpData must be set whenever codes is non-empty.
        /// </summary>
        public static string ExpandCountries(string codes)
        {
            if (String.IsNullOrEmpty(codes))
                return "";
            String[] cs = codes.Split(new[]{" "}, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < cs.Length; i++)
            {
                foreach (ServerData serverEntry in IpData.Servers)
                {
                    if (serverEntry.Code.Trim().ToLower() == cs[i].Trim().ToLower())
                    {
                        cs[i] = serverEntry.Name;
                        break;
                    }
                }
            }
            return String.Join(" → ", cs);
        }

        /// <summary>
        /// Maps the three raw type strings to display labels. Any other value, including null, is
        /// returned unchanged through the default branch.
        /// </summary>
        public static string FixOrderType(string type)
        {
            switch (type)
            {
                case "standart":
                    return "Standart";
                case "cascade2":
                    return "Double";
                case "cascade3":
                    return "Triple";
                default:
                    return type;
            }
        }
    }
}
