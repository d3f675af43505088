// Stand-in for the console framework's RetryPromptQueue (IdentityMine.Xbox.ServiceAccess): failed requests waiting for the user's retry or cancel.
using System;
using System.Collections.Generic;
using System.Linq;

namespace IdentityMine.Xbox.ServiceAccess
{
    /// <summary>
    /// Requests with IsPromptingRetry wait here after their last failed attempt. ItemAdded is
    /// raised on the UI dispatcher; Retry() sends every waiting request again, Cancel() reports
    /// each one's failure to its callback.
    /// </summary>
    public static class RetryPromptQueue
    {
        private static readonly List<WebRequestBase> _items = new List<WebRequestBase>();

        public static event EventHandler ItemAdded;

        /// <summary>
        /// The friendly names of the waiting requests.
        /// </summary>
        public static IList<string> GetRetryItems()
        {
            lock (_items)
            {
                return _items.Select(item => item.FriendlyName).ToList();
            }
        }

        public static void Retry()
        {
            foreach (var item in TakeAll())
            {
                item.Resend();
            }
        }

        public static void Cancel()
        {
            foreach (var item in TakeAll())
            {
                item.FailAfterPrompt();
            }
        }

        internal static void Add(WebRequestBase request)
        {
            lock (_items)
            {
                _items.Add(request);
            }

            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var handler = ItemAdded;
                if (handler != null)
                {
                    handler(null, EventArgs.Empty);
                }
            });
        }

        internal static void Remove(WebRequestBase request)
        {
            lock (_items)
            {
                _items.Remove(request);
            }
        }

        private static List<WebRequestBase> TakeAll()
        {
            lock (_items)
            {
                var items = _items.ToList();
                _items.Clear();
                return items;
            }
        }
    }
}
