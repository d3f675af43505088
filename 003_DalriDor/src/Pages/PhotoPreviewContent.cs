/*
 * Shows photos one at a time from an indexed list of photo tiles, with manual stepping, a timed
 * slideshow, and voice and remote control. Next, Previous, a 6-second timer tick and remote skips
 * only move SelectedIndex. Setting SelectedItem runs SetSelectedIndex, which sends chained
 * "stopped" then "playing" pings and afterwards syncs Source, the voice commands and the play
 * queue. OnNavigateTo must run before the slideshow works, because it creates the timer and
 * registers the voice commands; OnNavigateFrom removes both and drops the timer. The index field
 * is shared between the bound index and the ping code, which reads the current photo through it.
 */
using IdentityMine.Xbox.Presentation.Helpers;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.PageContents;
using IdentityMine.Xbox.ServiceAccess;
using Microsoft.Xbox.Controls;
using BraviNor;
using PlexResources;
using DalriDor.Helpers;
using DalriDor.Tiles;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;

namespace DalriDor.Pages
{
    public class PhotoPreviewContent : PageContentBase
    {
        /// <summary>
        /// Starts true, and is turned off only by HideSwiper's delayed check.
        /// </summary>
        bool swiperVisibility = true;
        /// <summary>
        /// SetSelectedIndex writes this field directly, so the ping code can aim at the old or the
        /// new photo without raising PropertyChanged or restarting the slideshow timer.
        /// </summary>
        private int _selectedIndex;
        PhotoItemTileContent selectedItem;
        /// <summary>
        /// These two flags record whether the Next and Previous voice commands are registered, so
        /// each one is added at most once and removed only when present.
        /// </summary>
        bool nextCommandEnabled;
        bool previousCommandEnabled;
        DispatcherTimer slideShowTimer;
        bool isPlaying = false;
        bool isSlideShowButtonEnabled;
        /// <summary>
        /// Time of the last item change made while the slideshow was off; HideSwiper's delayed
        /// check measures from it.
        /// </summary>
        DateTime imageChangedTime;
        /// <summary>
        /// The query of the ping in flight. While it is non-empty, SendPlayStatePing queues instead
        /// of sending.
        /// </summary>
        string _activePingAddress;
        /// <summary>
        /// The latest state queued while a ping is in flight; a newer request overwrites it.
        /// </summary>
        string _needPingState;
        /// <summary>
        /// Set when the page is left, so ping callbacks that SetSelectedIndex still has pending
        /// skip re-registering voice commands.
        /// </summary>
        bool isNavigateFrom;

        private ICommand playPauseCommand;
        private ICommand _nextCommand;
        VuiCommand _nextVuiCommand;
        private ICommand _previousCommand;
        VuiCommand _previousVuiCommand;
        private VuiCommand _playVuiCommand;
        private VuiCommand _pauseVuiCommand;

        public ValralioListDataSource<PlexItemTileContent> Source { get; private set; }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                _selectedIndex = value;
                RaisePropertyChanged("SelectedIndex");

