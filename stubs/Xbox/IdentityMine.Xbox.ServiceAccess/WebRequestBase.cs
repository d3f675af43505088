// Stand-in for the console framework's WebRequestBase (IdentityMine.Xbox.ServiceAccess): sends the request over HTTP with System.Net.WebRequest.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace IdentityMine.Xbox.ServiceAccess
{
    /// <summary>
    /// One request, submitted once through DataProvider. Each attempt calls GetUrl() again, sends
    /// a GET (HasRequestStream() None) or a POST, lets ModifyRequest change method and headers,
    /// writes the body and gives up after Timeout. Failures without an HTTP status or with a 5xx
    /// status are tried again AutoRetryCount times and then, if IsPromptingRetry, wait in the
    /// RetryPromptQueue; other failures are reported at once. The callback is called exactly
    /// once, on the UI dispatcher, also after Cancel().
    /// </summary>
    public abstract class WebRequestBase : IRequestBase, IRequestItem, IWebRequest
    {
        private readonly object _sync = new object();
        private Func<WebResultBase> _createResult;
        private Action<WebResultBase> _deliver;
        private bool _started;
        private bool _finished;
        private WebRequest _current;
        private WebResultBase _lastFailure;

        protected WebRequestBase()
        {
            Timeout = TimeSpan.FromSeconds(60);
        }

        public string FriendlyName { get; set; }

        public int AutoRetryCount { get; set; }

        public bool IsPromptingRetry { get; set; }

        /// <summary>
        /// The time allowed for each attempt.
        /// </summary>
        public TimeSpan Timeout { get; set; }

        protected abstract string GetUrl();

        protected virtual void ModifyRequest(WebRequest request)
        {
        }

        protected virtual RequestStreamKind HasRequestStream()
        {
            return RequestStreamKind.None;
        }

        protected virtual void WriteRequestStream(RequestStreamWriter writer)
        {
        }

        internal virtual string GetCacheKeyIfCaching()
        {
            return null;
        }

        internal virtual TimeSpan GetCacheLifetime()
        {
            return TimeSpan.Zero;
        }

        /// <summary>
        /// Stops the request (and any pending retry) and calls back once with IsCanceled. Does
        /// nothing once the request has finished.
        /// </summary>
        public void Cancel()
        {
            WebRequest current;
            lock (_sync)
            {
                if (!_started || _finished)
                    return;

                _finished = true;
                current = _current;
                _current = null;
            }

            RetryPromptQueue.Remove(this);
            if (current != null)
            {
                current.Abort();
            }

            WebResultBase result = _createResult();
            result.IsCanceled = true;
            Post(result);
        }

        internal void Start(Func<WebResultBase> createResult, Action<WebResultBase> deliver)
        {
            lock (_sync)
            {
                if (_started)
                    throw new InvalidOperationException("A request can be submitted only once.");

                _started = true;
                _createResult = createResult;
                _deliver = deliver;
            }

            Task.Run(() => RunAsync(true));
        }

        /// <summary>
        /// Sends the request again after the user chose to retry.
        /// </summary>
        internal void Resend()
        {
            Task.Run(() => RunAsync(false));
        }

        /// <summary>
        /// Reports the last failure after the user declined to retry.
        /// </summary>
        internal void FailAfterPrompt()
        {
            Finish(_lastFailure);
        }

        private async Task RunAsync(bool useCache)
        {
            string cacheKey = null;
            try
            {
                cacheKey = GetCacheKeyIfCaching();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Could not build the cache key of " + FriendlyName + ": " + e.Message);
            }

            // Only plain GETs are cached: a request with a body (a form post) is always sent.
            if (useCache && cacheKey != null && HasRequestStream() == RequestStreamKind.None)
            {
                BufferedWebResponse cached = CacheManager.Get(cacheKey);
                if (cached != null)
                {
                    WebResultBase result = _createResult();
                    result.Process(this, cached);
                    if (result.IsSuccessful)
                    {
                        Finish(result);
                        return;
                    }
                }
            }

            int retriesLeft = AutoRetryCount;
            while (true)
            {
                lock (_sync)
                {
                    if (_finished)
                        return;
                }

                Outcome outcome = await AttemptAsync().ConfigureAwait(false);
                WebResultBase result = outcome.Result;

                if (result.IsSuccessful)
                {
                    if (outcome.Method != "GET")
                    {
                        // A request that changed the server leaves every kept reply stale.
                        CacheManager.Clear();
                    }
                    else if (cacheKey != null)
                    {
                        CacheManager.Put(cacheKey, GetCacheLifetime(), outcome.Response);
                    }

                    Finish(result);
                    return;
                }

                if (!outcome.CanRetry)
                {
                    Finish(result);
                    return;
                }

                if (retriesLeft > 0)
                {
                    retriesLeft--;
                    continue;
                }

                if (IsPromptingRetry)
                {
                    lock (_sync)
                    {
                        if (_finished)
                            return;

                        _lastFailure = result;
                        RetryPromptQueue.Add(this);
                    }

                    return;
                }

                Finish(result);
                return;
            }
        }

        /// <summary>
        /// Sends the request once. A failure can be retried when no HTTP status came back (network
        /// failure or timeout) or the status was 5xx.
        /// </summary>
        private async Task<Outcome> AttemptAsync()
        {
            var outcome = new Outcome { Result = _createResult() };
            WebRequest request;
            byte[] body = null;
            try
            {
                request = WebRequest.Create(GetUrl());
                RequestStreamKind kind = HasRequestStream();
                request.Method = kind == RequestStreamKind.None ? "GET" : "POST";
                if (kind == RequestStreamKind.Empty)
                {
                    body = new byte[0];
                }
                else if (kind != RequestStreamKind.None)
                {
                    var writer = new RequestStreamWriter();
                    WriteRequestStream(writer);
                    body = writer.GetBytes();
                    request.ContentType = kind == RequestStreamKind.RawContent || kind == RequestStreamKind.RawText
                        ? "text/plain; charset=utf-8"
                        : "application/x-www-form-urlencoded";
                }

                ModifyRequest(request);
                outcome.Method = request.Method;
                if (Timeout > TimeSpan.Zero)
                {
                    request.Timeout = (int)Math.Min(int.MaxValue, Timeout.TotalMilliseconds);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Could not build " + FriendlyName + ": " + e.Message);
                return outcome;
            }

            lock (_sync)
            {
                if (_finished)
                    return outcome;

                _current = request;
            }

            bool timedOut = false;
            using (new Timer(_ => { timedOut = true; request.Abort(); }, null,
                Timeout > TimeSpan.Zero ? Timeout : System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan))
            {
                try
                {
                    if (body != null && request.Method != "GET" && request.Method != "HEAD")
                    {
                        request.ContentLength = body.Length;
                        if (body.Length > 0)
                        {
                            using (Stream stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                            {
                                await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                            }
                        }
                    }

                    using (WebResponse webResponse = await request.GetResponseAsync().ConfigureAwait(false))
                    {
                        BufferedWebResponse response = await BufferedWebResponse.ReadAsync(webResponse).ConfigureAwait(false);
                        if (response.StatusCode >= 200 && response.StatusCode < 300)
                        {
                            outcome.Result.Process(this, response);
                            outcome.Response = response;
                        }
                        else
                        {
                            outcome.Result.Error = new WebResultError(response.StatusCode, response.StatusDescription);
                            outcome.CanRetry = response.StatusCode >= 500;
                        }
                    }
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    var http = (HttpWebResponse)e.Response;
                    outcome.Result.Error = new WebResultError((int)http.StatusCode, http.StatusDescription);
                    outcome.CanRetry = (int)http.StatusCode >= 500;
                    http.Dispose();
                }
                catch (Exception e)
                {
                    outcome.CanRetry = true;
                    LogFailure(timedOut ? "timed out" : e.Message);
                }
            }

            lock (_sync)
            {
                if (_current == request)
                {
                    _current = null;
                }
            }

            return outcome;
        }

        private void LogFailure(string reason)
        {
            lock (_sync)
            {
                if (_finished)
                    return;
            }

            Console.Error.WriteLine(FriendlyName + " failed: " + reason);
        }

        private void Finish(WebResultBase result)
        {
            lock (_sync)
            {
                if (_finished)
                    return;

                _finished = true;
                _current = null;
            }

            Post(result);
        }

        private void Post(WebResultBase result)
        {
            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() => _deliver(result));
        }

        private class Outcome
        {
            public WebResultBase Result;
            public bool CanRetry;
            public BufferedWebResponse Response;
            public string Method;
        }
    }
}
