using System.Threading;

namespace GaldaTro.Common
{
    public static class ThreadEx
    {
        /// <summary>
        /// Puts the given thread, which is the calling one, to sleep; an Interrupt wakes it early
        /// without an error.
        /// </summary>
        public static void SleepEx(Thread thread, int milliseconds)
        {
            try
            {
                Thread.Sleep(milliseconds);
            }
            catch (ThreadInterruptedException)
            {
            }
        }
    }
}
