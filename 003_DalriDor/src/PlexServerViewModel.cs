/*
 * Presents one server to the picker UI through null-safe projections of its name, identity and
 * connection. It keeps a PlexClient matched to the server's active connection. The constructor and
 * Refresh(ValralioServer) attach handlers for the server's Merged, ConnectionStateChanged and
 * ActiveConnectionSelected events, and each handler calls UpdateStatus. UpdateStatus notifies the
 * name-related properties and sets Status to one of three constants, along with the status texts
 * and relay icon flag. Refresh(ValralioServer) detaches the old server's handlers before adopting
 * the new one, so subscriptions never pile up on the same instance.
 */
using System;
using System.Windows.Input;
using IdentityMine.Xbox.Presentation.ViewModel;
using DalriDor.Helpers;
using BraviNor;
using PlexResources;

namespace DalriDor
{
    /// <summary>
    /// Wraps one ValralioServer for the server picker; a null server is allowed and reads as
    /// unavailable with empty name and status text.
    /// </summary>
    public class PlexServerViewModel : ViewModelBase
    {
        /// <summary>
        /// Values for Status, which UpdateStatus sets; bindings can compare against these names.
        /// </summary>
        public const string ServerAvailable = "ServerAvailable";
        public const string ServerRelay = "ServerRelay";
        public const string ServerUnavailable = "ServerUnavailable";
        private ValralioServer _server;
        private PlexClient _client;
        private string _statusText;
        private string _additionalStatusText;
        private bool _isShowingRelayIcon;
        private string _status;
        private ICommand _selectCommand;
        private Uri _backgroundUri;

        public PlexServerViewModel(ValralioServer server)
        {
            _server = server;
            if (_server != null)
            {
                _client = PlexClient.FromServer(server);
                // These handlers are removed again only in Refresh(ValralioServer), so the server
                // keeps this view model reachable until it is swapped out.
                _server.ActiveConnectionSelected += _server_ActiveConnectionSelected;
                _server.ConnectionStateChanged += _server_ConnectionStateChanged;
                _server.Merged += _server_Merged;
                // With a null server this call is skipped, so Status and the status texts stay
                // null until a Refresh.
                UpdateStatus();
            }
        }

        void _server_Merged(object sender, EventArgs e)
        {
            UpdateStatus();
        }

        void _server_ConnectionStateChanged(object sender, ConnectionStateChangedArgs e)
        {
            UpdateStatus();
        }

        void _server_ActiveConnectionSelected(object sender, ActiveConnectionSelectedArgs e)
        {
            // A new active connection means the old client points at the previous endpoint, so it
            // is rebuilt before the status is recomputed.
            _client = PlexClient.FromServer(_server);
            UpdateStatus();
        }

        /// <summary>
        /// Rebuilds the client and recomputes status without touching event subscriptions.
        /// </summary>
        public void Refresh()
        {
            if (_server != null)
            {
                _client = PlexClient.FromServer(_server);
            }
            UpdateStatus();
        }
        public void Refresh(ValralioServer server)
        {
            // A server with a different Id is ignored, so this view model can only be refreshed
            // with the same server or, if it wraps none, adopt any server.
            if (_server != null && _server.Id != server.Id)
            {
                return;
            }

            // Detaching first keeps the handlers from being added twice when the same server
            // instance is passed back in.
            if (_server != null)
            {
                _server.ActiveConnectionSelected -= _server_ActiveConnectionSelected;
                _server.ConnectionStateChanged -= _server_ConnectionStateChanged;
                _server.Merged -= _server_Merged;
            }

            _server = server;
            if (server != null)
            {
                _client = PlexClient.FromServer(server);
                _server.ActiveConnectionSelected += _server_ActiveConnectionSelected;
                _server.ConnectionStateChanged += _server_ConnectionStateChanged;
                _server.Merged += _server_Merged;
            }
            else
            {
                _client = null;
                _server = null;
            }
            UpdateStatus();
        }

        public string Id
        {
            get
            {
                if (_server == null)
                {
                    return null;
                }
                return _server.Id;
            }
        }
        public string Name
        {
            get
            {
                if (_server == null)
                {
                    return string.Empty;
                }
                return _server.Name;
            }
        }

        public bool IsRelayConnected
        {
            get
            {
                return _server != null
                    && _server.ActiveConnection != null
                    && _server.ActiveConnection.Type == ValralioConnectionType.Relay;
            }
        }

        public ValralioConnection ActiveConnection
        {
            get
            {
                return _server != null ? _server.ActiveConnection : null;
            }
        }

        public PlexClient Client
        {
            get
            {
                // The client is rebuilt only when one already exists and its connection differs
                // from the server's active one. The client is never created from null here.
                if (_server != null
                    && _client != null
                    && _client.Connection != _server.ActiveConnection)
                {
                    _client = PlexClient.FromServer(_server);
                }
                return _client;
            }
        }

        public string DisplayName
        {
            get
            {
                if (_server == null)
                {
                    return string.Empty;
                }

                if (_server.IsShared
                    && !string.IsNullOrEmpty(_server.SourceTitle))
                {
                    // For a shared server with a source title, the result takes the form "Box
                    // (Friend)"; otherwise it is the plain server name.
                    return string.Format("{0} ({1})", _server.Name, _server.SourceTitle);
                }

                return _server.Name;
            }
        }
        public bool IsShared
        {
            get
            {
                return _server != null && _server.IsShared;
            }
        }

