/*
 * Sets up and tears down a DotRas VPN connection for one order. DoConnect writes or rewrites the
 * "GaldaTro" phone-book entry from the resolved server address, Strategy and key, then starts an
 * asynchronous dial. The outcome comes back through the dialer's StateChanged and DialCompleted
 * events and the connection watcher's Connected and Disconnected events. Status changes are
 * published through Order.ConnectStatus and GlobalEvents, and errors go to OnErrorEvent and into a
 * background report. ServerName must be set before DoConnect, since the dial target is the first
 * address it resolved.
 */
using System;
using System.Net;
using System.Threading;
using DotRas;
using GaldaTro.Common.Types;
using System.Linq;

namespace GaldaTro.Common.Connectors
{
	public class RasConnector
	{
		/// <summary>
		/// VPN strategy copied into the entry on each DoConnect; L2tpOnly and L2tpFirst also turn
		/// on the pre-shared key.
		/// </summary>
		public RasVpnStrategy Strategy;
		/// <summary>
		/// Order whose ConnectStatus this connector updates and which is passed with every
		/// GlobalEvents notification it raises.
		/// </summary>
		public InternalOrderEntry Order;

		/// <summary>
		/// Optional listeners; the Do*Event helpers check for null, so none need be attached.
		/// </summary>
		public TextEventHandler OnTextEvent;
		public ErrorEventHandler OnErrorEvent;

		public string ServerName
		{
			set
			{
				// Null or empty names are ignored, keeping the previously resolved addresses;
				// otherwise resolution happens right away on assignment, not at connect time.
				if (String.IsNullOrEmpty(value))
					return;
				_servers = Router.Default.ResolveHost(value);
			}
		}

		/// <summary>
		/// Login and Password become the dial credentials; PreSharedKey is applied only for the
		/// L2TP strategies.
		/// </summary>
		public string Login = "";
		public string Password = "";
		/// <summary>
		/// Holds the text of the last DoConnect failure for callers to show.
		/// </summary>
		public string Message = "";
		/// <summary>
		/// Starts empty, so DoConnect fails with the resolve error until ServerName has been set; a
		/// null result from resolution is reported as a DNS failure instead.
		/// </summary>
		private IPAddress[] _servers = new IPAddress[0];
		public String PreSharedKey = "";


		/// <summary>
		/// Watcher and dialer live as long as the connector and are wired once in the constructor.
		/// </summary>
		private readonly RasConnectionWatcher _watcher = new RasConnectionWatcher();
		private readonly RasDialer _rd = new RasDialer();

		public RasConnector(InternalOrderEntry order)
		{
			Order = order;

			_watcher.Disconnected += WatcherOnDisconnected;
			_watcher.Connected += WatcherOnConnected;
			// Watcher events are enabled at once, but its handlers ignore connections whose entry
			// name differs from the dialer's EntryName, which DoConnect sets.
			_watcher.EnableRaisingEvents = true;

			_rd.DialCompleted += DoDialCompleted;
			_rd.StateChanged += DoStateChanged;
		}

		private void WatcherOnConnected(object sender, RasConnectionEventArgs args)
		{
			DoTextEvent("Ras-connected-watcher: connected "+args.Connection.EntryName);

			// Events for other RAS connections are logged above and then ignored.
			if (args.Connection.EntryName != _rd.EntryName)
				return;

			// Both this handler and DoDialCompleted can set _connected and raise
			// GlobalEvents.Connected for the same dial.
			_connected = true;
			GlobalEvents.Connected(this, Order);
		}

		private void WatcherOnDisconnected(object sender, RasConnectionEventArgs args)
		{
			DoTextEvent("Ras-connected-watcher: disconnected " + args.Connection.EntryName);

			if (args.Connection.EntryName != _rd.EntryName)
				return;

			_connected = false;

			GlobalEvents.Disconnected(this, Order);
		}

		/// <summary>
		/// Handle from the last DialAsync or assigned through Handle; DoDisconnect prefers it over
		/// a lookup by entry name.
		/// </summary>
		private RasHandle _handle;
		private bool _connected;

		public RasHandle Handle
		{
			get { return _handle; }
			set
			{
				// Lets a caller attach an existing connection: the connected flag follows whether
				// the handle is closed, and the watcher is retargeted to it.
				_handle = value;
				_connected = !_handle.IsClosed;
				_watcher.Handle = _handle;
			}
		}

