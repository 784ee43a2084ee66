using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using GaldaTro.Common;
using GaldaTro.Common.Connectors;
using System.Windows;
using System.Reflection;
using System.Diagnostics;

namespace SelteLor
{
    /// <summary>
    /// Checks for a newer client at start and every Config.UpdateDelta seconds. When one is found,
    /// it runs the downloaded installer script and ends the process.
    /// </summary>
    public class Updater
    {
        static Thread _thread;
        static bool _allowUpdates = true;

        /// <summary>
        /// A check is skipped from OnConnecting until OnConnected, and from OnDisconnecting until
        /// OnDisconnected, so no update starts while a connection is being opened or closed. Before
        /// any such event, updates are allowed.
        /// </summary>
        static Updater()
        {
            GlobalEvents.OnConnecting += (sender, args) => _allowUpdates = false;
            GlobalEvents.OnConnected += (sender, args) => _allowUpdates = true;
            GlobalEvents.OnDisconnecting += (sender, args) => _allowUpdates = false;
            GlobalEvents.OnDisconnected += (sender, args) => _allowUpdates = true;
        }

        /// <summary>
        /// Deletes *.upd files in the program folder only, not in subfolders. A file that cannot be
        /// deleted is logged, and the rest are still tried.
        /// </summary>
        static void ClearUpdates()
        {
            string basePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (basePath == null)
            {
                Logger.Log.Error("Unable to get basePath");
                return;
            }

            string[] fileEntries = Directory.GetFiles(basePath, "*.upd");

            foreach (string updateFile in fileEntries)
            {
                try
                {
                    File.Delete(updateFile);
                }
                catch (Exception er)
                {
                    Logger.Log.Error("Unable to delete update-backup-file: " + er.Message, er);
                }
            }
        }

        /// <summary>
        /// Returns true only once the installer and the script are both downloaded and the script
        /// process has started; the caller then ends the process. Any failure is logged and gives
        /// false, including a version text that does not parse.
        /// </summary>
        static bool UpdateByInstaller()
        {
            var wc = new WebClient();
            string basePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            var serverVersion = new Version("0.0.0.0");
            var clientVersion = new Version("0.0.0.0");
            
            try
            {
                Logger.Log.Info("Check server version " + Config.UpdateBaseUri + "/update.txt");
                serverVersion = Version.Parse(wc.DownloadString(Config.UpdateBaseUri + "/update.txt"));
                // The client version comes from the file named update beside the executable, not
                // from the assembly version.
                clientVersion = Version.Parse(File.ReadAllText(Path.Combine(basePath, "update")));
                Logger.Log.Info("Server: " + serverVersion.ToString() + "  Client: " + clientVersion.ToString());
                int result = clientVersion.CompareTo(serverVersion);
                if (result != -1)
                { 
                    Logger.Log.Info(serverVersion.ToString() + " <= " + clientVersion.ToString());
                    return false;
                }
                Logger.Log.Info(serverVersion.ToString() + " > " + clientVersion.ToString());

                Logger.Log.Info("Download updates file: " + Config.UpdateBaseUri + "/galdatro.msi");
                // Both downloads overwrite earlier copies in the program folder. A failure in
                // either one skips the script start.
                wc.DownloadFile(Config.UpdateBaseUri + "/galdatro.msi", Path.Combine(basePath, "galdatro.msi"));
                wc.DownloadFile(Config.UpdateBaseUri + "/update.bat", Path.Combine(basePath, "update.bat"));
                
                Process update = new Process();
                update.StartInfo.FileName = Path.Combine(basePath, "update.bat");
                update.StartInfo.WorkingDirectory = basePath;
                Logger.Log.Info("Start Update");
                // Not waited for: the script keeps running while the caller ends this process.
                update.Start();
                return true;
            }
            catch (Exception er)
            {
                Logger.Log.Error("Unable to get version " + Config.UpdateBaseUri + ": " + er.Message, er);
                return false;
            }
        }

