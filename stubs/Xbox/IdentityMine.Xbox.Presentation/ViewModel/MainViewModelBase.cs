// Stand-in for the app framework's main view model: the start the shell drives, the page stack, dialogs, busy keys, legend, toaster, voice commands and gamers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;

namespace IdentityMine.Xbox.Presentation.ViewModel
{
    /// <summary>
    /// The app's root view model. The host creates the app's subclass and calls Start; everything
    /// then runs on the UI dispatcher. Content (the current page) and DialogContent (the top
    /// dialog) raise PropertyChanged when they change, which is how a host sees what is shown.
    /// </summary>
    public abstract class MainViewModelBase : ViewModelBase
    {
        private static MainViewModelBase _instance;

        private readonly List<IViewContent> _pages = new List<IViewContent>();
        private readonly List<ModalContentBase> _dialogs = new List<ModalContentBase>();
        private readonly HashSet<string> _busyKeys = new HashSet<string>();
        private readonly LegendInfo _legend = new LegendInfo();
        private readonly ToasterInfo _toaster = new ToasterInfo();
        private readonly VuiInfo _vui = new VuiInfo();
        private readonly SignedInGamersInfo _signedInGamers = new SignedInGamersInfo();
        private DateTime _lastActivity = DateTime.UtcNow;
        private bool _isAppHeaderEnabled = true;
        private VuiCommand _goBackVuiCommand;
        private ICommand _goHomeCommand;
        private ICommand _searchCommand;
        private ICommand _exitCommand;
        private ICommand _xButtonCommand;

        protected MainViewModelBase()
        {
            _instance = this;
        }

        public static MainViewModelBase Instance
        {
            get { return _instance; }
        }

        #region Start

        /// <summary>
        /// What the shell does to start the app, queued on the UI dispatcher: OnInitialize, the
        /// home page (OnHome), the signed-in gamers (GamersChanged), OnSafeToRequestData, then the
        /// launch arguments to DeepLinkSupport (if the app set one and arguments were given).
        /// </summary>
        public void Start(ApplicationStartupInfo info)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                OnInitialize(info);
                OnHome();
                SignedInGamers.Refresh();
                OnSafeToRequestData();
                if (DeepLinkSupport != null && info.LaunchArguments != null)
                {
                    DeepLinkSupport.HandleArguments(info.LaunchArguments, false);
                }