		//Using Background worker
		public void Connect(System.ComponentModel.BackgroundWorker worker, System.ComponentModel.DoWorkEventArgs e)
		{
			// Adapts DoConnect to the BackgroundWorker DoWork signature; its boolean result is not
			// stored in e.
			DoConnect();
		}

		/// <summary>
		/// Returns true once dialing has started, not when connected; the final outcome arrives
		/// through DoStateChanged, DoDialCompleted and the watcher. Any exception while preparing
		/// the entry or starting the dial is caught, sets the order back to Disconnected, stores
		/// the text in Message and returns false.
		/// </summary>
		public bool DoConnect()
		{
			DoTextEvent("Starting connection");
			Order.ConnectStatus = InternalStatus.Connecting;
			GlobalEvents.Connecting(this, Order);
			try
			{
				// Both checks throw into the catch below, so a missing address ends as a false
				// return with Message set.
				if (_servers == null)
					throw new Exception("Error connecting to DNS server");
				if (_servers.Length == 0)
					throw new Exception("Error resolve server address");

				using (var phoneBook = new RasPhoneBook())
				{
					phoneBook.Open();

					DoTextEvent("Phonebook open");


					var newEntry = false;
					RasEntry entry;

					// An existing entry is reused and every setting below is rewritten on it, so
					// changes to Strategy, server or key take effect on the next connect.
					if (phoneBook.Entries.Contains("GaldaTro"))
					{
						DoTextEvent("Found existing Ras-entry");
						entry = phoneBook.Entries["GaldaTro"];

						RasDevice device = RasDevice.GetDeviceByName("GaldaTroDevice", "vpn", true);
						DoTextEvent((device == null)
							? "Creating new RasDevice-entry"
							: "Using existing RasDevice-entry");

						// Reuses the named VPN device when found, otherwise creates one.
						entry.Device = device ?? RasDevice.Create("GaldaTroDevice", "vpn");
					}
					else
					{
						DoTextEvent("Creating new Ras-entry");
						entry = new RasEntry("GaldaTro")
						{
							Device = RasDevice.Create("GaldaTroDevice", "vpn")
						};
						newEntry = true;
					}

					entry.EntryType = RasEntryType.Vpn;
					entry.NetworkProtocols.IP = true;
					entry.VpnStrategy = Strategy;

					DoTextEvent("Using strategy: "+Strategy);

					DoTextEvent("Dns Address: "+entry.DnsAddress);

					// Only the first resolved address is dialed; for a name that resolves to two
					// addresses, the second is never tried here.
					entry.PhoneNumber = _servers[0].ToString();


					DoTextEvent("Phone number: " + entry.PhoneNumber);
					entry.FramingProtocol = RasFramingProtocol.Ppp;
					// Encryption is required, together with the encrypted-password and MS-CHAP v2
					// options.
					entry.EncryptionType = RasEncryptionType.Require;
					entry.Options.SecureClientForMSNet = true;
					entry.Options.RequireEncryptedPassword = true;
					entry.Options.RequireMSChap2 = true;

					// Only the L2TP strategies use the pre-shared key; for the others PreSharedKey
					// is neither enabled nor written to the entry.
					if (Strategy == RasVpnStrategy.L2tpOnly ||
						Strategy == RasVpnStrategy.L2tpFirst)
					{
						entry.Options.UsePreSharedKey = true;
						entry.UpdateCredentials(RasPreSharedKey.Client, PreSharedKey);
					}

					entry.Options.DoNotNegotiateMultilink = true;
					entry.Options.Internet = true;
					entry.Options.RemoteDefaultGateway = true;
					// Redial on drop follows the AutoReconnect setting as it stands at each
					// connect.
					entry.Options.ReconnectIfDropped = Config.AutoReconnect;
					

					// A new entry joins the phone book before Update writes it; an existing entry
					// already belongs to it.
					if (newEntry)
						phoneBook.Entries.Add(entry);

					DoTextEvent("Updating Ras-entry...");
					entry.Update();
					DoTextEvent("Entry updated");
				}

				// The dialer must name the same entry that was written above; this EntryName also
				// drives the watcher handlers' filter.
				_rd.EntryName = "GaldaTro";
				_rd.Credentials = new NetworkCredential(Login, Password);
				_rd.PhoneBookPath = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.AllUsers);


				DoTextEvent("Starting dial...");

				// DialAsync returns the handle at once; the completion handler later hands it to
				// the watcher.
				_handle = _rd.DialAsync();

				DoTextEvent("Dialing...");

				return true;
			}
			catch (Exception ex)
			{
				DoErrorEvent("DoConnect error", ex);
				Order.ConnectStatus = InternalStatus.Disconnected;
				Message = ex.Message;
				return false;
			}
		}