        public string StatusText
        {
            get
            {
                return _statusText;
            }
            set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    NotifyPropertyChanged("StatusText");
                }
            }
        }
        public string AdditionalStatusText
        {
            get
            {
                return _additionalStatusText;
            }
            set
            {
                if (_additionalStatusText != value)
                {
                    _additionalStatusText = value;
                    NotifyPropertyChanged("AdditionalStatusText");
                }
            }
        }

        public bool IsShowingRelayIcon
        {
            get
            {
                return _isShowingRelayIcon;
            }
            set
            {
                if (_isShowingRelayIcon != value)
                {
                    _isShowingRelayIcon = value;
                    NotifyPropertyChanged("IsShowingRelayIcon");
                }
            }
        }

        public bool IsUnavailable
        {
            get
            {
                // Counts a missing server, a missing active connection, or a connection in the
                // Unavailable or Unreachable state as unavailable.
                return (_server == null)
                    || (_server.ActiveConnection == null)
                    || (_server.ActiveConnection.State == ConnectionState.Unavailable)
                    || (_server.ActiveConnection.State == ConnectionState.Unreachable);
            }
        }

        public bool IsObsolete
        {
            get
            {
                return _server != null && _server.IsObsolete;
            }
        }

        public bool IsAvailable
        {
            get
            {
                // An obsolete server is never reported as available, even if the server itself
                // says it is.
                return _server != null
                    && _server.IsAvailable
                    && !_server.IsObsolete;
            }
        }

        public bool IsLocal
        {
            get
            {
                return _server != null
                    && _server.IsLocal;
            }
        }

        public string Status
        {
            get
            {
                return _status;
            }
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    NotifyPropertyChanged("Status");
                }
            }
        }

        public string MachineIdentifier
        {
            get
            {
                if (_server == null)
                {
                    return null;
                }
                return _server.MachineIdentifier;
            }
        }
        public string OwnerId
        {
            get
            {
                if (_server == null)
                {
                    return null;
                }
                return _server.OwnerId;
            }
        }

        public ICommand SelectCommand
        {
            get
            {
                if (_selectCommand == null)
                {
                    // Created once and reused. It reads _server when it runs, not when it is
                    // created, so it selects whichever server Refresh last set, and does nothing
                    // if that is null.
                    _selectCommand = new RelayCommand(() =>
                    {
                        if (_server != null)
                        {
                            ValralioServerManager.Current.SetActiveServer(_server);
                        }
                    });
                }
                return _selectCommand;
            }
        }

        public Uri BackgroundUri
        {
            get
            {
                return _backgroundUri;
            }
            set
            {
                if (_backgroundUri != value)
                {
                    _backgroundUri = value;
                    NotifyPropertyChanged("BackgroundUri");
                }
            }
        }

        public ValralioServer Server
        {
            get
            {
                return _server;
            }
        }

        public void UpdateStatus()
        {
            // These three are re-notified on every call because they read straight from the
            // server. Other computed properties such as IsUnavailable and IsRelayConnected are not
            // notified here.
            NotifyPropertyChanged(() => Name);
            NotifyPropertyChanged(() => DisplayName);
            NotifyPropertyChanged(() => IsAvailable);
            if (_server == null)
            {
                Status = ServerUnavailable;
                StatusText = string.Empty;
                AdditionalStatusText = string.Empty;
                IsShowingRelayIcon = false;
                return;
            }

            // Branch order sets priority: obsolete, then a relay attempt in progress for this
            // server, then no connection, then relay, then available. For example, an obsolete
            // server on a relay connection still shows ServerUnavailable with the version-required
            // message.
            if (_server.IsObsolete)
            {
                Status = ServerUnavailable;
                StatusText = string.Empty;
                AdditionalStatusText = string.Format(AppStrings.HigherMediaServerVersionRequired, ValralioServerManager.MinimumServerVersion.ToString());
                IsShowingRelayIcon = false;
            }
            else if (RelayHelper.Instance.State == RelayState.AttemptingRelay
                && RelayHelper.Instance.Server.Id == Id)
            {
                Status = ServerRelay;
                StatusText = AppStrings.ConnectingText;
                AdditionalStatusText = string.Empty;
                IsShowingRelayIcon = false;
            }
            else if (_server.ActiveConnection == null)
            {
                Status = ServerUnavailable;
                StatusText = AppStrings.UnavailableText;
                AdditionalStatusText = string.Empty;
                IsShowingRelayIcon = false;
            }
            else if ((IsUnavailable && _server.CanRelay) || IsRelayConnected)
            {
                Status = ServerRelay;
                StatusText = string.Empty;
                IsShowingRelayIcon = true;

                // A relay error message is shown only when actually connected via relay and the
                // message is non-empty. Otherwise the generic relay connection text is used.
                if (IsRelayConnected && _server.ActiveConnection != null
                    && !string.IsNullOrEmpty(_server.ActiveConnection.RelayErrorMessage))
                {
                    AdditionalStatusText = _server.ActiveConnection.RelayErrorMessage;
                }
                else
                {
                    AdditionalStatusText = AppStrings.RelayConnectionText;
                }
            }
            else if (_server.IsAvailable)
            {
                Status = ServerAvailable;
                StatusText = string.Empty;
                AdditionalStatusText = string.Empty;
                IsShowingRelayIcon = false;
            }
            else
            {
                Status = ServerUnavailable;
                StatusText = AppStrings.UnavailableText;
                AdditionalStatusText = string.Empty;
                IsShowingRelayIcon = false;
            }
        }
    }
}
