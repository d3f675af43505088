// Stand-in for the console framework's DispatcherWait (IdentityMine.Xbox.ServiceAccess.Helpers).
using System;
using System.Threading;

namespace IdentityMine.Xbox.ServiceAccess.Helpers
{
    public static class DispatcherWait
    {
        /// <summary>
        /// Runs the callback once on the UI dispatcher after the delay.
        /// </summary>
        public static void WaitToCallback(TimeSpan delay, Action callback)
        {
            Timer timer = null;
            timer = new Timer(_ =>
            {
                timer.Dispose();
                System.Windows.Deployment.Current.Dispatcher.BeginInvoke(callback);
            });
            timer.Change(delay, Timeout.InfiniteTimeSpan);
        }
    }
}