        static bool Update()
        {
            var entriesFromServer = new List<FileEntry>(0);
            var entriesFromClient = new List<FileEntry>(0);
            var wc = new WebClient();

            try
            {
                string[] lines = wc.DownloadString(Config.UpdateBaseUri + "/version.txt").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                entriesFromServer.AddRange(lines.Select(line => line.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries)).Select(rows => new FileEntry{Hash = rows[0], SubPath = rows[1]}));
            }
            catch (Exception er)
            {   
                Logger.Log.Error("Unable to get version.txt from " + Config.UpdateBaseUri + ":" + er.Message, er);
                return false;
            }

            //Если чего-то пошло не так и нет файла со списком версий
            if (entriesFromServer.Count == 0)
            {
                Logger.Log.Warn("version.txt is empty at " + Config.UpdateBaseUri);
                return false;
            }

            string basePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(basePath))
            {
                basePath = ".";
            }

            string[] fileEntries = Directory.GetFiles(basePath, "*.*", SearchOption.AllDirectories);
            for (int i = 0; i < fileEntries.Length; i++)
            {
                fileEntries[i] = fileEntries[i].Replace(basePath,"");
            }
            entriesFromClient.AddRange(fileEntries.Where(r => !r.EndsWith(".upd")).Select(r => new FileEntry { Hash = GetHash(basePath + r), SubPath = r }));
            
            /* Сперва избавляемся от излишних файлов */
            if (Config.RemoveUntouched)
            {
                foreach (FileEntry excess in entriesFromClient.Where(f => entriesFromServer.All(r => r.SubPath != f.SubPath)))
                {
                    try
                    {
                        File.Delete(basePath + excess.SubPath);
                    }
                    catch (Exception er)
                    {
                        Logger.Log.Error(er.Message, er);
                    }
                }
            }

            /* Составляем список устаревших файлов */
            List<FileEntry> unUpdated = entriesFromServer.Where(r => entriesFromClient.All(f => f.SubPath != r.SubPath || f.Hash != r.Hash)).ToList();
            
            if (unUpdated.Count == 0)
            {
                Logger.Log.Info("Nothing to update. Update check complete.");
                return false;
            }

