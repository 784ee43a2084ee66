using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace GaldaTro.Common
{
    /// <summary>
    /// The client's log. Until InitLogger runs, messages go nowhere.
    /// </summary>
    public static class Logger
    {
        public static readonly ILog Log = LogManager.GetLogger(typeof(Logger));

        /// <summary>
        /// Sends the log to galdatro_core.log under Config.LogPath. The file is held only while a
        /// message is written, since StatsReporter.PrepareBugsFile reads and empties it while the
        /// program runs.
        /// </summary>
        public static void InitLogger()
        {
            var layout = new PatternLayout("%date [%thread] %-5level %message%newline%exception");
            layout.ActivateOptions();
            var appender = new FileAppender
            {
                File = Config.LogPath + "galdatro_core.log",
                AppendToFile = true,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Logger).Assembly), appender);
        }
    }
}
