// Stand-in for the Silverlight DispatcherTimer: ticks raised on the UI dispatcher.
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Threading
{
    /// <summary>
    /// Raises Tick on Deployment.Current.Dispatcher every Interval while enabled. The next interval
    /// starts after a tick has run, so ticks never pile up behind a busy UI thread. An enabled
    /// timer is kept alive, as the UI dispatcher keeps it on the console.
    /// </summary>
    public class DispatcherTimer
    {
        private static readonly HashSet<DispatcherTimer> _enabledTimers = new HashSet<DispatcherTimer>();

        private readonly object _sync = new object();
        private Timer _timer;
        private int _generation;

        public TimeSpan Interval { get; set; }

        public bool IsEnabled { get; private set; }

        public event EventHandler Tick;

        /// <summary>
        /// Starts the timer; on a running timer the interval starts again.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                StopTimer();
                IsEnabled = true;
                Arm(_generation);
                lock (_enabledTimers)
                {
                    _enabledTimers.Add(this);
                }
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                StopTimer();
                IsEnabled = false;
                lock (_enabledTimers)
                {
                    _enabledTimers.Remove(this);
                }
            }
        }

        private void StopTimer()
        {
            _generation++;
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        private void Arm(int generation)
        {
            if (_timer != null)
            {
                _timer.Dispose();
            }

            TimeSpan due = Interval < TimeSpan.Zero ? TimeSpan.Zero : Interval;
            _timer = new Timer(state => Deployment.Current.Dispatcher.BeginInvoke(() => OnTick(generation)), null, due, Timeout.InfiniteTimeSpan);
        }

        private void OnTick(int generation)
        {
            lock (_sync)
            {
                if (!IsEnabled || generation != _generation)
                {
                    return;
                }
            }

            EventHandler handler = Tick;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }

            lock (_sync)
            {
                if (IsEnabled && generation == _generation)
                {
                    Arm(generation);
                }
            }
        }
    }
}