                UpdateLegend();
            });
        }

        protected virtual void OnInitialize(ApplicationStartupInfo info)
        {
        }

        /// <summary>
        /// Shows the home page; called at start and by GoHome when no page is open.
        /// </summary>
        protected virtual void OnHome()
        {
        }

        protected virtual void OnSafeToRequestData()
        {
        }

        protected virtual void OnSearch()
        {
        }

        protected virtual void OnXButton()
        {
        }

        protected virtual string OnLanguageSet(string newLanguage)
        {
            return newLanguage;
        }

        protected virtual bool QueryIsAppIdle()
        {
            return false;
        }

        protected virtual void OnUpdateLegend()
        {
        }

        /// <summary>
        /// Asked when B would leave the app; without an override the app shuts down.
        /// </summary>
        protected virtual void ConfirmExit()
        {
            Application.Current.Shutdown();
        }

        public virtual string GetLocalizedString(string key)
        {
            return key;
        }

        public DeepLinkSupportBase DeepLinkSupport { get; set; }

        #endregion

        #region Shell parts

        public LegendInfo Legend
        {
            get { return _legend; }
        }

        public ToasterInfo Toaster
        {
            get { return _toaster; }
        }

        public VuiInfo Vui
        {
            get { return _vui; }
        }

        public SignedInGamersInfo SignedInGamers
        {
            get { return _signedInGamers; }
        }

        public bool IsAppHeaderEnabled
        {
            get { return _isAppHeaderEnabled; }
            set { _isAppHeaderEnabled = value; NotifyPropertyChanged("IsAppHeaderEnabled"); }
        }

        public void UpdateLegend()
        {
            OnUpdateLegend();
        }

        /// <summary>
        /// Marks the app busy under a key until the same key is cleared.
        /// </summary>
        public void SetAppBusy(string key, bool busy = true)
        {
            bool wasBusy = IsAppBusy;
            if (busy)
            {
                _busyKeys.Add(key);
            }
            else
            {
                _busyKeys.Remove(key);
            }

            if (wasBusy != IsAppBusy)
            {
                NotifyPropertyChanged("IsAppBusy");
            }
        }

        public bool IsAppBusy
        {
            get { return _busyKeys.Count > 0; }
        }

        /// <summary>
        /// Time since the last navigation or dialog, the stand-in's measure of user activity.
        /// </summary>
        public TimeSpan IdleTime
        {
            get { return DateTime.UtcNow - _lastActivity; }
        }

        public bool IsAppIdle
        {
            get { return QueryIsAppIdle(); }
        }

        public VuiCommand GoBackVuiCommand
        {
            get
            {
                return _goBackVuiCommand ?? (_goBackVuiCommand = new VuiCommand
                {
                    DisplayText = "go back",
                    SemanticValue = "Go_Back",
                    Persistence = VuiPersistence.PersistOnScreenChange,
                    TargetCommand = new RelayCommand(GoBack)
                });
            }
        }

        public ICommand GoHomeCommand
        {
            get { return _goHomeCommand ?? (_goHomeCommand = new RelayCommand(GoHome)); }
        }

        public ICommand SearchCommand
        {
            get { return _searchCommand ?? (_searchCommand = new RelayCommand(OnSearch)); }
        }

        public ICommand ExitCommand
        {
            get { return _exitCommand ?? (_exitCommand = new RelayCommand(ConfirmExit)); }
        }

        /// <summary>
        /// The X button: OnXButton.
        /// </summary>
        public ICommand XButtonCommand
        {
            get { return _xButtonCommand ?? (_xButtonCommand = new RelayCommand(OnXButton)); }
        }

        #endregion

        #region Navigation

        /// <summary>
        /// The current page, the top of the page stack; null before the first page.
        /// </summary>
        public IViewContent Content
        {
            get { return _pages.Count > 0 ? _pages[_pages.Count - 1] : null; }
        }

        public bool IsNavigationInProgress { get; private set; }

        /// <summary>
        /// True when B leaves the app: on an open dialog that says so, or on the only page when
        /// that page says so (or there is none).
        /// </summary>
        public bool BackButtonExits
        {
            get
            {
                if (DialogContent != null)
                {
                    return DialogContent.BackButtonExits;
                }

                return _pages.Count <= 1 && (Content == null || Content.BackButtonExits);
            }
        }

        public void Navigate(IViewContent page)
        {
            if (page == null || page == Content)
            {
                return;
            }

            ChangePages(() => _pages.Add(page));
        }

        /// <summary>
        /// Shows the page in place of the current one, so Back skips the replaced page.
        /// </summary>
        public void NavigateButReplace(IViewContent page)
        {
            if (page == null || page == Content)
            {
                return;
            }

            ChangePages(() =>
            {
                if (_pages.Count > 0)
                {
                    _pages.RemoveAt(_pages.Count - 1);
                }

                _pages.Add(page);
            });
        }

        /// <summary>
        /// B: closes the top dialog if any, else leaves the current page; on the only page that
        /// exits, asks ConfirmExit.
        /// </summary>
        public void GoBack()
        {
            ModalContentBase dialog = DialogContent;
            if (dialog != null)
            {
                if (dialog.BackButtonExits)
                {
                    ConfirmExit();
                }
                else
                {
                    CloseDialog(dialog, true);
                }

                return;
            }

            if (BackButtonExits)
            {
                ConfirmExit();
                return;
            }

            ClosePage();
        }

        /// <summary>
        /// Back to the first page (navigated to again); with no page open, OnHome.
        /// </summary>
        public void GoHome()
        {
            if (_pages.Count == 0)
            {
                OnHome();
                return;
            }

            ChangePages(() => _pages.RemoveRange(1, _pages.Count - 1));
        }

        /// <summary>
        /// Leaves the current page for the one below it; the only page gives way to OnHome.
        /// </summary>
        public void ClosePage()
        {
            if (_pages.Count > 1)
            {
                ChangePages(() => _pages.RemoveAt(_pages.Count - 1));
            }
            else
            {
                ResetNavigation();
                OnHome();
            }
        }

        /// <summary>
        /// Empties the page stack; Content becomes null until the next navigation.
        /// </summary>
        public void ResetNavigation()
        {
            if (_pages.Count > 0)
            {
                ChangePages(() => _pages.Clear());
            }
        }

        private void ChangePages(Action change)
        {
            IsNavigationInProgress = true;
            try
            {
                IViewContent previous = Content;
                if (previous != null)
                {
                    previous.OnNavigateFrom();
                }

                change();
                _lastActivity = DateTime.UtcNow;
                NotifyPropertyChanged("Content");

                IViewContent current = Content;
                if (current != null)
                {
                    current.OnNavigateTo();
                }
            }
            finally
            {
                IsNavigationInProgress = false;
            }

            UpdateLegend();
        }

        #endregion

        #region Dialogs

        /// <summary>
        /// The top dialog; null when none is open.
        /// </summary>
        public ModalContentBase DialogContent
        {
            get { return _dialogs.Count > 0 ? _dialogs[_dialogs.Count - 1] : null; }
        }

        public Visibility DialogVisibility
        {
            get { return _dialogs.Count > 0 ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Shows the dialog over the page and any open dialogs.
        /// </summary>
        public void ShowDialog(ModalContentBase dialog)
        {
            if (dialog == null || _dialogs.Contains(dialog))
            {
                return;
            }

            _dialogs.Add(dialog);
            _lastActivity = DateTime.UtcNow;
            NotifyDialogChanged();
            dialog.NavigatedTo();
            UpdateLegend();
        }

        /// <summary>
        /// Closes the topmost open dialog of type T; with force, every open dialog of type T.
        /// </summary>
        public void CloseDialog<T>(bool force = false) where T : ModalContentBase
        {
            IEnumerable<ModalContentBase> open = _dialogs.OfType<T>().Cast<ModalContentBase>().Reverse();
            foreach (ModalContentBase dialog in (force ? open : open.Take(1)).ToList())
            {
                CloseDialog(dialog, true);
            }
        }

        /// <summary>
        /// Closes every open dialog except confirmations kept through home navigation.
        /// </summary>
        public void CloseAnyDialogs()
        {
            foreach (ModalContentBase dialog in Enumerable.Reverse(_dialogs).ToList())
            {
                ConfirmationModalContent confirmation = dialog as ConfirmationModalContent;
                if (confirmation == null || !confirmation.KeepDialogOnHomeNavigation)
                {
                    CloseDialog(dialog, true);
                }
            }
        }

        /// <summary>
        /// Closes one dialog; dismissed when it closes without being answered.
        /// </summary>
        internal void CloseDialog(ModalContentBase dialog, bool dismissed)
        {
            if (!_dialogs.Remove(dialog))
            {
                return;
            }

            dialog.NavigatedFrom();
            _lastActivity = DateTime.UtcNow;
            NotifyDialogChanged();
            if (_dialogs.Count == 0 && Content != null)
            {
                Content.OnDialogClosed();
            }

            UpdateLegend();
            if (dismissed)
            {
                dialog.Dismissed();
            }
        }

        private void NotifyDialogChanged()
        {
            NotifyPropertyChanged("DialogContent");
            NotifyPropertyChanged("DialogVisibility");
        }

        #endregion
    }
}
