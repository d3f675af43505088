/*
 * Tracks whether the app owner is signed in to Valralio and which media servers that account can
 * reach. The Status setter is the hub: each change to it keeps or wipes session data, stops or
 * starts polling, and then shows the sign-in dialog or goes home. A sign-in can come from a stored
 * token checked in CheckValralioAuthenticatedStatus, from a username and password, or from an
 * activation code polled every five seconds. The last two, and a household user switch, all end in
 * HandleInitialUserSignin. Server-manager events fill AvailableServers and CurrentServer, and
 * ServerConnectionTestComplete then runs one-shot follow-ups such as finishing a user switch. The
 * purchase calls each fetch a fresh gamer token first, and presence text is written onto the
 * signed-in gamers.
 */
namespace DalriDor
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using Microsoft.Xna.Framework.GamerServices;
    using DalriDor.Dialogs;
    using DalriDor.Helpers;
    using DalriDor.Tiles;
    using BraviNor;
    using IdentityMine.Xbox.Presentation.Helpers;
    using IdentityMine.Xbox.Presentation.Storage;
    using IdentityMine.Xbox.Presentation.ViewModel;
    using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
    using IdentityMine.Xbox.ServiceAccess;
    using Microsoft.Xbox.Security.XAuth;
    using Valralio;
    using PlexResources;

    /// <summary>
    /// Account status for the video add
    /// </summary>
    public class AccountStatus : AccountStatusBase<LocalProfileData>
    {
        #region Nested Types

        /// <summary>
        /// Defines the AskPresenceData
        /// </summary>
        private class AskPresenceData
        {
            #region Properties

            /// <summary>
            /// Gets or sets the CompletedCallback
            /// </summary>
            public Action<bool> CompletedCallback { get; set; }

            /// <summary>
            /// Gets or sets the Key
            /// </summary>
            public string Key { get; set; }

            /// <summary>
            /// Gets or sets the Mode
            /// </summary>
            public string Mode { get; set; }

            /// <summary>
            /// Gets or sets the FallbackValue
            /// </summary>
            public string FallbackValue { get; set; }

            /// <summary>
            /// Gets or sets the Gamer
            /// </summary>
            public GamerInfo Gamer { get; set; }

            /// <summary>
            /// Gets or sets the Value
            /// </summary>
            public string Value { get; set; }

            #endregion
        }
        #endregion
        #region Fields

        /// <summary>
        /// Defines the _userChoicedPlayChoices
        /// </summary>
        private ChooseModalContent _userChoicedPlayChoices;

        /// <summary>
        /// Defines the _currentServer
        /// </summary>
        private PlexServerViewModel _currentServer;

        /// <summary>
        /// Defines the _status
        /// </summary>
        private ValralioAccountStatusKind _status;

        /// <summary>
        /// Defines the _valralioAuthToken
        /// </summary>
        private string _valralioAuthToken;

        /// <summary>
        /// Defines the _valralioUsername
        /// </summary>
        private string _valralioUsername;

        /// <summary>
        /// Defines the _valralioUserEmail
        /// </summary>
        private string _valralioUserEmail;

        /// <summary>
        /// Defines the _plexuserId
        /// </summary>
        private string _plexuserId;

        /// <summary>
        /// Defines the _errorStatus
        /// </summary>
        private SignInErrorKind _errorStatus;

        /// <summary>
        /// Defines the _currentGamerTag
        /// </summary>
        private string _currentGamerTag;

        /// <summary>
        /// Defines the _isSigningIn
        /// </summary>
        private bool _isSigningIn;

        /// <summary>
        /// Defines the _isRequestingCode
        /// </summary>
        private bool _isRequestingCode;

        /// <summary>
        /// Defines the _lastRefresh
        /// </summary>
        private DateTime _lastRefresh = DateTime.MinValue;

        /// <summary>
        /// Defines the _pinData
        /// </summary>
        private PinData _pinData = new PinData();

        /// <summary>
        /// Defines the _loginAuthToken
        /// </summary>
        private string _loginAuthToken;

        /// <summary>
        /// Defines the _timer
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Created by InitializeUserAvailabilityTimer after a successful sign-in. Each tick
        /// re-reads the household user list through GetUsers, and SignOutValralio stops it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _userAvailabilityTimer;
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AccountStatus"/> class.
        /// </summary>
        public AccountStatus()
        {
            // AvailableServers is assigned only here, since its setter is private. Later code only
            // adds, refreshes, removes or clears entries, so bindings to this one collection stay
            // valid.
            this.AvailableServers = new ObservableCollection<PlexServerViewModel>();
        }
        #endregion

        #region Events

        /// <summary>
        /// Defines the OnAvailableServersReady
        /// </summary>
        public event EventHandler OnAvailableServersReady;

        /// <summary>
        /// Defines the StatusChanged
        /// </summary>
        public event EventHandler StatusChanged;

        /// <summary>
        /// Gets or sets the OnAfterSwitchUserRefresh
        /// </summary>
        public Action OnAfterSwitchUserRefresh { get; set; }

        /// <summary>
        /// Gets or sets the OnShowUsersAfterVideoSharingConformation
        /// </summary>
        public Action OnShowUsersAfterVideoSharingConformation { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the UserStoreName
        /// </summary>
        public override string UserStoreName
        {
            get
            {
                return "Valralio";
            }
        }

        /// <summary>
        /// Gets the UserStoreDisplayName
        /// </summary>
        public override string UserStoreDisplayName
        {
            get
            {
                return "Valralio";
            }
        }

        /// <summary>
        /// Gets the AvailableServers
        /// </summary>
        public ObservableCollection<PlexServerViewModel> AvailableServers { get; private set; }

        /// <summary>
        /// Gets or sets the CurrentServer
        /// </summary>
        public PlexServerViewModel CurrentServer
        {
            get
            {
                return _currentServer;
            }

            private set
            {
                if (_currentServer != value)
                {
                    _currentServer = value;

                    // Only relay-connected servers touch the relay. The id test stops a second
                    // view model for the server the relay already serves from starting a new
                    // connection. Example: if RelayHelper already serves server id X and a fresh
                    // view model for X arrives, InitializeRelayConnected is skipped.
                    if (_currentServer != null && _currentServer.IsRelayConnected)
                    {
                        if (RelayHelper.Instance.Server == null || RelayHelper.Instance.Server.Id != _currentServer.Id)
                        {
                            RelayHelper.Instance.InitializeRelayConnected(_currentServer);
                        }
                    }

                    NotifyPropertyChanged("CurrentServer");
                }
            }
        }

        /// <summary>
        /// Gets the Status
        /// </summary>
        public ValralioAccountStatusKind Status
        {
            get
            {
                return _status;
            }

            private set
            {
                // Setting the same status again does nothing: there is no session wipe, no event
                // and no navigation. A repeat SignedIn, such as one from HandleInitialUserSignin
                // while already signed in, therefore reloads only through the Refresh call that
                // follows it there.
                if (_status != value)
                {
                    // Every status except SignedIn and SigningOut counts as not signed in, and the
                    // session is discarded before the new value is stored. SigningOut keeps the
                    // token and servers, so SignOutValralio can put the previous status back with
                    // its data intact if the sign-out fails.
                    switch (value)
                    {
                        case ValralioAccountStatusKind.SignedIn:
                        case ValralioAccountStatusKind.SigningOut:
                            break;
                        default:
                            // Resetting _lastRefresh lets the next Refresh call pass its 60-second
                            // test, because the time elapsed since DateTime.MinValue is far above
                            // 60 seconds.
                            _lastRefresh = DateTime.MinValue;
                            // This goes through the PlexAuthToken setter, so the server
                            // manager's access token is cleared too, not just the backing field.
                            PlexAuthToken = null;
                            ValralioUsername = null;
                            // With the login token cleared, SwitchUser and GetUsers build their
                            // client from a null token until a new sign-in stores one.
                            _loginAuthToken = null;
                            AvailableServers.Clear();
                            // CurrentServer is cleared while _status still holds the old value, so
                            // handlers of its property-change notification see the previous
                            // status.
                            CurrentServer = null;

                            // Ensure all the servers have been removed
                            ValralioServerManager.Current.Clear();
                            break;
                    }

                    // The field is written after the wipe and before the event, so StatusChanged
                    // listeners and all the code below read the new status.
                    _status = value;

                    NotifyPropertyChanged("Status");

                    // The delegate is copied into a local before the null check, so a listener
                    // removed in between cannot turn the invoke into a call on null.
                    var handler = StatusChanged;
                    if (handler != null)
                    {
                        handler.Invoke(this, EventArgs.Empty);
                    }

                    // The activation-code polling timer is kept running only while the state is
                    // NotSignedIntoValralio_WithValralioCode. Any other state stops it, so polling
                    // can't outlive the code screen.
                    if (_timer != null && 
                        _status != ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode)
                    {
                        _timer.Stop();
                    }

                    // Only SignedIn keeps the server refresh and remote long polling alive. Every
                    // other status, SigningOut included, cancels the refresh and stops long
                    // polling. Entering SignedIn again restarts long polling here.
                    if (_status != ValralioAccountStatusKind.SignedIn)
                    {
                        ValralioServerManager.Current.CancelRefresh();
                        RemoteHelper.Instance.StopRemoteLongPolling();
                    }
                    else
                    {
                        RemoteHelper.Instance.StartRemoteLongPolling();
                    }

                    // For these six statuses the navigation history, the now-playing state and
                    // theme music are dropped, the home page is marked unloaded, and the sign-in
                    // dialog is shown. Unknown, SigningIn and
                    // ErrorSigningIntoValralioActivationCode are not in this list and cause no
                    // navigation in this setter.
                    if (_status == ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode ||
                        _status == ValralioAccountStatusKind.NotSignedIntoValralio_WithPassword ||
                        _status == ValralioAccountStatusKind.ErrorSigningIntoValralio ||
                        _status == ValralioAccountStatusKind.NoGamerSignedIn ||
                        _status == ValralioAccountStatusKind.CheckingValralioSignInStatus || 
                        _status == ValralioAccountStatusKind.FailedContentSafety)
                    {
                        // Reset the page history
                        if (MainViewModel.Instance.Content != null)
                        {
                            MainViewModel.Instance.ResetNavigation();
                        }

                        // Both the stored queue fields and the live now-playing models are
                        // cleared, so nothing from the dropped session is resumed.
                        ClearNowPlayingFromStore();

                        MainViewModel.Instance.ThemeMusicPlayback.Stop();
                        MainViewModel.Instance.IsHomePageLoaded = false;
                        ShowSignInDialog();
                    }
                    else if (_status == ValralioAccountStatusKind.SigningOut)
                    {
                        // SigningOut only shows the sign-in dialog. Navigation, playback and
                        // session data stay as they are, because SignOutValralio may still restore
                        // the previous status.
                        ShowSignInDialog();
                    }
                    else if (_status == ValralioAccountStatusKind.SignedIn)
                    {
                        // On SignedIn the sign-in dialog is closed first. Then either the
                        // household user picker comes up, or the home page and a forced server
                        // refresh follow.
                        MainViewModelBase.Instance.CloseDialog<PlexSignInModelContent>();

                        // ShowSwitchUser is set to true only by the token check in
                        // CheckValralioAuthenticatedStatus. In that case the household user picker
                        // may come up first, and the app goes home and refreshes only when
                        // GetUsers reports that no prompt was shown.
                        if (MainViewModel.Instance.Account.ShowSwitchUser)
                        {
                            MainViewModel.Instance.Account.GetUsers(false, onComplete: (isShowingPromt) =>
                            {
                                if (!isShowingPromt)
                                {
                                    MainViewModel.Instance.GoHome();
                                    this.Refresh(true);
                                }
                            });
                        }
                        else
                        {
                            MainViewModel.Instance.GoHome();
                            this.Refresh(true);
                        }

                        // Apart from the navigation above, the app owner's sharing setting is
                        // checked. When sharing is allowed, a message is shown once, tracked by
                        // HasReceivedPresenceNotification in the owner's store.
                        // UpdateAppOwnersPresence uses the same flag, so the message appears at
                        // most once per store across both paths.
                        MainViewModel.Instance.SignedInGamers.AppOwner.CheckMusicVideoShare(null, (s, result, exception) =>
                        {
                            if (result)
                            {
                                // The owner's store is opened on demand if nothing has opened it
                                // yet. WhenLoaded then defers the flag check until the store's
                                // data is available.
                                if (Store == null)
                                {
                                    OpenOwnerStore();
                                }

                                if (Store != null)
                                {
                                    Store.WhenLoaded(() =>
                                    {
                                        if (Store != null && Store.Data != null && !Store.Data.HasReceivedPresenceNotification )
                                        {
                                            Store.Data.HasReceivedPresenceNotification = true;
                                            Store.Save();

                                            MainViewModel.Instance.ShowDialog(new ConfirmationModalContent
                                                {
                                                    Text = string.Format(AppStrings.VideoSharingStatusMessage, AppOwner.Gamertag),
                                                    ConfirmActionText = AppStrings.ReturnText,
                                                    ConfirmAction = () =>
                                                    {
                                                        // The confirm action runs
                                                        // OnShowUsersAfterVideoSharingConformation. GetUsers
                                                        // sets that delegate when it had to postpone the
                                                        // user picker, or its completion, while this
                                                        // confirmation was on screen.
                                                        if (OnShowUsersAfterVideoSharingConformation != null)
                                                        {
                                                            OnShowUsersAfterVideoSharingConformation();
                                                        }
                                                    },
                                                    CancelButtonVisibility = Visibility.Collapsed
                                                });
                                        }
                                    });
                                }
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the PlexAuthToken
        /// </summary>
        public string PlexAuthToken
        {
            get
            {
                return _valralioAuthToken;
            }

            set
            {
                // Only a changed value is passed on. Assigning the same token again does not touch
                // ValralioServerManager.
                if (_valralioAuthToken != value)
                {
                    ValralioServerManager.Current.AccessToken = value; // must set before AuthToken
                    _valralioAuthToken = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the ValralioUsername
        /// </summary>
        public string ValralioUsername
        {
            get
            {
                return _valralioUsername;
            }

            set
            {
                if (_valralioUsername != value)
                {
                    _valralioUsername = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the ValralioUserEmail
        /// </summary>
        public string ValralioUserEmail
        {
            get
            {
                return _valralioUserEmail;
            }

            set
            {
                _valralioUserEmail = value;
            }
        }

        /// <summary>
        /// Gets or sets the PlexuserId
        /// </summary>
        public string PlexuserId
        {
            get
            {
                return _plexuserId;
            }

            set
            {
                if (_plexuserId != value)
                {
                    _plexuserId = value;
                }
            }
        }

        /// <summary>
        /// Gets the Signed in gamer
        /// </summary>
        public GamerInfo AppOwner
        {
            get
            {
                // Read through MainViewModel's signed-in gamers on every access, so it follows
                // profile changes without caching anything here.
                return MainViewModel.Instance.SignedInGamers.AppOwner;
            }
        }

        /// <summary>
        /// Gets or sets the PinData
        /// </summary>
        public PinData PinData
        {
            get { return _pinData; }

            // Each assignment raises a change notification, with no equality test. Reset paths
            // assign new PinData(), and RequestPlexActivationCode asks for a new code whenever
            // PinData.Code is null or empty.
            set
            {
                _pinData = value;
                NotifyPropertyChanged("PinData");
            }
        }

        /// <summary>
        /// Gets a value indicating whether IsAccountHasOwnServer
        /// </summary>
        public bool IsAccountHasOwnServer
        {
            get
            {
                // Computed on each read from AvailableServers, so it follows additions and
                // removals but raises no change notification of its own.
                return CheckAccountHasOwnServer();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether ShowSwitchUser
        /// </summary>
        public bool ShowSwitchUser { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether IsSwitchUserInProgress
        /// </summary>
        public bool IsSwitchUserInProgress { get; set; }

        /// <summary>
        /// Gets the ErrorStatus
        /// </summary>
        public SignInErrorKind ErrorStatus
        {
            get
            {
                return _errorStatus;
            }

            private set
            {
                // The error kind is set just before the matching error status, so a StatusChanged
                // listener already sees the reason. No path in this class resets it, so it keeps
                // the last reason until another error overwrites it.
                if (_errorStatus != value)
                {
                    _errorStatus = value;
                }
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// The Initialize. Associates Valralio authentication event handlers.
        /// </summary>
        internal void Initialize()
        {
            // Subscribes to the server-manager and relay events that drive AvailableServers,
            // CurrentServer and the busy indicator. The handlers are added with +=, so each
            // further call to Initialize makes every handler run one extra time per event.
            ValralioServerManager.Current.ActiveServerChanged += Current_ActiveServerChanged;
            ValralioServerManager.Current.ConnectionTestComplete += Current_ConnectionTestComplete;
            ValralioServerManager.Current.PreviousServerReady += Current_PreviousServerReady;
            ValralioServerManager.Current.StateChanged += Current_StateChanged;

            RelayHelper.Instance.StateChanged += Instance_StateChanged;
        }

        /// <summary>
        /// Event callback for relay connection state changed.
        /// </summary>
        /// <param name="sender">Event object.</param>
        /// <param name="e">Event arguments.</param>
        private void Instance_StateChanged(object sender, EventArgs e)
        {
            // Only the relay reaching RelayConnected announces the servers as ready. Other relay
            // states raise nothing here.
            if (RelayHelper.Instance.State == RelayState.RelayConnected)
            {
                var handler = OnAvailableServersReady;
                if (handler != null)
                {
                    handler.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The Current_StateChanged
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="e">The e<see cref="EventArgs"/></param>
        private void Current_StateChanged(object sender, EventArgs e)
        {
            var manager = ValralioServerManager.Current;
            // The busy flag keyed "ValralioServerManager" goes on only when there is no active
            // server, the manager is Testing or None, and it already knows at least one server. An
            // active server or any other state clears the flag. With no active server, Testing
            // state and an empty server list, neither branch changes it.
            if (manager.ActiveServer == null &&
                (manager.State == ValralioServersState.Testing || manager.State == ValralioServersState.None))
            {
                if (ValralioServerManager.Current.Servers != null && ValralioServerManager.Current.Servers.Count > 0)
                {
                    MainViewModel.Instance.SetAppBusy("ValralioServerManager", true);
                }
            }
            else
            {
                MainViewModel.Instance.SetAppBusy("ValralioServerManager", false);
            }
        }

        /// <summary>
        /// The Current_PreviousServerReady
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="e">The e<see cref="EventArgs"/></param>
        private void Current_PreviousServerReady(object sender, EventArgs e)
        {
            var servers = ValralioServerManager.Current.Servers;

            // Owned servers sort before shared ones, then available before unavailable, then those
            // at or above MinimumServerVersion before older ones, then by name. Example: an
            // unavailable owned server named B still sorts before an available shared server named
            // A, because sharing is compared first.
            servers.Sort((a, b) =>
            {
                if ((a.IsShared && !b.IsShared) || (!a.IsShared && b.IsShared))
                {
                    return a.IsShared.CompareTo(b.IsShared);
                }

                if ((a.IsAvailable && !b.IsAvailable) || (!a.IsAvailable && b.IsAvailable))
                {
                    return b.IsAvailable.CompareTo(a.IsAvailable);
                }

                // At some point, this will be outdated. It's ok.
                if (a.Version >= ValralioServerManager.MinimumServerVersion 
                    && b.Version < ValralioServerManager.MinimumServerVersion)
                {
                    return -1;
                }
                if (a.Version < ValralioServerManager.MinimumServerVersion
                    && b.Version >= ValralioServerManager.MinimumServerVersion)
                {
                    return 1;
                }

                return a.Name.CompareTo(b.Name);
            });

            // Add any new servers
            foreach (var server in servers)
            {
                // Servers are matched by Id. New ones are appended as view models, and known ones
                // are refreshed where they stand, so AvailableServers follows the sorted order
                // only for newly added entries. Nothing is removed here, so servers the manager no
                // longer lists remain until Current_ConnectionTestComplete runs.
                var serverVM = AvailableServers.FirstOrDefault(s => s.Id == server.Id);
                if (serverVM == null)
                {
                    AvailableServers.Add(new PlexServerViewModel(server));
                }
                else
                {
                    serverVM.Refresh(server);
                }
            }

            // Ends with the same busy-clear, no-server check and ready notifications as a finished
            // connection test.
            ServerConnectionTestComplete();
        }

        /// <summary>
        /// The Refresh. Causes a refresh of the list of servers; which will cause any 
        /// non-responding servers to be removed.
        /// </summary>
        /// <param name="forceTesting">The forceTesting<see cref="bool"/></param>
        public void Refresh(bool forceTesting)
        {
            var manager = ValralioServerManager.Current;
            var state = manager.State;

            // Refresh is skipped if the last one was less than 60 seconds ago, or while the
            // manager is in none of the Refreshing, None and Testing states.
            if (DateTime.UtcNow - _lastRefresh < TimeSpan.FromSeconds(60) 
                || (state != ValralioServersState.Refreshing 
                && (state != ValralioServersState.None 
                && state != ValralioServersState.Testing)))
            {
                return;
            }

            // The manager is asked to refresh only while signed in. forceTesting is passed through
            // unchanged.
            if (Status == ValralioAccountStatusKind.SignedIn)
            {
                manager.Refresh(forceTesting);
            }
        }

        /// <summary>
        /// The Current_ConnectionTestComplete
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="e">The e<see cref="EventArgs"/></param>
        private void Current_ConnectionTestComplete(object sender, EventArgs e)
        {
            var servers = ValralioServerManager.Current.Servers;

            // Uses the same ordering as Current_PreviousServerReady: owned first, then available,
            // then those meeting MinimumServerVersion, then by name.
            servers.Sort((a, b) =>
            {
                if ((a.IsShared && !b.IsShared) || (!a.IsShared && b.IsShared))
                {
                    return a.IsShared.CompareTo(b.IsShared);
                }

                if ((a.IsAvailable && !b.IsAvailable) || (!a.IsAvailable && b.IsAvailable))
                {
                    return b.IsAvailable.CompareTo(a.IsAvailable);
                }

                // At some point, this will be outdated. It's ok.
                if (a.Version >= ValralioServerManager.MinimumServerVersion
                    && b.Version < ValralioServerManager.MinimumServerVersion)
                {
                    return -1;
                }
                if (a.Version < ValralioServerManager.MinimumServerVersion
                    && b.Version >= ValralioServerManager.MinimumServerVersion)
                {
                    return 1;
                }

                return a.Name.CompareTo(b.Name);
            });

            var currentServer = ValralioServerManager.Current.ActiveServer;

            // Add any new servers
            foreach (var server in servers)
            {
                var serverVM = AvailableServers.FirstOrDefault(s => s.Id == server.Id);
                if (serverVM == null)
                {
                    AvailableServers.Add(new PlexServerViewModel(server));
                }
                else
                {
                    serverVM.Refresh(server);
                }
            }

            // Final check to remove any servers
            for (int i = 0; i < AvailableServers.Count; i++)
            {
                var serverVM = AvailableServers[i];
                if (!ValralioServerManager.Current.Servers.Any((s) => s.Id == serverVM.Id))
                {
                    // i is stepped back after RemoveAt so that the entry sliding into slot i is
                    // checked next. Example: with [A, B, C] and B gone, B is removed at i = 1, i
                    // drops to 0, the loop raises it back to 1, and C is checked.
                    AvailableServers.RemoveAt(i);
                    i--;
                }
            }

            // Something wasn't set correctly. Set it here
            if (ValralioServerManager.Current.ActiveServer == null && servers != null && servers.Count > 0)
            {
                // Use the non-relay servers first
                var firstPref = ValralioServerManager.Current.GetFirstPerferredServer();
                // Let's not use a shared relay if we can help it.
                if (firstPref != null && firstPref.IsAvailable)
                {
                    // With no active server but a non-empty list, one is chosen. The first choice
                    // is the manager's preferred server if it exists and is available. Next is the
                    // first server that can relay, after a relay connection to it is started. Last
                    // is firstPref as it stands, even if it is unavailable or null.
                    ValralioServerManager.Current.SetActiveServer(firstPref);
                }
                else
                {
                    // The list was sorted above, so FirstOrDefault picks the highest-ranked server
                    // that can relay.
                    var firstRelayableServer = servers.FirstOrDefault(s => s.CanRelay);
                    if (firstRelayableServer != null)
                    {
                        // The relay needs the view model, which is looked up by Id in the freshly
                        // synchronised AvailableServers. If none matches, the server is still made
                        // active, but no relay connection is started.
                        var serverVM = AvailableServers.FirstOrDefault(s => s.Id == firstRelayableServer.Id);
                        if (serverVM != null)
                        {
                            RelayHelper.Instance.MakeRelayConnection(serverVM, null);
                        }
                        ValralioServerManager.Current.SetActiveServer(firstRelayableServer);
                    }
                    else
                    {
                        ValralioServerManager.Current.SetActiveServer(firstPref);
                    }
                }
            }
            else if (MainViewModel.Instance.Account.CurrentServer != null)
            {
                // When a server is already current, channels are visible only if it is not shared.
                // With no current server they are hidden.
                MainViewModel.Instance.ChannelVisibilityForActiveServer = !MainViewModel.Instance.Account.CurrentServer.IsShared;
            }
            else
            {
                MainViewModel.Instance.ChannelVisibilityForActiveServer = false;
            }

            ServerConnectionTestComplete();
        }

        /// <summary>
        /// The ServerConnectionTestComplete
        /// </summary>
        private void ServerConnectionTestComplete()
        {
            // Runs after both server-list events. It clears the "ValralioServerManager" busy key,
            // raises OnAvailableServersReady with null event args, and last runs
            // OnAfterSwitchUserRefresh. UserSwitched sets that delegate and it clears itself, so a
            // switch is finished only by the first test that completes after it.
            MainViewModel.Instance.SetAppBusy("ValralioServerManager", false);
            MainViewModel.Instance.CheckNoServerContent();

            if (OnAvailableServersReady != null)
            {
                OnAvailableServersReady(this, null);
            }

            if (OnAfterSwitchUserRefresh != null)
            {
                OnAfterSwitchUserRefresh();
            }
        }

        /// <summary>
        /// The Current_ActiveServerChanged
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="e">The e<see cref="EventArgs"/></param>
        private void Current_ActiveServerChanged(object sender, EventArgs e)
        {
            // A non-null active server is wrapped in a new view model, which the CurrentServer
            // setter may hand to the relay. A null one clears CurrentServer and leaves the stored
            // server as it was.
            if (ValralioServerManager.Current.ActiveServer != null)
            {
                CurrentServer = new PlexServerViewModel(ValralioServerManager.Current.ActiveServer);

                if (Store == null)
                {
                    OpenOwnerStore();
                }

                if (Store != null)
                {
                    Store.WhenLoaded(() =>
                        {
                            if (Store != null && Store.Data != null)
                            {
                                // When the stored server's Id differs from the new one, the saved
                                // now-playing state is cleared before the new server is recorded.
                                // When no server was stored yet, nothing is cleared.
                                if (Store.Data.ActiveServer != null &&
                                    Store.Data.ActiveServer.Id != ValralioServerManager.Current.ActiveServer.Id)
                                {
                                    ClearNowPlayingFromStore();
                                }


                                // The active server is written back and saved every time. On the
                                // next sign-in check, CheckValralioAuthenticatedStatus hands it to
                                // SetPreviousServer.
                                Store.Data.ActiveServer = ValralioServerManager.Current.ActiveServer;
                                Store.Save();
                            }

                        });
                }
            }
            else
            {
                CurrentServer = null;
            }
        }

        /// <summary>
        /// The FromDevice
        /// </summary>
        /// <param name="device">The device<see cref="PlexItem"/></param>
        /// <returns>The <see cref="PlexClient"/></returns>
        private PlexClient FromDevice(PlexItem device)
        {
            // Builds a client for a device item. The id and name come from its clientIdentifier
            // and name attributes, and the access token from accessToken. The address and the
            // local or remote type come from its first network connection. A device with no
            // connections yields null.
            ValralioServerInfo info = new ValralioServerInfo();
            info.Id = device.Get<string>("clientIdentifier");
            info.Name = device.Get<string>("name");

            var connection = device.NetworkConnections.FirstOrDefault();
            if (connection == null)
            {
                return null;
            }

            ValralioConnection conn = new ValralioConnection();
            conn.AccessToken = device.Get<string>("accessToken");
            conn.Address = connection.Uri;
            conn.Type = connection.IsLocal ? ValralioConnectionType.Local : ValralioConnectionType.Remote;

            return new PlexClient(info, conn);
        }

        /// <summary>
        /// The CheckValralioAuthenticatedStatus
        /// </summary>
        public void CheckValralioAuthenticatedStatus()
        {
            // PinData is reset on every call, even when the gamertag test below skips the rest, so
            // any pending activation code is dropped.
            PinData = new PinData();

            string gamertag = MainViewModel.Instance.SignedInGamers.AppOwner.Gamertag;

            // The check runs only when the owner's gamertag differs from the one last checked.
            // Each path that sets _currentGamerTag to null forces the next call to run, even for
            // the same gamer; UpdateUserAccountState is one of them.
            if (_currentGamerTag != gamertag)
            {
                // NOTE: Need to set an initial status or we could be crossing the fine line
                // of repeating the previous state based on the number of profiles signed in
                Status = ValralioAccountStatusKind.CheckingValralioSignInStatus;

                // This may be a profile change
                _currentGamerTag = gamertag;
            
                MainViewModel.Instance.SignedInGamers.AppOwner.GetToken(
                    "https://valralio.tv/xblsso",
                    null,
                    (state, token) =>
                    {
                        // Without a token the gamertag is forgotten, so the next call retries.
                        // With a gamer signed in, the user is sent to the activation-code screen.
                        // Otherwise dialogs are closed and NoGamerSignedIn is set, unless it is
                        // already the status.
                        if (token == null)
                        {
                            _currentGamerTag = null;

                            if (MainViewModel.Instance.SignedInGamers != null
                            && MainViewModel.Instance.SignedInGamers.State == SignInState.Gamer)
                            {
                                Status = ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode;
                                return;
                            }
                            else
                            {
                                if (Status != ValralioAccountStatusKind.NoGamerSignedIn)
                                {
                                    MainViewModel.Instance.CloseDialog<ModalContentBase>(true);

                                    Status = ValralioAccountStatusKind.NoGamerSignedIn;
                                }
                            }
                        }
                        else
                        {
                            ServiceRequests.CheckLoginStatus(token, (request, result) =>
                            {
                                if (result.IsSuccessful)
                                {
                                    // A valid session is still signed out when the pass check is
                                    // enabled and the account has no pass. The code-screen status
                                    // follows only in the sign-out response.
                                    if (AppRunConfig.CheckForValralioPass && !result.Item.HasValralioPass)
                                    {
                                        ServiceRequests.SignOut(
                                            token,
                                            (signoutRequest, signoutResult) =>
                                            {
                                                Status = ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode;
                                            });
                                    }
                                    else
                                    {
                                        // The token goes through PlexAuthToken so the server
                                        // manager receives it, and the same value is kept in
                                        // _loginAuthToken for later user switches. Here the name
                                        // comes from Username, while HandleInitialUserSignin takes
                                        // Title.
                                        PlexAuthToken = result.Item.AuthToken;
                                        _loginAuthToken = result.Item.AuthToken;
                                        ValralioUsername = result.Item.Username;
                                        ValralioUserEmail = result.Item.Email;
                                        PlexuserId = result.Item.Id;

                                        InitializeUserAvailabilityTimer();

                                        OpenOwnerStore();

                                        // Status becomes SignedIn only after the owner store has
                                        // loaded. By then the previously used server has been
                                        // handed to the manager, and ShowSwitchUser is already
                                        // true when the setter reads it to choose between the user
                                        // picker and going straight home.
                                        Store.WhenLoaded(() =>
                                            {
                                                var previousServer = Store.Data.ActiveServer;
                                                if (previousServer != null)
                                                {
                                                   ValralioServerManager.Current.SetPreviousServer(previousServer);
                                                }

                                                ShowSwitchUser = true;
                                                Status = ValralioAccountStatusKind.SignedIn;
                                            });
                                    }
                                }
                                else
                                {
                                    // A failed check falls back much like a missing token. In the
                                    // activation-code branch, though, _currentGamerTag keeps the
                                    // gamertag, so later calls for the same gamer return early
                                    // until another path clears it.
                                    if (MainViewModel.Instance.SignedInGamers != null
                                    && MainViewModel.Instance.SignedInGamers.State == SignInState.Gamer)
                                    {
                                        Status = ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode;
                                    }
                                    else
                                    {
                                        if (Status != ValralioAccountStatusKind.NoGamerSignedIn)
                                        {
                                            MainViewModel.Instance.CloseDialog<ModalContentBase>(true);

                                            Status = ValralioAccountStatusKind.NoGamerSignedIn;
                                            _currentGamerTag = null;
                                        }
                                    }
                                }
                            });
                        }
                    });
            }
        }

        /// <summary>
        /// The SignIntoValralio
        /// </summary>
        /// <param name="username">The username<see cref="string"/></param>
        /// <param name="password">The password<see cref="string"/></param>
        /// <param name="callback">The callback<see cref="Action"/></param>
        public void SignIntoValralio(string username, string password, Action callback)
        {
            // Empty credentials fail synchronously: BadLogin, the error status, then the callback,
            // with no token requested.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                ErrorStatus = SignInErrorKind.BadLogin;
                Status = ValralioAccountStatusKind.ErrorSigningIntoValralio;
                callback();
                return;
            }

            // SigningIn is neither SignedIn nor SigningOut, so this assignment already wipes the
            // previous token, user and server list before the token request starts.
            Status = ValralioAccountStatusKind.SigningIn;
            MainViewModel.Instance.SignedInGamers.AppOwner.GetToken(
                    "https://valralio.tv/xblsso",
                    null,
                    (state, token) =>
                    {
                        // A missing gamer token is reported as NetworkError.
                        if (token == null)
                        {
                            ErrorStatus = SignInErrorKind.NetworkError;
                            Status = ValralioAccountStatusKind.ErrorSigningIntoValralio;
                            callback();
                        }
                        else
                        {
                            // Guard against making multiple requests for a sign in
                            if (!_isSigningIn)
                            {
                                // The flag is cleared first in the response, before any branch, so
                                // a rejected or failed login allows a new attempt. A second call
                                // while a request is in flight sends nothing and does not invoke
                                // its callback.
                                _isSigningIn = true;

                                ServiceRequests.Login(
                                    token,
                                    username,
                                    password,
                                    (request, result) =>
                                    {
                                        // Enable the sign in
                                        _isSigningIn = false;

                                        if (result.IsSuccessful)
                                        {
                                            // Any successful response resets PinData, so a pending
                                            // activation code is dropped once a password login is
                                            // answered.
                                            PinData = new PinData();
                                            // Accounts without a pass are signed out again. The
                                            // error status is set only inside the sign-out
                                            // response, while callback() below runs as soon as the
                                            // sign-out request has been issued.
                                            if (AppRunConfig.CheckForValralioPass && !result.Item.HasValralioPass)
                                            {
                                                ServiceRequests.SignOut(
                                                     token,
                                                     (signoutRequest, signoutResponse) =>
                                                     {
                                                         ErrorStatus = SignInErrorKind.ValralioPassRequired;
                                                         Status = ValralioAccountStatusKind.ErrorSigningIntoValralio;
                                                     });
                                            }
                                            else if (String.IsNullOrEmpty(result.Item.AuthToken) == true)
                                            {
                                                // A successful response with no auth token counts as
                                                // a bad login and is signed out the same way.
                                                ServiceRequests.SignOut(
                                                     token,
                                                     (signoutRequest, signoutResponse) =>
                                                     {
                                                         ErrorStatus = SignInErrorKind.BadLogin;
                                                         Status = ValralioAccountStatusKind.ErrorSigningIntoValralio;
                                                     });

                                            }
                                            else
                                            {
                                                // Password and activation-code sign-ins both finish
                                                // through HandleInitialUserSignin. They then keep
                                                // the token for user switching and start the
                                                // 30-minute household check.
                                                HandleInitialUserSignin(result.Item);
                                                _loginAuthToken = result.Item.AuthToken;

                                                InitializeUserAvailabilityTimer();
                                            }
                                        }
                                        else
                                        {
                                            // Only a 401 whose description reads "unauthorized",
                                            // in any letter case, is classed as BadLogin. Any
                                            // other failure leaves ErrorStatus at its previous
                                            // value. Example: a 500 response after an earlier
                                            // NetworkError still reports NetworkError.
                                            if (result.Error != null &&
                                                result.Error.StatusCode == 401 &&
                                                result.Error.StatusDescription.ToLower() == "unauthorized")
                                            {
                                                ErrorStatus = SignInErrorKind.BadLogin;
                                            }

                                            Status = ValralioAccountStatusKind.ErrorSigningIntoValralio;
                                        }

                                        callback();
                                    });
                            }
                        }
                    });
        }

        /// <summary>
        /// The SignOutValralio
        /// </summary>
        public void SignOutValralio()
        {
            // The previous status is kept so that a failed or impossible sign-out can put it back.
            // SigningOut shows the sign-in dialog but, unlike the other signed-out states, keeps
            // the token and the server list.
            var previousStatus = Status;
            Status = ValralioAccountStatusKind.SigningOut;
            MainViewModel.Instance.SignedInGamers.AppOwner.GetToken(
                    "https://valralio.tv/xblsso",
                    null,
                    (state, token) =>
                    {
                        if (token != null)
                        {
                            ServiceRequests.SignOut(token, (request, result) =>
                                {
                                    if (result.IsSuccessful)
                                    {
                                        // Local cleanup happens only after the service confirms
                                        // the sign-out. The store forgets the active server and
                                        // the queue and is saved first. The code-screen status
                                        // then runs the full session wipe in the setter.
                                        _lastRefresh = DateTime.MinValue;

                                        // Ensure all the servers have been removed
                                        ValralioServerManager.Current.Clear();

                                        PinData = new PinData();

                                        if (Store != null)
                                        {
                                            Store.Data.ActiveServer = null;
                                            ClearNowPlayingFromStore();

                                            Store.Save();
                                        }

                                        Status = ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode;
                                        if (Store != null)
                                        {
                                            // This flag is assigned after Store.Save(), so this
                                            // call does not write it. It reaches storage only if
                                            // the store is saved again.
                                            Store.Data.IsThemeMusicEnabled = true;
                                        }
                                        // With ShowSwitchUser reset, the next password or code
                                        // sign-in goes straight home instead of opening the user
                                        // picker. The stored-token check sets the flag again.
                                        ShowSwitchUser = false;

                                        _userAvailabilityTimer.Stop();
                                    }
                                    else
                                    {
                                        // The earlier status is restored only if nothing else
                                        // moved the status away from SigningOut while the request
                                        // was pending. Restoring SignedIn runs the setter's
                                        // SignedIn branch again, so the app goes home or shows the
                                        // user picker.
                                        if (Status == ValralioAccountStatusKind.SigningOut)
                                        {
                                            Status = previousStatus;
                                        }
                                    }
                                });
                        }
                        else
                        {
                            // Without a gamer token nothing is sent, and the previous status comes
                            // back at once.
                            Status = previousStatus;
                        }
                    });
        }


        /// <summary>
        /// The UpdateUserAccountState
        /// </summary>
        protected override void UpdateUserAccountState()
        {
            // Without a signed-in gamer, playback is paused, every dialog is closed, the status
            // drops to NoGamerSignedIn, and the gamertag is forgotten.
            var gamers = MainViewModelBase.Instance.SignedInGamers;
            if (gamers.State != SignInState.Gamer)
            {
                MainViewModel.Instance.NowPlaying.Pause();
                MainViewModel.Instance.CloseDialog<ModalContentBase>(true);

                Status = ValralioAccountStatusKind.NoGamerSignedIn;
                _currentGamerTag = null;
            }
            else
            {
                // With a gamer present, any confirmation dialog is closed before the status is
                // reset.
                MainViewModel.Instance.CloseDialog<ConfirmationModalContent>();

                // Unknown is set before the async load, so the later
                // CheckValralioAuthenticatedStatus runs from a state other than NoGamerSignedIn.
                Status = ValralioAccountStatusKind.Unknown;
                // Unknown wipes the session, so the check must run again for the same gamer too.
                _currentGamerTag = null;
                AppStorage.Current.WhenLoaded(() =>
                    {
                        // The default request headers are set only once app storage has loaded.
                        // The client identifier, device name and version are read from
                        // Preferences.Current, and the other values are fixed strings.
                        PlexDefaultHttpHeaders.XPlexClientCapabilities = "protocols=http-live-streaming,http-mp4-streaming,http-mp4-video,http-video,webkit;videoDecoders=h264{profile:high&resolution:720&level:40};audioDecoders=aac{channels:2},mp3";
                        PlexDefaultHttpHeaders.XPlexClientIdentifier = Preferences.Current.DeviceUuid;
                        PlexDefaultHttpHeaders.XPlexClientPlatform = "Xbox 360";
                        PlexDefaultHttpHeaders.XPlexDevice = "Xbox 360";
                        PlexDefaultHttpHeaders.XPlexDeviceName = Preferences.Current.GetDeviceName();
                        PlexDefaultHttpHeaders.XPlexPlatform = "Xbox 360 App";
                        PlexDefaultHttpHeaders.XPlexPlatformVersion = "1.0.0.0";
                        PlexDefaultHttpHeaders.XPlexProduct = "Valralio for Xbox 360";
                        PlexDefaultHttpHeaders.XPlexProvides = "player";
                        PlexDefaultHttpHeaders.XPlexVersion = Preferences.Current.Version.ToString();

                        // The account check runs in the same callback, after the headers are set.
                        UpdateAccountState();
                    });
            }
        }

        /// <summary>
        /// The UpdateAccountState
        /// </summary>
        private void UpdateAccountState()
        {
            // Nothing happens while no gamer is signed in. Otherwise the auth check runs only when
            // AllGamersCanAccessPlexContent or ParentalPasscodeEntered is true. If neither holds,
            // FailedContentSafety takes the user to the sign-in dialog.
            if (Status != ValralioAccountStatusKind.NoGamerSignedIn)
            {
                if (MainViewModel.Instance.AllGamersCanAccessPlexContent || MainViewModel.Instance.ParentalPasscodeEntered)
                {
                    CheckValralioAuthenticatedStatus();
                }
                else
                {
                    Status = ValralioAccountStatusKind.FailedContentSafety;
                }
            }
        }

        /// <summary>
        /// The OnGamersChanged
        /// </summary>
        protected override void OnGamersChanged()
        {
            // Unrated access starts from the rating check across all signed-in gamers and can then
            // only be narrowed. A child profile with IsXBL set in any of slots 0 to 3 turns it
            // off. Example: an adult in slot 0 and an XBL child in slot 2 give false.
            MainViewModel.Instance.AllowUnratedContent = ContentRating.CanAccess(Gamer.SignedInGamers, ContentRating.Unrated);

            if (MainViewModel.Instance.AllowUnratedContent)
            {
                bool allowUnratedContent = true;
                if (MainViewModel.Instance.SignedInGamers[0] != null &&
                    MainViewModel.Instance.SignedInGamers[0].AgeGroup == AgeGroup.Child &&
                    MainViewModel.Instance.SignedInGamers[0].IsXBL)
                {
                    allowUnratedContent = false;
                }

                if (allowUnratedContent && MainViewModel.Instance.SignedInGamers[1] != null &&
                    MainViewModel.Instance.SignedInGamers[1].AgeGroup == AgeGroup.Child &&
                    MainViewModel.Instance.SignedInGamers[1].IsXBL)
                {
                    allowUnratedContent = false;
                }

                if (allowUnratedContent && MainViewModel.Instance.SignedInGamers[2] != null &&
                    MainViewModel.Instance.SignedInGamers[2].AgeGroup == AgeGroup.Child &&
                    MainViewModel.Instance.SignedInGamers[2].IsXBL)
                {
                    allowUnratedContent = false;
                }

                if (allowUnratedContent && MainViewModel.Instance.SignedInGamers[3] != null &&
                    MainViewModel.Instance.SignedInGamers[3].AgeGroup == AgeGroup.Child &&
                    MainViewModel.Instance.SignedInGamers[3].IsXBL)
                {
                    allowUnratedContent = false;
                }

                MainViewModel.Instance.AllowUnratedContent = allowUnratedContent;
            }

            // The parental passcode is reset on every gamer change. Unless
            // AllGamersCanAccessPlexContent holds, UpdateAccountState then sets
            // FailedContentSafety until the passcode is entered again.
            MainViewModel.Instance.ParentalPasscodeEntered = false;

            UpdateAccountState();
        }

        /// <summary>
        /// The ShowSignInDialog
        /// </summary>
        private void ShowSignInDialog()
        {
            // The is test matches SignInModalContent and any subclass. While such a dialog is
            // open, no second one is shown; otherwise a new PlexSignInModelContent is created.
            if (!(MainViewModelBase.Instance.DialogContent is SignInModalContent))
            {
                MainViewModelBase.Instance.ShowDialog(new PlexSignInModelContent());
            }
        }

        /// <summary>
        /// The UpdateAccountState
        /// </summary>
        /// <param name="status">The status<see cref="ValralioAccountStatusKind"/></param>
        public void UpdateAccountState(ValralioAccountStatusKind status)
        {
            // Public entry to the Status setter, so callers get all its side effects: session
            // wipe, dialogs, navigation and polling changes.
            Status = status;
        }

        /// <summary>
        /// The RequestNewValralioActivationCode
        /// </summary>
        /// <param name="callback">The callback<see cref="Action"/></param>
        public void RequestNewValralioActivationCode(Action callback)
        { 
            // Polling stops first so the old code is not checked again. PinData is emptied so
            // RequestPlexActivationCode finds no code and asks for a new one.
            if (_timer != null)
            {
                _timer.Stop();
            }

            PinData = new PinData();

            // From the activation-code error state the status simply returns to the code screen,
            // and the setter shows the sign-in dialog. No code is requested and the callback is
            // not invoked in this branch.
            if (Status == ValralioAccountStatusKind.ErrorSigningIntoValralioActivationCode)
            {
                Status = ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode;
            }
            else
            {
                RequestPlexActivationCode(callback);
            }
        }

        /// <summary>
        /// The GetOrderToken
        /// </summary>
        /// <param name="callback">The callback<see cref="Action{string}"/></param>
        public void GetOrderToken(Action<string> callback)
        {
            // Fetches a gamer token and then the order token. The callback gets the service's
            // ResultString, or null when no gamer token was obtained.
            MainViewModel.Instance.SignedInGamers.AppOwner.GetToken(
                "https://valralio.tv/xblsso",
                null,
                (state, token) =>
                {
                    if (token != null)
                    {
                        ServiceRequests.GetOrderToken(
                            token,
                            (request, result) =>
                            {
                                callback(result.ResultString);
                            });
                    }
                    else
                    {
                        callback(null);
                    }
                });
        }

        /// <summary>
        /// The SendReceiptToken
        /// </summary>
        /// <param name="receiptToken">The receiptToken<see cref="string"/></param>
        /// <param name="callback">The callback<see cref="Action{bool}"/></param>
        public void SendReceiptToken(string receiptToken, Action<bool> callback)
        {
            // The callback receives whether the receipt request succeeded. A missing gamer token
            // also reports false.
            MainViewModel.Instance.SignedInGamers.AppOwner.GetToken(
                "https://valralio.tv/xblsso",
                null,
                (state, token) =>
                {
                    if (token != null)
                    {
                        ServiceRequests.SendReceiptToken(
                            token,
                            receiptToken,
                            (request, result) =>
                            {
                                callback(result.IsSuccessful);
                            });
                    }
                    else
                    {
                        callback(false);
                    }
                });
        }

        /// <summary>
        /// The IsAppPurchased
        /// </summary>
        /// <param name="callback">The callback<see cref="Action{bool?}"/></param>
        public void IsAppPurchased(Action<bool?> callback)
        {
            // Each call asks the service again with a fresh gamer token; no purchase state is
            // cached here.
            MainViewModel.Instance.SignedInGamers.AppOwner.GetToken(
                "https://valralio.tv/xblsso",
                null,
                (state, token) =>
                {
                    if (token != null)
                    {
                        ServiceRequests.IsAppPurchased(
                            token,
                            (request, result) =>
                            {
                                bool? success = null;
                                // Purchased maps to true, NotPurchased to false, and anything else, or
                                // no token at all, to null.
                                switch (result.PurchaseState)
                                {
                                    case AppPurchaseState.Purchased:
                                        success = true;
                                        break;
                                    case AppPurchaseState.NotPurchased:
                                        success = false;
                                        break;
                                    case AppPurchaseState.ErrorChecking:
                                    default:
                                        success = null;
                                        break;
                                }

                                callback(success);
                            });
                    }
                    else
                    {
                        callback(null);
                    }
                });
        }

        /// <summary>
        /// The RequestPlexActivationCode
        /// </summary>
        /// <param name="callback">The callback<see cref="Action"/></param>
        public void RequestPlexActivationCode(Action callback)
        {
            // The 5-second polling timer is created once and its Tick handler attached once. Later
            // calls reuse it, so the handler is never added twice.
            if (_timer == null)
            {
                _timer = new System.Windows.Threading.DispatcherTimer();
                _timer.Tick += Timer_Tick;
                _timer.Interval = TimeSpan.FromSeconds(5);
            }

            // A new code is requested only when PinData has none. An existing code is reused as
            // long as the status is the code screen.
            if (string.IsNullOrEmpty(PinData.Code))
            {
                // Without a signed-in gamer, the status drops to NoGamerSignedIn unless it already
                // is, and the gamertag is forgotten.
                if (MainViewModel.Instance.SignedInGamers == null // Hopefully doesn't happen, but sanity check here
                    || MainViewModel.Instance.SignedInGamers.State != SignInState.Gamer)
                {
                    if (Status != ValralioAccountStatusKind.NoGamerSignedIn)
                    {
                        MainViewModel.Instance.CloseDialog<ModalContentBase>(true);

                        Status = ValralioAccountStatusKind.NoGamerSignedIn;
                        _currentGamerTag = null;
                    }
                }

                MainViewModel.Instance.SignedInGamers.AppOwner.GetToken(
                        "https://valralio.tv/xblsso",
                        null,
                        (state, token) =>
                        {
                            // A missing token means NoGamerSignedIn when no gamer is signed in.
                            // Otherwise it is a NetworkError with the activation-code error
                            // status.
                            if (token == null)
                            {
                                if (MainViewModel.Instance.SignedInGamers == null // Hopefully doesn't happen, but sanity check here
                                    || MainViewModel.Instance.SignedInGamers.State != SignInState.Gamer)
                                {
                                    if (Status != ValralioAccountStatusKind.NoGamerSignedIn)
                                    {
                                        MainViewModel.Instance.CloseDialog<ModalContentBase>(true);

                                        Status = ValralioAccountStatusKind.NoGamerSignedIn;
                                        _currentGamerTag = null;
                                    }
                                }
                                else
                                {
                                    ErrorStatus = SignInErrorKind.NetworkError;
                                    Status = ValralioAccountStatusKind.ErrorSigningIntoValralioActivationCode;
                                }
                            }
                            else
                            {
                                // Prevent duplicate requests
                                if (!_isRequestingCode)
                                {
                                    // A second request while one is pending sends nothing and does
                                    // not call its callback. The flag clears as soon as the
                                    // response arrives.
                                    _isRequestingCode = true;

                                    ServiceRequests.Pin(
                                        null,
                                        token,
                                        (request, result) =>
                                        {
                                            _isRequestingCode = false;

                                            if (result.IsSuccessful)
                                            {
                                                // The new code is stored and polling starts. Ticks
                                                // act only in the code-screen status, and the Status
                                                // setter stops the timer when the status moves to
                                                // anything else.
                                                PinData = result.Item;

                                                _timer.Start();
                                            }
                                            else
                                            {
                                                if (MainViewModel.Instance.SignedInGamers == null // Hopefully doesn't happen, but sanity check here
                                                    || MainViewModel.Instance.SignedInGamers.State != SignInState.Gamer)
                                                {
                                                    if (Status != ValralioAccountStatusKind.NoGamerSignedIn)
                                                    {
                                                        MainViewModel.Instance.CloseDialog<ModalContentBase>(true);

                                                        Status = ValralioAccountStatusKind.NoGamerSignedIn;
                                                        _currentGamerTag = null;
                                                    }
                                                }
                                                else
                                                {
                                                    Status = ValralioAccountStatusKind.ErrorSigningIntoValralioActivationCode;
                                                }
                                            }

                                            // The callback runs after either outcome of the code
                                            // request, once the new PinData or status is in place.
                                            callback();
                                        });
                                }
                            }
                        });


            }
            else
            {
                // With a code already present, the callback and polling resume only on the code
                // screen. In any other status nothing is done and the callback is not invoked.
                if (Status == ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode)
                {
                    callback();
                    _timer.Start();
                }
            }
        }

        /// <summary>
        /// The handle the signin action coming from either a valralio code, or a valralio username
        /// with password entered
        /// </summary>
        /// <param name="accountInfo">The accountInfo<see cref="AccountData"/></param>
        private void HandleInitialUserSignin(AccountData accountInfo)
        {
            // The token is set first, so the server manager has it before SignedIn triggers
            // navigation and a refresh. The display name comes from the account's Title.
            PlexAuthToken = accountInfo.AuthToken;
            ValralioUsername = accountInfo.Title;
            ValralioUserEmail = accountInfo.Email;
            PlexuserId = accountInfo.Id;

            Status = ValralioAccountStatusKind.SignedIn;
            // This explicit refresh reloads the servers even when the status was already SignedIn,
            // because the setter then does nothing.
            Refresh(true);
        }

        /// <summary>
        /// The Timer_Tick
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="e">The e<see cref="EventArgs"/></param>
        private void Timer_Tick(object sender, EventArgs e)
        {
            // A tick polls only on the code screen and stops the timer once signed in. In other
            // statuses it does nothing.
            if (Status == ValralioAccountStatusKind.SignedIn)
            {
                _timer.Stop();
            }
            else if (Status == ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode)
            {
                SignInFromActivationCode();
            }
        }

        /// <summary>
        /// The SignInFromActivationCode
        /// </summary>
        private void SignInFromActivationCode()
        {
            // The timer is stopped while the request is out, so ticks cannot send overlapping
            // polls. Each path that keeps waiting starts it again, and a successful sign-in leaves
            // it stopped.
            _timer.Stop();
            MainViewModel.Instance.SignedInGamers.AppOwner.GetToken(
                "https://valralio.tv/xblsso",
                null,
                (state, token) =>
                {
                    if (token == null)
                    {
                        if (MainViewModel.Instance.SignedInGamers == null // Hopefully doesn't happen, but sanity check here
                            || MainViewModel.Instance.SignedInGamers.State != SignInState.Gamer)
                        {
                            if (Status != ValralioAccountStatusKind.NoGamerSignedIn)
                            {
                                MainViewModel.Instance.CloseDialog<ModalContentBase>(true);

                                Status = ValralioAccountStatusKind.NoGamerSignedIn;
                                _currentGamerTag = null;
                            }
                        }
                        else
                        {
                            ErrorStatus = SignInErrorKind.NetworkError;
                            Status = ValralioAccountStatusKind.ErrorSigningIntoValralioActivationCode;
                            // Start comes after the status change, because the Status setter stops
                            // the timer on any status other than the code screen. In the error
                            // status the ticks then do nothing until the status goes back to the
                            // code screen.
                            _timer.Start();
                        }
                    }
                    else
                    {
                        // The stored pin id is polled. A successful answer without Auth_token
                        // means the code has not been linked yet, and polling continues.
                        ServiceRequests.Pin(
                            PinData.id,
                            token,
                            (request, result) =>
                            {
                                if (result.IsSuccessful)
                                {
                                    if (!string.IsNullOrEmpty(result.Item.Auth_token))
                                    {
                                        // Once the code is linked, the confirmation dialog is
                                        // closed and the account is read using the new auth token.
                                        MainViewModel.Instance.CloseDialog<ConfirmationModalContent>(true);
                                        
                                        string authToken = result.Item.Auth_token;

                                        ServiceRequests.GetAccountInfo(
                                            authToken,
                                            (accountRequest, accountResult) =>
                                            {
                                                // PinData is cleared on both outcomes, so a linked
                                                // code is used only once.
                                                PinData = new PinData();
                                                
                                                if (accountResult.IsSuccessful)
                                                {
                                                    if (AppRunConfig.CheckForValralioPass && !accountResult.Item.HasValralioPass)
                                                    {
                                                        // An account without a pass is signed out with the
                                                        // gamer token. The error status and the timer
                                                        // restart happen in the sign-out response.
                                                        ServiceRequests.SignOut(
                                                            token,
                                                            (signoutRequest, signoutResult) =>
                                                            {
                                                                ErrorStatus = SignInErrorKind.ValralioPassRequired;
                                                                Status = ValralioAccountStatusKind.ErrorSigningIntoValralioActivationCode;
                                                                _timer.Start();
                                                            });
                                                    }
                                                    else
                                                    {
                                                        // Here _loginAuthToken is stored before
                                                        // HandleInitialUserSignin, the reverse of the order
                                                        // in the password path.
                                                        _loginAuthToken = accountResult.Item.AuthToken;
                                                        HandleInitialUserSignin(accountResult.Item);
                                                        
                                                        InitializeUserAvailabilityTimer();
                                                    }
                                                }
                                                else
                                                {
                                                    PinData = new PinData();

                                                    if (MainViewModel.Instance.SignedInGamers == null // Hopefully doesn't happen, but sanity check here
                                                        || MainViewModel.Instance.SignedInGamers.State != SignInState.Gamer)
                                                    {
                                                        if (Status != ValralioAccountStatusKind.NoGamerSignedIn)
                                                        {
                                                            MainViewModel.Instance.CloseDialog<ModalContentBase>(true);

                                                            Status = ValralioAccountStatusKind.NoGamerSignedIn;
                                                            _currentGamerTag = null;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Status = ValralioAccountStatusKind.ErrorSigningIntoValralioActivationCode;
                                                        _timer.Start();
                                                    }
                                                }
                                            });
                                    }
                                    else
                                    {
                                        // No signin, try again...
                                        _timer.Start();
                                    }
                                }
                                else
                                {
                                    // A failed poll counts as BadLogin only if a code was being
                                    // shown. This is checked before PinData is emptied on the next
                                    // line.
                                    if (PinData != null && !string.IsNullOrEmpty(PinData.Code))
                                    {
                                        ErrorStatus = SignInErrorKind.BadLogin;
                                    }

                                    PinData = new PinData();

                                    if (MainViewModel.Instance.SignedInGamers == null // Hopefully doesn't happen, but sanity check here
                                        || MainViewModel.Instance.SignedInGamers.State != SignInState.Gamer)
                                    {
                                        if (Status != ValralioAccountStatusKind.NoGamerSignedIn)
                                        {
                                            MainViewModel.Instance.CloseDialog<ModalContentBase>(true);

                                            Status = ValralioAccountStatusKind.NoGamerSignedIn;
                                            _currentGamerTag = null;
                                        }
                                    }
                                    else
                                    {
                                        Status = ValralioAccountStatusKind.ErrorSigningIntoValralioActivationCode;
                                        _timer.Start();
                                    }
                                }
                            });
                    }
                });
        }

        /// <summary>
        /// The ClearNowPlayingFromStore
        /// </summary>
        public void ClearNowPlayingFromStore()
        {
            // Stored queue fields are reset only when the store and its data exist. The three live
            // now-playing models are cleared in every case.
            if (Store != null && Store.Data != null)
            {
                Store.Data.NowPlayingContainerAddress = string.Empty;
                Store.Data.NowPlayingCurrentTrackId = string.Empty;
                Store.Data.NowPlayingLoopingSate = 0;
                Store.Data.NowPlayingIsShuffled = false;
                Store.Data.NowPlayingPlaylistShuffleSeed = 0;
                
                Store.Data.CurrentPlayQueueId = string.Empty;
                Store.Data.CurrentPlayQueueItemId = string.Empty;
                Store.Data.CurrentPlayQueueType = string.Empty;
                Store.Data.CurrentPlayQueueHost = string.Empty;
            }

            MainViewModel.Instance.NowPlaying.ClearNowPlaying();
            MainViewModel.Instance.NowPlayingPhoto.ClearNowPlaying(false);
            MainViewModel.Instance.NowPlayingVideo.ClearNowPlaying(true);
        }

        /// <summary>
        /// The CheckAccountHasOwnServer
        /// </summary>
        /// <returns>The <see cref="bool"/></returns>
        private bool CheckAccountHasOwnServer()
        {
            // Returns true as soon as any listed server is not shared. A null or empty list gives
            // false.
            bool accountHasOwnServer = false;
            if (AvailableServers != null &&
                AvailableServers.Count > 0)
            {
                foreach (var server in AvailableServers)
                {
                    if (!server.IsShared)
                    {
                        accountHasOwnServer = true;
                        break;
                    }
                }
            }

            return accountHasOwnServer;
        }

        /// <summary>
        /// The SwitchUser
        /// </summary>
        /// <param name="userId">The userId<see cref="string"/></param>
        /// <param name="pin">The pin<see cref="string"/></param>
        /// <param name="OnSwitchPin">The OnSwitchPin<see cref="Action{bool}"/></param>
        /// <param name="isFromSettings">The isFromSettings<see cref="bool"/></param>
        public void SwitchUser(string userId,string pin="", Action<bool> OnSwitchPin = null, bool isFromSettings = false)
        {
            // The user id is inserted into the path as given. The pin travels as a header and is
            // empty by default.
            string apiUrl = string.Format("api/home/users/{0}/switch", userId);

            Dictionary<string, string> additionalHeaders = new Dictionary<string, string>();

            // Marks the picker busy if it exists. The failure branch clears the flag, and on
            // success OnAfterSwitchUserRefresh clears it later.
            if (_userChoicedPlayChoices != null)
            {
                _userChoicedPlayChoices.IsBusy = true;
            }

            additionalHeaders.Add("pin", pin);

            // Switching uses the token from the original login, not PlexAuthToken, which
            // HandleInitialUserSignin replaces with the switched user's token.
            PlexClient client = PlexClient.FromMyPlexAccessToken(_loginAuthToken);
            // The "SwitchUser" busy key stays on until either the failure branch or the
            // post-refresh step in UserSwitched clears it.
            MainViewModel.Instance.SetAppBusy("SwitchUser", true);
            client.GetAccountDataAsync(apiUrl, additionalHeaders, (req, res) =>
            {
                if (res.IsSuccessful && res.Item != null)
                {
                    // A switch started from settings drops the current playback before the new
                    // user is loaded.
                    if (isFromSettings)
                    {
                        ClearNowPlayingFromStore();
                       
                    }

                    // The refresh is cancelled first. When the throttle condition holds, the
                    // switch is finished after a 5-second delay.
                    ValralioServerManager.Current.CancelRefresh();
                    // Example: with the manager in Testing and _lastRefresh at DateTime.MinValue,
                    // the test fails and UserSwitched runs at once. In a state outside Refreshing,
                    // None and Testing, it runs after 5 seconds instead.
                    var state = ValralioServerManager.Current.State;
                    if (DateTime.UtcNow - _lastRefresh < TimeSpan.FromSeconds(60)
                        || (state != ValralioServersState.Refreshing
                        && (state != ValralioServersState.None
                        && state != ValralioServersState.Testing)))
                    {
                        DispatcherTimerHelper.On(TimeSpan.FromSeconds(5), () =>
                        {
                            UserSwitched(OnSwitchPin, res);

                        });

                        return;
                    }

                    UserSwitched(OnSwitchPin, res);
                }
                else
                {
                    // On failure, the busy key, the picker's busy flag and OnSwitchPin(false) undo
                    // the start of the switch.
                    MainViewModel.Instance.SetAppBusy("SwitchUser", false);
                    if (OnSwitchPin != null)
                    {
                        OnSwitchPin(false);
                    }

                    if (_userChoicedPlayChoices != null)
                    {
                        _userChoicedPlayChoices.IsBusy = false;
                    }
                }
            });
        }

        /// <summary>
        /// The UserSwitched
        /// </summary>
        /// <param name="OnSwitchPin">The OnSwitchPin<see cref="Action{bool}"/></param>
        /// <param name="res">The res<see cref="WebXmlResult{AccountData}"/></param>
        private void UserSwitched(Action<bool> OnSwitchPin, WebXmlResult<AccountData> res)
        {
            // The switched user's token, name, email and id replace the current ones through
            // HandleInitialUserSignin, which also asks for a server refresh. _loginAuthToken keeps
            // the original login token.
            HandleInitialUserSignin(res.Item);

            if (OnSwitchPin != null)
            {
                OnSwitchPin(true);
            }

            // The finishing steps wait in OnAfterSwitchUserRefresh until
            // ServerConnectionTestComplete runs after the servers have been tested again. The
            // delegate clears itself first, so it runs a single time.
            OnAfterSwitchUserRefresh = () =>
                {
                    OnAfterSwitchUserRefresh = null;
                    
                    // The home-page flag is reset before GoHome and SetHomePageAfterSwitch. The
                    // PIN and picker dialogs are closed last.
                    MainViewModel.Instance.IsHomePageLoaded = false;
                    if (_userChoicedPlayChoices != null)
                    {
                        _userChoicedPlayChoices.IsBusy = false;
                    }
                    MainViewModel.Instance.GoHome();
                    MainViewModel.Instance.SetAppBusy("SwitchUser", false);
                    MainViewModel.Instance.SetHomePageAfterSwitch();
                    MainViewModelBase.Instance.CloseDialog<PinModalContent>();
                    MainViewModelBase.Instance.CloseDialog<ChooseModalContent>();
                };

        }

        /// <summary>
        /// The GetUsers
        /// </summary>
        /// <param name="isFromSetting">The isFromSetting<see cref="bool"/></param>
        /// <param name="isFromTimer">The isFromTimer<see cref="bool"/></param>
        /// <param name="onComplete">The onComplete<see cref="Action{bool}"/></param>
        /// <param name="isPromptingRetry">The isPromptingRetry<see cref="bool"/></param>
        public void GetUsers(bool isFromSetting, bool isFromTimer = false, Action<bool> onComplete = null, bool isPromptingRetry = true)
        {
            // IsSwitchUserInProgress blocks overlapping calls, such as the 30-minute timer firing
            // while a picker request is pending. A blocked call returns without calling
            // onComplete.
            if (IsSwitchUserInProgress)
            {
                return;
            }

            IsSwitchUserInProgress = true;

            string apiUrl = string.Format("/api/home/users");

            // The picker dialog is created once and reused, so SwitchUser marks the same instance
            // busy. Per call only BackButtonExits, the title and the items change, and from
            // settings the back button does not exit.
            if (_userChoicedPlayChoices == null)
            {
                _userChoicedPlayChoices = new ChooseModalContent
                {
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    BackButtonExits = isFromSetting ? false : true
                };
            }
            else
            {
                _userChoicedPlayChoices.BackButtonExits = isFromSetting ? false : true;
            }

            _userChoicedPlayChoices.Title = AppStrings.SelectUserText;

            PlexClient client = PlexClient.FromMyPlexAccessToken(_loginAuthToken);
            bool hasProtectedUser = false;
            client.GetSwitchUserAsync(apiUrl, (req, res) =>
            {
                if (res.IsSuccessful)
                {
                    var users = res.Container.Children;
                    // Users are numbered from 1 in list order for their voice text.
                    // hasProtectedUser becomes true at the first user whose protected value is "1"
                    // and stays true.
                    int userNumber = 1;

                    _userChoicedPlayChoices.Items.Clear();

                    foreach (var user in users)
                    {
                        var choiceItem = new UserChoiceItem(user)
                        {
                            Text = user.Get("title"),
                            VuiText = string.Format("{0} {1}", AppStrings.UserText, userNumber),
                            BackgroundImageUri = new Uri(user.ToImageSourceAddress()),
                            IsFromSetting = isFromSetting
                        };

                        _userChoicedPlayChoices.Items.Add(choiceItem);

                        userNumber++;

                        if (!hasProtectedUser)
                        {
                            hasProtectedUser = user.Get("protected") == "1"; 
                        }
                    }

                    // A timer check stays silent while the signed-in user is still in the
                    // household list, and onComplete is not called. If the user is missing, the
                    // code falls through to showing the picker.
                    if (isFromTimer)
                    {
                        if (users.Any(p => p.Get("id") == this.PlexuserId))
                        {
                            IsSwitchUserInProgress = false;
                            return;
                        }
                    }

                    // The picker is shown from settings, from the timer, or when ShowSwitchUser is
                    // set and there are at least two users or a single protected one. Example: one
                    // unprotected user after the token check gives onComplete(false), so the
                    // Status setter goes home and refreshes.
                    if (isFromSetting || isFromTimer || (ShowSwitchUser && _userChoicedPlayChoices.Items != null && (_userChoicedPlayChoices.Items.Count > 1 || (_userChoicedPlayChoices.Items.Count == 1 && hasProtectedUser != false))))
                    {
                        // An open ConfirmationModalContent, such as the video-sharing message,
                        // postpones the picker to that dialog's confirm action. onComplete(true)
                        // is still reported at once.
                        if (!(MainViewModel.Instance.DialogContent is ConfirmationModalContent))
                        {
                            MainViewModel.Instance.ShowDialog(_userChoicedPlayChoices);
                        }
                        else
                        {
                            OnShowUsersAfterVideoSharingConformation = () => MainViewModel.Instance.ShowDialog(_userChoicedPlayChoices);
                        }

                        // ShowSwitchUser is used up once the picker is shown or postponed.
                        ShowSwitchUser = false;

                        if (onComplete != null)
                        {
                            onComplete(true);
                        }
                    }
                    else if (!(MainViewModel.Instance.DialogContent is ConfirmationModalContent))
                    {
                        if (onComplete != null)
                        {
                            onComplete(false);
                        }
                    }
                    else
                    {
                        // While a confirmation is open, even the no-picker answer waits for its
                        // confirm action, so the caller's navigation happens after the message is
                        // dismissed.
                        OnShowUsersAfterVideoSharingConformation = () =>
                        {
                            if (onComplete != null)
                            {
                                onComplete(false);
                            }
                        };
                    }
                }
                else
                {
                    // A failed user request is answered like the no-picker case, with the same
                    // wait while a confirmation is open.
                    if (!(MainViewModel.Instance.DialogContent is ConfirmationModalContent))
                    {
                        if (onComplete != null)
                        {
                            onComplete(false);
                        }
                    }
                    else
                    {
                        OnShowUsersAfterVideoSharingConformation = () =>
                        {
                            if (onComplete != null)
                            {
                                onComplete(false);
                            }
                        };
                    }
                }

                // The guard is released after every response. The early return for a still-present
                // timer user releases it on its own.
                IsSwitchUserInProgress = false;

            }, isPromptingRetry, false, "getswitchuserfromsettings");
        }

        /// <summary>
        /// The _userAvailabilityTimer_Tick
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="e">The e<see cref="EventArgs"/></param>
        private void _userAvailabilityTimer_Tick(object sender, EventArgs e)
        {
            // While signed in, the sign-in dialog is closed and the household list is re-read with
            // isFromTimer set. The picker then appears only if the current user is gone. If the
            // request fails, onComplete(false) sends the app home and refreshes.
            if (Status == ValralioAccountStatusKind.SignedIn)
            {
                MainViewModelBase.Instance.CloseDialog<PlexSignInModelContent>();

                MainViewModel.Instance.Account.GetUsers(false, true, (isShowingPromt) =>
                {
                    if (!isShowingPromt)
                    {

                        MainViewModel.Instance.GoHome();
                        Refresh(true);
                    }

                }, true);
            }

        }
        /// <summary>
        /// The InitializeUserAvailabilityTimer
        /// </summary>
        private void InitializeUserAvailabilityTimer()
        {
            // A new timer is created on every call without stopping the old one. SignOutValralio
            // stops only the newest.
            _userAvailabilityTimer = new System.Windows.Threading.DispatcherTimer();
            _userAvailabilityTimer.Tick += _userAvailabilityTimer_Tick;
            // With a 30-minute interval started at once, the first household check comes 30
            // minutes after sign-in.
            _userAvailabilityTimer.Interval = TimeSpan.FromMinutes(30);
            _userAvailabilityTimer.Start();
        }

        /// <summary>
        /// The UpdateAppOwnersPresence
        /// </summary>
        /// <param name="isPlaying">The isPlaying<see cref="bool"/></param>
        /// <param name="title">The title<see cref="string"/></param>
        /// <param name="isMusic">The isMusic<see cref="bool"/></param>
        public void UpdateAppOwnersPresence(bool isPlaying = false, string title = "", bool isMusic = false)
        {
            // Without an app owner no presence is set.
            if (AppOwner == null)
            {
                return;
            }

            // DONT' LOCALIZE THE USAGE MODE STRING -
            // It must match what you provided MS in your App presentation!
            if (!isPlaying)
            {
                // When not playing, only the idle or browsing text is set, directly on every
                // signed-in gamer, without asking first.
                if (MainViewModel.Instance.IsAppIdle)
                {
                    SetPresence("UsageMode", "PRESENCESTATUS", AppStrings.IdleText, null, false, null);
                }
                else
                {
                    SetPresence("UsageMode", "PRESENCESTATUS", AppStrings.BrowsingText, null, false, null);
                }

                return;
            }

            // While playing, the idle or browsing text is set first. The call below then
            // overwrites the same property for the app owner with the title or its fallback.
            if (MainViewModel.Instance.IsAppIdle)
            {
                SetPresence("UsageMode", "PRESENCESTATUS", AppStrings.IdleText, null, false, null);
            }
            else
            {
                SetPresence("UsageMode", "PRESENCESTATUS", AppStrings.BrowsingText, null, false, null);
            }

            // Titles longer than 30 characters are cut to their first 30 plus "...". Example: a
            // 42-character title becomes 33 characters. A null title is passed to string.Format as
            // it is.
            string allowedTitle = isMusic ? 
                string.Format(AppStrings.RichPresenceMusicTextFormat, title != null && title.Length > 30 ? title.Substring(0, 30) + "..." : title) :
                string.Format(AppStrings.RichPresenceTextFormat, title != null && title.Length > 30 ? title.Substring(0, 30) + "..." : title);

            // The fallback text carries no title and is used when the owner's sharing check
            // returns false.
            string fallBackTitle = isMusic ? AppStrings.RichPresenceMusicFallbackText : AppStrings.RichPresenceFallbackText;

            SetPresence(
                "UsageMode",
                "PRESENCESTATUS",
                allowedTitle,
                fallBackTitle,
                true,
                (result) =>
                {
                    // On a true result the one-time sharing message is shown, guarded by the same
                    // stored flag as in the Status setter. Here the message has no confirm action.
                    if (result)
                    {
                        if (Store == null)
                        {
                            OpenOwnerStore();
                        }

                        if (Store != null)
                        {
                            Store.WhenLoaded(() =>
                            {
                                if (Store != null && Store.Data != null && !Store.Data.HasReceivedPresenceNotification)
                                {
                                    Store.Data.HasReceivedPresenceNotification = true;
                                    Store.Save();

                                    MainViewModel.Instance.ShowDialog(new ConfirmationModalContent
                                    {
                                        Text = string.Format(AppStrings.VideoSharingStatusMessage, AppOwner.Gamertag),
                                        ConfirmActionText = AppStrings.ReturnText,
                                        CancelButtonVisibility = Visibility.Collapsed
                                    });
                                }
                            });
                        }
                    }
                });
        }

        /// <summary>
        /// The SetPresence
        /// </summary>
        /// <param name="mode">The mode<see cref="string"/></param>
        /// <param name="key">The key<see cref="string"/></param>
        /// <param name="value">The value<see cref="string"/></param>
        /// <param name="fallbackValue">The fallbackValue<see cref="string"/></param>
        /// <param name="askFirst">The askFirst<see cref="bool"/></param>
        /// <param name="completedCallback">The completedCallback<see cref="Action{bool}"/></param>
        private void SetPresence(string mode, string key, string value, string fallbackValue, bool askFirst, Action<bool> completedCallback)
        {
            // Without askFirst, the mode and property are written straight onto every signed-in
            // gamer. With askFirst, the request is packed into AskPresenceData for the app owner
            // alone and settled by AskPresence.
            if (!askFirst)
            {
                foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                {
                    gamer.Presence.PresenceModeString = mode;
                    gamer.Presence.Properties[key] = value;
                }

                if (completedCallback != null)
                {
                    System.Windows.Deployment.Current.Dispatcher.BeginInvoke(
                        completedCallback,
                        new System.Collections.Generic.List<SignedInGamer>(Gamer.SignedInGamers),
                        new System.Collections.Generic.List<SignedInGamer>());
                }
            }
            else
            {
                AskPresenceData data = 
                    new AskPresenceData
                        {
                            Mode = mode,
                            Key = key,
                            Value = value,
                            FallbackValue = fallbackValue,
                            CompletedCallback = completedCallback,
                            Gamer = this.AppOwner
                        };

                AskPresence(data);
            }
        }

        /// <summary>
        /// The AskPresence
        /// </summary>
        /// <param name="data">The data<see cref="AskPresenceData"/></param>
        private void AskPresence(AskPresenceData data)
        {
            // Nothing happens without a gamer, and the completion callback does not run either.
            // Otherwise the owner's sharing check chooses between Value and FallbackValue.
            if (data.Gamer != null)
            {
                data.Gamer.CheckMusicVideoShare(
                    data,
                    (obj, result, exception) =>
                    {
                        var askData = obj as AskPresenceData;

                        // Presence is written only when the gamer wraps a SignedInGamer, and the
                        // mode is set on either result. The callback is dispatched either way.
                        SignedInGamer signedInGamer = data.Gamer.Gamer as SignedInGamer;
                        if (signedInGamer != null)
                        {
                            signedInGamer.Presence.PresenceModeString = askData.Mode;

                            if (result)
                            {
                                signedInGamer.Presence.Properties[askData.Key] = askData.Value;
                            }
                            else
                            {
                                signedInGamer.Presence.Properties[askData.Key] = askData.FallbackValue;
                            }
                        }

                        if (askData.CompletedCallback != null)
                        {
                            // The callback is queued on the UI dispatcher with the sharing result,
                            // so it runs on the UI thread.
                            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(
                                askData.CompletedCallback,
                                result);
                        }
                    });
            }
        }

#endregion
    }
}
