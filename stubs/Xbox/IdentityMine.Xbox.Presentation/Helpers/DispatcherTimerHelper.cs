// Stand-in for the app framework's DispatcherTimerHelper: run an action once, later, on the UI dispatcher.
using System;
using System.Windows.Threading;

namespace IdentityMine.Xbox.Presentation.Helpers
{
    public static class DispatcherTimerHelper
    {
        /// <summary>
        /// Runs the action once after the delay; stopping the returned timer first cancels it.
        /// </summary>
        public static DispatcherTimer On(TimeSpan delay, Action action)
        {
            var timer = new DispatcherTimer { Interval = delay };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                action();
            };
            timer.Start();
            return timer;
        }
    }
}
