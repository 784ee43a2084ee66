// Stand-in for DotRas, the .NET wrapper of Windows Remote Access Service (RAS), through which
// RasConnector dials PPTP and L2TP. RAS is a service of the operating system and is not rebuilt:
// this plain stand-in keeps phone books, devices and active connections in memory, and a dial walks
// through the connection states and registers a connection, so that the project's code runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace DotRas
{
    public enum RasVpnStrategy
    {
        PptpOnly,
        L2tpOnly,
        L2tpFirst
    }

    public enum RasPhoneBookType
    {
        AllUsers,
        User
    }

    public enum RasEntryType
    {
        Vpn
    }

    public enum RasFramingProtocol
    {
        Ppp
    }

    public enum RasEncryptionType
    {
        Require
    }

    public enum RasPreSharedKey
    {
        Client
    }

    public enum RasProjectionType
    {
        IP
    }

    public enum RasConnectionState
    {
        OpenPort,
        PortOpened,
        ConnectDevice,
        DeviceConnected,
        AllDevicesConnected,
        Authenticate,
        AuthNotify,
        AuthRetry,
        AuthCallback,
        AuthChangePassword,
        AuthProject,
        AuthLinkSpeed,
        AuthAck,
        RetryAuthentication,
        Authenticated,
        PrepareForCallback,
        WaitForModemReset,
        WaitForCallback,
        Projected,
        StartAuthentication,
        CallbackComplete,
        LogOnNetwork,
        SubEntryConnected,
        SubEntryDisconnected,
        Interactive,
        CallbackSetByCaller,
        PasswordExpired,
        InvokeEapUI,
        PostCallbackAuthentication,
        Connected,
        Disconnected
    }

    /// <summary>
    /// The handle of one dial and of the connection it makes; hanging up closes it.
    /// </summary>
    public class RasHandle
    {
        public bool IsClosed { get; private set; }

        /// <summary>
        /// Every handle here is made by a dial, so none is invalid.
        /// </summary>
        public bool IsInvalid
        {
            get { return false; }
        }

        internal void Close()
        {
            IsClosed = true;
        }
    }

    public class RasDevice
    {
        private static readonly List<RasDevice> Devices = new List<RasDevice>();

        private RasDevice(string name, string deviceType)
        {
            Name = name;
            DeviceType = deviceType;
        }

        public string Name { get; private set; }
        public string DeviceType { get; private set; }

        public static RasDevice Create(string name, string deviceType)
        {
            var device = new RasDevice(name, deviceType);
            lock (Devices)
                Devices.Add(device);
            return device;
        }

        /// <summary>
        /// Only devices made with Create are found here. DotRas searches the RAS devices the system
        /// has.
        /// </summary>
        public static RasDevice GetDeviceByName(string name, string deviceType, bool exactMatchOnly)
        {
            lock (Devices)
                return Devices.FirstOrDefault(d => string.Equals(d.DeviceType, deviceType, StringComparison.OrdinalIgnoreCase) &&
                    (exactMatchOnly ? d.Name == name : d.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0));
        }
    }

    public class RasNetworkProtocols
    {
        public bool IP { get; set; }
    }

    public class RasEntryOptions
    {
        public bool SecureClientForMSNet { get; set; }
        public bool RequireEncryptedPassword { get; set; }
        public bool RequireMSChap2 { get; set; }
        public bool UsePreSharedKey { get; set; }
        public bool DoNotNegotiateMultilink { get; set; }
        public bool Internet { get; set; }
        public bool RemoteDefaultGateway { get; set; }
        public bool ReconnectIfDropped { get; set; }
    }

    public class RasEntry
    {
        internal RasEntryCollection Owner;
        internal string PreSharedKey;

        public RasEntry(string name)
        {
            Name = name;
            NetworkProtocols = new RasNetworkProtocols();
            Options = new RasEntryOptions();
        }

        public string Name { get; private set; }
        public RasDevice Device { get; set; }
        public RasEntryType EntryType { get; set; }
        public RasVpnStrategy VpnStrategy { get; set; }
        public RasFramingProtocol FramingProtocol { get; set; }
        public RasEncryptionType EncryptionType { get; set; }
        public string PhoneNumber { get; set; }
        public IPAddress DnsAddress { get; set; }
        public RasNetworkProtocols NetworkProtocols { get; private set; }
        public RasEntryOptions Options { get; private set; }

        public bool UpdateCredentials(RasPreSharedKey key, string value)
        {
            PreSharedKey = value;
            return true;
        }

        /// <summary>
        /// Saves the entry into its phone book; it must have been added to one.
        /// </summary>
        public bool Update()
        {
            if (Owner == null)
                throw new InvalidOperationException("The entry " + Name + " does not belong to a phone book.");
            return true;
        }
    }

    public class RasEntryCollection
    {
        private readonly List<RasEntry> _entries = new List<RasEntry>();

        public RasEntry this[string name]
        {
            get
            {
                lock (_entries)
                    return _entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        public RasEntry this[int index]
        {
            get
            {
                lock (_entries)
                    return _entries[index];
            }
        }

        public int Count
        {
            get
            {
                lock (_entries)
                    return _entries.Count;
            }
        }

        public bool Contains(string name)
        {
            return this[name] != null;
        }

        public void Add(RasEntry entry)
        {
            lock (_entries)
            {
                if (_entries.Any(e => string.Equals(e.Name, entry.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException("The phone book already holds an entry named " + entry.Name);
                entry.Owner = this;
                _entries.Add(entry);
            }
        }
    }

    /// <summary>
    /// A phone book: its entries live on between instances opened on the same path.
    /// </summary>
    public class RasPhoneBook : IDisposable
    {
        private static readonly Dictionary<string, RasEntryCollection> Books = new Dictionary<string, RasEntryCollection>(StringComparer.OrdinalIgnoreCase);

        public RasEntryCollection Entries { get; private set; }

        /// <summary>
        /// The environment variables are left unexpanded here. DotRas returns the full path on
        /// disk.
        /// </summary>
        public static string GetPhoneBookPath(RasPhoneBookType phoneBookType)
        {
            return phoneBookType == RasPhoneBookType.AllUsers
                ? @"%ProgramData%\Microsoft\Network\Connections\Pbk\rasphone.pbk"
                : @"%AppData%\Microsoft\Network\Connections\Pbk\rasphone.pbk";
        }

        public void Open()
        {
            Open(GetPhoneBookPath(RasPhoneBookType.AllUsers));
        }

        public void Open(string phoneBookPath)
        {
            Entries = Book(phoneBookPath);
        }

        public void Dispose()
        {
            Entries = null;
        }

        internal static RasEntryCollection Book(string phoneBookPath)
        {
            lock (Books)
            {
                RasEntryCollection entries;
                if (!Books.TryGetValue(phoneBookPath ?? "", out entries))
                    Books[phoneBookPath ?? ""] = entries = new RasEntryCollection();
                return entries;
            }
        }
    }

    public class RasIPInfo
    {
    }

    public class RasConnectionEventArgs : EventArgs
    {
        public RasConnectionEventArgs(RasConnection connection)
        {
            Connection = connection;
        }

        public RasConnection Connection { get; private set; }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public RasConnectionState State { get; internal set; }
        public int ErrorCode { get; internal set; }
        public int ExtendedErrorCode { get; internal set; }
        public string ErrorMessage { get; internal set; }
    }

    public class DialCompletedEventArgs : EventArgs
    {
        public bool TimedOut { get; internal set; }
        public bool Connected { get; internal set; }
        public RasHandle Handle { get; internal set; }
    }

    public class RasConnection
    {
        private static readonly List<RasConnection> Active = new List<RasConnection>();

        private RasConnection(string entryName, string phoneBookPath, RasHandle handle)
        {
            EntryName = entryName;
            PhoneBookPath = phoneBookPath;
            Handle = handle;
        }

        public string EntryName { get; private set; }
        public string PhoneBookPath { get; private set; }
        public RasHandle Handle { get; private set; }

        internal static RasConnection Register(string entryName, string phoneBookPath, RasHandle handle)
        {
            var connection = new RasConnection(entryName, phoneBookPath, handle);
            lock (Active)
                Active.Add(connection);
            return connection;
        }

        public static RasConnection[] GetActiveConnections()
        {
            lock (Active)
                return Active.ToArray();
        }

        public static RasConnection GetActiveConnectionByHandle(RasHandle handle)
        {
            return GetActiveConnections().FirstOrDefault(c => c.Handle == handle);
        }

        public static RasConnection GetActiveConnectionByName(string entryName, string phoneBookPath)
        {
            return GetActiveConnections().FirstOrDefault(c => c.EntryName == entryName &&
                string.Equals(c.PhoneBookPath, phoneBookPath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Always an empty RasIPInfo here, whatever type is asked. DotRas fills it with the
        /// connection's projected addresses.
        /// </summary>
        public object GetProjectionInfo(RasProjectionType projectionType)
        {
            return new RasIPInfo();
        }

        /// <summary>
        /// Ends the connection: its handle closes and the watchers are told.
        /// </summary>
        public void HangUp()
        {
            lock (Active)
            {
                if (!Active.Remove(this))
                    throw new InvalidOperationException("The connection " + EntryName + " is not active.");
            }
            Handle.Close();
            RasConnectionWatcher.Raise(this, false);
        }
    }

    /// <summary>
    /// Without a Handle it hears every connection connect and disconnect; with one, only that
    /// connection's disconnect.
    /// </summary>
    public class RasConnectionWatcher
    {
        private static readonly List<RasConnectionWatcher> Watchers = new List<RasConnectionWatcher>();

        public event EventHandler<RasConnectionEventArgs> Connected;
        public event EventHandler<RasConnectionEventArgs> Disconnected;

        public RasHandle Handle { get; set; }

        public bool EnableRaisingEvents
        {
            get
            {
                lock (Watchers)
                    return Watchers.Contains(this);
            }
            set
            {
                lock (Watchers)
                {
                    Watchers.Remove(this);
                    if (value)
                        Watchers.Add(this);
                }
            }
        }

        internal static void Raise(RasConnection connection, bool connected)
        {
            RasConnectionWatcher[] watchers;
            lock (Watchers)
                watchers = Watchers.ToArray();
            var args = new RasConnectionEventArgs(connection);
            foreach (RasConnectionWatcher watcher in watchers)
            {
                EventHandler<RasConnectionEventArgs> handler = connected ? watcher.Connected : watcher.Disconnected;
                bool watches = watcher.Handle == null || (!connected && watcher.Handle == connection.Handle);
                if (watches && handler != null)
                    handler(watcher, args);
            }
        }
    }

    public class RasDialer
    {
        private static readonly RasConnectionState[] DialStates =
        {
            RasConnectionState.OpenPort, RasConnectionState.PortOpened, RasConnectionState.ConnectDevice,
            RasConnectionState.DeviceConnected, RasConnectionState.AllDevicesConnected, RasConnectionState.Authenticate,
            RasConnectionState.Authenticated, RasConnectionState.Connected
        };

        private const int StateTime = 50;

        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        public string EntryName { get; set; }
        public NetworkCredential Credentials { get; set; }
        public string PhoneBookPath { get; set; }

        /// <summary>
        /// Returns the dial's handle at once; the states, the completion and the new connection are
        /// reported from another thread.
        /// </summary>
        public RasHandle DialAsync()
        {
            var handle = new RasHandle();
            string entryName = EntryName;
            string phoneBookPath = PhoneBookPath;
            new Thread(() => Dial(entryName, phoneBookPath, handle)) { IsBackground = true }.Start();
            return handle;
        }

        /// <summary>
        /// Neither the entry nor the credentials are checked here, and every dial connects. In
        /// DotRas a dial can fail and report the error in its events.
        /// </summary>
        private void Dial(string entryName, string phoneBookPath, RasHandle handle)
        {
            // Like a real dial, this takes a while: the caller has its handle before anything is told.
            Thread.Sleep(StateTime);
            foreach (RasConnectionState state in DialStates)
            {
                OnStateChanged(new StateChangedEventArgs { State = state });
                Thread.Sleep(StateTime);
            }
            RasConnection connection = RasConnection.Register(entryName, phoneBookPath, handle);
            OnDialCompleted(new DialCompletedEventArgs { Connected = true, Handle = handle });
            RasConnectionWatcher.Raise(connection, true);
        }

        private void OnStateChanged(StateChangedEventArgs args)
        {
            EventHandler<StateChangedEventArgs> handler = StateChanged;
            if (handler != null)
                handler(this, args);
        }

        private void OnDialCompleted(DialCompletedEventArgs args)
        {
            EventHandler<DialCompletedEventArgs> handler = DialCompleted;
            if (handler != null)
                handler(this, args);
        }
    }
}
