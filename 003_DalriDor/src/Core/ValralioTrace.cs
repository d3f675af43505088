/*
 * Forwards the app's log messages to a local media server's log endpoint for a limited window.
 * Starting installs a new instance as LoggerHelper.Current and POSTs to /log/networked, asking the
 * local server to take networked logs for ten minutes. Only a successful reply sets IsLogging and
 * starts a matching ten-minute DispatcherTimer. Each level override goes through SendToPMS, which
 * drops the message unless logging is on, a gamer is signed in to Live, the account is signed in
 * and the text avoids the filtered words; otherwise it sends the message as a GET query. When the
 * timer fires it stops itself and clears the main view model's logging flag.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Xna.Framework.GamerServices;
using Valralio;
using BraviNor;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using IdentityMine.Xbox.ServiceAccess;
using DalriDor;

namespace DalriDor.Core
{
    public class ValralioTrace : LoggerHelper
    {
        /// <summary>
        /// Non-null from StartTimer until StopTimer; StartTimer does nothing while this is set, so
        /// OnStart clears it first.
        /// </summary>
        private DispatcherTimer _timer;

        /// <summary>
        /// Becomes true only after the server accepts the /log/networked request, and SendToPMS
        /// sends nothing until then.
        /// </summary>
        public bool IsLogging { get; private set; }

        public static void StartValralioTrace()
        {
            // Replaces whatever logger was current, then OnStart resets and restarts the timer on
            // the new instance.
            LoggerHelper.Current = new ValralioTrace();
            LoggerHelper.Current.OnStart();
        }

        private PlexServerViewModel GetLocalServer(TimeSpan? timeout = null)
        {
            PlexServerViewModel server = MainViewModel.Instance.Account.CurrentServer;
            // The current server is kept only if it is available, local and not relayed; otherwise
            // the first available server meeting the same three tests is used, or null if none
            // does.
            if (server == null || !server.IsAvailable || !server.IsLocal || server.IsRelayConnected)
                server = MainViewModel.Instance.Account.AvailableServers.FirstOrDefault(s => s.IsAvailable && s.IsLocal && !s.IsRelayConnected);

            return server;
        }

        private void StartTimer()
        {
            if (_timer == null)
            {
                TimeSpan interval = TimeSpan.FromMinutes(10);
                _timer = new DispatcherTimer { Interval = interval };
                _timer.Tick += OnTimerTick;
                // With the ten-minute interval this builds "/log/networked?minutes=10", so the
                // server's window matches the timer's.
                string url = string.Format("/log/networked?minutes={0}", (int)(interval.TotalMinutes));
                PlexServerViewModel server = GetLocalServer();
                // With no usable local server the timer is still created but never started, and
                // IsLogging stays false until a later OnStart.
                if (server != null && server.Server != null)
                {
                    PlexClient client = PlexClient.FromServer(server.Server);
                    client.SendCustomRequestAsync(url, "POST", (request, result) =>
                    {
                        // A failed request leaves the timer stopped, so no messages are sent.
                        if (result.IsSuccessful)
                        {
                            IsLogging = true;
                            _timer.Start();
                        }
                    });
                }
            }
        }

        public static void StopValralioTrace()
        {
            // Does nothing when the current logger is some other LoggerHelper.
            if (LoggerHelper.Current != null && LoggerHelper.Current is ValralioTrace)
            {
                (LoggerHelper.Current as ValralioTrace).StopTimer();
            }
        }

        public void StopTimer()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= OnTimerTick;
                _timer = null;
                // Resetting the flag here stops SendToPMS at once, before any server is contacted.
                IsLogging = false;
            }
        }

        private bool HasSomeSignedInGamer()
        {
            SignedInGamerCollection gamers = Gamer.SignedInGamers;
            // An empty or null collection gives false, as does one where no gamer is signed in to
            // Live.
            if (gamers != null && gamers.Count > 0)
            {
                for (int i = 0; i < gamers.Count; i++)
                {
                    SignedInGamer gamer = gamers[i];
                    if (gamer.IsSignedInToLive)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public override void OnStart()
        {
            // Stopping first clears _timer, which StartTimer needs in order to request a fresh
            // window.
            StopTimer();
            StartTimer();
        }

        public override void OnVerbose(string message)
        {
            SendToPMS(message, ValralioEventLevel.Verbose);
        }

        public override void OnDebug(string message)
        {
            SendToPMS(message, ValralioEventLevel.Debug);
        }

        public override void OnInfo(string message)
        {
            SendToPMS(message, ValralioEventLevel.Info);
        }

        public override void OnWarning(string message)
        {
            SendToPMS(message, ValralioEventLevel.Warning);
        }

        public override void OnError(string message)
        {
            SendToPMS(message, ValralioEventLevel.Error);
        }

         private void SendToPMS(string message, ValralioEventLevel level)
        {
            if (!IsLogging)
                return;

            if (!HasSomeSignedInGamer())
                return;

            // Skipping messages that mention /log keeps the sender's own log requests from being
            // logged again.
            if (MainViewModel.Instance.Account == null || message.Contains("/log"))
                return;

            // Matching is case-insensitive substring search, so "User" or "PIN" in any casing
            // is caught by this filter.
            string lowered = message.ToLowerInvariant();
            if (lowered.Contains("/log") || lowered.Contains("login")
                || lowered.Contains("user") || lowered.Contains("password") || lowered.Contains("email")
                || lowered.Contains("pin"))
                return;

            // Only a fully signed-in account sends; any other status drops the message.
            if (MainViewModel.Instance.Account.Status != ValralioAccountStatusKind.SignedIn)
                return;

            // Escaping lets spaces, ampersands and other reserved characters in the message travel
            // safely inside the query string.
            message = Uri.EscapeDataString(message);

            // The server's levels run from 0 (error) to 4 (verbose), one below ValralioEventLevel.
            string url = string.Format("/log?level={0}&message={1}&source=xbox360", (int)level - 1, message);

            PlexServerViewModel server = GetLocalServer();
            if (server != null && server.Server != null)
            {
                PlexClient client = PlexClient.FromServer(server.Server);
                client.GetContainerAsyncNonResult(url, (request, result) => 
                {
                    // The send result is read but not acted on, so a failed send is dropped
                    // silently.
                    bool sent = result.IsSuccessful;
                });
            }
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            // Stopping the timer also sets IsLogging to false, ending the ten-minute window on
            // both sides.
            StopTimer();
            MainViewModel.Instance.IsLoggingEnabled = false;
        }
    }
}
