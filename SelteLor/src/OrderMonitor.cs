using System;
using System.Threading;
using GaldaTro.Common;

namespace SelteLor
{
    /// <summary>
    /// Keeps the order list current while the program runs: about once a minute, while an account
    /// (not the demo) is signed in, it runs the sync that "Sync now" runs.
    /// </summary>
    public class OrderMonitor
    {
        private const int SyncPeriodSeconds = 60;

        private Thread _thread;

        public void Start()
        {
            if (_thread != null)
                return;
            _thread = new Thread(DoMonitoring) { IsBackground = true };
            _thread.Start();
        }

        private void DoMonitoring()
        {
            var seconds = 0;
            while (!App.Terminating)
            {
                Thread.Sleep(1000);
                if (++seconds < SyncPeriodSeconds)
                    continue;
                seconds = 0;
                if (!Config.Authorized || Config.Demo)
                    continue;
                try
                {
                    App.Site.Connect(null, null);
                }
                catch (Exception ex)
                {
                    // A failed sync is tried again on the next round.
                    Logger.Log.Error("Order list sync failed: " + ex.Message, ex);
                }
            }
        }
    }
}
