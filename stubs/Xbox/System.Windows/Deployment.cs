// Stand-in for the Silverlight Deployment and its UI Dispatcher: one UI thread that runs queued work in order.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace System.Windows
{
    /// <summary>
    /// The running application's deployment; only its UI dispatcher is used.
    /// </summary>
    public sealed class Deployment
    {
        private static readonly Deployment _current = new Deployment();

        private Deployment()
        {
            Dispatcher = new System.Windows.Threading.Dispatcher();
        }

        public static Deployment Current
        {
            get { return _current; }
        }

        public System.Windows.Threading.Dispatcher Dispatcher { get; private set; }
    }
}

namespace System.Windows.Threading
{
    /// <summary>
    /// One UI thread, started on first use, that runs queued work one item at a time in the order
    /// it was queued. An exception thrown by queued work is written to standard error and the
    /// thread goes on with the next item.
    /// </summary>
    public sealed class Dispatcher
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly object _startLock = new object();
        private volatile Thread _thread;

        internal Dispatcher()
        {
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == _thread;
        }

        public void BeginInvoke(Action action)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            EnsureStarted();
            _queue.Add(action);
        }

        public void BeginInvoke(Delegate method, params object[] args)
        {
            if (method == null)
                throw new ArgumentNullException("method");

            BeginInvoke(() => method.DynamicInvoke(args));
        }

        /// <summary>
        /// Runs the action on the UI thread and waits for it; on the UI thread it runs at once.
        /// An exception from the action is thrown again to the caller.
        /// </summary>
        public void Invoke(Action action)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            if (CheckAccess())
            {
                action();
                return;
            }

            Exception error = null;
            using (var done = new ManualResetEventSlim(false))
            {
                BeginInvoke(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }

            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        private void EnsureStarted()
        {
            if (_thread != null)
                return;

            lock (_startLock)
            {
                if (_thread == null)
                {
                    var thread = new Thread(Run) { IsBackground = true, Name = "UI dispatcher" };
                    _thread = thread;
                    thread.Start();
                }
            }
        }

        private void Run()
        {
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Unhandled exception on the UI dispatcher: " + e);
                }
            }
        }
    }
}