            if (MessageBox.Show("ValdaTo Client updates found. Start update now?", "Client update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }

            var exeUpdate = false;
            var downloadSuccess = true;

            /* Скачиваем апдейты в буферы и убеждаемся, что они скачаны без ошибок*/
            var md = MD5.Create();
            foreach (FileEntry fileEntry in unUpdated)
            {
                try
                {
                    if (fileEntry.SubPath.EndsWith("version.txt"))
                    {
                        continue;
                    }
          
                    fileEntry.Data = wc.DownloadData(Config.UpdateBaseUri + fileEntry.SubPath.Replace("\\", "/"));
                    if (fileEntry.SubPath.ToLower().EndsWith(".exe") || fileEntry.SubPath.ToLower().EndsWith(".dll"))
                    {
                        exeUpdate = true;
                    }

                    //Сверка хешей для проверки правильности скачивания, если не совпадает значит возможно обрезанные даннные или глюк при скачивании
                    string hash = md.ComputeHash(fileEntry.Data).Aggregate("", (c, n) => c + n.ToString("X2"));
                    if (hash != fileEntry.Hash)
                    {
                        Logger.Log.Error("Update error: data hash not equal to hash got from version.txt for file " + fileEntry.SubPath);
                        downloadSuccess = false;
                        break;
                    }
                }
                catch (Exception er)
                {
                    Logger.Log.Error(er.Message + " on entry " + fileEntry.SubPath + " with declared hash " + fileEntry.Hash, er);
                    downloadSuccess = false;
                    break;
                }
            }

            var errorOnSelfUpdate = false;

            /* Если скачали успешно - накатываем апдейт и отмечаем про необходимость перезапуска,
             * иначе - отдаем управление обратно*/
            if (downloadSuccess)
            {
                foreach (var fileEntry in unUpdated)
                {
                    try
                    {
                        if (fileEntry.SubPath.EndsWith("version.txt"))
                        {
                            continue;
                        }

                        //Если есть файл, для которого есть новая версия - перемещаем его,
                        if (File.Exists(basePath + fileEntry.SubPath))
                        {
                            File.Move(basePath + fileEntry.SubPath, GetBackupName(basePath + fileEntry.SubPath + ".upd"));
                        }
                        
                        File.WriteAllBytes(basePath + fileEntry.SubPath, fileEntry.Data);
                    }
                    catch (Exception er)
                    {
                        Logger.Log.Error(er.Message, er);
                        errorOnSelfUpdate = true;
                        break;
                    }
                }
            }
            else
            { 
                return false;
            }

            /* Если проблемы с апдейтом - восстанавливаем бэкапы */
            if (errorOnSelfUpdate)
            {
                string[] updates = Directory.GetFiles(basePath, "*.upd", SearchOption.AllDirectories);
                foreach (string subPath in updates)
                {
                    try
                    {
                        File.Delete(subPath.Replace(".upd", ""));
                        File.Move(subPath, subPath.Replace(".upd", ""));
                    }
                    catch (Exception er)
                    {
                        Logger.Log.Error("Rollback error at file " + subPath + ": " + er.Message, er);
                    }
                }
                return false;
            }

            return exeUpdate;
        }

        /// <summary>
        /// Создает имя для резервного файла таким образом, чтобы он не был занят
        /// Начинает формировать имя с расширения с sufix "upd", при этом проверяя занято или нет имя
        /// </summary>
        /// <param name="file">Исходное имя файла</param>
        /// <returns>Имя резервного файла</returns>
        static string GetBackupName(string file)
        {
            string backupFile = file + ".upd";
            while (File.Exists(backupFile))
            {
                backupFile += ".upd";
            }

            return backupFile;
        }

        static string GetHash(string file)
        {
            MD5 md = MD5.Create();
            return md.ComputeHash(File.ReadAllBytes(file)).Aggregate("", (c, n) => c + n.ToString("X2"));    
        }

        /// <summary>
        /// The startup check is skipped when Config.HotRestart is set. It runs on the calling
        /// thread, before the periodic thread exists.
        /// </summary>
        public static void Start()
        {
            
            if (!Config.HotRestart)
            {
                CheckForUpdates();
            }

            ClearUpdates();

            // UpdateDelta is in seconds. A value of 0 turns the periodic check off.
            if (Config.UpdateDelta != 0)
            {
                _thread = new Thread(DoMonitoring);
                _thread.IsBackground = true;
                _thread.Start();
            }
        }

        /// <summary>
        /// Sleeps in 500 ms steps so App.Terminating is seen within half a second. With UpdateDelta
        /// 300, a check runs after 600 steps (300 000 ms). Time spent checking is not counted, and
        /// the first check comes only after a full delay.
        /// </summary>
        static void DoMonitoring()
        {
            var needDelayTimeMilliseconds = 0;
            while (!App.Terminating)
            {
                if (needDelayTimeMilliseconds >= Config.UpdateDelta * 1000)
                {
                    needDelayTimeMilliseconds = 0;
                    CheckForUpdates();
                }
                else
                {
                    Thread.Sleep(500);
                    needDelayTimeMilliseconds += 500;
                }
            }
        }

        static void CheckForUpdates()
        {
            // No check runs while the update system is off or a connection is changing.
            if (Config.UpdateSystemEnabled)
            {
                if (!_allowUpdates)
                {
                    return;
                }

                // A false result ends here after logging, including when the client is already
                // current.
                var needRestart = UpdateByInstaller();
                
                if (!needRestart)
                {
                    Logger.Log.Error("Not updated");
                    return;
                }
                
                App.CanRun = false;
                
                // On its own thread, so CheckForUpdates returns. Dispatcher.Invoke in StartRestart
                // then waits for the UI thread before the process exits.
                new Thread(() =>
                {  
                   StartRestart();
                }).Start();
            }
        }

        static void StartRestart()
        {
            App.Current.Dispatcher.Invoke(new Action(delegate
            {
                App.Tray.tb.Visibility = Visibility.Collapsed;
                Config.HotRestart = true;
            }));
            // Ends the process at once with exit code 1, without a WPF Shutdown. App.Terminating
            // is not set and window Closing handlers do not run.
            Environment.Exit(1);
        }

    }
}
