/*
 * Runs an OpenVPN client for one order, on a WPF UserControl so that disconnect notifications can
 * be marshalled to the control's dispatcher thread. Connect hands the config bytes to a worker
 * thread. That thread checks the registry for a connection named Config.TapName on Config.TapId
 * hardware, installs the TAP driver with tapinstall.exe if it is missing, writes a temporary .ovpn
 * file and starts openvpn.exe. Output from both child processes goes out through OnTextEvent, and
 * marker lines in openvpn output set _connected and raise GlobalEvents. Errors go to OnErrorEvent
 * and send a bug report; Stop kills the process, and RestoreProcess attaches to one already
 * running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using GaldaTro.Common.Types;
using Microsoft.Win32;

namespace GaldaTro.Common.Connectors
{
    public class OpenVpnConnector : UserControl
    {
        /// <summary>
        /// The constructor replaces the {:winver:} placeholder in these three paths with win64 or
        /// win32, based on the operating system's bitness. All three paths sit under the executing
        /// assembly's directory.
        /// </summary>
        private readonly string _driverDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\openvpn\\driver\\{:winver:}\\";
        private readonly string _instFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\openvpn\\driver\\{:winver:}\\tapinstall.exe";
        private readonly string _exeFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\openvpn\\bin\\{:winver:}\\openvpn.exe";

        /// <summary>
        /// Holds the cache directory until DoConnect replaces it with a timestamped .ovpn path,
        /// before openvpn is given the file.
        /// </summary>
        private string _confFile = ConfDir;
        /// <summary>
        /// Filled by DoConnect with the distinct hosts from the config's "remote" lines.
        /// </summary>
        private readonly List<string> _servers = new List<string>(0);
        /// <summary>
        /// Gets every line from tapinstall's stdout and stderr, including the null that ends each
        /// stream. Readers therefore filter out empty entries. It is cleared at the start of each
        /// install.
        /// </summary>
        private readonly List<string> _instLog = new List<string>(0);
        private string _infFile = "";
        private Thread _runner;
        private byte[] _config;
        /// <summary>
        /// Written by the install wait loop and by the stderr handler, which runs on a different
        /// thread.
        /// </summary>
        private bool _waitInstall = true;
        public TextEventHandler OnTextEvent;
        public ErrorEventHandler OnErrorEvent;
        /// <summary>
        /// Snapshots taken before and after the driver install. The new adapter is the one whose Id
        /// appears only in _after.
        /// </summary>
        private NetworkInterface[] _before;
        private NetworkInterface[] _after;
        /// <summary>
        /// Static, so it is set before instance field initializers such as _confFile read it.
        /// </summary>
        private static readonly string ConfDir = Path.GetTempPath() + "\\GaldaTro\\config_cache\\";
        public Process Process;
        private bool _connected;
        /// <summary>
        /// Counts "process restarting" lines from openvpn. On the second one, the process is killed
        /// and the count resets to zero.
        /// </summary>
        private int trying = 0;

        public InternalOrderEntry Order;


        /// <summary>
        /// Deletes leftover .ovpn files from the shared cache directory. A file that can't be
        /// deleted is only logged, so construction still completes.
        /// </summary>
        public OpenVpnConnector(InternalOrderEntry order)
        {
            var winver = Environment.Is64BitOperatingSystem ? "win64" : "win32";
            _driverDir = _driverDir.Replace("{:winver:}", winver);
            _instFile = _instFile.Replace("{:winver:}", winver);
            _exeFile = _exeFile.Replace("{:winver:}", winver);

            Order = order;
            // Подготавливаем директорию конфигурации
            if (!Directory.Exists(ConfDir))
                Directory.CreateDirectory(ConfDir);
            foreach (var file in Directory.GetFiles(ConfDir, "*.ovpn"))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    Logger.Log.Error("Cant delete old configs", e);
                }
            }
            GlobalEvents.OnConnected += DoConnectedEvent;
        }

        private void DoConnectedEvent(object sender, OrderEventArgs args)
        {

        }


        /// <summary>
        /// Runs subscribers on the caller's thread, which may be the worker thread or a
        /// process-output thread. UI subscribers must marshal for themselves.
        /// </summary>
        private void TextEvent(string msg)
        {
            if (OnTextEvent != null)
                OnTextEvent.Invoke(this, msg);
        }

        /// <summary>
        /// An empty message forces disconnect to false, so blank error text never ends the
        /// connection. A given exception becomes the inner exception of the new one.
        /// </summary>
        private void ErrorEvent(string error, Exception exception, bool disconnect)
        {
            if (string.IsNullOrEmpty(error))
                disconnect = false;
            ErrorEvent(exception == null ? new Exception(error) : new Exception(error, exception), disconnect);
        }

        /// <summary>
        /// Tells subscribers, marks the order disconnected if asked, then collects and sends a
        /// report with every line of Order.Log. The report work runs on a new thread so the caller
        /// doesn't wait for it.
        /// </summary>
        private void ErrorEvent(Exception exception, bool disconnect)
        {
            if (OnErrorEvent != null)
                OnErrorEvent.Invoke(this, exception);
            if (disconnect)
                NotifyDisconnected();
            // Each call starts its own thread, so an installer that writes five stderr lines sends
            // five reports.
            new Thread(() =>
            {
                StatsReporter.CollectFastData();
                var sb = new StringBuilder();
                Order.Log.ForEach(val => { sb.AppendLine(val); });
                var f = StatsReporter.PrepareBugsFile(sb.ToString());
                StatsReporter.SendReport(f);
            }).Start();
        }

        /// <summary>
        /// Returns true once the worker starts; the real outcome arrives later through the events.
        /// The array is kept by reference and read on the worker thread, so the caller shouldn't
        /// change it in the meantime.
        /// </summary>
        public bool Connect(byte[] file)
        {
            _config = file;
            _runner = new Thread(DoConnect);
            _runner.Start();
            return true;

        }


        /// <summary>
        /// Any exception thrown below ends in ErrorEvent with disconnect. That includes
        /// VerifyDriverContent finding a driver file missing.
        /// </summary>
        private void DoConnect()
        {

            try
            {
                TextEvent("Checking interface...");
                // Проверяем интерфейс
                if (!InterfaceExists())
                {
                    // Не найден. Попробуем решить эту проблему установкой драйвера
                    TextEvent("Interface not found.");
                    // If the installer wrote no non-empty line, Aggregate throws on the empty
                    // sequence, and the outer catch reports that exception instead.
                    if (!InstallInterface())
                    {
                        // Интерфейс не был установлен, невозможно продолжить работу.
                        ErrorEvent(new Exception("Unable to install driver: " + _instLog.Where(s => !string.IsNullOrEmpty(s))
                                .Aggregate((c, n) => c + Environment.NewLine + n)), true);
                        return;
                    }
                    // Драйвер установлен, продложим работу
                    TextEvent("Driver installed: " + _instLog.Where(s => !string.IsNullOrEmpty(s))
                                .Aggregate((c, n) => c + Environment.NewLine + n));
                }
                TextEvent("Interface found.");

                // Сохраним файл конфигурации во временный файл, запустим процесс
                if (!File.Exists(_exeFile))
                {
                    ErrorEvent("OpenVPN executable file not found. Please reinstall apptication to fix this propblem.", null, true);
                    return;
                }

                // The name is the local time as day, month, year, hour, minute and second with no
                // separators. Two connects in the same second therefore write the same file.
                _confFile = ConfDir + DateTime.Now.ToString("ddMMyyyyHHmmss") + ".ovpn";
                File.WriteAllBytes(_confFile, _config);
                // Splits only on Environment.NewLine. A config with bare LF line endings comes
                // back as one element, and only a "remote" on its first line would match.
                var str = Encoding.GetEncoding(1251).GetString(_config).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                _servers.Clear();
                // For "remote host1 1194 udp" the second token, host1, is kept. A line of just
                // "remote " has no second token, so the index throws and the outer catch handles
                // it.
                _servers.AddRange(str.Where(l => l.StartsWith("remote "))
                    .Select(l => l.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries)[1])
                    .Distinct());


                // Returns once openvpn has started. From then on, state changes come only from its
                // output and exit handlers.
                StartProcess();
            }
            catch (Exception e)
            {
                ErrorEvent(e, true);
            }
        }

        public bool Disconnect()
        {
            return Stop();
        }

        /// <summary>
        /// VerifyDriverContent signals missing files by throwing, not by a false return. That
        /// exception reaches DoConnect's catch.
        /// </summary>
        private bool InstallInterface()
        {
            VerifyDriverContent();
            return StartInstall();
        }

        private void VerifyDriverContent()
        {
            TextEvent("Verifying interface files...");
            if (!File.Exists(_driverDir + Config.TapId + ".inf"))
                throw new Exception("INF-file for TAP driver not found");
            // Set only after the .inf check passes, but before the .sys and .cat checks.
            _infFile = _driverDir + Config.TapId + ".inf";

            if (!File.Exists(_driverDir + Config.TapId + ".sys"))
                throw new Exception("SYS-file for TAP driver not found");
            if (!File.Exists(_driverDir + Config.TapId + ".cat"))
                throw new Exception("CAT-file for TAP driver not found");
            TextEvent("Verification complete OK");
        }

        private bool StartInstall()
        {
            // Clearing the log first keeps the success test below from matching a line left by an
            // earlier install.
            _instLog.Clear();
            _before = NetworkInterface.GetAllNetworkInterfaces();
            var currentDir = Path.GetDirectoryName(_instFile);
            // Changes the current directory for the whole application, and the change stays after
            // the method returns. It lets the bare file name "tapinstall.exe" below be found in
            // the driver folder.
            if (currentDir != null)
                Environment.CurrentDirectory = currentDir;
            else { Logger.Log.Error("Unable to switch current directory!"); }
            var psi = new ProcessStartInfo
            {
                FileName = "tapinstall.exe",
                Arguments = "install \"" + _infFile + "\" " + Config.TapId,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            TextEvent(String.Format("Starting driver installer with arguments \"{0}\"", psi.Arguments));
            var proc = new Process { StartInfo = psi };
            proc.ErrorDataReceived += OnInstallError;
            proc.OutputDataReceived += OnInstallReceive;
            proc.EnableRaisingEvents = true;
            // Asynchronous reads must start after Start. Their handlers run on thread-pool
            // threads, alongside this loop.
            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            // The wait runs in one-second slices. It ends when the installer exits, when the
            // end of its stderr clears _waitInstall, or when WaitForExit throws. An installer
            // still running after that is killed; the last wait takes in all of its output.
            _waitInstall = true;
            while (_waitInstall)
            {
                try
                {
                    var success = proc.WaitForExit(1000 /* ms */);
                    if (success)
                        break;
                }
                catch (Exception e)
                {
                    Logger.Log.Error(e.Message, e);
                    break;
                }
            }
            if (!proc.HasExited)
                proc.Kill();
            proc.WaitForExit();
            proc.Close();
            // Success depends only on this exact text in the installer's output; the exit code is
            // not checked.
            var result = _instLog.Any(s => !string.IsNullOrEmpty(s) && s.Contains("Drivers installed successfully."));
            if (!result)
            {
                ErrorEvent("Interface renaming failed because of connection failt", null, true);
                return false;
            }
            TextEvent("Trying to rename connection...");
            _after = NetworkInterface.GetAllNetworkInterfaces();
            // Takes the first interface whose Id was absent before the install. Any other adapter
            // that appeared meanwhile could be chosen instead.
            var newiface =
                _after.FirstOrDefault(i => _before.All(j => j.Id != i.Id));
            if (newiface == null)
            {
                ErrorEvent("New interface was not created while driver install!", null, true);
                return false;
            }
            // Each subkey's Connection\Name is compared with the new adapter's
            // NetworkInterface.Name. A match is renamed to Config.TapName, the name
            // InterfaceExists looks for and the one openvpn gets as --dev-node.
            var connections = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Network\\{4D36E972-E325-11CE-BFC1-08002BE10318}");
            if (connections != null)
            {
                foreach (var interfaceVersion in connections.GetSubKeyNames())
                {
                    // Opened writable, which needs write access to HKLM. A failure here propagates
                    // out to DoConnect's catch.
                    var key = connections.OpenSubKey(interfaceVersion + "\\Connection", true);
                    if (key != null)
                    {
                        var name = (key.GetValue("Name", "")) as string;
                        if (!String.IsNullOrEmpty(name))
                        {
                            if (name == newiface.Name)
                            {
                                TextEvent("Connection found at " + interfaceVersion);
                                key.SetValue("Name", Config.TapName, RegistryValueKind.String);
                                TextEvent("Connection renamed");
                            }
                        }
                        key.Close();
                    }
                }
                connections.Close();
            }
            else
            {
                ErrorEvent("Unable to open network cards regisrty branch", null, true);
            }
            // result is already true at this point, so the return doesn't depend on whether a
            // connection was renamed.
            return result;
        }

        private void OnInstallReceive(object sender, DataReceivedEventArgs e)
        {
            // Locked because the stdout and stderr handlers can run at the same time. Null
            // end-of-stream entries are stored too.
            lock (_instLog)
                _instLog.Add(e.Data);
            if (!String.IsNullOrEmpty(e.Data))
                TextEvent(e.Data);
        }
        private void OnInstallError(object sender, DataReceivedEventArgs e)
        {
            lock (_instLog)
                _instLog.Add(e.Data);
            // Only the end of stderr stops the wait loop; a warning line leaves the installer at
            // its work.
            if (e.Data == null)
                _waitInstall = false;
            if (!String.IsNullOrEmpty(e.Data))
                ErrorEvent(e.Data, null, false);
        }

        /// <summary>
        /// Scans the same registry branch as the installer and stops at the first verified match. A
        /// connection with the right name but other hardware gets " (old)" added to its name, which
        /// frees the name for a reinstalled adapter. Renames can happen even when the method
        /// returns true.
        /// </summary>
        public bool InterfaceExists()
        {
            TextEvent(String.Format("Checking interface for HardwareId = \"{0}\" and Connection Name = \"{1}\"", Config.TapId, Config.TapName));
            var result = false;
            var ni = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Network\\{4D36E972-E325-11CE-BFC1-08002BE10318}");
            if (ni != null)
            {
                foreach (var interfaceVersion in ni.GetSubKeyNames())
                {
                    var key = ni.OpenSubKey(interfaceVersion + "\\Connection", true);
                    if (key != null)
                    {
                        var name = (key.GetValue("Name", "")) as string;
                        if (!String.IsNullOrEmpty(name))
                        {
                            if (name == Config.TapName)
                            {
                                // Прежде чем делать вывод, проверим hwid
                                var pnpid = key.GetValue("PnpInstanceID") as string;
                                if (pnpid != null)
                                {
                                    var clsid = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\" + pnpid);
                                    if (clsid != null)
                                    {
                                        var hwid = clsid.GetValue("HardwareID") as string[];
                                        if (hwid != null)
                                        {
                                            // Compares only the first entry of the multi-string
                                            // HardwareID, ignoring case, so "ABC" matches "abc".
                                            if (hwid.Length > 0 && hwid[0].ToLower() == Config.TapId.ToLower())
                                            {
                                                TextEvent(String.Format("Found interface with PnpInstanceId = \"{0}\"", pnpid));
                                                result = true;
                                                // Closed here because break skips the Close further
                                                // down.
                                                key.Close();
                                                break;
                                            }
                                        }
                                    }
                                }
                                // Если не прошли проверку hwid, нестандартное решение события. Переименуем, чтобы не мешало
                                key.SetValue("Name", name + " (old)", RegistryValueKind.String);
                                TextEvent("Connection found by name, but on wrong hardware. Connection renamed with postfix \"(old)\".");
                            }
                        }
                        key.Close();
                    }
                }
                ni.Close();
            }
            return result;

        }


        private void StartProcess()
        {
            var wd = Path.GetDirectoryName(_exeFile);
            // openvpn finds the adapter by its connection name and reads the temporary config
            // written by DoConnect.
            var psi = new ProcessStartInfo
            {
                FileName = _exeFile,
                Arguments = String.Format("--dev-node \"{0}\" --config \"{1}\" ", Config.TapName, _confFile),
                WorkingDirectory = wd ?? ".",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process = new Process { StartInfo = psi, };
            Process.ErrorDataReceived += OnOpenVpnError;
            Process.OutputDataReceived += OnOpenVpnReceive;
            Process.Exited += ProcessExited;
            // Without this, Exited never fires and ProcessExited would not run when openvpn ends.
            Process.EnableRaisingEvents = true;

            // Set on StartInfo before Start, which is when they take effect. stdout and stderr are
            // decoded with different code pages.
            Process.StartInfo.StandardOutputEncoding = Encoding.GetEncoding("windows-1251");
            Process.StartInfo.StandardErrorEncoding = Encoding.GetEncoding(866);

            Process.Start();
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        /// <summary>
        /// Runs on a pool thread whenever openvpn exits, including after a Kill from Stop or the
        /// restart check. NotifyDisconnected can therefore run twice for one stop. Gateways are
        /// dropped only when the guard option is on and the disconnect wasn't manual.
        /// </summary>
        private void ProcessExited(object sender, EventArgs eventArgs)
        {
            try
            {
                if (Config.UseGuard && !Config.ManualDisconnect)
                {
                    TextEvent(GaldaTro.Common.Types.Router.Default.DropGateways() ? "Gates dropped on openvpn exit" : "Error dropping gates on openvpn exit");
                }
                _connected = false;
                NotifyDisconnected();
            }
            catch (Exception e)
            {
                Logger.Log.Error(e.Message, e);
            }

        }


        private delegate void SimpleHandler();
        private void NotifyDisconnected()
        {
            // Calls itself again synchronously on the control's dispatcher, so status changes and
            // Disconnected handlers run there. The calling thread waits until they finish.
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                Dispatcher.Invoke(new SimpleHandler(NotifyDisconnected));
                return;
            }
            Order.ConnectStatus = InternalStatus.Disconnected;
            GlobalEvents.Disconnected(this, Order);
        }
        public bool Stop()
        {
            try
            {
                // If Process was never set, the null access is caught and false is returned
                // without notifying. Kill also fires Exited, which leads to a second notification.
                _connected = false;

                Process.Kill();

                NotifyDisconnected();
                return true;
            }
            catch (Exception e)
            {
                Logger.Log.Error(e.Message, e);
                return false;
            }
        }

        public bool Connected
        {
            get { return _connected; }
        }

        /// <summary>
        /// Works by matching text in each stdout line, on the output thread rather than the
        /// dispatcher. One line can match more than one check, and the checks run in the order
        /// written.
        /// </summary>
        private void OnOpenVpnReceive(object sender, DataReceivedEventArgs args)
        {
            try
            {
                // Отображаем лог
                if (!string.IsNullOrEmpty(args.Data))
                {
                    TextEvent(args.Data);
                }

                // A null line means stdout has ended.
                if (args.Data == null) return;

                if (args.Data.Contains("Initialization Sequence Completed"))
                {
                    _connected = true;
                    GlobalEvents.Connected(this, Order);
                }
                if (args.Data.Contains("CreateFile failed on TAP device") || args.Data.Contains("Exiting"))
                {
                    _connected = false;
                    // Unlike NotifyDisconnected, this leaves Order.ConnectStatus unchanged and
                    // doesn't switch threads.
                    GlobalEvents.Disconnected(this, Order);
                }
                if (args.Data.Contains("process restarting"))
                {
                    // The count isn't reset on a successful connect. One restart, a good
                    // connection, then a later restart reaches 2, and the process is killed.
                    trying += 1;
                    if (trying >= 2)
                    {
                        _connected = false;
                        GlobalEvents.Disconnected(this, Order);
                        // нужно остановить процесс но оставить все
                        Process.Kill();
                        trying = 0;
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// stderr lines are only shown; they never change connection state.
        /// </summary>
        private void OnOpenVpnError(object sender, DataReceivedEventArgs args)
        {
            try
            {
                if (!string.IsNullOrEmpty(args.Data))
                {
                    TextEvent(args.Data);
                }
            }
            catch (Exception e)
            {
                Logger.Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Process.GetProcesses here is the static method of the type, not a call on the field, so
        /// it works before Process is set. An attached process has no redirected output, so only
        /// its exit is observed. _connected is set without checking the tunnel's state.
        /// </summary>
        public void RestoreProcess(int pid)
        {
            try
            {
                var processes = Process.GetProcesses();
                var proc = processes.FirstOrDefault(p => p.Id == pid && (p.ProcessName.ToLower() == "openvpn" || p.ProcessName.ToLower() == "openvpn.exe"));
                if (proc != null)
                {
                    Process = proc;
                    Process.Exited += ProcessExited;
                    Process.EnableRaisingEvents = true;
                    _connected = true;
                    return;
                }
                // When several openvpn processes are running, the first one in enumeration order
                // is taken.
                proc = processes.FirstOrDefault(p => p.ProcessName.ToLower() == "openvpn" || p.ProcessName.ToLower() == "openvpn.exe");
                if (proc != null)
                {
                    // По описанию процесса определить, его ли мы запускали, тяжело, можно попробовать поискать по аргументам командной строки или пути
                    // В данном случае даем комфортные условия, щюбы работал отладчик на клиенте. Считаем, что если процесс запущен один, то это наш процесс
                    Process = proc;
                    Process.Exited += ProcessExited;
                    Process.EnableRaisingEvents = true;
                    _connected = true;
                }
            }
            catch (Exception e)
            {
                Logger.Log.Error(e.Message, e);
            }
        }
    }
}