		/// <summary>
		/// Turns a connection state into its name for logging; values not listed yield
		/// "&lt;unknown&gt;".
		/// </summary>
		private string GetStatus(RasConnectionState state)
		{
			switch (state)
			{
				case RasConnectionState.AllDevicesConnected:
					return "AllDevicesConnected";
				case RasConnectionState.AuthAck:
					return "AuthAck";
				case RasConnectionState.AuthCallback:
					return "AuthCallback";
				case RasConnectionState.AuthChangePassword:
					return "AuthChangePassword";
				case RasConnectionState.AuthLinkSpeed:
					return "AuthLinkSpeed";
				case RasConnectionState.AuthNotify:
					return "AuthNotify";
				case RasConnectionState.AuthProject:
					return "AuthProject";
				case RasConnectionState.AuthRetry:
					return "AuthRetry";
				case RasConnectionState.Authenticate:
					return "Authenticate";
				case RasConnectionState.Authenticated:
					return "Authenticated";
				case RasConnectionState.CallbackComplete:
					return "CallbackComplete";
				case RasConnectionState.CallbackSetByCaller:
					return "CallbackSetByCaller";
				case RasConnectionState.ConnectDevice:
					return "ConnectDevice";
				case RasConnectionState.Connected:
					return "Connected";
				case RasConnectionState.DeviceConnected:
					return "DeviceConnected";
				case RasConnectionState.Disconnected:
					return "Disconnected";
				case RasConnectionState.Interactive:
					return "Interactive";
				case RasConnectionState.InvokeEapUI:
					return "InvokeEapUI";
				case RasConnectionState.LogOnNetwork:
					return "LogOnNetwork";
				case RasConnectionState.OpenPort:
					return "OpenPort";
				case RasConnectionState.PasswordExpired:
					return "PasswordExpired";
				case RasConnectionState.PortOpened:
					return "PortOpened";
				case RasConnectionState.PostCallbackAuthentication:
					return "PostCallbackAuthentication";
				case RasConnectionState.PrepareForCallback:
					return "PrepareForCallback";
				case RasConnectionState.Projected:
					return "Projected";
				case RasConnectionState.RetryAuthentication:
					return "RetryAuthentication";
				case RasConnectionState.StartAuthentication:
					return "StartAuthentication";
				case RasConnectionState.SubEntryConnected:
					return "SubEntryConnected";
				case RasConnectionState.SubEntryDisconnected:
					return "SubEntryDisconnected";
				case RasConnectionState.WaitForCallback:
					return "WaitForCallback";
				case RasConnectionState.WaitForModemReset:
					return "WaitForModemReset";
				default:
					return "<unknown>";
			}
		}
		private void DoStateChanged(object sender, StateChangedEventArgs args)
		{
			// Logs just the state name when ErrorCode is 0; otherwise appends the codes and
			// message, e.g. "Disconnected [error: E/error-ext: X] err-msg: M".
			DoTextEvent(args.ErrorCode == 0 ? GetStatus(args.State) : string.Format("{0} [error: {1}/error-ext: {2}] err-msg: {3}", GetStatus(args.State), args.ErrorCode, args.ExtendedErrorCode, args.ErrorMessage));
			// Reaching Disconnected is reported as an error, which also starts a background
			// report, and then published as a disconnect.
			if (args.State == RasConnectionState.Disconnected)
			{
				DoErrorEvent(args.ErrorMessage);


				GlobalEvents.Disconnected(this, Order);
			}
		}

		private void DoTextEvent(string message)
		{
			if (OnTextEvent !=null)
				OnTextEvent(this, message);
		}

		/// <summary>
		/// Besides notifying OnErrorEvent, each call starts a separate thread that collects
		/// statistics, joins Order.Log into one line per entry, writes it to a report file and
		/// sends it; the caller does not wait for that thread.
		/// </summary>
		private void DoErrorEvent(string message)
		{
			if (OnErrorEvent != null)
				OnErrorEvent(this, new Exception(message));
			
			var th=new Thread(() =>
			{
				StatsReporter.CollectFastData();
			
				var sb=new System.Text.StringBuilder();
				Order.Log.ForEach(val =>
				{
					sb.AppendLine(val);
				});

				var path=StatsReporter.PrepareBugsFile(sb.ToString());
				StatsReporter.SendReport(path);
			});
			th.Start();
		}

