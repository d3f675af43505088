/*
 * Backs a dialog for choosing a server, plus buttons for general settings, About, the KineticTuner
 * action, subtitle size and switching user. On navigation in, the account's AvailableServers are
 * copied into ServersList.Items, and later changes to that list are mirrored by
 * servers_CollectionChanged. ArrangeServers then moves the current server to the front and
 * renumbers the voice labels. Every change to ServersList.Items is split by
 * Items_CollectionChanged into Servers1 to Servers5, groups of nine, with the last group
 * unbounded. When a focused item moves between groups, a 100 ms timer restores the hub scroll
 * position and the focus. A 20 second timer retries the account refresh while the server state is
 * None or ErrorRefreshing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using IdentityMine.Xbox.Presentation.Controls;
using IdentityMine.Xbox.Presentation.Helpers;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using Microsoft.Xbox;
using PlexResources;

using IdentityMine.Xbox.Presentation.Storage;
using BraviNor;

namespace DalriDor.Dialogs
{
    public class PlexServerChooseModalContent : ChooseModalContent
    {
        /// <summary>
        /// Capacity of each of Servers1 to Servers4. Servers5 takes every item from index 36 on.
        /// </summary>
        static readonly int _maxServersInGroup = 9;

        /// <summary>
        /// Focus state captured by FocusRestoreNeeded and read back in the timer tick through the
        /// timer's UserState: the hub scroll position and the item to focus again.
        /// </summary>
        class RestoreFocusInfo
        {
            public double Position { get; set; }
            public PlexServerChoiceItem Item { get; set; }
        }

        public decimal FocusedItemLegendWidth { get { return MainViewModel.Instance.FocusedItemLegendWidth; } }

        /// <summary>
        /// Placeholder returned by FocusedServer while nothing is focused, so bindings on it never
        /// see null.
        /// </summary>
        PlexServerViewModel _emptyServer = new PlexServerViewModel(null);
        PlexServerViewModel _focusedServer;
        public PlexServerViewModel FocusedServer
        {
            get { return _focusedServer ?? _emptyServer; }
            set
            {
                if (_focusedServer != value)
                {
                    _focusedServer = value;
                    NotifyPropertyChanged("FocusedServer");
                    // FocusedItemLegendWidth is read from MainViewModel, so it is raised here to
                    // make bindings read it again after each focus change.
                    NotifyPropertyChanged("FocusedItemLegendWidth");
                }
            }
        }

        bool _isFocusedRelayConnected;
        public bool IsFocusedRelayConnected
        {
            get { return _isFocusedRelayConnected; }
            set
            {
                if (_isFocusedRelayConnected != value)
                {
                    _isFocusedRelayConnected = value;
                    NotifyPropertyChanged("IsFocusedRelayConnected");
                }
            }
        }

        ChooseModalContent _subtitleChoices;
        /// <summary>
        /// The constructor already fills the field through EnsureSubtitleSizeLoaded. The branch
        /// below builds an empty list, with a different title, only if the field is null.
        /// </summary>
        public ChooseModalContent SubtitleChoices
        {
            get
            {
                if (_subtitleChoices == null)
                {
                    _subtitleChoices = new ChooseModalContent { Title = AppStrings.SubtitleSizeText };
                }
                return _subtitleChoices;
            }
        }
    
        public string SelectedSubtitle
        { 
            get
            {
                // The stored int is turned into the enum and its name is used as the lookup key.
                // An int with no enum member gives a numeric name such as "7", which GetLocalized
                // maps to the Normal text.
                DalriDor.Helpers.SubtitleSize mode = (DalriDor.Helpers.SubtitleSize)Enum.ToObject(typeof(DalriDor.Helpers.SubtitleSize), MainViewModel.Instance.Account.Store.Data.SubtitleSize);
                return string.Format(AppStrings.SubtitleButtonText, GetLocalized(mode.ToString()));
            }
        }
        /// <summary>
        /// Maps an enum member name to its localized text. Any name that is not listed falls back
        /// to the Normal text.
        /// </summary>
        private  string GetLocalized(string p)
        {
            switch (p)
            {
                case "Tiny":
                    return AppStrings.TinyText;
                case "Small":
                    return AppStrings.SmallText;
                case "Normal":
                    return AppStrings.NormalText;
                case "Large":
                    return AppStrings.LargeText;
                case "Huge":
                    return AppStrings.HugeText;
                default:
                    return AppStrings.NormalText;
            }
        }

        /// <summary>
        /// The five groups that ServersList.Items is split into, filled in order: indexes 0 to 8 go
        /// to Servers1, 9 to 17 to Servers2, and so on. Every group before the last non-empty one
        /// holds exactly nine items.
        /// </summary>
        public ObservableCollection<PlexServerChoiceItem> Servers1 { get; private set; }
        public ObservableCollection<PlexServerChoiceItem> Servers2 { get; private set; }
        public ObservableCollection<PlexServerChoiceItem> Servers3 { get; private set; }
        public ObservableCollection<PlexServerChoiceItem> Servers4 { get; private set; }
        public ObservableCollection<PlexServerChoiceItem> Servers5 { get; private set; }

        /// <summary>
        /// The flat, ordered list of choice items. Servers1 to Servers5 are derived from it and
        /// must not be edited directly.
        /// </summary>
        public HeroTileContent ServersList { get; set; }

         public ActionContent General { get; private set; }
        public ActionContent About { get; private set; }
        public ActionContent KineticTuner { get; private set; }
        public ActionContent SubtitleAction { get; private set; }
        public ActionContent SwitchUserAction { get; private set; }

        bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    NotifyPropertyChanged("IsBusy");
                }
            }
        }
        public bool HasNoServers
        {
            // True only when the manager state is None and the list is empty. While Refreshing or
            // Testing an empty list shows as busy instead, through IsBusy.
            get { return ValralioServerManager.Current.State == ValralioServersState.None && ServersList != null && (ServersList.Items == null || ServersList.Items.Count == 0); }
        }

        public string NoItemsFoundText
        {
            get { return AppStrings.NoServersListedText; }
        }
        
       

        /// <summary>
        /// Replaced on each OnDialogNavigatedTo. This first instance only keeps
        /// OnDialogNavigatedFrom from stopping a null timer.
        /// </summary>
        DispatcherTimer _timer = new DispatcherTimer();

        public PlexServerChooseModalContent()
        {
            ServersList = new HeroTileContent
            {
                HeroTileColumnSpan = 2,
                HeroTileRowSpan = 2,
                TileWidth = 132,
                TileRows = 2
            };
            
            EnsureSubtitleSizeLoaded();
            // Subscribed before any item is added, so every later change to Items reaches the five
            // groups.
            ServersList.Items.CollectionChanged += new NotifyCollectionChangedEventHandler(Items_CollectionChanged);

            Servers1 = new ObservableCollection<PlexServerChoiceItem>();
            Servers2 = new ObservableCollection<PlexServerChoiceItem>();
            Servers3 = new ObservableCollection<PlexServerChoiceItem>();
            Servers4 = new ObservableCollection<PlexServerChoiceItem>();
            Servers5 = new ObservableCollection<PlexServerChoiceItem>();

            Title = AppStrings.SelectServerText;

            General = new ActionContent { Title = AppStrings.SettingsGeneralText, Action = OnNavigatetoGeneralSettings };
            About = new ActionContent { Title = AppStrings.AboutText, Action = OnNavigatetoAbout };
            KineticTuner = new ActionContent { Title = AppStrings.KinectTunerButtonText, Action = OnKineticTuner };
            SubtitleAction = new ActionContent { Title = AppStrings.SubtitleSizeText, Action = OnSubtitleChange };
            SwitchUserAction = new ActionContent { Title = AppStrings.SwitchUserText, Action = OnSwitchUser };

            Rows = 3;
        }

        /// <summary>
        /// Keeps Servers1 to Servers5 equal to Items cut into runs of nine. Each added or removed
        /// item is passed through the insert and remove helpers, which shift items across group
        /// boundaries.
        /// </summary>
        void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    for (int n = 0; n < e.NewItems.Count; n++)
                    {
                        InsertAtToServers(e.NewStartingIndex + n, (PlexServerChoiceItem)e.NewItems[n]);
                    }
                    break;
                
                case NotifyCollectionChangedAction.Remove:
                    for (int n = 0; n < e.OldItems.Count; n++)
                    {
                        // The same index is used on every pass, because each removal shifts the
                        // following items down into that position.
                        RemoveAtFromServers(e.OldStartingIndex);
                    }
                    break;

                case NotifyCollectionChangedAction.Replace:
                    for (int n = 0; n < e.OldItems.Count; n++)
                    {
                        RemoveAtFromServers(e.OldStartingIndex);
                    }
                    for (int n = 0; n < e.NewItems.Count; n++)
                    {
                        InsertAtToServers(e.NewStartingIndex + n, (PlexServerChoiceItem)e.NewItems[n]);
                    }
                    break;
                
                case NotifyCollectionChangedAction.Reset:
                    Servers1.Clear();
                    Servers2.Clear();
                    Servers3.Clear();
                    Servers4.Clear();
                    Servers5.Clear();
                    // ObservableCollection raises Reset with no NewItems, so Clear normally leaves
                    // every group empty. Supplied items would be dealt out by position, nine per
                    // group.
                    if (e.NewItems != null)
                    {
                        for (int n = 0; n < e.NewItems.Count; n++)
                        {
                            ObservableCollection<PlexServerChoiceItem> servers = ServersFromIndex(n);
                            servers.Add((PlexServerChoiceItem)e.NewItems[n]);
                        }
                    }
                    break;
            }
        }

        public event EventHandler ServerChoicesChanged;

        /// <summary>
        /// Sum of the group sizes. It equals the number of items in Items whenever the groups are
        /// in sync.
        /// </summary>
        int ServersCount
        {
            get 
            { 
                return Servers1.Count +
                        Servers2.Count +
                        Servers3.Count +
                        Servers4.Count +
                        Servers5.Count;
            }
        }

        /// <summary>
        /// Turns a flat index into a position within its group. For example, 20 is at 20 - 18 = 2
        /// in Servers3, and 40 is at 40 - 36 = 4 in Servers5.
        /// </summary>
        int GetLocalItemIndex(int index)
        {
            if (index < _maxServersInGroup)
            {
                return index;
            }
            else if (index < _maxServersInGroup * 2)
            {
                return index - _maxServersInGroup;
            }
            else if (index < _maxServersInGroup * 3)
            {
                return index - _maxServersInGroup * 2;
            }
            else if (index < _maxServersInGroup * 4)
            {
                return index - _maxServersInGroup * 3;
            }
            else
            {
                return index - _maxServersInGroup * 4;
            }
        }

        /// <summary>
        /// Group number 0 to 4 for a flat index. For example, 20 gives 2. A negative index gives 0.
        /// </summary>
        int GetServersIndexFromIndex(int index)
        {
            if (index < _maxServersInGroup)
            {
                return 0;
            }
            else if (index < _maxServersInGroup * 2)
            {
                return 1;
            }
            else if (index < _maxServersInGroup * 3)
            {
                return 2;
            }
            else if (index < _maxServersInGroup * 4)
            {
                return 3;
            }
            else
            {
                return 4;
            }
        }

        /// <summary>
        /// Group number to collection. Any number other than 0 to 3 gives Servers5.
        /// </summary>
        ObservableCollection<PlexServerChoiceItem> ServersFromServerIndex(int index)
        {
            if (index == 0)
            {
                return Servers1;
            }
            else if (index == 1)
            {
                return Servers2;
            }
            else if (index == 2)
            {
                return Servers3;
            }
            else if (index == 3)
            {
                return Servers4;
            }
            else
            {
                return Servers5;
            }
        }

        /// <summary>
        /// Flat index to the group that holds it. The same as
        /// ServersFromServerIndex(GetServersIndexFromIndex(index)).
        /// </summary>
        ObservableCollection<PlexServerChoiceItem> ServersFromIndex(int index)
        {
            if (index < _maxServersInGroup)
            {
                return Servers1;
            }
            else if (index < _maxServersInGroup * 2)
            {
                return Servers2;
            }
            else if (index < _maxServersInGroup * 3)
            {
                return Servers3;
            }
            else if (index < _maxServersInGroup * 4)
            {
                return Servers4;
            }
            else
            {
                return Servers5;
            }
        }

        /// <summary>
        /// Removes the item at a flat index, then pulls the first item of each later group back
        /// into the group before it, so the earlier groups stay full. For example, with groups of
        /// 9, 9 and 2, removing index 3 leaves 8, 9, 2, then 9, 8, 2, then 9, 9, 1.
        /// </summary>
        void RemoveAtFromServers(int index)
        {
            PlexServerChoiceItem currentItem = null;
            // The focused item is read before anything moves. Moving an item into another
            // collection drops its focused element, so focus has to be put back afterwards.
            FrameworkElement element = (FrameworkElement)FocusManager.GetFocusedElement();

            if (element != null && element.DataContext is PlexServerChoiceItem)
            {
                currentItem = (PlexServerChoiceItem)element.DataContext;
            }

            // Counted before the removal, so serversLastIndex is the group that held the last item
            // before any shifting.
            int serversCount = ServersCount;

            int localIndex = GetLocalItemIndex(index);
            ObservableCollection<PlexServerChoiceItem> serverGroup = ServersFromIndex(index);
            PlexServerChoiceItem server = serverGroup[localIndex];
            serverGroup.RemoveAt(localIndex);

            int serversIndex = GetServersIndexFromIndex(index);
            int serversLastIndex = GetServersIndexFromIndex(serversCount - 1);

            bool isRemove = currentItem != null && currentItem == server;

            if (serversIndex < serversLastIndex)
            {
                for (int n = serversIndex + 1; n <= serversLastIndex; n++)
                {
                    ObservableCollection<PlexServerChoiceItem> sourceGroup = ServersFromServerIndex(n);

                    if (sourceGroup.Count > 0)
                    {
                        ObservableCollection<PlexServerChoiceItem> targetGroup = ServersFromServerIndex(n - 1);
                        PlexServerChoiceItem item = sourceGroup[0];

                        // A focused item that moves to the previous group loses its element, so
                        // focus must be restored onto that same item.
                        if (item == currentItem)
                        {
                            isRemove = true;
                        }

                        sourceGroup.RemoveAt(0);
                        targetGroup.Add(item);
                    }
                }
            }

            if (isRemove)
            {
                if (currentItem != null && server == currentItem)
                {
                    // When the removed item itself had focus, the index localIndex is clamped to
                    // the last remaining index and the item there is taken. For example, with 5
                    // items left and localIndex 7, index 4 is used. With no items left, null is
                    // passed and the tick focuses the first button.
                    int newIndex = Math.Min(ServersCount - 1, localIndex);
                    if (newIndex >= 0)
                    {
                        int newLocalIndex = GetLocalItemIndex(newIndex);
                        ObservableCollection<PlexServerChoiceItem> newServerGroup = ServersFromIndex(newIndex);

                        currentItem = newServerGroup[newLocalIndex];
                    }
                    else
                    {
                        currentItem = null;
                        
                    }
                }
                FocusRestoreNeeded(currentItem);
            }
        }

        /// <summary>
        /// Inserts at a flat index. If that overfills a group, the last item of each full group is
        /// pushed to the front of the next group. For example, with groups of 9, 9 and 3, inserting
        /// at 4 gives 10, 9, 3, then 9, 10, 3, then 9, 9, 4.
        /// </summary>
        void InsertAtToServers(int index, PlexServerChoiceItem item)
        {
            PlexServerChoiceItem currentItem = null;
            FrameworkElement element = (FrameworkElement)FocusManager.GetFocusedElement();

            if (element != null && element.DataContext is PlexServerChoiceItem)
            {
                currentItem = (PlexServerChoiceItem)element.DataContext;
            }

            int serversCount = ServersCount;

            ObservableCollection<PlexServerChoiceItem> serverGroup = ServersFromIndex(index);
            int localIndex = GetLocalItemIndex(index);

            serverGroup.Insert(localIndex, item);
            
            int serversIndex = GetServersIndexFromIndex(index);
            // Uses the count before the insert. When the old last group is full, its overflow is
            // pushed into the next, still-empty group on the last pass.
            int serversLastIndex = GetServersIndexFromIndex(serversCount - 1);

            bool isRemove = false;

            // No shifting is done for an insert into Servers5, which has no cap.
            if (serversIndex < 4)
            {
                if (serverGroup.Count > _maxServersInGroup)
                {
                    for (int n = serversIndex; n <= serversLastIndex; n++)
                    {
                        
                        ObservableCollection<PlexServerChoiceItem> sourceGroup = ServersFromServerIndex(n);

                        if (sourceGroup.Count > _maxServersInGroup)
                        {
                            ObservableCollection<PlexServerChoiceItem> targetGroup = ServersFromServerIndex(n + 1);
                            
                            int index1 = sourceGroup.Count - 1;
                            PlexServerChoiceItem item1 = sourceGroup[index1];
                            // The focused item is being pushed into the next group, so its focus
                            // has to be restored after the move.
                            if (item1 == currentItem)
                            {
                                isRemove = true;
                            }

                            sourceGroup.RemoveAt(index1);
                            targetGroup.Insert(0, item1);
                        }
                    }
                }
            }

            if (isRemove)
            {
                FocusRestoreNeeded(currentItem);
            }
        }

        /// <summary>
        /// Does nothing unless this content is the dialog being shown. It records the hub's current
        /// scroll position and schedules a refocus of item 100 ms later, once the group changes
        /// have been made.
        /// </summary>
        void FocusRestoreNeeded(PlexServerChoiceItem item)
        {
            if (MainViewModel.Instance.DialogContent == this)
            {
                // Cancels a pending restore, so that only the most recent request runs.
                if (_focusRestoreTimer != null)
                {
                    _focusRestoreTimer.Stop();
                    _focusRestoreTimer.Tick -= new EventHandler(_focusRestoreTimer_Tick);
                    _focusRestoreTimer = null;
                }

                UIElement root = Application.Current.RootVisual;
                // The view is the UserControl whose DataContext is this object. Its Hub supplies
                // the scroll position that the tick puts back.
                UserControl control = root.FindChildWithCondition<UserControl>(c => ((FrameworkElement)c).DataContext == this);
                double currentPosition = 0;
                if (control != null)
                {
                    var hub = control.FindFirstChild<Hub>();
                    if (hub != null)
                    {
                        currentPosition = hub.ScrollPosition;
                    }
                }

                // Sounds stay off until the tick turns them on again. A cancelled request leaves
                // them off until the replacing timer fires.
                Microsoft.Xbox.Media.Sounds.IsEnabled = false;

                _focusRestoreTimer = new DispatcherTimerEx();
                _focusRestoreTimer.Interval = TimeSpan.FromMilliseconds(100);
                _focusRestoreTimer.Tick += new EventHandler(_focusRestoreTimer_Tick);
                _focusRestoreTimer.UserState = new RestoreFocusInfo { Item = item, Position = currentPosition };
                _focusRestoreTimer.Start();
            }
        }

        DispatcherTimerEx _focusRestoreTimer;

        /// <summary>
        /// Runs once: it unsubscribes and stops its own timer, then, if this dialog is still shown,
        /// restores the scroll position before moving focus.
        /// </summary>
        void _focusRestoreTimer_Tick(object sender, EventArgs e)
        {
            DispatcherTimerEx timer = (DispatcherTimerEx)sender;
            timer.Tick -= new EventHandler(_focusRestoreTimer_Tick);
            timer.Stop();

            RestoreFocusInfo info = (RestoreFocusInfo)timer.UserState;
            
            if (MainViewModel.Instance.DialogContent == this)
            {
                UIElement root = Application.Current.RootVisual;
                UserControl control = root.FindChildWithCondition<UserControl>(c => ((FrameworkElement)c).DataContext == this);
                if (control != null)
                {
                    var hub = control.FindFirstChild<Hub>();
                    if (hub != null)
                    {
                        hub.ScrollPosition = info.Position;
                    }
                    // Falls back to the first button when there is no item or no button is bound
                    // to it.
                    if (info.Item == null || !control.FocusFirstButtonWithDataContext(info.Item))
                    {
                        control.FocusFirstButton();
                    }
                }
            }

            // Turned back on even when the dialog has since closed, so a restore never leaves
            // sounds disabled.
            Microsoft.Xbox.Media.Sounds.IsEnabled = true;
        }

        /// <summary>
        /// Rebuilds the list from the account's servers, then subscribes to server list changes and
        /// to manager state changes. OnDialogNavigatedFrom removes both subscriptions, so the two
        /// must stay paired.
        /// </summary>
        protected override void OnDialogNavigatedTo()
        {
            base.OnDialogNavigatedTo();

            AccountStatus account = MainViewModel.Instance.Account;
            ObservableCollection<PlexServerViewModel> servers = account.AvailableServers;

            // Clear raises Reset, which empties all five groups.
            if (ServersList.Items != null) ServersList.Items.Clear();
            int n = 1;
            foreach (PlexServerViewModel server in servers)
            {
                // Voice labels are numbered from 1. Each Add passes through
                // Items_CollectionChanged, which places the item in its group.
                ServersList.Items.Add(new PlexServerChoiceItem(server) { VuiText = string.Format(AppStrings.ServerVuiText_Index, n) });
                n++;
            }
            ArrangeServers();
            servers.CollectionChanged += new NotifyCollectionChangedEventHandler(servers_CollectionChanged);

            if (MainViewModel.Instance.Account.Status == ValralioAccountStatusKind.SignedIn)
            {
                MainViewModel.Instance.Account.Refresh(true);
            }

            // A new 20 second retry timer is made on each visit. It runs only while the state is
            // None or ErrorRefreshing, as checked below and in Current_StateChanged.
            _timer = new DispatcherTimer();
            _timer.Tick += new EventHandler(_timer_Tick);
            _timer.Interval = TimeSpan.FromSeconds(20);

            ValralioServersState state = ValralioServerManager.Current.State;
            // The dialog shows as busy only when no server is listed and a refresh or test is in
            // progress.
            IsBusy = ServersList.Items.Count == 0 && (state == ValralioServersState.Refreshing || state == ValralioServersState.Testing);

            if (state == ValralioServersState.None || state == ValralioServersState.ErrorRefreshing)
            {
                _timer.Start();
            }
            ValralioServerManager.Current.StateChanged += new EventHandler(Current_StateChanged);
        }

        /// <summary>
        /// Keeps IsBusy, HasNoServers and the retry timer in step with the manager state.
        /// </summary>
        void Current_StateChanged(object sender, EventArgs e)
        {
            ValralioServersState state = ValralioServerManager.Current.State;

            // During a user switch, IsBusy is left as OnSwitchUser set it.
            if (!MainViewModel.Instance.Account.IsSwitchUserInProgress)
            {
                IsBusy = ServersList.Items.Count == 0 && (state == ValralioServersState.Refreshing || state == ValralioServersState.Testing);
            }
            RaisePropertyChanged("HasNoServers");

            if (state == ValralioServersState.None || state == ValralioServersState.ErrorRefreshing)
            {
                // Stop followed by Start restarts the full 20 second wait, so each failed or empty
                // state waits a fresh interval before the next retry.
                _timer.Stop();
                _timer.Start();
            }
            else
            {
                _timer.Stop();
            }
        }

        /// <summary>
        /// Moves the item for the account's current server to index 0 and marks it, then numbers
        /// every voice label 1..N in the new order. The move is a Remove followed by an Insert, so
        /// both pass through the group helpers.
        /// </summary>
        void ArrangeServers()
        {
            if (ServersList.Items != null)
            {
                int n = 1;
                if (ValralioServerManager.Current.ActiveServer != null && MainViewModel.Instance.Account.CurrentServer != null)
                {
                    var currentServer = MainViewModel.Instance.Account.CurrentServer;
                    var item = ServersList.Items.FirstOrDefault(c => ((PlexServerChoiceItem)c).Server.Id == currentServer.Id);
                    if (item != null)
                    {
                        ServersList.Items.Remove(item);
                        ServersList.Items.Insert(0, item);
                        (item as PlexServerChoiceItem).IsCurrentServer = true;
                    }
                }

                n = 1;
                // ToList takes a snapshot, and n counts up inside the lambda. For example, three
                // items get the labels for 1, 2 and 3.
                ServersList.Items.ToList().ForEach(s => { s.VuiText = string.Format(AppStrings.ServerVuiText_Index, n);  n++; });
            }
            var state = ValralioServerManager.Current.State;
            IsBusy = ServersList.Items.Count == 0 && (state == ValralioServersState.Refreshing || state == ValralioServersState.Testing);
            RaisePropertyChanged("HasNoServers");
        }

        /// <summary>
        /// Asks the account to refresh only while the state is None or ErrorRefreshing, the same
        /// states in which the timer is started.
        /// </summary>
        void _timer_Tick(object sender, EventArgs e)
        {
            ValralioServersState state = ValralioServerManager.Current.State;

            if (state == ValralioServersState.None || state == ValralioServersState.ErrorRefreshing)
            {
                MainViewModel.Instance.Account.Refresh(false);
            }
        }

        /// <summary>
        /// Undoes OnDialogNavigatedTo. Removing a handler created with new works because delegates
        /// with the same target and method compare equal.
        /// </summary>
        protected override void OnDialogNavigatedFrom()
        {
            base.OnDialogNavigatedFrom();

            ObservableCollection<PlexServerViewModel> servers = MainViewModel.Instance.Account.AvailableServers;
            servers.CollectionChanged -= new NotifyCollectionChangedEventHandler(servers_CollectionChanged);
            ValralioServerManager.Current.StateChanged -= new EventHandler(Current_StateChanged);
            if (_timer != null)
            {
                _timer.Stop();
            }
            // Cancels any refresh still running and clears the busy and switch-user flags, so the
            // next visit starts from a clean state.
            ValralioServerManager.Current.CancelRefresh();
            IsBusy = false;
            MainViewModel.Instance.Account.IsSwitchUserInProgress = false;
        }

        /// <summary>
        /// Mirrors changes in the account's server list into ServersList.Items: additions at the
        /// same index, removals by server, since ArrangeServers has moved the current server to the
        /// front. ArrangeServers then moves it to the front again.
        /// </summary>
        void servers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    for (int n = 0; n < e.NewItems.Count; n++)
                    {
                        // Items added here get no VuiText. ArrangeServers, called at the end,
                        // numbers all of them.
                        ServersList.Items.Insert(e.NewStartingIndex + n, new PlexServerChoiceItem((PlexServerViewModel)e.NewItems[n]));
                    }
                    NotifyServerChoicesChanged();
                    break;

                case NotifyCollectionChangedAction.Remove:
                    for (int n = 0; n < e.OldItems.Count; n++)
                    {
                        // Matches by the server object itself. First throws if no item wraps that
                        // server.
                        ServersList.Items.Remove(ServersList.Items.First(i => ((PlexServerChoiceItem)i).Server == e.OldItems[n]));
                    }
                    NotifyServerChoicesChanged();
                    break;

                case NotifyCollectionChangedAction.Replace:
                    for (int n = 0; n < e.OldItems.Count; n++)
                    {
                        ServersList.Items.RemoveAt(e.OldStartingIndex);
                    }
                    for (int n = 0; n < e.NewItems.Count; n++)
                    {
                        ServersList.Items.Insert(e.NewStartingIndex + n, new PlexServerChoiceItem((PlexServerViewModel)e.NewItems[n]));
                    }
                    NotifyServerChoicesChanged();
                    break;

                case NotifyCollectionChangedAction.Reset:
                    ServersList.Items.Clear();
                    if (e.NewItems != null)
                    {
                        for (int n = 0; n < e.NewItems.Count; n++)
                        {
                            ServersList.Items.Add(new PlexServerChoiceItem((PlexServerViewModel)e.NewItems[n]));
                        }
                    }
                    NotifyServerChoicesChanged();
                    break;
            }
            ArrangeServers();
        }

        void NotifyServerChoicesChanged()
        {
            // The handler is copied to a local first, so it cannot become null between the check
            // and the call.
            EventHandler handler = ServerChoicesChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Opens the settings dialog with the flag false and closes this dialog.
        /// </summary>
        void OnNavigatetoGeneralSettings()
        {
            SettingsGeneralModelContent modelCotent = new SettingsGeneralModelContent(false);
            MainViewModel.Instance.ShowDialog(modelCotent);
            MainViewModelBase.Instance.CloseDialog<PlexServerChooseModalContent>();
          
        }
        /// <summary>
        /// The same settings dialog type, opened with the flag true.
        /// </summary>
        void OnNavigatetoAbout()
        {
            SettingsGeneralModelContent modelCotent = new SettingsGeneralModelContent(true);
            MainViewModel.Instance.ShowDialog(modelCotent);
            MainViewModelBase.Instance.CloseDialog<PlexServerChooseModalContent>();
        }

        void OnKineticTuner()
        {
            GuideHelper.ShowNuiTuner();
        }

        /// <summary>
        /// Builds a new subtitle choice dialog with the five sizes, replacing any previous one. It
        /// is called once from the constructor.
        /// </summary>
        public void EnsureSubtitleSizeLoaded()
        {
            _subtitleChoices = new ChooseModalContent { Title = AppStrings.SelectSubSizeText };

            List<ChoiceItem> subtitleChoices = new List<ChoiceItem>();

            OnSubtitleSizeLoaded(subtitleChoices);

            if (subtitleChoices.Count > 0)
            {
                foreach (ChoiceItem item in subtitleChoices)
                {
                    _subtitleChoices.Items.Add(item);
                }
            }

        }
        /// <summary>
        /// Adds the five sizes in order, Tiny to Huge. Each choice stores its own enum value
        /// through UpdateSelectedSubtitle.
        /// </summary>
        void OnSubtitleSizeLoaded(List<ChoiceItem> subtitleChoices)
        {
            ChoiceItem item = new ChoiceItem { Text = AppStrings.TinyText, VuiText = AppStrings.TinyText, ChoiceAction = (ChoiceItem choiceItem) =>{
  
                   UpdateSelectedSubtitle(DalriDor.Helpers.SubtitleSize.Tiny );
            }};
            subtitleChoices.Add(item);

            item = new ChoiceItem { Text = AppStrings.SmallText, VuiText = AppStrings.SmallText, ChoiceAction = (ChoiceItem choiceItem) =>
            {
                UpdateSelectedSubtitle(DalriDor.Helpers.SubtitleSize.Small);
            } };
            subtitleChoices.Add(item);

            item = new ChoiceItem { Text = AppStrings.NormalText, VuiText = AppStrings.NormalText, ChoiceAction = (ChoiceItem choiceItem) =>{
  
                     UpdateSelectedSubtitle(DalriDor.Helpers.SubtitleSize.Normal );
            }};
            subtitleChoices.Add(item);

            item = new ChoiceItem { Text = AppStrings.LargeText, VuiText = AppStrings.LargeText, ChoiceAction = (ChoiceItem choiceItem) =>{
  
                     UpdateSelectedSubtitle(DalriDor.Helpers.SubtitleSize.Large );
            }};
            subtitleChoices.Add(item);

            item = new ChoiceItem { Text = AppStrings.HugeText, VuiText = AppStrings.HugeText, ChoiceAction = (ChoiceItem choiceItem) =>{
  
                      UpdateSelectedSubtitle(DalriDor.Helpers.SubtitleSize.Huge);
            }};
            subtitleChoices.Add(item);
        }

        /// <summary>
        /// Stores the size as its int value, raises SelectedSubtitle so the button text is read
        /// again, then saves the account store.
        /// </summary>
        void UpdateSelectedSubtitle(DalriDor.Helpers.SubtitleSize subtitleSize)
        {
           
            MainViewModel.Instance.Account.Store.Data.SubtitleSize = (int)subtitleSize;

            RaisePropertyChanged("SelectedSubtitle");
            
           
            MainViewModel.Instance.Account.Store.Save();
        }

        /// <summary>
        /// The shared subtitle dialog is set to vertical layout each time before it is shown.
        /// </summary>
        void OnSubtitleChange()
        {
            ChooseModalContent content = SubtitleChoices;
            
            content.Orientation = Orientation.Vertical ;
            MainViewModel.Instance.ShowDialog(content);
        }

        /// <summary>
        /// Disables the hub and marks the dialog busy while users are loaded. It cancels any server
        /// refresh first, and the callback undoes both changes.
        /// </summary>
        void OnSwitchUser()
        {
            UserControl control = null;
            Hub hub = null;

            if (MainViewModel.Instance.DialogContent == this)
            {
                UIElement root = Application.Current.RootVisual;
                control = root.FindChildWithCondition<UserControl>(c => ((FrameworkElement)c).DataContext == this);
                if (control != null)
                {
                    hub = control.FindFirstChild<Hub>();
                    if (hub != null)
                    {
                        // The hub is captured by the callback below, which enables it again
                        // whatever the result.
                        hub.IsEnabled = false;
                    }
                }
            }

            IsBusy = true;
            ValralioServerManager.Current.CancelRefresh();
            MainViewModel.Instance.Account.GetUsers(true, false, (showingDialog) =>
            {
                // When the user list dialog appears, this server dialog is closed.
                if (showingDialog)
                {
                    MainViewModelBase.Instance.CloseDialog<PlexServerChooseModalContent>();
                }

                IsBusy = false;
                if (hub != null)
                {
                    hub.IsEnabled = true;
                }
                // When no dialog was shown, an error is shown with a single return button, since
                // the cancel button is collapsed.
                if (!showingDialog)
                {
                    MainViewModel.Instance.ShowDialog(new ConfirmationModalContent
                    {
                        Title = AppStrings.ErrorText,
                        Text = AppStrings.NetworkErrorRetryText,
                        ConfirmActionVuiText = AppStrings.ReturnText,
                        ConfirmActionText = AppStrings.ReturnText,
                        CancelButtonVisibility = Visibility.Collapsed
                    });
                }
            }, false);
        }
    }
}