                // While playing, any index change restarts the 6-second interval, so a manual step
                // or a tick gives the new photo a full interval.
                if (IsPlayIng)
                {
                    ResetTimer();
                }
            }
        }

        public string StartText
        {
            get { return AppStrings.StartText; }
        }

        public string StopText
        {
            get { return AppStrings.StopText; }
        }

        /// <summary>
        /// The setter keeps the replaced photo so SetSelectedIndex can send "stopped" for it. The
        /// new value must be non-null, since SetSelectedIndex reads its Item.
        /// </summary>
        public PhotoItemTileContent SelectedItem
        { 
            get
            {
                return selectedItem;
            }
            set
            {
                PhotoItemTileContent val = selectedItem;
                selectedItem = value;
                NotifyPropertyChanged("SelectedItem");
                SetSelectedIndex(val, selectedItem);
                SwiperOnItemChanged();
            }
        }

        public ObservableCollection<PhotoItemTileContent> Photos { get; set; }

        public bool IsPlayIng
        {
            get { return isPlaying; }
            set
            {
                isPlaying = value;
                NotifyPropertyChanged("IsPlayIng");
            }
        }

        public bool SwiperVisibility
        {
            get { return swiperVisibility; }
            set
            {
                swiperVisibility = value;
                NotifyPropertyChanged("SwiperVisibility");
            }
        }

        public bool IsSlideShowButtonEnabled
        {
            get { return isSlideShowButtonEnabled; }
            set
            {
                isSlideShowButtonEnabled = value;
                NotifyPropertyChanged("IsSlideShowButtonEnabled");
            }
        }

        public ActionContent Play { get; set; }

        public bool IsFromRemote { get; set; }
    

        /// <summary>
        /// The selected item is matched by reference, and an item not found in Photos gives -1 from
        /// IndexOf, which the clamp below turns into 0. Play is created whenever there are photos,
        /// and Refresh, the only reader of Play, is reached only in that case.
        /// </summary>
        public PhotoPreviewContent(ValralioListDataSource<PlexItemTileContent> source, PhotoItemTileContent selectedItem = null, ObservableCollection<PhotoItemTileContent> _photosOnly = null)
        {
            Photos = _photosOnly;
            if (selectedItem == null)
            {
                SelectedIndex = 0;
            }
            else if (_photosOnly != null && _photosOnly.Count > 0)
            {
                var index = Photos.IndexOf(selectedItem);
                SelectedIndex = index > 0 ? index : 0;
            }

            if (_photosOnly != null && _photosOnly.Count > 0)
            {
                Play = new ActionContent
                {
                    Title = AppStrings.PlayText,
                    Action = TogglePlayPause
                };
            }

            Source = source;            
        }


        /// <summary>
        /// The index is clamped only from below: a value past the last photo is kept as given. Play
        /// is created only when there are photos.
        /// </summary>
        public PhotoPreviewContent(int selectedIndex = 0, ObservableCollection<PhotoItemTileContent> _photosOnly = null)
        {
            Photos = _photosOnly;
            if (_photosOnly != null && _photosOnly.Count > 0)
            {
                SelectedIndex = selectedIndex > 0 ? selectedIndex : 0;
                Play = new ActionContent
                {
                    Title = AppStrings.PlayText,
                    Action = TogglePlayPause
                };
            }
        }


        void slideShowTimer_Tick(object sender, EventArgs e)
        {
            GetNext();
        }

        /// <summary>
        /// Wraps a single item as a one-photo list, so SelectedIndex stays 0 and Source stays null;
        /// during a slideshow, Next just sets 0 again.
        /// </summary>
        public PhotoPreviewContent(PlexItem item)
        {
            var photoItemTileContent = new PhotoItemTileContent(item);
            Photos = new ObservableCollection<PhotoItemTileContent>();
            Photos.Add(photoItemTileContent);
            Play = new ActionContent
            {
                Title = AppStrings.PlayText,
                Action = TogglePlayPause
            };
        }


        /// <summary>
        /// Created once and cached, so the Play and Pause voice commands both target the same
        /// toggle instance.
        /// </summary>
        public ICommand PlayPausetCommand
        {
            get {
                playPauseCommand = playPauseCommand ?? new RelayCommand(() =>
                                                                {
                                                                    TogglePlayPause();
                                                                });
                return playPauseCommand;
            }
        }

        public ICommand NextCommand
        {
            get
            {
                _nextCommand = _nextCommand ?? new RelayCommand(() =>
                {
                    GetNext();
                });
                return _nextCommand;
            }
        }

        public VuiCommand NextVuiCommand
        {
            get
            {
                // Cached, so RemoveVuiCommand receives the same instance that AddVuiCommand
                // registered; the other voice command getters follow the same pattern.
                _nextVuiCommand = _nextVuiCommand ?? new VuiCommand
                {
                    DisplayText = AppStrings.NextText,
                    SemanticValue = "PhotoNext",
                    Persistence = VuiPersistence.Temporary,
                    TargetCommand = NextCommand
                };
                return _nextVuiCommand;
            }
        }

        public ICommand PreviousCommand
        {
            get
            {
                _previousCommand = _previousCommand ?? new RelayCommand(() =>
                {
                    GetPrevious();
                });
                return _previousCommand;
            }
        }

        public VuiCommand PreviousVuiCommand
        {
            get
            {
                _previousVuiCommand = _previousVuiCommand ?? new VuiCommand
                {
                    DisplayText = AppStrings.PreviousText,
                    SemanticValue = "PhotoPrevious",
                    Persistence = VuiPersistence.Temporary,
                    TargetCommand = PreviousCommand
                };
                return _previousVuiCommand;
            }
        }

        public VuiCommand PlayVuiCommand
        {
            get
            {
                _playVuiCommand = _playVuiCommand ?? new VuiCommand
                {
                    DisplayText = AppStrings.StartText,
                    SemanticValue = "PhotoSlideShowPlay",
                    Persistence = VuiPersistence.Temporary,
                    TargetCommand = PlayPausetCommand
                };
                return _playVuiCommand;
            }
        }

        public VuiCommand PauseVuiCommand
        {
            get
            {
                // Like the Play command, this targets the toggle, so either phrase flips the
                // slideshow state rather than setting it.
                _pauseVuiCommand = _pauseVuiCommand ?? new VuiCommand
                {
                    DisplayText = AppStrings.StopText,
                    SemanticValue = "PhotoSlideShowPlause",
                    Persistence = VuiPersistence.Temporary,
                    TargetCommand = PlayPausetCommand
                };
                return _pauseVuiCommand;
            }
        }

        public override void OnNavigateFrom()
        {
            if (SelectedItem != null && SelectedItem.Item != null)
            {
                RemoteHelper.Instance.SendPhotoTimeline(SelectedItem.Item, "stopped");
            } 
            
            base.OnNavigateFrom();

            // Set before the teardown, so a ping callback still pending from SetSelectedIndex
            // leaves the voice commands alone.
            isNavigateFrom = true;

            // Unlike Refresh, this touches neither the timer nor the voice commands; the next
            // steps remove those and drop the timer.
            StopSlideShow();

            RemoveNextVuiCommand();
            RemovePreviousVuiCommand();
            RemovePlayVuiCommand();
            RemovePauseVuiCommand();

            // With the timer dropped, the next OnNavigateTo builds a fresh one through
            // InitializeTimer.
            DisposeTimer();
            MainViewModel.Instance.NowPlayingPhoto.ShowPhotoMiniPlayer();

            if (IsFromRemote)
            {
                RemoteHelper.Instance.RemoteCommandAction = null;
            }
        }

        public override void OnNavigateTo()
        {
            MainViewModel.Instance.ThemeMusicPlayback.Stop();
            base.OnNavigateTo();
            // With no photos, Initialize does nothing: no timer exists, so the timer helpers stay
            // no-ops and no voice commands are registered.
            Initialize();
            MainViewModel.Instance.NowPlaying.HideMiniPlayer();
            MainViewModel.Instance.NowPlayingVideo.HideVideoMiniPlayer();
            MainViewModel.Instance.NowPlayingPhoto.HidePhotoMiniPlayer();

            if (IsFromRemote)
            {
                // Remote skip, play, pause and stop commands reach RemoteCommandAction only while
                // this page is shown; OnNavigateFrom clears the handler.
                RemoteHelper.Instance.RemoteCommandAction = RemoteCommandAction;
            }
        }

        void Initialize()
        {
            if (Photos != null && Photos.Count > 0)
            {
                IsSlideShowButtonEnabled = true;

                // The timer must exist before Refresh, which starts or stops it according to
                // IsPlayIng.
                InitializeTimer();

                Refresh();

                UpdateVUICommands();
            }
        }


        void AddNextVuiCommand()
        {
            // The command is added only while a photo follows the current one, and the flag stops
            // a second registration.
            if (!nextCommandEnabled && SelectedIndex < Photos.Count - 1)
            {
                MainViewModel.Instance.Vui.AddVuiCommand(NextVuiCommand, VuiCommandKind.Default);
                nextCommandEnabled = true;
            }
        }

        void RemoveNextVuiCommand()
        {
            if (nextCommandEnabled)
            {
                MainViewModel.Instance.Vui.RemoveVuiCommand(NextVuiCommand);
                nextCommandEnabled = false;
            }
        }

        void AddPlayVuiCommand()
        {
            // This is guarded by a grammar lookup on the semantic value rather than by a flag,
            // which is why the matching remove runs unconditionally.
            if (!MainViewModel.Instance.Vui.HasGrammarItem(PlayVuiCommand.SemanticValue))
            {
                MainViewModel.Instance.Vui.AddVuiCommand(PlayVuiCommand, VuiCommandKind.Custom);
            }
        }

        void RemovePlayVuiCommand()
        {
            MainViewModel.Instance.Vui.RemoveVuiCommand(PlayVuiCommand);
        }

        void AddPauseVuiCommand()
        {
            if (!MainViewModel.Instance.Vui.HasGrammarItem(PauseVuiCommand.SemanticValue))
            {
                MainViewModel.Instance.Vui.AddVuiCommand(PauseVuiCommand, VuiCommandKind.Custom);
            }
        }

        void RemovePauseVuiCommand()
        {
            MainViewModel.Instance.Vui.RemoveVuiCommand(PauseVuiCommand);
        }

        /// <summary>
        /// With 3 photos at index 2, a slideshow wraps to 0, while a manual Next leaves the index
        /// at 2. Lower indexes step up by one either way.
        /// </summary>
        public void GetNext()
        {
            if (SelectedIndex < Photos.Count - 1)
            {
                SelectedIndex = SelectedIndex + 1;
            }
            else if (IsPlayIng && SelectedIndex == Photos.Count - 1)
            {
                SelectedIndex = 0;
            }
        }

        /// <summary>
        /// At most one ping is in flight. A request made while one is pending only records its
        /// state, overwriting any earlier pending state, and runs its callback at once. When the
        /// active ping completes, the latest pending state is sent without a callback, since the
        /// request that queued it has already run its own.
        /// A photo without a ratingKey sends nothing and calls back immediately.
        /// </summary>
        void SendPlayStatePing(string stateText, Action callback)
        {
            // Reads the photo at the current index, which SetSelectedIndex points at the old or
            // the new photo before each call.
            var ratingKey = Photos[SelectedIndex].Item.Get("ratingKey");
            var key = Photos[SelectedIndex].Item.Get("key");
            var pc = MainViewModel.Instance.Account.CurrentServer.Client;

            if (!string.IsNullOrEmpty(ratingKey))
            {
                var pingPath = String.Empty;
                if (!pc.IsMyPlex)
                {
                    pingPath = "/:/timeline";
                }
                else
                {
                    pingPath = "/pms/:/progress";
                }

                // For ratingKey 42, key k and state stopped on a server that is not IsMyPlex, this
                // gives /:/timeline?ratingKey=42&key=k&state=stopped.
                var pingItemKey = $"{pingPath}?ratingKey={ratingKey}&key={key}&state={stateText}";

                if (string.IsNullOrEmpty(_activePingAddress))
                {

                    _activePingAddress = pingItemKey;
                    // The completion runs whatever the result, so a failed ping still frees the
                    // slot for the next one.
                    pc.PingTranscode(pingItemKey, (request, result) =>
                    {
                        _activePingAddress = null;
                        // When a state is pending, this request's own callback is not run. The
                        // pending state is sent for the photo that is current at that moment.
                        if (!string.IsNullOrEmpty(_needPingState))
                        {
                            var state = _needPingState;
                            _needPingState = null;
                            SendPlayStatePing(state, null);
                        }
                        else if (callback != null)
                        {
                            callback();
                        }
                    });
                }
                else
                {
                    _needPingState = stateText;
                    if (callback != null)
                    {
                        callback();
                    }
                }
            }
            else if (callback != null)
            {
                callback();
            }
        }

        private void UpdatePhotos()
        {
            // The play queue id comes from MainViewModel, so the fetch covers the shared photo
            // queue rather than this page's list.
            var playQueueUrl = string.Format("/playQueues/{0}", MainViewModel.Instance.PhotoPlayQueueId);
            PlayQueueHelper.PlayQueueClient.GetContainerAsync(playQueueUrl, (req, res) =>
            {
                // Entries are only appended, matched by playQueueItemID and compared with ==.
                // Existing photos are never removed or reordered, and an unsuccessful or empty
                // response changes nothing.
                if (res.IsSuccessful && res.Container != null && res.Container.Children.Count > 0)
                {
                    res.Container.Children.ForEach(photoItem =>
                    {
                        bool exists = false;
                        foreach (var item in Photos)
                        {
                            if (item.Item.Get("playQueueItemID") == photoItem.Get("playQueueItemID"))
                            {
                                exists = true;
                                break;
                            }
                        }
                        if (!exists)
                        {
                            var photoTile = PlayQueueHelper.GetPhotoItemTileContent(photoItem, PlexItemTileImageKind.MediumRectangle, "thumb".ToString());
                            Photos.Add(photoTile);
                        }
                    });
                }
            });
        }

        void AddPreviousVuiCommand()
        {
            // Next is removed and then added again around Previous, so when both are registered,
            // Previous is added first.
            RemoveNextVuiCommand();
            if (!previousCommandEnabled && SelectedIndex > 0)
            {
                MainViewModel.Instance.Vui.AddVuiCommand(PreviousVuiCommand, VuiCommandKind.Default);
                previousCommandEnabled = true;
            }

            AddNextVuiCommand();
        }

        void RemovePreviousVuiCommand()
        {
            if (previousCommandEnabled)
            {
                MainViewModel.Instance.Vui.RemoveVuiCommand(PreviousVuiCommand);
                previousCommandEnabled = false;
            }
        }

        public void GetPrevious()
        {
            if (SelectedIndex > 0)
            {
                SelectedIndex = SelectedIndex - 1;
            }
        }

        public void UpdateVUICommands()
        {
            // Example: at index 1 of 3 with neither command registered, Next is added here. Then
            // AddPreviousVuiCommand removes it, adds Previous and adds Next again.
            if (SelectedIndex < Photos.Count - 1 && !nextCommandEnabled)
            {
                AddNextVuiCommand();
            }
            else if (SelectedIndex == Photos.Count - 1 && nextCommandEnabled)
            {
                RemoveNextVuiCommand();
            }

            if (SelectedIndex > 0 && !previousCommandEnabled)
            {
                AddPreviousVuiCommand();
            }
            else if (SelectedIndex <= 0 && previousCommandEnabled)
            {
                RemovePreviousVuiCommand();
            }
        }

        /// <summary>
        /// Runs from the SelectedItem setter after the field already holds the new photo.
        /// </summary>
        void SetSelectedIndex(PhotoItemTileContent oldItem, PhotoItemTileContent item)
        {
            MainViewModel.Instance.NowPlayingPhoto.NowPlayingMediaItem = item.Item;

            for (int i=0; i<2; i++)
            {
                RemoteHelper.Instance.SendPhotoTimeline(item.Item, "playing");
            }

            // When the index moved first (Next, Previous, the slideshow), it is put back on the
            // photo being left for its "stopped" ping.
            if (oldItem != null && Photos.Contains(oldItem))
            {
                _selectedIndex = Photos.IndexOf(oldItem);
            }

            // Example: with a ping already in flight, "stopped" is queued and the callback runs at
            // once. The callback queues "playing", which overwrites "stopped", so only "playing"
            // is sent for the new photo when the slot frees.
            SendPlayStatePing("stopped", delegate()
            {
                // The new item must be in Photos, because the "playing" ping reads Photos at this
                // index.
                _selectedIndex = Photos.IndexOf(item);
                SendPlayStatePing("playing", () =>
                {

                    // The shared data source and the voice commands are synced only once both
                    // pings have been handled.
                    if (Source != null)
                    {
                        Source.CurrentIndex = _selectedIndex;
                    }
                    if (!isNavigateFrom)
                    {
                        UpdateVUICommands();
                    }

                    // Channel items skip the play queue refresh.
                    if (!item.Item.IsChannelItem)
                    {
                        UpdatePhotos();
                    }
                });
                    
            });
            
            // This runs right after the pings are started, so it may save before their callbacks
            // have moved the index.
            MainViewModel.Instance.SavePlayQueueDetails();
        }

        void TogglePlayPause()
        {
            // The state is flipped first, because both of the following calls read IsPlayIng.
            IsPlayIng = !IsPlayIng;
            ToggleSwiperVisibility();
            Refresh();
        }

        public void ToggleSwiperVisibility()
        {
            if (IsPlayIng)
            {
                HideSwiper();
            }
            else
            {
                SwiperVisibility = true;
            }
        }

        void SwiperOnItemChanged()
        {
            if (IsPlayIng)
            {
                HideSwiper();
            }
            else
            {
                SwiperVisibility = true;
                // Recording the time here means a photo chosen within the last 3 seconds keeps the
                // swiper shown when an earlier scheduled hide fires.
                imageChangedTime = DateTime.Now;
                HideSwiper();
            }
            
        }

        void HideSwiper()
        {
            if (!SwiperVisibility)
                return;

            // Example: a change at t=0 schedules a check at t=5, which hides the swiper (5 > 3). A
            // second change at t=4 makes that check see 1 second and skip, and its own check at
            // t=9 hides it. During a slideshow the time is not updated, so the check compares
            // against the last manual change.
            DispatcherTimerHelper.On(TimeSpan.FromSeconds(5), () =>
            {
                if ((DateTime.Now - imageChangedTime).TotalSeconds > 3)
                {
                    SwiperVisibility = false;
                }
            });
        }

        /// <summary>
        /// Needs Play to be set. It brings the timer, Play's text and the registered Play or Pause
        /// voice command in line with IsPlayIng.
        /// </summary>
        void Refresh()
        {
            if (IsPlayIng)
            {
                StartTimer();
                Play.Title = AppStrings.PauseVuiText;
                Play.VuiText = AppStrings.PauseVuiText;
                RemovePlayVuiCommand();
                AddPauseVuiCommand();
            }
            else
            {
                StoptTimer();
                Play.Title = AppStrings.PlayText;
                Play.VuiText = AppStrings.PlayText;
                RemovePauseVuiCommand();
                AddPlayVuiCommand();
            }
        }

        void StopSlideShow()
        {
            if (IsPlayIng)
            {
                IsPlayIng = false;
                SwiperVisibility = true;
                Play.Title = AppStrings.PlayText;
                Play.VuiText = AppStrings.PlayText;
            }
        }

        void InitializeTimer()
        {
            if (slideShowTimer != null)
                return;

            slideShowTimer = new DispatcherTimer();
            // Each tick calls GetNext, and the SelectedIndex setter restarts the interval on every
            // change.
            slideShowTimer.Interval = TimeSpan.FromSeconds(6);
            slideShowTimer.Tick += slideShowTimer_Tick;
        }

        void StartTimer()
        {
            if (slideShowTimer == null)
                return;

            slideShowTimer.Start();
        }

        void StoptTimer()
        {
            if (slideShowTimer == null)
                return;

            slideShowTimer.Stop();
        }

        void ResetTimer()
        {
            if (slideShowTimer == null)
                return;

            // Stopping and then starting restarts the interval from now.
            slideShowTimer.Stop();
            slideShowTimer.Start();
        }

        void DisposeTimer()
        {
            if (slideShowTimer == null)
                return;

            // Unsubscribing and nulling the timer turns the other timer helpers into no-ops until
            // InitializeTimer runs again.
            slideShowTimer.Stop();
            slideShowTimer.Tick -= slideShowTimer_Tick;
            slideShowTimer = null;
        }

        public void RemoteCommandAction(string Command, double value)
        {
            // Commands are matched by substring in this order. Play and pause both run the toggle,
            // so a remote play while a slideshow is running pauses it.
            if (Command.Contains("/player/playback/skipNext"))
            {
                NextCommand.Execute(null);
            }
            else if (Command.Contains("/player/playback/skipPrevious"))
            {
                PreviousCommand.Execute(null);
            }
            else if (Command.Contains("/player/playback/play") || Command.Contains("/player/playback/pause"))
            {
                PlayPausetCommand.Execute(null);
            }
            else if (Command.Contains("/player/playback/stop"))
            {
                // Stop goes back only while a photo preview is the current content.
                if (MainViewModel.Instance.Content is PhotoPreviewContent)
                {
                    MainViewModel.Instance.GoBack();
                }
            }
        }
    }

}