		/// <summary>
		/// Same reporting as the one-argument overload, but the original exception is kept: wrapped
		/// as the inner exception when a message is given, passed through as is when the message is
		/// null or empty.
		/// </summary>
		private void DoErrorEvent(string message, Exception exception)
		{
			if (!String.IsNullOrEmpty(message))
			{
				if (OnErrorEvent != null)
					OnErrorEvent(this, new Exception(message, exception));
			}
			else
			{
				if (OnErrorEvent != null)
					OnErrorEvent(this, exception);
			}

			var th = new Thread(() =>
			{
				StatsReporter.CollectFastData();
			
				var sb = new System.Text.StringBuilder();
				Order.Log.ForEach(val =>
				{
					sb.AppendLine(val);
				});
			
				var path = StatsReporter.PrepareBugsFile(sb.ToString());
				StatsReporter.SendReport(path);
			});
			th.Start();
		}


		private void DoDialCompleted(object sender, DialCompletedEventArgs args)
		{
			// A timeout reports an error and marks the order Disconnected before publishing it.
			if (args.TimedOut)
			{
				DoErrorEvent("Connection time out!");
				Order.ConnectStatus = InternalStatus.Disconnected;
				GlobalEvents.Disconnected(this, Order);
				return;
			}
			if (args.Connected)
			{
				// The watcher is pointed at the new connection only once it is up.
				_watcher.Handle = _handle;
				_connected = true;
				DoTextEvent("Connected");
				GlobalEvents.Connected(this,Order);

				var connection = RasConnection.GetActiveConnectionByHandle(_handle);
				RasIPInfo ipInfo = (RasIPInfo)connection.GetProjectionInfo(RasProjectionType.IP);
			}
			else
			{
				// A failed dial is published as a disconnect only when the handle is missing,
				// closed or invalid; other failed completions raise nothing here.
				if (args.Handle == null || args.Handle.IsClosed || args.Handle.IsInvalid)
				{
					DoErrorEvent("Disconnected on complete");
					GlobalEvents.Disconnected(this, Order);
				}
			}
		}
		/// <summary>
		/// Returns the addresses for host, or null if resolution throws.
		/// </summary>
		private IPAddress[] GetAddress(string host)
		{
			try
			{
				var hostEntry = Dns.GetHostEntry(host);
				return hostEntry.AddressList;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Reflects the last state set by the watcher, the dial completion or the Handle setter.
		/// </summary>
		public bool Connected 
		{
			get { return _connected; }
		}

		/// <summary>
		/// Marks the order Disconnecting, finds the connection and hangs it up; every path ends by
		/// setting Disconnected and raising GlobalEvents.Disconnected, whether or not the hang-up
		/// worked.
		/// </summary>
		public void DoDisconnect()
		{
			DoTextEvent("Disconnecting...");
			Order.ConnectStatus = InternalStatus.Disconnecting;
			GlobalEvents.Disconnecting(this ,Order);

			try
			{
				DoTextEvent("Handle not empty. Try to disconnect.");
				RasConnection connection = null;
				// Uses the handle from this instance's dial when there is one; otherwise looks up
				// an active connection by entry name in the all-users phone book.
				if (_handle != null)
				{
					connection = RasConnection.GetActiveConnectionByHandle(this._handle);
				}
				else
				{
				connection = RasConnection.GetActiveConnectionByName("GaldaTro", RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.AllUsers));
				}
				if (connection == null)
				{
					DoTextEvent("Connection not found.");
					Order.ConnectStatus = InternalStatus.Disconnected;
					GlobalEvents.Disconnected(this, Order); 
					return;
				}
				// Up to 10 hang-up attempts, stopping early once the handle reports closed; an
				// exception in one attempt is reported and logged, and the loop goes on.
				for (int i = 0; i < 10; i++)
				{

					try
				{
					if (connection.Handle.IsClosed)
					{
						DoTextEvent("Connection handle already closed");
						break;
					}
					DoTextEvent("Breaking connection...");
					connection.HangUp();
					DoTextEvent("OK");
				}
				catch (Exception ex)
				{
					DoErrorEvent(ex.Message);
					Logger.Log.Error(ex.Message, ex);
					}
				}
				Order.ConnectStatus = InternalStatus.Disconnected;
				GlobalEvents.Disconnected(this, Order); 
			}
			catch (Exception ex)
			{
				Logger.Log.Error(ex.Message, ex);
				Order.ConnectStatus = InternalStatus.Disconnected;
				GlobalEvents.Disconnected(this, Order);
			}
		}
	}
}
