/*
 * Drives the home page. It decides whether the current server can be shown, loads and refreshes
 * hub sections through a HubSectionsSource, and fills in error texts when no usable server exists.
 * Navigating to the page loads or refreshes content and subscribes to account, server manager and
 * relay events, and navigating away removes those handlers. The handlers feed into
 * OnServerChanged, Update, OnNoServerContent and UpdateState, which share _hubsSource, the two
 * availability flags and State. HomeActionsHubSection supplies the fixed action entries placed
 * first in the hub list.
 */
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.PageContents;
using BraviNor;
using DalriDor.Helpers;
using DalriDor.Sections;
using DalriDor.Tiles;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace DalriDor.Pages
{
    public class HomePageContent : PageContentBase
    {
        private ObservableCollection<HubSectionViewModel> _hubSections;
        private bool isServerAvailable;
        private bool _isReady;
        private System.Windows.Input.ICommand retryCommand;
        /// <summary>
        /// Created by Update on the first load and discarded by OnServerChanged. While it is
        /// non-null, later updates refresh it instead of loading from scratch.
        /// </summary>
        private HubSectionsSource _hubsSource;
        /// <summary>
        /// Set after the first successful Update so that the now-playing store data is loaded only
        /// once.
        /// </summary>
        private bool _IsNowPlayingInitializedUsingStoreData;
        private HomePageState _state;
        private bool isServerUnAvailable;
        private string errorTitleText;
        private string errorSubTitleText;
        private string errorDescriptionText;

        public HomePageContent()
        {
            this.BackButtonExits = true;

            // Attached in the constructor, not in OnNavigateTo, so it stays in place while other
            // pages are shown.
            MainViewModel.Instance.OnAllowUnratedContentChanged += new EventHandler(Instance_OnAllowUnratedContentChanged);
        }

        public HomePageState State
        {
            get { return _state; }
            private set
            {
                if (_state != value)
                {
                    // The busy flag keyed "HomePageState" is on only in Discovering or Updating,
                    // so moving to any other state clears it. The flag is touched only when the
                    // state actually changes.
                    MainViewModel.Instance.SetAppBusy("HomePageState", (value == HomePageState.Discovering || value == HomePageState.Updating));
                    _state = value;

                    NotifyPropertyChanged("State");
                }
            }
        }

        public ObservableCollection<HubSectionViewModel> HubSections
        {
            get { return _hubSections; }
            private set
            {
                if (_hubSections != value)
                {
                    _hubSections = value;
                    NotifyPropertyChanged("HubSections");
                }
                // Raised even when the reference is unchanged, so bindings re-check emptiness
                // after every assignment, including an assignment to null.
                NotifyPropertyChanged("IsHomePageEmpty");
            }
        }

        public bool IsHomePageEmpty
        {
            get
            {

                // Update adds a single HomeActionsHubSection to the source before loading, so a
                // count of one is treated as empty. A null collection counts as not empty.
                return (_hubSections != null && this._hubSections.Count == 1);
            }
        }

        public string NoItemsFoundText
        {
            get { return PlexResources.AppStrings.NoItemsText; }
        }

        #region Server Availability

        public bool IsServerAvailable
        {
            get
            {
                return this.isServerAvailable;
            }
            set
            {
                if (this.isServerAvailable != value)
                {
                    this.isServerAvailable = value;
                    RaisePropertyChanged("IsServerAvailable");
                }
            }
        }

        public bool IsServerUnAvailable
        {
            get
            {
                return this.isServerUnAvailable;
            }
            set
            {
                if (this.isServerUnAvailable != value)
                {
                    this.isServerUnAvailable = value;
                    RaisePropertyChanged("IsServerUnAvailable");
                }
            }
        }

        public string ErrorTitleText
        {
            get
            { return this.errorTitleText; }
            set
            {
                this.errorTitleText = value;
                RaisePropertyChanged("ErrorTitleText");
            }
        }

        public string ErrorSubTitleText
        {
            get
            { return this.errorSubTitleText; }
            set
            {
                this.errorSubTitleText = value;
                RaisePropertyChanged("ErrorSubTitleText");
            }
        }

        public string ErrorDescriptionText
        {
            get
            { return this.errorDescriptionText; }
            set
            {
                this.errorDescriptionText = value;
                RaisePropertyChanged("ErrorDescriptionText");
            }
        }

        public string RetryText
        {
            get
            { return PlexResources.AppStrings.RetryText; }
        }

        public string ExitText
        {
            get
            { return PlexResources.AppStrings.ExitText; }
        }

        #endregion Server Availability

        public bool IsReady
        {
            get { return _isReady; }
            private set
            {
                if (_isReady != value)
                {
                    _isReady = value;
                    NotifyPropertyChanged("IsReady");
                    NotifyPropertyChanged("HubVisibility");
                }
            }
        }

        public System.Windows.Input.ICommand RetryCommand
        {
            get
            {
                if (retryCommand == null)
                {
                    // Created on first read and then reused. With an available server the hubs are
                    // updated. Otherwise the account is refreshed only if the page already shows
                    // Unavailable, so a retry during discovery does nothing.
                    retryCommand = new RelayCommand(() =>
                    {
                        var server = MainViewModel.Instance.Account.CurrentServer;
                        if (server != null && server.IsAvailable)
                        {
                            Update();
                        }
                        else
                        {
                            if (_state == HomePageState.Unavailable)
                            {
                                MainViewModel.Instance.Account.Refresh(true);
                            }
                        }
                    });
                }

                return retryCommand;
            }
        }

        public System.Windows.Input.ICommand ExitCommand
        {
            get
            {
                return MainViewModel.Instance.ExitCommand;
            }
        }

        public System.Windows.Visibility HubVisibility
        {
            get
            {
                // The hubs stay collapsed until a load or update callback sets IsReady.
                if (!_isReady)
                    return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }

        public string FocusedItemLegend { get; private set; }

        public string FocusedItemSubLegend { get; private set; }

        public decimal FocusedItemLegendWidth
        {
            get
            {
                return MainViewModel.Instance.FocusedItemLegendWidth;
            }
        }

        public override void OnNavigateTo()
        {
            MainViewModel.Instance.ThemeMusicPlayback.Stop();
            // The first visit runs the full server-changed path, which rebuilds the hub source.
            // Later visits only refresh the existing hubs.
            if (MainViewModel.Instance.IsHomePageLoaded == false)
            {
                this.OnServerChanged();
            }
            else
            {
                this.Update();
            }

            if (MainViewModel.Instance.HomeNeedsWebContent)
            {
                // The flag is cleared before the request, so web content is asked for once each
                // time the flag is raised.
                MainViewModel.Instance.HomeNeedsWebContent = false;
                RequestWebContent();
            }

            MainViewModel.Instance.IsHomePageLoaded = true;

            base.OnNavigateTo();

            // These handlers are added on every visit and removed in OnNavigateFrom, and the two
            // places must stay paired.
            MainViewModel.Instance.Account.PropertyChanged += Account_PropertyChanged;
            MainViewModel.Instance.Account.OnAvailableServersReady += Account_OnAvailableServersReady;

            BraviNor.ValralioServerManager.Current.StateChanged += Current_StateChanged;

            RelayHelper.Instance.StateChanged += RelayHelper_StateChanged;
            // Works out State from the server manager's current state straight away, rather than
            // waiting for its next change.
            UpdateState();
        }

        void RelayHelper_StateChanged(object sender, EventArgs e)
        {
              // Once the relay attempt has ended, a missing or unavailable active server shows the
              // no-server content. Otherwise the server is marked available, hubs are built only
              // if no source exists yet, and web content is requested.
              if (RelayHelper.Instance.State != RelayState.AttemptingRelay)
              {
                    if (ValralioServerManager.Current.ActiveServer == null || ValralioServerManager.Current.ActiveServer.IsUnavailable)
                  {
                      OnNoServerContent();
                        return;
                  }

                    IsServerAvailable = true;
                    IsServerUnAvailable = false;

                    if (_hubsSource == null && ValralioServerManager.Current.ActiveServer != null && ValralioServerManager.Current.ActiveServer.IsAvailable)
                  {
                      AddSearchVuiCommand();
                      Update();
                  }

                    RequestWebContent();
              }
              else
              {
                  // While a relay attempt is running, only an unusable active server is handled.
                  // OnNoServerContent then blanks the error texts because the relay is still being
                  // tried.
                  if (ValralioServerManager.Current.ActiveServer == null || ValralioServerManager.Current.ActiveServer.IsUnavailable)
                  {
                      OnNoServerContent();
                  }
                    
              }
        }

        private void Current_StateChanged(object sender, EventArgs e)
        {
            UpdateState();
        }

        void UpdateState()
        {
            var state = ValralioServerManager.Current.State;
            // Only a page that is not ready, or is flagged unavailable, can show Discovering or
            // Unavailable, and a ready page becomes Ready. Example: not ready, server available,
            // manager idle — neither inner branch applies and State is left as it was.
            if (!IsReady || IsServerUnAvailable)
            {
                if (state == ValralioServersState.Refreshing || state == ValralioServersState.Testing)
                {
                    State = HomePageState.Discovering;
                    return;
                }

                if (IsServerUnAvailable)
                {
                    State = HomePageState.Unavailable;
                    return;
                }
            }
            else
            {
                State = HomePageState.Ready;
            }
        }

        void Account_OnAvailableServersReady(object sender, EventArgs e)
        {
            // Hubs are reloaded here only when the page was showing the unavailable view and the
            // active server is now available. Web content is requested in every case.
            if ((this.IsServerUnAvailable && ValralioServerManager.Current.ActiveServer != null
                && ValralioServerManager.Current.ActiveServer.IsAvailable))
            {
                AddSearchVuiCommand();
                Update();
            }

            RequestWebContent();
        }

        public void RequestWebContent()
        {
            if (_hubsSource != null)
            {
                _hubsSource.RequestWebContent((section) =>
                {
                    // Arriving web sections can change the section count, so emptiness is
                    // re-raised.
                    this.NotifyPropertyChanged("IsHomePageEmpty");
                });
            }
        }

        private void AddSearchVuiCommand()
        {
            // An empty Y button text is taken to mean search is not registered. The global search
            // voice command and its label are added together, once, until OnNoServerContent
            // removes both.
            if (string.IsNullOrEmpty(MainViewModel.Instance.Legend.YButtonText))
            {
                MainViewModel.Instance.Vui.AddVuiCommand(MainViewModel.Instance.SearchVuiCommand, VuiCommandKind.Global);
                MainViewModel.Instance.Legend.YButtonText = PlexResources.AppStrings.SearchText;
            }
        }

        void Account_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentServer")
            {
                OnServerChanged();
            }
        }

        private void OnViewLibraries()
        {
        }

        private void OnSearch()
        {
        }

        private void OnViewFavorites()
        {
        }

        private void OnViewSettings()
        {
        }

        private void OnServerChanged()
        {
            if (_hubsSource != null)
            {
                // The old source is cancelled and dropped so that Update builds a new one for the
                // new server. Clearing HubSections stops the old server's hubs from showing in the
                // meantime.
                _hubsSource.Cancel();
                _hubsSource = null;
            }

            HubSections = null;

            if (MainViewModel.Instance.Account.CurrentServer != null)
            {
                IsServerAvailable = true;
                AddSearchVuiCommand();
                Update();
            }
            else
            {
                // With no current server both flags are false, so neither the hub view nor the
                // unavailable view is marked active.
                IsServerAvailable = false;
                IsServerUnAvailable = false;
            }
        }

        public void OnNoServerContent()
        {
            // Withdraws search from the legend and the voice commands, so a later
            // AddSearchVuiCommand can add it again.
            MainViewModel.Instance.Legend.YButtonText = string.Empty;
            MainViewModel.Instance.Vui.RemoveVuiCommand(MainViewModel.Instance.SearchVuiCommand);

            IsServerUnAvailable = true;
            IsServerAvailable = false;

            // The error texts come from the first case that matches: relay in progress, then the
            // active server obsolete or unavailable, then no servers, then none available, then
            // all obsolete. If an active server is neither obsolete nor unavailable, or no later
            // case matches, the previous texts are kept.
            if (RelayHelper.Instance.State == RelayState.AttemptingRelay)
            {
                IsServerUnAvailable = false;
                ErrorTitleText = string.Empty;
                ErrorSubTitleText = string.Empty;
                ErrorDescriptionText = string.Empty;
            }
            else if (ValralioServerManager.Current.ActiveServer != null)
            {
                //server isn't compatible with current version.
                if (ValralioServerManager.Current.ActiveServer.IsObsolete)
                {
                    ErrorTitleText = PlexResources.AppStrings.ServerUpdateText;
                    ErrorSubTitleText = string.Format(PlexResources.AppStrings.ServerVersionHigherText, ValralioServerManager.MinimumServerVersion.ToString());
                    ErrorDescriptionText = string.Format(PlexResources.AppStrings.ServerObsoleteText, ValralioServerManager.Current.ActiveServer.Name);
                }
                else if (!ValralioServerManager.Current.ActiveServer.IsAvailable)
                {
                    //server is unavailable.
                    ErrorTitleText = PlexResources.AppStrings.ServerUnavailableText;
                    ErrorSubTitleText = PlexResources.AppStrings.ServerOfflineText;
                    ErrorDescriptionText = string.Format(PlexResources.AppStrings.ServerNotAccessibleText, ValralioServerManager.Current.ActiveServer.Name);
                }
            }
            else if (ValralioServerManager.Current.Servers == null || ValralioServerManager.Current.Servers.Count == 0)
            {
                //No servers found at all.
                ErrorTitleText = PlexResources.AppStrings.NoServerFoundText;
                ErrorSubTitleText = PlexResources.AppStrings.NoServerLocatedText;
                ErrorDescriptionText = PlexResources.AppStrings.NoServersText;
            }
            else if (!ValralioServerManager.Current.Servers.Any((s) => s.IsAvailable))
            {
                ErrorTitleText = PlexResources.AppStrings.ServersUnavailableText;
                ErrorSubTitleText = PlexResources.AppStrings.ServersOfflineText;
                ErrorDescriptionText = PlexResources.AppStrings.ServersNotAccessibleText;
            }
            else if (!ValralioServerManager.Current.Servers.Any((s) => !s.IsObsolete))
            {
                ErrorTitleText = PlexResources.AppStrings.ServerUpdatesText;
                ErrorSubTitleText = string.Format(PlexResources.AppStrings.ServerVersionHigherText, ValralioServerManager.MinimumServerVersion.ToString());
                ErrorDescriptionText = PlexResources.AppStrings.AllServerObsoleteText;
            }

            // Clears the busy flag keyed "ValralioServerManager" before showing Unavailable, since
            // no loading follows on this path.
            MainViewModel.Instance.SetAppBusy("ValralioServerManager", false);
            State = HomePageState.Unavailable;
            MainViewModel.Instance.UpdateLegend();
        }

        private void Update()
        {
            PlexServerViewModel server = MainViewModel.Instance.Account.CurrentServer;
            // IsReady is reset first so that the hubs stay collapsed until the load or update
            // callback finishes.
            IsReady = false;

            if (server != null)
            {
                // A relay connection counts as usable even when the server is not directly
                // available.
                if (server.IsAvailable || server.IsRelayConnected)
                {
                    IsServerUnAvailable = false;
                    IsServerAvailable = true;
                    MainViewModel.Instance.UpdateLegend();

                    State = HomePageState.Updating;

                    if (_hubsSource == null)
                    {
                        // On the first load the fixed actions section is added before Load. The
                        // HubLoading busy flag stays on until the load callback hands over the
                        // sections.
                        _hubsSource = new HubSectionsSource(server);

                        _hubsSource.Add(
                            new HubSectionViewModel()
                            {
                                Content = new HomeActionsHubSection()
                            });
                        MainViewModel.Instance.SetAppBusy("HubLoading", true);
                        _hubsSource.Load((sections) =>
                        {
                            MainViewModel.Instance.SetAppBusy("HubLoading", false);
                            HubSections = sections;
                            IsReady = true;
                            State = HomePageState.Ready;
                        });
                    }
                    else
                    {
                        // Later calls keep the existing section collection and only refresh it.
                        // The callback re-raises IsHomePageEmpty because the count may have
                        // changed.
                        _hubsSource.Update((sections) =>
                        {
                            State = HomePageState.Ready;
                            IsReady = true;
                            this.NotifyPropertyChanged("IsHomePageEmpty");
                        });
                    }

                    if (_IsNowPlayingInitializedUsingStoreData == false)
                    {
                        MainViewModel.Instance.InitializeNowPlayingWithStoreData();
                     
                        _IsNowPlayingInitializedUsingStoreData = true;
                    }
                }
                else
                {
                    OnNoServerContent();
                }
            }
            else
            {
                OnNoServerContent();
            }
        }

        public override void OnNavigateFrom()
        {
            base.OnNavigateFrom();

            // Removes the handlers added in OnNavigateTo. The unrated-content handler attached in
            // the constructor stays.
            MainViewModel.Instance.Account.PropertyChanged -= Account_PropertyChanged;
            MainViewModel.Instance.Account.OnAvailableServersReady -= Account_OnAvailableServersReady;
            ValralioServerManager.Current.StateChanged -= Current_StateChanged;
            RelayHelper.Instance.StateChanged -= RelayHelper_StateChanged;
        }

        void Instance_OnAllowUnratedContentChanged(object sender, EventArgs e)
        {
            // Ignored until the home page has loaded once. After that the app returns home, and
            // the hub source and the three now-playing models are notified.
            if (MainViewModel.Instance.IsHomePageLoaded)
            {
                MainViewModel.Instance.GoHome();

                if (_hubsSource != null)
                {
                    _hubsSource.OnAllowUnratedContentChanged(null);
                }

                MainViewModel.Instance.NowPlaying.OnAllowUnratedContentChanged();
                MainViewModel.Instance.NowPlayingPhoto.OnAllowUnratedContentChanged();
                MainViewModel.Instance.NowPlayingVideo.OnAllowUnratedContentChanged();
            }
        }

        public void UpdateFocusedItemLegend(PlexItemTileContent focusedItem = null)
        {
            // A null item clears both legends. All three notifications are raised in either case,
            // including the width, which comes from the main view model.
            if (focusedItem != null)
            {
                this.FocusedItemLegend = focusedItem.FocusedItemLegend;
                this.FocusedItemSubLegend = focusedItem.FocusedItemSubLegend;
            }
            else
            {
                this.FocusedItemLegend = string.Empty;
                this.FocusedItemSubLegend = string.Empty;
            }

            this.NotifyPropertyChanged("FocusedItemLegend");
            this.NotifyPropertyChanged("FocusedItemSubLegend");
            this.NotifyPropertyChanged("FocusedItemLegendWidth");
        }

        public void OnItemsInViewChanged(IList items)
        {
            MainViewModel.Instance.UpdateVuiText(PlexResources.AppStrings.SelectVuiText_Index, items);
        }
    }

    public class HomeActionsHubSection : ViewModelBase
    {
        private bool channelVisibility;

        public HomeActionsHubSection()
        {
            Libraries = new ActionContent()
                {
                    Title = PlexResources.AppLocalization.GetString("LibrariesText"),
                    Action = () => OnNavigatetoLibraries()
                };

            Channels = new ActionContent()
            {
                Title = PlexResources.AppLocalization.GetString("ChannelsText"),
                Action = () => OnNavigatetoChannels()
            };

            Search = new ActionContent()
            {
                Title = PlexResources.AppLocalization.GetString("SearchText"),
                Action = () => OnSearch()
            };

            Favorites = new ActionContent()
            {
                Title = PlexResources.AppLocalization.GetString("FavoritesText")
            };

            Playlists = new ActionContent()
            {
                Title = PlexResources.AppLocalization.GetString("PlaylistsText"),
                Action = () => OnPlaylists()
            };

            Settings = new ActionContent()
            {
                Title = "Logout",
                Action = () => OnLogout()
            };

            // Channels count as visible for the active server only when it is not shared. This
            // line reads CurrentServer without a null check, so the section must be built while a
            // server is current.
            MainViewModel.Instance.ChannelVisibilityForActiveServer = !MainViewModel.Instance.Account.CurrentServer.IsShared;
        }

        private void OnNavigatetoLibraries()
        {
            // Each navigation handler does nothing when there is no current server.
            if (MainViewModel.Instance.Account.CurrentServer != null)
                MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.Libraries) { Rows = 2 });
        }
        private void OnPlaylists()
        {
            if (MainViewModel.Instance.Account.CurrentServer != null)
                MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.Playlists) { Rows = 2 });
        }

        private void OnLogout()
        {
            MainViewModel.Instance.Account.SignOutValralio();
        }

        private void OnSearch()
        {
            if (MainViewModel.Instance.Account.CurrentServer != null)
                MainViewModel.Instance.Navigate(new SearchPageContent() { Title = PlexResources.AppStrings.SearchText });
        }

        private void OnNavigatetoChannels()
        {
            if (MainViewModel.Instance.Account.CurrentServer != null)
                MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.Channels));
        }

        public ActionContent Libraries { get; private set; }

        public ActionContent Channels { get; private set; }

        public ActionContent Search { get; private set; }

        public ActionContent Favorites { get; private set; }

        public ActionContent Playlists { get; private set; }

        public ActionContent Settings { get; private set; }

        public bool ChannelVisibility
        {
            get { return channelVisibility; }
            private set
            {
                if (this.channelVisibility != value)
                {
                    this.channelVisibility = value;
                    this.NotifyPropertyChanged("ChannelVisibility");
                }
            }
        }
    }

    public class HomeNoServerHubSection
    {
        public string NoServerContent { get { return PlexResources.AppStrings.NoServerContentMessage; } }
    }
}
