/*
 * Tracks one server's relay connection through the NoRelay, AttemptingRelay and RelayConnected
 * states, reporting each change through StateChanged. MakeRelayConnection, or
 * InitializeRelayConnected for a server already on a relay, records the server, subscribes to its
 * property changes and tests its connection. When a relay is needed, StartRelay asks the service
 * to relay the device while DoLongPolling waits on a pub-sub channel for the relay host and port.
 * ConnectRelay applies that address, and Initialize then marks the relay connected, hands over the
 * cached server and starts a two-minute check timer. Sign-out, a change of active server, a failed
 * step, a timeout or the server becoming directly reachable all end in StopRelay.
 */
using BraviNor;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using System.Collections.Generic;

namespace DalriDor.Helpers
{
    public class RelayHelper
    {
        /// <summary>
        /// Built lazily by the Instance getter. The constructor hooks account and server-manager
        /// events, so the instance reacts to them from its first access on.
        /// </summary>
        private static RelayHelper instance;

        public static RelayHelper Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new RelayHelper();
                }
                return instance;
            }
        }

        /// <summary>
        /// The timer exists only between Initialize and the next StopRelay. The tracked view model
        /// is null whenever the state returns to NoRelay.
        /// </summary>
        DispatcherTimer _relayCheckTimer;
        PlexServerViewModel _server;
        RelayState _state;

        /// <summary>
        /// Each StopRelay call site passes one of these values to name why the relay ends.
        /// </summary>
        enum StopRelayReason
        {
            ServerChanged,
            RequestToRelayFailed,
            FailedToConnect,
            AttemptTimedOut,
            Aborted,
            DirectConnectionNowAvailable,
            UserSignedOut
        }

        /// <summary>
        /// DoLongPolling compares the time since _attemptStart against this value. A poll that
        /// fails 121 seconds after the attempt began ends the attempt with AttemptTimedOut.
        /// </summary>
        private readonly TimeSpan _attemptLifetime = TimeSpan.FromMinutes(2);
        /// <summary>
        /// DateTime.MinValue means no attempt is being timed. The State setter sets this field when
        /// entering AttemptingRelay and resets it on any other state.
        /// </summary>
        private DateTime _attemptStart = DateTime.MinValue;

        public RelayHelper()
        {
            MainViewModel.Instance.Account.StatusChanged += Account_StatusChanged;
            ValralioServerManager.Current.ActiveServerChanged += Current_ActiveServerChanged;
        }


        public PlexServerViewModel Server
        {
            get { return _server; }
        }

        public RelayState State
        {
            get
            {
                return _state;
            }
            // The steps run in a fixed order: update the server's status, set or clear the "Relay"
            // busy key, raise StateChanged, then detach the server on NoRelay. Because detaching
            // comes last, StateChanged handlers for a move to NoRelay can still read Server.
            private set
            {
                if (_state != value)
                {
                    _state = value;

                    if (_server != null)
                    {
                        _server.UpdateStatus();
                    }

                    if (_state == RelayState.AttemptingRelay)
                    {
                        _attemptStart = DateTime.Now;
                        MainViewModel.Instance.SetAppBusy("Relay");
                    }
                    else
                    {
                        MainViewModel.Instance.SetAppBusy("Relay", false);

                        if (_attemptStart != DateTime.MinValue)
                        {
                            _attemptStart = DateTime.MinValue;
                        }
                    }

                    if (StateChanged != null)
                    {
                        StateChanged(this, EventArgs.Empty);
                    }

                    if (_state == RelayState.NoRelay &&
                        _server != null)
                    {
                        _server.PropertyChanged -= _server_PropertyChanged;
                        _server = null;
                    }
                }
            }
        }

        /// <summary>
        /// MakeRelayConnection sets this only on paths that request a new relay. Initialize invokes
        /// it with the cached server; when it is null, Initialize refreshes the account's current
        /// server instead.
        /// </summary>
        public Action<ValralioServer> OnServerRelayed { get; set; }

        /// <summary>
        /// Ends the relay when the active server becomes null or gets a different Id than the
        /// relayed one. Nothing happens while no server is tracked.
        /// </summary>
        void Current_ActiveServerChanged(object sender, EventArgs e)
        {
            if (_server != null)
            {
                ValralioServer activeServerCache = ValralioServerManager.Current.ActiveServer;
                if (activeServerCache == null ||
                    activeServerCache.Id != _server.Id)
                {
                    StopRelay(StopRelayReason.ServerChanged);
                }
            }
        }

        void Account_StatusChanged(object sender, EventArgs e)
        {
            if (MainViewModel.Instance.Account.Status != ValralioAccountStatusKind.SignedIn)
            {
                StopRelay(StopRelayReason.UserSignedOut);
            }
        }

        /// <summary>
        /// Acts only for a server other than the one already tracked. It aborts any earlier relay,
        /// enters AttemptingRelay and retests the existing relay connection. Unlike
        /// MakeRelayConnection, a failed test here does not request a new relay.
        /// </summary>
        public void InitializeRelayConnected(PlexServerViewModel serverVM)
        {
            if (_server == null || _server.Id != serverVM.Id)
            {
                StopRelay(StopRelayReason.Aborted);
                State = RelayState.AttemptingRelay;

                _server = serverVM;
                _server.PropertyChanged += _server_PropertyChanged;

                _server.ActiveConnection.TryTestConnectionAsync((tested) =>
                        {
                            if (tested.IsAvailable)
                            {
                                Initialize();
                            }
                            else
                            {
                                StopRelay(StopRelayReason.FailedToConnect);
                            }
                        });
            }
        }

        /// <summary>
        /// Does nothing when the same server is already in an active attempt or relay and is
        /// reachable. Otherwise it resets and picks one case. If the server is already relay
        /// connected, it retests and requests a new relay if that fails. If it is unreachable but
        /// can relay, it requests a relay at once. If it is unreachable and cannot relay, it gives
        /// up. If it is directly reachable, no relay is needed.
        /// </summary>
        public void MakeRelayConnection(PlexServerViewModel serverVM, Action<ValralioServer> onServerRelayed = null)
        {
            if ((_server != serverVM || _state == RelayState.NoRelay || !serverVM.IsAvailable))
            {
                StopRelay(StopRelayReason.Aborted);

                if (serverVM != null)
                {
                    if (serverVM.IsRelayConnected)
                    {
                        _server = serverVM;
                        _server.PropertyChanged += _server_PropertyChanged;
                        // State is set after _server is assigned, so the setter's UpdateStatus
                        // call reaches the new server.
                        State = RelayState.AttemptingRelay;

                        _server.ActiveConnection.TryTestConnectionAsync((tested) =>
                        {
                            if (tested.IsAvailable)
                            {
                                Initialize();
                            }
                            else
                            {
                                if (_server != null && _server.Server.CanRelay)
                                {
                                    OnServerRelayed = onServerRelayed;
                                    // Polling must start after the state becomes AttemptingRelay,
                                    // because DoLongPolling returns at once in any other state. It
                                    // starts before the relay request, so the channel is already
                                    // waiting when the answer comes.
                                    DoLongPolling();
                                    StartRelay();
                                }
                                else
                                {
                                    StopRelay(StopRelayReason.FailedToConnect);
                                }
                            }
                        });
                    }
                    else if (!serverVM.Server.IsAvailable && serverVM.Server.CanRelay)
                    {
                        _server = serverVM;
                        _server.PropertyChanged += _server_PropertyChanged;
                        State = RelayState.AttemptingRelay;

                        OnServerRelayed = onServerRelayed;
                        DoLongPolling();
                        StartRelay();
                    }
                    else if (!serverVM.IsAvailable)
                    {
                        // The toast is shown only to a signed-in user. A signed-out user just has
                        // the relay reset.
                        if (MainViewModel.Instance.Account.Status == ValralioAccountStatusKind.SignedIn)
                        {
                            StopRelay(StopRelayReason.FailedToConnect);
                            MainViewModel.Instance.Toaster.Toast(PlexResources.AppStrings.SelectedServerUnavailableToast);
                        }
                        else
                        {
                            StopRelay(StopRelayReason.UserSignedOut);
                        }
                    }
                    else
                    {
                        StopRelay(StopRelayReason.DirectConnectionNowAvailable);
                    }
                }
            }
        }

        /// <summary>
        /// Only IsAvailable changes matter here. If the server becomes reachable over the relay
        /// while not yet connected, Initialize completes the attempt. If it becomes reachable while
        /// not relay connected, a direct path exists and the relay is dropped.
        /// </summary>
        void _server_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsAvailable")
            {
                if (_server != null)
                {
                    if (_server.IsRelayConnected && _server.IsAvailable)
                    {
                        if(_state != RelayState.RelayConnected)
                        {
                            Initialize();
                        }
                    }
                    else if (_server.IsAvailable)
                    {
                        StopRelay(StopRelayReason.DirectConnectionNowAvailable);
                    }
                }
            }
        }

        /// <summary>
        /// Waits one second, then rechecks that an attempt is still live before sending the relay
        /// request. An owned server is addressed by the account's user id and a shared one by its
        /// owner's numeric id. For example, owner "123" and machine "abc" give
        /// "/devices/123/abc/relay".
        /// </summary>
        private void StartRelay()
        {
            if (_server == null)
                return;

            DispatcherWait.WaitToCallback(TimeSpan.FromSeconds(1), () =>
                {
                    if (_server != null && _state != RelayState.NoRelay)
                    {
                        ValralioServer ps = _server.Server;
                        string serverId = ps.IsOwned? MainViewModel.Instance.Account.PlexuserId : ps.OwnerNumericId;
                        if (string.IsNullOrEmpty(serverId))
                        {
                            StopRelay(StopRelayReason.FailedToConnect);
                            return;
                        }
                        string address = string.Format("/devices/{0}/{1}/relay", serverId, _server.MachineIdentifier);
                        Dictionary<string, string> additionalHeaders = new Dictionary<string, string>();
                        additionalHeaders.Add("user_id", MainViewModel.Instance.Account.PlexuserId);

                        // The client is built from the account token with a 60-second timeout. If
                        // none can be built, the attempt stops as FailedToConnect.
                        PlexClient myValralioCache = PlexClient.FromMyPlexAccessToken(MainViewModel.Instance.Account.PlexAuthToken, TimeSpan.FromSeconds(60));
                        if (myValralioCache == null)
                        {
                            StopRelay(StopRelayReason.FailedToConnect);
                            return;
                        }

                        // The busy flag and OnAttemptingRelay(true) bracket the request, and both
                        // are cleared in the response callback before the result is examined.
                        MainViewModel.Instance.SetAppBusy("relay");
                        if (OnAttemptingRelay != null)
                        {
                            OnAttemptingRelay(this, new BoolEventHandler() { IsAttemptingRelay = true });
                        }
                        myValralioCache.GetContainerAsyncNonResult(address, additionalHeaders, (req, res) =>
                        {
                            MainViewModel.Instance.SetAppBusy("relay", false);

                            if (OnAttemptingRelay != null)
                            {
                                OnAttemptingRelay(this, new BoolEventHandler() { IsAttemptingRelay = false });
                            }

                            // A failed request ends the attempt only if the server is still
                            // tracked, still not directly reachable and the user is signed in. In
                            // any other case the long poll keeps running.
                            if (!res.IsSuccessful && _server != null && !_server.IsAvailable && MainViewModel.Instance.Account.Status == ValralioAccountStatusKind.SignedIn)
                            {
                                MainViewModel.Instance.Toaster.Toast(PlexResources.AppStrings.SelectedServerUnavailableToast);
                                StopRelay(StopRelayReason.RequestToRelayFailed);
                            }
                        }, false);
                    }
                    else
                    {
                        StopRelay(StopRelayReason.Aborted);
                    }
                });
        }

        /// <summary>
        /// Safe to call repeatedly. State-related cleanup happens only when a relay is active, but
        /// the timer is disposed every time. The ConnectionTestComplete handler is detached before
        /// the state changes, so it cannot fire during the reset.
        /// </summary>
        private void StopRelay(StopRelayReason reason)
        {
            if (_state != RelayState.NoRelay)
            {
                ValralioServerManager.Current.ConnectionTestComplete -= Current_ConnectionTestComplete;
                State = RelayState.NoRelay;

                if (_activeRelayPollRequest != null)
                {
                    _activeRelayPollRequest.Cancel();
                    _activeRelayPollRequest = null;
                }
            }

            DisposeTimer();
        }

        IRequestItem _activeRelayPollRequest;
        /// <summary>
        /// Reissues itself after each unsuccessful result. The loop ends on a successful result,
        /// when the state leaves AttemptingRelay, when the server is lost or directly reachable, or
        /// once _attemptLifetime has passed.
        /// </summary>
        private void DoLongPolling()
        {
            if (_state != RelayState.AttemptingRelay)
                return;

            if (_server == null)
            {
                StopRelay(StopRelayReason.Aborted);
                return;
            }
            

            if (_server.IsAvailable)
            {
                StopRelay(StopRelayReason.DirectConnectionNowAvailable);
                return;
            }

            if (_attemptStart != DateTime.MinValue)
            {
                TimeSpan duration = DateTime.Now - _attemptStart;
                if (duration > _attemptLifetime)
                {
                    StopRelay(StopRelayReason.AttemptTimedOut);

                    return;
                }
            }

            // The pending request is kept so StopRelay can cancel it. The callback clears the
            // field first, so a later StopRelay does not cancel a finished request.
            _activeRelayPollRequest = ServiceRequests.GetPubSubchannelRequest(MainViewModel.Instance.Account.PlexuserId,
                PlexDefaultHttpHeaders.XPlexClientIdentifier, MainViewModel.Instance.Account.PlexAuthToken,
                (accountRequest, relayResult) =>
                {
                    _activeRelayPollRequest = null;
                    if (relayResult.IsSuccessful)
                    {
                        ConnectRelay(relayResult);
                    }
                    else
                    {
                        DoLongPolling();
                    }
                });
        }

        public event EventHandler<BoolEventHandler> OnAttemptingRelay;

        /// <summary>
        /// Cancels any server refresh in progress, then points the server at the relay host and
        /// port from the poll result. If the resulting connection answers, the view model is
        /// refreshed and Initialize completes the relay; otherwise the relay stops.
        /// </summary>
        private void ConnectRelay(RelayResult relayResult)
        {
            ValralioServerManager.Current.CancelRefresh();
            _server.Server.SetRelayConnection(relayResult.Host, relayResult.Port,
                (relayConnection) =>
                {
                    if (_server != null && relayConnection.IsAvailable)
                    {
                        _server.Refresh();
                        Initialize();
                    }
                    else
                    {
                        StopRelay(StopRelayReason.FailedToConnect);
                    }
                }
                );
        }

        /// <summary>
        /// Runs only from AttemptingRelay, so repeated availability callbacks do not run it twice.
        /// The handoff to OnServerRelayed or the current server is queued on the UI dispatcher. By
        /// the time it runs, StopRelay may have cleared _server, so that is checked again there.
        /// </summary>
        private void Initialize()
        {
            if (_state == RelayState.AttemptingRelay)
            {
                State = RelayState.RelayConnected;
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (_server != null)
                    {
                        ValralioServer cachedServer = ValralioServerManager.Current.FindServer(_server.Id, false);
                        if (cachedServer != null)
                        {
                            if (OnServerRelayed != null)
                            {
                                OnServerRelayed(cachedServer);
                            }
                            else if (MainViewModel.Instance.Account.CurrentServer != null && MainViewModel.Instance.Account.CurrentServer.Id == _server.Id)
                            {
                                MainViewModel.Instance.Account.CurrentServer.Refresh(cachedServer);
                            }
                            else
                            {
                                // There is no callback to receive the server and it is not the
                                // current server, so the relay has no consumer and is dropped.
                                StopRelay(StopRelayReason.ServerChanged);
                            }
                        }
                    }
                });

                ValralioServerManager.Current.ConnectionTestComplete += Current_ConnectionTestComplete;
                // IntitializeRelayCheckTimer keeps an existing timer. Stopping first and then
                // starting restarts the two-minute interval from zero.
                StopRelayCheckTimer();
                IntitializeRelayCheckTimer();
                StartRelayCheckTimer();
            }
        }

        /// <summary>
        /// Reacts to each server connection test while relayed. It stops the relay if the server is
        /// gone, is no longer the current server, or is now directly reachable. Otherwise it
        /// resumes the periodic check.
        /// </summary>
        void Current_ConnectionTestComplete(object sender, EventArgs e)
        {
            if (_server == null)
            {
                StopRelay(StopRelayReason.Aborted);
            }
            else if (MainViewModel.Instance.Account.CurrentServer == null || _server.Id != MainViewModel.Instance.Account.CurrentServer.Id)
            {
                StopRelay(StopRelayReason.ServerChanged);
            }
            else if (_server.IsAvailable &&
                        !_server.IsRelayConnected)
            {
                // The server is captured before StopRelay, because moving to NoRelay sets _server
                // to null.
                PlexServerViewModel server = _server;
                StopRelay(StopRelayReason.DirectConnectionNowAvailable);

                if (MainViewModel.Instance.Account.CurrentServer != null && MainViewModel.Instance.Account.CurrentServer.Id == server.Id)
                {
                    ValralioServer cachedServer = ValralioServerManager.Current.FindServer(server.Id, false);
                    if (cachedServer != null)
                    {
                        MainViewModel.Instance.Account.CurrentServer.Refresh(cachedServer);
                    }
                }
            }
            else
            {
                StartRelayCheckTimer();
            }
        }

        /// <summary>
        /// Creates the timer once. Later calls keep the existing instance until DisposeTimer drops
        /// it.
        /// </summary>
        void IntitializeRelayCheckTimer()
        {
            if (_relayCheckTimer != null)
            {
                return;
            }

            _relayCheckTimer = new DispatcherTimer();
            _relayCheckTimer.Interval = TimeSpan.FromMinutes(2);
            _relayCheckTimer.Tick += relayCheckTimer_Tick;
        }

        void StartRelayCheckTimer()
        {
            if (_relayCheckTimer == null)
            {
                return;
            }

            _relayCheckTimer.Start();
        }

        void StopRelayCheckTimer()
        {
            if (_relayCheckTimer == null)
            {
                return;
            }

            _relayCheckTimer.Stop();
        }

        /// <summary>
        /// Stopping and then starting restarts the interval from zero.
        /// </summary>
        void ResetRelayCheckTimer()
        {
            if (_relayCheckTimer == null)
            {
                return;
            }

            _relayCheckTimer.Stop();
            _relayCheckTimer.Start();
        }

        /// <summary>
        /// Unhooks Tick and drops the reference, so the next Initialize builds a fresh timer.
        /// </summary>
        void DisposeTimer()
        {
            if (_relayCheckTimer == null)
            {
                return;
            }

            _relayCheckTimer.Stop();
            _relayCheckTimer.Tick -= relayCheckTimer_Tick;
            _relayCheckTimer = null;
        }

        /// <summary>
        /// The timer is stopped on each tick. It restarts here only when the server list is in a
        /// usable state. After the account refresh branch it stays stopped until
        /// Current_ConnectionTestComplete restarts it.
        /// </summary>
        void relayCheckTimer_Tick(object sender, EventArgs e)
        {
            StopRelayCheckTimer();

            if (ValralioServerManager.Current.State == ValralioServersState.None ||
                ValralioServerManager.Current.State == ValralioServersState.ErrorRefreshing)
            {
                MainViewModel.Instance.Account.Refresh(false);
            }
            else
            {
                StartRelayCheckTimer();
            }
        }

        public event EventHandler StateChanged;


    }

    /// <summary>
    /// Arguments for OnAttemptingRelay. StartRelay sends IsAttemptingRelay true when the relay
    /// request goes out and false when its response arrives.
    /// </summary>
    public class BoolEventHandler : EventArgs
    {
        public BoolEventHandler() : base() { }
        public bool IsAttemptingRelay { get; set; }
    }
}
