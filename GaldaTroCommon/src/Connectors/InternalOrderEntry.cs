/*
 * Wraps one server-side order (an OrderEntry or a DemoOrderEntry) in a client object that holds
 * its fields, unpacks its VPN settings, runs a connection through RAS (PPTP or L2TP) or OpenVPN,
 * and keeps connection state in the current user's registry. UpdateFrom copies the order's fields
 * and fills Cfg, which BeginConnect then reads for the mode named by ConnectionMode. The
 * connectors' text and error events pass through DoTextEvent and DoErrorEvent into Log and on to
 * the public handlers. Changes to Status and ConnectStatus raise OnStatusChanged and
 * OnOrderChanged. SaveOrderState records which order is connected, and LoadOrderState later
 * reattaches to the running OpenVPN process or dial-up connection, or clears the active marker
 * when it finds neither.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotRas;
using GaldaTro.Common.Types;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using TimeZone = System.TimeZone;

namespace GaldaTro.Common.Connectors
{
    public class InternalOrderEntry
    {
        /// <summary>
        /// Collects "[I]" lines from text events and "[E]" lines from errors; nothing in this class
        /// removes entries.
        /// </summary>
        public readonly List<String> Log = new List<string>(0);

        private InternalStatus _connectStatus;
        public InternalStatus ConnectStatus
        {
            get { return _connectStatus; }
            // Assigning the current value does nothing; only a real change raises OnOrderChanged
            // with OrderChange.Modify.
            set {
                var oldStatus = _connectStatus;
                _connectStatus = value;
                if (oldStatus == _connectStatus) return;
                DoOrderChanged();
            }
        }

        private void DoOrderChanged()
        {
            if (OnOrderChanged != null)
                OnOrderChanged(OrderChange.Modify, this);
        }

        /// <summary>
        /// Compared against "openvpn", "pptp" and "l2tp" throughout; LoadOrderState falls back to
        /// "pptp" when nothing is saved.
        /// </summary>
        public string ConnectionMode = "";

        private OrderStatus _status;
        public OrderStatus Status
        {
            get{
                return _status;
            }
            // Same guard as ConnectStatus: only a real change calls OnStatusChanged, with the old
            // and new values.
            set
            {
                var origStatus = _status;
                _status = value;
                if (origStatus == _status) return;

                OrderStatusChanged(origStatus, _status);
            }
        }

        private void OrderStatusChanged(OrderStatus oldStatus,OrderStatus newStatus)
        {
            if (OnStatusChanged != null) OnStatusChanged(this,oldStatus, newStatus);
        }

        public string Cn = "";
        /// <summary>
        /// Base64 text of a zip archive, taken from OrderEntry.Config and unpacked by Decompress.
        /// </summary>
        private string _config = "";
        public string CountryCodes = "";
        public DateTime TimeStart;
        public DateTime TimeEnd;
        public string Cost = "";
        public string Key = "";
        public string Type = "";
        public string TimeLeft = "";

        public int Duration;
        public int OrderId;

        public OrderConfig Cfg;
        /// <summary>
        /// Reads each zip entry in full in 2048-byte chunks and decodes it with code page 1251. An
        /// entry whose lowercased name starts with "pptp" fills Pptp from its first three non-empty
        /// lines (login, password, host). One starting with "l2tp" fills L2Tp from four lines
        /// (login, key, password, host). A name ending in ".ovpn" keeps the raw bytes. Other
        /// entries are ignored, and a later matching entry overwrites an earlier one.
        /// </summary>
        private OrderConfig Decompress()
        {
            var result = new OrderConfig();
            var packedConfig = Convert.FromBase64String(_config);
            var zip = new ZipInputStream(new System.IO.MemoryStream(packedConfig));
            ZipEntry e;
            while ((e = zip.GetNextEntry()) != null)
            {
                var output = new System.IO.MemoryStream();
                var buffer = new Byte[2048];
                while (true)
                {
                    var read = zip.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                        break;
                    output.Write(buffer, 0, read);
                }
                var bytes = output.ToArray();
                var text = System.Text.Encoding.GetEncoding(1251).GetString(bytes);
                // Blank lines are dropped, so indexes count only non-empty lines; e.g. "login: a",
                // "", "password: b" gives s[1] = "password: b". Too few lines throws.
                var s = text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (e.Name.ToLower().StartsWith("pptp"))
                {
                    // Each line is expected as "name: value"; the value is all that follows the
                    // first ':', so it keeps any ':' it holds and may be empty. A line without ':'
                    // throws.
                    result.Pptp.Login = s[0].Split(new[] { ":" }, 2, StringSplitOptions.None)[1].Trim();
                    result.Pptp.Password = s[1].Split(new[] { ":" }, 2, StringSplitOptions.None)[1].Trim();
                    result.Pptp.Host = s[2].Split(new[] { ":" }, 2, StringSplitOptions.None)[1].Trim();
                }
                if (e.Name.ToLower().StartsWith("l2tp"))
                {
                    result.L2Tp.Login = s[0].Split(new[] { ":" }, 2, StringSplitOptions.None)[1].Trim();
                    result.L2Tp.Key = s[1].Split(new[] { ":" }, 2, StringSplitOptions.None)[1].Trim();
                    result.L2Tp.Password = s[2].Split(new[] { ":" }, 2, StringSplitOptions.None)[1].Trim();
                    result.L2Tp.Host = s[3].Split(new[] { ":" }, 2, StringSplitOptions.None)[1].Trim();
                }
                if (e.Name.ToLower().EndsWith(".ovpn"))
                {
                    result.Ovpn.File = bytes;
                }
                
            }
            return result;
        }

        /// <summary>
        /// Silent update: _status is set directly, and no handler can be attached yet, so no event
        /// reaches anyone during construction.
        /// </summary>
        public InternalOrderEntry(OrderEntry active)
        {
            UpdateFrom(active, true,true);
        }

        public InternalOrderEntry(DemoOrderEntry demo)
        {
            // UpdateFrom(DemoOrderEntry) sets _status only for "active" or "expired", so any other
            // demo status leaves Unknown.
            _status = OrderStatus.Unknown;
            UpdateFrom(demo);
        }

        /// <summary>
        /// Maps the order's status text to OrderStatus, then copies the remaining fields. Without
        /// silent, each step goes through the Status setter, so an order that is already Active and
        /// reports "active" raises two events: Active→Unknown, then Unknown→Active.
        /// </summary>
        public void UpdateFrom(OrderEntry order, bool withConfig, bool silent=false)
        {
            if (silent)
            {
                _status = OrderStatus.Unknown;
                if (order.Status == "active")
                    _status = OrderStatus.Active;

                if (order.Status == "expired")
                    _status = OrderStatus.Expired;
            }else
            {
                Status = OrderStatus.Unknown;
                if (order.Status == "active")
                   Status = OrderStatus.Active;
              
                if (order.Status == "expired")
                    Status = OrderStatus.Expired;
            }
            TimeStart = order.TimeStart;
            Cn = order.Cn;
            _config = order.Config;
            // Cfg is replaced only when a config is present; otherwise the earlier Cfg stays, or
            // stays null on a new object.
            if(!string.IsNullOrEmpty(_config))
                Cfg = Decompress();
            TimeEnd = order.TimeEnd;
            CountryCodes = order.CountryCodes;
            Cost = order.Cost;
            Key = order.Key;
            Duration = order.Duration;
            Type = order.Type;
            OrderId = order.Id;
            TimeLeft = order.TimeLeft;
            // An end time already past forces Expired through the setter, so even a silent update
            // can raise OnStatusChanged.
            if (TimeEnd < DateTime.Now) Status = OrderStatus.Expired;
        }

        /// <summary>
        /// Reuses an existing RasConnector and only swaps its handle; a connector created here gets
        /// no text or error handlers.
        /// </summary>
        public void SetRasEntry(RasConnection conn)
        {
            if (_ras == null) _ras = new RasConnector(this);
            _ras.Handle = conn.Handle;

        }

        /// <summary>
        /// Stores the mode and status under a per-order subkey; the status enum is written as its
        /// name, which LoadOrderState parses back.
        /// </summary>
        public void SaveOrderState()
        {
            
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\GaldaTro\\Client\\" + "\\orders\\" + OrderId, "ConnectionType", ConnectionMode);
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\GaldaTro\\Client\\" + "\\orders\\" + OrderId, "ConnectStatus", ConnectStatus);

            // Only a connected order becomes the active one; the OpenVPN process id is saved so
            // LoadOrderState can find the process again.
            if (ConnectStatus != InternalStatus.Connected) return;
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\GaldaTro\\Client\\", "Active_OrderId", OrderId);
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\GaldaTro\\Client\\", "Active_ConnectionMode",ConnectionMode);
            if (ConnectionMode == "openvpn")
            {
                Registry.SetValue("HKEY_CURRENT_USER\\Software\\GaldaTro\\Client\\", "Active_PID", _ovpn.Process.Id);
            }
        }
        

        /// <summary>
        /// Restores mode and status, defaulting to "pptp" and Disconnected, then reattaches only
        /// when this order is the active one and was not disconnected.
        /// </summary>
        public void LoadOrderState()
        {
            var savedValue =Registry.GetValue("HKEY_CURRENT_USER\\Software\\GaldaTro\\Client\\" + "\\orders\\" + OrderId, "ConnectionType", "pptp") as string;
            ConnectionMode = savedValue ?? "pptp";
            savedValue = Registry.GetValue("HKEY_CURRENT_USER\\Software\\GaldaTro\\Client\\" + "\\orders\\" + OrderId, "ConnectStatus", "Disconnected") as string;
            ConnectStatus = savedValue == null ? InternalStatus.Disconnected : (InternalStatus)Enum.Parse(typeof (InternalStatus), savedValue);
            if (!IsActive)
            {
                ConnectStatus = InternalStatus.Disconnected;
                return;
            }
            switch (ConnectStatus)
            {
                case InternalStatus.Disconnected:
                    return;
     
            }

            if (ConnectionMode == "openvpn")
            {
                if (_ovpn == null)
                    _ovpn = new OpenVpnConnector(this);

                if (_ovpn.Process == null || _ovpn.Process.HasExited)
                {
                    // Reads the PID written by SaveOrderState as a DWORD; 0 is returned when the
                    // value is missing.
                    var pid = (int)Registry.GetValue("HKEY_CURRENT_USER\\Software\\GaldaTro\\Client\\", "Active_PID",0);
                    _ovpn.RestoreProcess(pid);
                    // If the process can't be restored, the process, the status and the active
                    // marker are all cleared.
                    if (_ovpn.Process == null || _ovpn.Process.HasExited)
                    {
                        DoTextEvent(this,"Unable to restore process data by PID");
                        _ovpn.Process = null;
                        ConnectStatus = InternalStatus.Disconnected;
                        IsActive = false;
                    }
                }
            }
            if ((ConnectionMode == "pptp")||(ConnectionMode == "l2tp"))
            {
                // An existing RAS connector is kept as is; only a missing one is looked up among
                // the active connections.
                if (_ras == null)
                {
                    var conn = RasConnection.GetActiveConnections();
                    // A dial-up connection is matched only by the entry name "GaldaTro"; any other
                    // name is treated as no connection.
                    var rasConnection = conn.FirstOrDefault(cn => cn.EntryName == "GaldaTro");
                    if (rasConnection == null)
                    {
                        ConnectStatus = InternalStatus.Disconnected;
                        IsActive = false;
                        return;
                    }
                    SetRasEntry(rasConnection);
                }
            }
        }

        public bool IsActive
        {
            get
            {
                // The marker may be a string (written by the setter with RegistryValueKind.String)
                // or an int (written by SaveOrderState). E.g. "42" or 42 both match OrderId 42. A
                // missing value reads as "0".
                var r =Registry.GetValue("HKEY_CURRENT_USER\\Software\\GaldaTro\\Client\\", "Active_OrderId", "0");
                var value = r as string;
                return value != null ? (int.Parse(value) == OrderId) : (r is int) && ((int)r == OrderId);
            }
            set
            {
                // Writes the marker as a string, then SaveOrderState rewrites it as an int if the
                // order is connected.
                if (value)
                {
                    Registry.SetValue("HKEY_CURRENT_USER\\Software\\GaldaTro\\Client\\", "Active_OrderId", OrderId, RegistryValueKind.String);
                    SaveOrderState();
                }
                else
                {
                    // Clearing deletes the marker only when it exists; a missing client key
                    // returns with nothing changed.
                    var soft =Registry.CurrentUser.OpenSubKey("Software\\GaldaTro\\Client\\", true);
                    if(soft==null)return;
                    if (soft.GetValueNames().Any(v => v == "Active_OrderId"))
                        soft.DeleteValue("Active_OrderId");
                    soft.Close();
                };
            }
        }

        /// <summary>
        /// Sets Connecting first, which raises OnOrderChanged, then builds a fresh connector from
        /// Cfg; Cfg must already be set.
        /// </summary>
        public void BeginConnect(string type)
        {
            ConnectionMode = type;
            ConnectStatus = InternalStatus.Connecting;
            if (ConnectionMode == "openvpn")
            {
                _ovpn = new OpenVpnConnector(this);
                _ovpn.OnTextEvent += DoTextEvent;
                _ovpn.OnErrorEvent += DoErrorEvent;
                _ovpn.Connect(Cfg.Ovpn.File);
                return;
            }
            _ras = new RasConnector(this);
            _ras.OnTextEvent += DoTextEvent;
            _ras.OnErrorEvent += DoErrorEvent;
            if (ConnectionMode == "pptp")
            {
                _ras.Strategy = RasVpnStrategy.PptpOnly;
                _ras.Login = Cfg.Pptp.Login;
                _ras.Password = Cfg.Pptp.Password;
                _ras.ServerName = Cfg.Pptp.Host;
            }
            if (ConnectionMode == "l2tp")
            {
                _ras.Strategy = RasVpnStrategy.L2tpOnly;
                _ras.PreSharedKey = Cfg.L2Tp.Key;
                _ras.Login = Cfg.L2Tp.Login;
                _ras.Password = Cfg.L2Tp.Password;
                _ras.ServerName = Cfg.L2Tp.Host;
            }
            // On failure the connector's Message is shown in a WPF message box; ConnectStatus is
            // not changed here.
            if (!_ras.DoConnect())
                System.Windows.MessageBox.Show(_ras.Message);
        }

        /// <summary>
        /// The inner exception's message, if any, is appended after " : ".
        /// </summary>
        private void DoErrorEvent(object sender, Exception exception)
        {
            Log.Add("[E] " + exception.Message + (exception.InnerException !=null ? " : "+exception.InnerException.Message : "" ));
            if (OnErrorEvent != null) OnErrorEvent(sender, exception);
        }

        private void DoTextEvent(object sender, string message)
        {
            Log.Add("[I] " + message);
            if (OnTextEvent != null) OnTextEvent(sender, message);
        }

        /// <summary>
        /// For PPTP a fresh RasConnector is created when none exists so the disconnect can still
        /// run; OpenVPN and L2TP use the connector made earlier.
        /// </summary>
        public void BeginDisconnect()
        {
            if (ConnectionMode == "openvpn")
            {
                _ovpn.Disconnect();
                return;
            }
            if (ConnectionMode == "pptp")
            {
                if (_ras != null)
                {
                    _ras.DoDisconnect();
                    return;
                }
                _ras = new RasConnector(this);
                _ras.DoDisconnect();
                return;
            }
            if (ConnectionMode == "l2tp")
            {
                _ras.DoDisconnect();
            }
        }

        /// <summary>
        /// Demo times are converted to local time, Cost is fixed at "free", and the PPTP settings
        /// come straight from the demo fields instead of a packed config.
        /// </summary>
        public void UpdateFrom(DemoOrderEntry demo)
        {
            if (demo.Status == "active") _status = OrderStatus.Active;
            if (demo.Status == "expired") _status = OrderStatus.Expired;
            TimeStart = TimeZone.CurrentTimeZone.ToLocalTime(demo.TimeStart);
            TimeEnd = TimeZone.CurrentTimeZone.ToLocalTime(demo.TimeEnd);
            CountryCodes = demo.CountryCode;
            Cost = "free";
            Type = demo.Type;
            OrderId = demo.Id;
            Cfg = new OrderConfig();
            Cfg.Pptp.Login = demo.Login;
            Cfg.Pptp.Password = demo.Password;
            Cfg.Pptp.Host = demo.Server;
            if (TimeEnd < DateTime.Now) Status = OrderStatus.Expired;
        }

        /// <summary>
        /// Public delegate fields, each invoked only after a null check.
        /// </summary>
        public OrderStatusChangedHandler OnStatusChanged;
        public OrderChangedHandler OnOrderChanged;

        #region connectors

        public RasConnector RasConnector;
        public RasConnector _ras;
        private OpenVpnConnector _ovpn;
        public OpenVpnConnector OvpnConnector;

        public ErrorEventHandler OnErrorEvent;
        public TextEventHandler OnTextEvent;

        #endregion
    }
}
