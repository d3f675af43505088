/*
 * Runs a video playback page for one item or a list of items. GetPlayActions asks a media decision
 * engine for one playable source per part of the current item and caches them in VideoPlayActions.
 * Audio, caption, direct-stream and new-title changes set _needsNewPlaybackActions so the next
 * GetPlayActions call rebuilds that list. The view reports player state and position through
 * MediaStateChanged, UpdatePlaybackPosition, UpdateViewOffset and MediaEnded, which feed
 * SendPlayStatePing; SendPlayStatePing keeps at most one timeline ping in flight. For non-MP4
 * streams, a 30-second timer pings the transcode session named by _session while the player is
 * Playing. VideoItem, InitializeCurrentPart and InitializeAudioViewChoices all cast the current
 * action's Tag, so they need GetPlayActions to have filled the list first.
 */
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Microsoft.Xbox.Net;
using BraviNor;
using DalriDor.Core;
using DalriDor.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using IdentityMine.Xbox.Presentation.Helpers;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.Presentation.ViewModel.PageContents;
using IdentityMine.Xbox.Presentation.ViewModel.Tile;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using PlexResources;
using Valralio;

namespace DalriDor.Pages
{
    public class PlexVideoPlayerContent : PageContentBase
    {
        /// <summary>
        /// Set by RequestPlayQueueItems. It is consumed only when a Paused state is reported, which
        /// runs UpdatePlayQueueItems and clears it.
        /// </summary>
        private bool _isPlayQueueUpdateNeeds;
        /// <summary>
        /// Id of the caption last chosen. SelectStreams sends it to the server when it differs from
        /// the part's selected subtitle. InitializeCurrentMovie resets it to null for each new
        /// title.
        /// </summary>
        private int? _selectedCaptionId;
        /// <summary>
        /// Id of the chosen audio stream. While null, SelectStreams and InitializeAudioViewChoices
        /// take the stream the server marks as selected.
        /// </summary>
        private int? _selectedAudioId;
        /// <summary>
        /// When true, the next GetPlayActions rebuilds the play actions instead of returning the
        /// cached list. The rebuild's completion wrapper clears it.
        /// </summary>
        private bool _needsNewPlaybackActions;
        private PlexItem item;

        /// <summary>
        /// Created only in MediaOpen, and only for non-MP4 streams. While it is null,
        /// MediaStateChanged skips the start and stop logic.
        /// </summary>
        private DispatcherTimer _transcodeSessionPingTimer;

        private bool isPlayingVideo;
        private TimeSpan lastPosition;
        private bool isBusy;
        private string playerState;
        private ChooseModalContent captionViewChoices;
        private ChooseModalContent bitrateViewChoices;
        private ChooseModalContent audioViewChoices;
        
        public ObservableCollection<ActionContent> Buttons { get; set; }

        /// <summary>
        /// Session id in the 32-hex-digit "N" Guid format. It goes into transcode ping, transcode
        /// stop and timeline requests. GetPlayActionsFromItem replaces it on every rebuild, so each
        /// new set of sources gets its own session.
        /// </summary>
        private string _session;
        /// <summary>
        /// Starts as Closed, which SendPlayStatePing() does not report, so no timeline ping goes
        /// out before the player reports a real state.
        /// </summary>
        private MediaPluginState _lastPlayerState = MediaPluginState.Closed;
        /// <summary>
        /// Set by InitializeCurrentPart when the server's default caption can render locally. It is
        /// cleared once OnCaptionContentDownloaded has handlers and fires.
        /// PreviouslyShowingSRTNeedsRestart exposes it.
        /// </summary>
        private bool _needPlaybackRestart = false;
        /// <summary>
        /// Receive timeout saved in OnNavigateTo so OnNavigateFrom can put it back.
        /// </summary>
        private int _oldTimeoutValue;
        /// <summary>
        /// Caption choices are offered, and audio language names shown, only for streams whose
        /// languageCode is in this list. Other audio streams are labelled with the Unknown text.
        /// </summary>
        private string[] _xboxSupportedLanguages = new string[] { "eng", "fre", "ger", "jpn", "por", "spa", "chi", "ita", "rus", "kor", "swe", "dut", "pol", "nob" };

        /// <summary>
        /// Index into VideoPlayActions, which holds one entry per playable part of the current
        /// item.
        /// </summary>
        private int currentVideoIndex;
        private Uri backgroundImageUri;

        public string NextQualityVuiText
        {
            get { return PlexResources.AppStrings.NextQualityVuiText; }
        }

        public ChooseModalContent AudioViewChoices
        {
            get
            {
                // Created on first read, so callers can use Items before
                // InitializeAudioViewChoices has run.
                if (audioViewChoices == null) audioViewChoices = new ChooseModalContent() { Title = PlexResources.AppStrings.AudioText };
                return audioViewChoices;
            }
        }

        public bool IsFastForward
        {
            get;
            set;
        }

        /// <summary>
        /// Never reads back as null or empty: an unset or empty value returns "A".
        /// </summary>
        public string PlayerState
        {
            get
            {
                if (!string.IsNullOrEmpty(playerState))
                    return playerState;
                else
                    return "A";
            }
            set
            {
                playerState = value;
                NotifyPropertyChanged("PlayerState");
            }
        }

        /// <summary>
        /// Play action for the current part, or null while no actions have been built.
        /// CurrentVideoIndex must be inside the list whenever the list is non-empty.
        /// </summary>
        public VideoPlayActionContent VideoItem
        {
            get
            {
                if (VideoPlayActions.Count > 0)
                    return VideoPlayActions[CurrentVideoIndex];

                return null;
            }
        }

        /// <summary>
        /// Only multi-part items get a part title, and the index shown is one-based: with 3 parts
        /// and CurrentVideoIndex 1, the format receives 2 and 3.
        /// </summary>
        public string CurrentPartPlaybackTitle
        {
            get
            {
                if (VideoPlayActions.Count > 1)
                    return String.Format(PlexResources.AppStrings.CurrentPartPlaybackTitle, CurrentVideoIndex + 1, VideoPlayActions.Count);
                return String.Empty;
            }
        }

        public int CurrentVideoIndex
        {
            get { return currentVideoIndex; }
            // VideoItem and CurrentPartPlaybackTitle are derived from this index, so both are
            // re-notified here. VideoChanged fires only for a non-zero index, so the reset to 0 in
            // MoveNext and MovePrevious does not raise it.
            set
            {
                currentVideoIndex = value;
                NotifyPropertyChanged("CurrentVideoIndex");
                NotifyPropertyChanged("VideoItem");
                NotifyPropertyChanged("CurrentPartPlaybackTitle");
                if (currentVideoIndex != 0)
                {
                    var handler = VideoChanged;
                    if (handler != null)
                        handler(this, null);
                }
            }
        }

        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
            // Acts only on a real change. It also refreshes IsEnabled and mirrors the value into
            // the app-wide busy flag under the key "VideoPlayerContent".
            private set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    NotifyPropertyChanged("IsBusy");
                    NotifyPropertyChanged("IsEnabled");
                    MainViewModel.Instance.SetAppBusy("VideoPlayerContent", isBusy);
                }
            }
        }

        public string CurrentMediaAssetId
        {
            // Needs at least one play action, because VideoItem is null when the list is empty.
            get { return VideoItem.MediaAssetId; }
        }

        public bool IsPlayingVideo
        {
            get
            {
                return isPlayingVideo;
            }
            // On a real change, updates the user's presence with the page title and the new
            // playing flag.
            set
            {
                if (isPlayingVideo != value)
                {
                    isPlayingVideo = value;
                    RaisePropertyChanged("IsPlayingVideo");
                    MainViewModel.Instance.UpdateGamersPresence(isPlayingVideo, this.Title, false, false);
                }
            }
        }

        public TimeSpan LastPosition
        {
            get { return lastPosition; }
            set
            {
                if (lastPosition != value)
                {
                    lastPosition = value;
                    RaisePropertyChanged("LastPosition");
                }
            }
        }

        public int PlayingSpeed
        {
            get;
            set;
        }

        public Uri ImageUri
        {
            get
            {
                // Null when there is no item or the item has no thumbnail address.
                if (item != null)
                {
                    if (!string.IsNullOrEmpty(item.ToImageSourceAddress("thumb")))
                        return new Uri(item.ToImageSourceAddress("thumb"));
                }
                return null;
            }
        }

        public string Year
        {
            get
            {
                // Movies return the raw year attribute. Episodes return originallyAvailableAt
                // parsed by Convert.ToDateTime and rewritten as day, short month name and
                // four-digit year. Every other case returns an empty string.
                if (item != null && item.Type==PlexItemType.MovieItem)
                {
                    return item.Get("year");
                }
                else if (item != null && item.Type == PlexItemType.EpisodeItem)
                {
                    if (!string.IsNullOrEmpty(item.Get("originallyAvailableAt")))
                        return Convert.ToDateTime(item.Get("originallyAvailableAt")).ToString("dd MMM yyyy");
                    return string.Empty;
                }
                return string.Empty;
            }
        }

        public string Runtime
        {
            get
            {
                if (item != null)
                {
                    var duration = item.Duration;
                    // A zero duration gives an empty string instead of a formatted runtime.
                    if (duration != TimeSpan.Zero)
                        return DalriDor.Helpers.Extensions.ToFriendlyRuntimeString(duration);
                }
                return string.Empty;
            }
        }

        public Uri BackgroundImageUri
        {
            get
            {
                return backgroundImageUri;
            }
            set
            {
                backgroundImageUri = value;
                RaisePropertyChanged("BackgroundImageUri");
            }
        }

        private ObservableCollection<Uri> _mediaFlags = new ObservableCollection<Uri>();
        public ObservableCollection<Uri> MediaFlags
        {
            get { return _mediaFlags; }
            private set
            {
                _mediaFlags = value;
                NotifyPropertyChanged("MediaFlags");
            }
        }

        private string _videoPlaybackDescription = string.Empty;
        public string VideoPlaybackDescription
        {
            get { return _videoPlaybackDescription; }
            private set
            {
                _videoPlaybackDescription = value;
                NotifyPropertyChanged("VideoPlaybackDescription");
            }
        }

        /// <summary>
        /// The list of playback selections for the currently playing item.
        /// </summary>
        public List<VideoPlayActionContent> VideoPlayActions { get; set; }

        public Dictionary<VideoQualitySetting, VideoQuality> VideoQualities
        {
            // Shared quality table keyed by setting. The quality dialog and the stored quality ids
            // both index into it.
            get { return VideoQuality.Qualities; }
        }

        private VideoQuality _selectedVideoQuality;

        private List<Caption> _availableCaptions;

        public List<Caption> AvailableCaptions
        {
            get { if (_availableCaptions == null) _availableCaptions = new List<Caption>(); return _availableCaptions; }
            set { _availableCaptions = value; NotifyPropertyChanged("AvailableCaptions"); }
        }

        public VideoQuality SelectedVideoQuality
        {
            get
            {
                // Resolves in order: the cached value, then the id stored for this item kind, then
                // the Preferences default. The default is written back to the store, so the next
                // page finds a stored id.
                if (_selectedVideoQuality == null)
                {
                    GetVideoQualityFromStore();
                    if (_selectedVideoQuality == null)
                    {
                        _selectedVideoQuality = VideoQualities[Preferences.Current.VideoQuality];
                        SavetoUserStore();
                    }
                }
                // Clamps to the connection's bit-rate ceiling when that ceiling is positive. With
                // a ceiling of 4000, a selection at 8000 and options at 2000, 4000 and 8000, the
                // selection becomes the 4000 entry. The clamp replaces the cached field without
                // raising a change or saving it.
                if (_selectedVideoQuality != null && ValralioServerManager.Current.ActiveServer.ActiveConnection.MaximumBitRate > 0 && _selectedVideoQuality.Bitrate > ValralioServerManager.Current.ActiveServer.ActiveConnection.MaximumBitRate)
                {
                    var availableQualities = VideoQualities.Where(v => v.Value.Bitrate <= ValralioServerManager.Current.ActiveServer.ActiveConnection.MaximumBitRate);
                    if (availableQualities != null)
                    {
                        var maxQuality = availableQualities.OrderByDescending(mb => mb.Value.Bitrate).FirstOrDefault();
                        // When no quality fits under the ceiling, FirstOrDefault yields a default
                        // pair with a null Value, and the current selection is kept.
                        if (maxQuality.Value != null)
                            _selectedVideoQuality = maxQuality.Value;
                    }
                }

                return _selectedVideoQuality;
            }
            set
            {
                // Only a real change notifies bindings and persists the id through
                // SavetoUserStore.
                if (_selectedVideoQuality != value)
                {
                    _selectedVideoQuality = value;
                    this.NotifyPropertyChanged("SelectedVideoQuality");
                    SavetoUserStore();
                }
            }
        }

        private bool customCaptionsVisible = false;
        private bool _isDirectStreamDisabled;

        private Caption _selectedCaption;

        public Caption SelectedCaption
        {
            get { return _selectedCaption; }
            set
            {
                if (_selectedCaption != value)
                {
                    // The outgoing caption's Content is emptied, so only the active caption holds
                    // downloaded text.
                    if (_selectedCaption != null)
                    {
                        _selectedCaption.Content = string.Empty;
                    }

                    var hasExistingCaption = _selectedCaption != null;
                    var previousSelectedHadCaptions = _selectedCaption != null && _selectedCaption.CanRenderLocally;

                    _selectedCaption = value;
                    NotifyPropertyChanged("SelectedCaption");

                    if (_selectedCaption != null)
                    {
                        var isRenderableNow = _selectedCaption != null && _selectedCaption.CanRenderLocally;
                        // A rebuild is needed only when a caption was already selected and either
                        // local renderability changed or the new caption cannot render locally.
                        // From a local caption to another local one needs no rebuild. From a local
                        // caption to a non-local one does. The first selection never forces a
                        // rebuild.
                        _needsNewPlaybackActions = (hasExistingCaption && (previousSelectedHadCaptions != isRenderableNow || (!isRenderableNow)));

                        _selectedCaptionId = _selectedCaption.Id;

                        // A caption with a Source downloads its content through Activate before
                        // OnCaptionContentDownloaded fires. One without a Source raises the event
                        // at once. _needPlaybackRestart is cleared only when that event has
                        // subscribers.
                        if (!string.IsNullOrEmpty(_selectedCaption.Source))
                        {
                            _selectedCaption.Activate(() =>
                            {
                                if (OnCaptionContentDownloaded != null)
                                {
                                    OnCaptionContentDownloaded(this, null);
                                    _needPlaybackRestart = false;
                                }
                            });
                        }
                        else
                        {
                            if (OnCaptionContentDownloaded != null)
                            {
                                OnCaptionContentDownloaded(this, null);
                                _needPlaybackRestart = false;
                            }
                        }
                    }
                }
            }
        }

        public string ViewSubTitleVuiText
        {
            get { return PlexResources.AppStrings.ViewSubTitleVuiText; }
        }

        public string ViewAudioVuiText
        {
            get { return PlexResources.AppStrings.AudioVuiText; }
        }

        public string CaptionsText
        {
            get { return PlexResources.AppStrings.CaptionsText; }
        }

        public bool CustomCaptionsVisible
        {
            get { return customCaptionsVisible; }
            set
            {
                customCaptionsVisible = value;
                NotifyPropertyChanged("CustomCaptionsVisible");
            }
        }

        public bool IsDirectStreamDisabled
        {
            get { return _isDirectStreamDisabled; }
            // A change only marks the play actions stale and raises no property notification. The
            // next rebuild passes the flag to MediaDecisionEngine.
            set
            {
                if (_isDirectStreamDisabled != value)
                {
                    _isDirectStreamDisabled = value;

                    _needsNewPlaybackActions = true;
                }
            }
        }

        /// <summary>
        /// Set only by the list constructor and by play queue refreshes. For a single item it stays
        /// null, which keeps CanEnableSkipForward false.
        /// </summary>
        public List<PlexItem> MediaPlayList { get; set; }

        private bool isMediaPlayList;
        public bool IsMediaPlayList
        {
            get { return isMediaPlayList; }
            set { isMediaPlayList = value; RaisePropertyChanged("IsMediaPlayList"); }
        }

        /// <summary>
        /// Plain auto-property: after changing it, call UpdateSkipButtons so the skip bindings
        /// refresh.
        /// </summary>
        public int CurrentPlayListIndex { get; set; }

        public bool CanEnableSkipForward
        {
            get
            {
                bool CanEnable = false;
                // True only when the index is not the last one: with 3 items, index 1 gives true
                // and index 2 gives false.
                if(MediaPlayList != null && MediaPlayList.Count > 1 && CurrentPlayListIndex < MediaPlayList.Count - 1)
                {
                    CanEnable = true;
                }
                return CanEnable;
            }
        }

        public bool CanEnableSkipBackward
        {
            // Checks only the index, so it is true for any index above 0, even when no list
            // exists.
            get { return CurrentPlayListIndex > 0; }
        }

        private bool _skipButtonsVisibility = false;

        public bool SkipButtonsVisibility
        {
            get { return _skipButtonsVisibility; }
            // MoveNext and MovePrevious do nothing while this is false.
            set 
            {
                if (_skipButtonsVisibility != value)
                {
                    _skipButtonsVisibility = value;
                    RaisePropertyChanged("SkipButtonsVisibility"); 
                }
            }
        }

        public string SkipForwardText
        {
            get
            {
                return PlexResources.AppStrings.SkipForwardText;
            }
        }

        public string SkipBackwardText
        {
            get
            {
                return PlexResources.AppStrings.SkipBackwardText;
            }
        }

        public bool IsShowQuality
        {
            get { return true; }
        }

        public bool IsFromRemote { get; set; }

        public double CurrentVideoHeight
        {
            get
            {
                double _currentVideoHeight = 0;
                if (item != null && item.Media.Count > 0)
                {
                    _currentVideoHeight = string.IsNullOrEmpty(item.Media[0].Get("height")) ? 0 : Convert.ToDouble(item.Media[0].Get("height"));
                }
                return _currentVideoHeight;
            }
        }

        public double CurrentVideoWidth
        {
            get
            {
                double _currentVideoWidth = 0;
                if (item != null && item.Media.Count > 0)
                {
                    // Width of the item's first media entry, or 0 when the attribute is missing,
                    // read the same way as the height.
                    _currentVideoWidth = string.IsNullOrEmpty(item.Media[0].Get("width")) ? 0 : Convert.ToDouble(item.Media[0].Get("width"));
                }
                return _currentVideoWidth;
            }
        }

        public string PlayQueueId { get; set; }

        public bool IsRelayConnected
        {
            // False when the account has no current server.
            get { return MainViewModel.Instance.Account.CurrentServer != null && MainViewModel.Instance.Account.CurrentServer.IsRelayConnected; }
        }

        private ICommand switchVideoQualityCommand = null;

        private ICommand captionChangedCommand = null;

        private ICommand audioChangedCommand = null;

        private ICommand skipForwardCommand = null;

        ICommand skipBackwardCommand = null;

        public ICommand SwitchVideoQualityCommand
        {
            get
            {
                // Each command is created on first read and then reused, so bindings always get
                // the same instance.
                if (switchVideoQualityCommand == null)
                    switchVideoQualityCommand = new RelayCommand(() =>
                    {
                        this.OnSwitchVideoQualityCommand();
                    });

                return switchVideoQualityCommand;
            }
        }

        public ICommand CaptionChangedCommand
        {
            get
            {
                if (captionChangedCommand == null)
                    captionChangedCommand = new RelayCommand(() =>
                    {
                        this.OnCaptionChangedCommand();
                    });

                return captionChangedCommand;
            }
        }

        public ICommand AudioChangedCommand
        {
            get
            {
                if (audioChangedCommand == null)
                    audioChangedCommand = new RelayCommand(() =>
                    {
                        this.OnAudioChangedCommand();
                    });

                return audioChangedCommand;
            }
        }

        public ICommand SkipForwardCommand
        {
            get
            {
                if (skipForwardCommand == null)
                    skipForwardCommand = new RelayCommand(() =>
                    {
                       this.MoveNext();
                    });

                return skipForwardCommand;
            }
        }

        public ICommand SkipBackwardCommand
        {
            get
            {
                if (skipBackwardCommand == null)
                    skipBackwardCommand = new RelayCommand(() =>
                    {
                        this.MovePrevious();
                    });

                return skipBackwardCommand;
            }
        }

        private void OnSwitchVideoQualityCommand()
        {
            // Shows the quality dialog that InitializeBitRateViewChoices built in the constructor.
            MainViewModel.Instance.ShowDialog(bitrateViewChoices);
        }

        private void OnCaptionChangedCommand()
        {
            // Opens only when no other dialog is showing. After InitializeCurrentPart, the list
            // always holds at least Caption.None, so the count check passes from then on.
            if (MainViewModel.Instance.DialogContent == null)
            {
                if (AvailableCaptions.Count>0)
                {
                    MainViewModel.Instance.ShowDialog(captionViewChoices);
                }
            }
        }

        private void OnAudioChangedCommand()
        {
            // Reading the property makes sure the dialog exists before its Items are checked. The
            // field then refers to the same instance.
            if (AudioViewChoices.Items.Count > 0)
            {
                MainViewModel.Instance.ShowDialog(audioViewChoices);
            }
        }
        /// <summary>
        /// Rebuilds the caption list for the current part from that part's subtitle streams.
        /// Caption.None comes first, then the server-selected stream, then the other streams, each
        /// added only if its language is supported. A language chosen earlier is carried over;
        /// otherwise the server default or None is selected. The caption and audio dialogs are then
        /// rebuilt.
        /// </summary>
        public void InitializeCurrentPart()
        {
            AvailableCaptions.Clear();

            // Needs a current play action whose Tag holds the part's PartPlaybackQuality.
            var partPlaybackQuality = (Valralio.PartPlaybackQuality)(VideoItem.Tag as Valralio.PartPlaybackQuality);

            // select the first subtitle if available that is supported on xbox.
            var subtitles = partPlaybackQuality.Decision.Part.Streams.Where(p => p.Type == PlexStreamType.Subtitle).ToList();

            var availableCaptions = new List<Caption>();
            availableCaptions.Add(Caption.None);


            var client = item.Client;

            // The server's default subtitle is the first stream flagged IsSelected. It may be null
            // when nothing is selected.
            var defaultStream = subtitles.Where(p => p.IsSelected).FirstOrDefault();

            if (defaultStream != null && _xboxSupportedLanguages.Contains(defaultStream.Get("languageCode")))
            {
                var defaultCaption = new Caption(client, defaultStream);
                availableCaptions.Add(defaultCaption);
            }

            // Removes the default stream from the remaining list so it is not added twice.
            subtitles = subtitles.Where(p => !p.IsSelected).ToList();

            foreach (var subtitle in subtitles)
            {
                if (_xboxSupportedLanguages.Contains(subtitle.Get("languageCode")))
                {
                    var newCaption = new Caption(client, subtitle);
                    availableCaptions.Add(newCaption);
                }
            }

            AvailableCaptions = availableCaptions;

            // The count is at least 1 because Caption.None is always present, so the branch really
            // depends on SelectedCaption. If the new part has no caption in the old language, the
            // selection becomes null.
            if (AvailableCaptions.Count > 0 && SelectedCaption != null)
            {
                SelectedCaption = AvailableCaptions.Where(i => i.Language == SelectedCaption.Language).FirstOrDefault();
            }
            else
            {
                // Caption.None is the fallback when the server has no default or that default's
                // language was filtered out.
                var foundCaption = AvailableCaptions[0]; //default to none if none can be found to show.
                if (defaultStream != null)
                {
                    foundCaption = AvailableCaptions.Where(c => c.Id == defaultStream.Id).FirstOrDefault();

                    if (foundCaption != null)
                    {
                        // A locally renderable default marks _needPlaybackRestart, which stays set
                        // until caption content has been delivered to a handler.
                        if (foundCaption.CanRenderLocally)
                        {
                            _needPlaybackRestart = true;
                        }
                    }
                }

                SelectedCaption = foundCaption ?? AvailableCaptions[0];
            }

            // The dialogs are built after the selection is made, so the caption dialog can mark
            // the selected entry.
            InitializeCaptionViewChoices();
            InitializeAudioViewChoices();
        }
        /// <summary>
        /// VideoChanged fires for a non-zero part index, VideoQualityChanged after every part has a
        /// new URL, and AudioStreamChanged and OnCaptionChanged after a user or remote choice.
        /// </summary>
        public event EventHandler VideoChanged;

        public event EventHandler VideoQualityChanged;

        public event EventHandler AudioStreamChanged;

        public event EventHandler OnCaptionChanged;

        public event EventHandler OnCaptionContentDownloaded;

        public event EventHandler VideoInfoClosed;

        public event EventHandler CurrentPlayListIndexChanged;

        public event EventHandler OnPlayQueueUpdated;

        /// <summary>
        /// Single-item page. Unlike the list constructor, it does not call InitializeCurrentMovie,
        /// so title and background stay unset. The empty VideoPlayActions still makes the first
        /// GetPlayActions build sources.
        /// </summary>
        public PlexVideoPlayerContent(PlexItem item)
        {
            var s = Guid.NewGuid();
            _session = s.ToString("N");
            this.item = item;
            MainViewModel.Instance.NowPlayingVideo.ClearNowPlaying(false);
            VideoPlayActions = new List<VideoPlayActionContent>();
            InitializeBitRateViewChoices();
            //  Buttons
            Buttons = new ObservableCollection<ActionContent>()
            {};

            PlayingSpeed = 0;
        }

        /// <summary>
        /// selectedItem must be a valid index into items. InitializeCurrentMovie runs here before
        /// any handler can subscribe, so its CurrentPlayListIndexChanged has no listener yet.
        /// </summary>
        public PlexVideoPlayerContent(List<PlexItem> items, int selectedItem = 0, string playQueueId = "")
        {
            Guid s = Guid.NewGuid();
            _session = s.ToString("N");

            PlayQueueId = playQueueId;
            MediaPlayList = new List<PlexItem>();
            MediaPlayList = items;
            IsMediaPlayList = true;
            CurrentPlayListIndex = selectedItem;

            this.item = MediaPlayList[CurrentPlayListIndex];
            InitializeCurrentMovie();
            VideoPlayActions = new List<VideoPlayActionContent>();
            InitializeBitRateViewChoices();
            //  Buttons
            Buttons = new ObservableCollection<ActionContent>();

            PlayingSpeed = 0;
        }

        /// <summary>
        /// Only HLS and Smooth/DASH sources get a keep-alive timer. The timer is not started here;
        /// MediaStateChanged starts it once the player reports Playing.
        /// </summary>
        public void MediaOpen()
        {
            if (VideoItem != null && VideoItem.StreamKind != StreamKind.MP4)
            {
                this._transcodeSessionPingTimer = new DispatcherTimer();
                this._transcodeSessionPingTimer.Interval = TimeSpan.FromSeconds(30d);
                this._transcodeSessionPingTimer.Tick += new EventHandler(this._transcodeSessionPingTimer_Tick);
            }
        }

        public void OnPlaybackCleared()
        {
            if (this._transcodeSessionPingTimer != null)
            {
                this._transcodeSessionPingTimer.Stop();
                this._transcodeSessionPingTimer = null;
            }
            // The stopped report goes out now, for this title: a report still in flight must not
            // hold it back until the next title is loaded.
            _activePingAddress = null;
            _needPingState = null;
            SendPlayStatePing("stopped");
            // The stop request names the same session as the pings, so the server ends that
            // transcode. Its result is ignored.
            QueryStringBuilder builder = new QueryStringBuilder();
            builder["session"] = _session;
            string str = "/video/:/transcode/universal/stop" + builder.ToString();
            PlexClient client = PlexClient.FromItem(item);
            client.PingTranscode(str, (request, result) => { });
        }

        public void MediaEnded(bool wasError)
        {
            // Closed is not a reportable state, so later state-driven pings stay silent until the
            // player reports a new state.
            _lastPlayerState = MediaPluginState.Closed;
            OnPlaybackCleared();


            // OnPlaybackCleared's "stopped" ping is still in flight at this point, so this "error"
            // ping is parked in _needPingState and sent once the "stopped" reply arrives.
            if (wasError)
            {
                SendPlayStatePing("error");
                LoggerHelper.Error(String.Format("Play Back {0} Failed", VideoItem != null ? VideoItem.Title : "Video"));
                return;
            }
        }

        public virtual void MediaStateChanged(MediaPluginState state)
        {
            // Records the state and then pings. The keep-alive timer runs only while Playing and
            // is stopped on every other state.
            _lastPlayerState = state;

            if (this._transcodeSessionPingTimer != null)
            {
                if (state == MediaPluginState.Playing)
                {
                    if (!this._transcodeSessionPingTimer.IsEnabled)
                    {
                        this._transcodeSessionPingTimer.Start();
                    }
                }
                else if (this._transcodeSessionPingTimer.IsEnabled)
                {
                    this._transcodeSessionPingTimer.Stop();
                }
            }

            SendPlayStatePing();
        }

        /// <summary>
        /// Collects the current title and media asset id into a dictionary, but only when a play
        /// action exists.
        /// </summary>
        public void NotifyCompanion()
        {
            if (VideoItem != null)
            {
                Dictionary<string, string> companionAppData = new Dictionary<string, string>();
                companionAppData.Add("VideoTitle", VideoItem.Title);
                companionAppData.Add("MediaAssetId", VideoItem.MediaAssetId.ToString());
            }
        }

        public override void OnNavigateFrom()
        {
            base.OnNavigateFrom();
            // Restores the receive timeout that OnNavigateTo raised for playback.
            NetworkSettings.ReceiveTimeout = _oldTimeoutValue;
        }

        /// <summary>
        /// Reverses OnNavigateTo's shell changes. Video playback is marked inactive and the video
        /// mini player shown unless the item is a channel item or a clip. The music player command
        /// is re-enabled, and the Y button goes back to search.
        /// </summary>
        public void NavigateFrom()
        {
            MainViewModel.Instance.NowPlaying.IsVideoPlaybackActive = false;
            if (MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem != null)
            {
                if (!MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem.IsChannelItem && MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem.Type != PlexItemType.ClipItem)
                {
                    MainViewModel.Instance.NowPlayingVideo.ShowVideoMiniPlayer();
                }
            }
            if (MainViewModel.Instance.NowPlaying.HasNowPlayingItem)
            {
                MainViewModel.Instance.NowPlaying.ShowPlayerVuiCommand.IsEnabled = true;
            }

            MainViewModel.Instance.Vui.AddVuiCommand(MainViewModel.Instance.SearchVuiCommand, VuiCommandKind.Y);
            MainViewModel.Instance.Legend.YButtonText = PlexResources.AppStrings.SearchText;
        }

        public override void OnDialogClosed()
        {
            base.OnDialogClosed();

            var handler = VideoInfoClosed; 
            if (handler != null)
                handler(null, new EventArgs());
        }

        public override void OnNavigateTo()
        {

            if (item != null)
            {
                // Channel items and clips are played alone, so any existing play queue details are
                // cleared.
                if (item.IsChannelItem || item.Get("type") == "clip")
                {
                    //Clear Play Queue for channels and clips as they are single items
                    MainViewModel.Instance.ClearPlayQueueDetails();
                }
            }

            // Makes this item the now-playing video and quiets the rest of the shell: theme music
            // is stopped, audio paused, every mini player hidden, and the Y button and search
            // voice command removed.
            MainViewModel.Instance.ThemeMusicPlayback.Stop();
            MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem = item;
            MainViewModel.Instance.NowPlaying.IsVideoPlaybackActive = true;
            MainViewModel.Instance.NowPlaying.Pause();
            MainViewModel.Instance.NowPlaying.HideMiniPlayer();
            MainViewModel.Instance.NowPlayingVideo.HideVideoMiniPlayer();
            MainViewModel.Instance.NowPlayingPhoto.HidePhotoMiniPlayer();
            if (MainViewModel.Instance.NowPlaying.HasNowPlayingItem)
            {
                MainViewModel.Instance.NowPlaying.ShowPlayerVuiCommand.IsEnabled = false;
            }
            MainViewModel.Instance.Legend.YButtonText = string.Empty;
            MainViewModel.Instance.Vui.RemoveVuiCommand(MainViewModel.Instance.SearchVuiCommand);

            base.OnNavigateTo();
            // Saves the previous receive timeout, then raises it to PlaybackTimeout, which is
            // 120000 ms.
            _oldTimeoutValue = NetworkSettings.ReceiveTimeout;
            NetworkSettings.ReceiveTimeout = (int)PlaybackTimeout.TotalMilliseconds;
        }

        public static readonly TimeSpan PlaybackTimeout = TimeSpan.FromSeconds(120);

        /// <summary>
        /// For each part, tells the server which audio and subtitle streams to use when the choices
        /// differ from the part's current selection. The shared counter i advances either at once
        /// or in the request's response. The callback runs when i reaches the part count. With an
        /// empty list it never runs, and GetPlayActionsFromDetailedItem calls this only when the
        /// list is non-empty.
        /// </summary>
        public void SelectStreams(Action callback)
        {
            int i = 0;
            foreach (var playAction in VideoPlayActions)
            {
                var partPlaybackQuality = (Valralio.PartPlaybackQuality)(playAction.Tag as Valralio.PartPlaybackQuality);
                ValralioStream videoStream, audioStream, captionsStream;
                partPlaybackQuality.Decision.Part.GetSelectedStreams(out videoStream, out audioStream, out captionsStream);

                string audioStreamId = null;
                // The first time through, the audio choice is taken from the stream the server
                // marked as selected.
                if (!_selectedAudioId.HasValue)
                {
                    //set it where its selected by default.
                    var audioStreams = partPlaybackQuality.Decision.Part.Streams.Where(p => p.Type == PlexStreamType.Audio).ToList();
                    var defaultaudioStream = audioStreams.FirstOrDefault(s => s.IsSelected);
                    if (defaultaudioStream != null)
                    {
                        _selectedAudioId = defaultaudioStream.Id;
                    }
                }

                if (_selectedAudioId.HasValue)
                {
                    // audioStreamId is still null at this check, so any known audio id is sent for
                    // every part.
                    if (audioStreamId == null || (audioStream == null || audioStream.Id != _selectedAudioId.Value))
                    {
                        audioStreamId = _selectedAudioId.Value.ToString();
                    }
                }

                string subtitleStreamId = null;
                if (_selectedCaptionId.HasValue)
                {
                    // A subtitle is sent when the part has none and the choice is not None, or
                    // when the part's subtitle differs. With part subtitle 12 and choice 15, "15"
                    // is sent. With no part subtitle and choice None, nothing is sent. Choosing
                    // None while 12 is selected sends None's id.
                    if ((captionsStream == null && _selectedCaptionId.Value != Caption.None.Id) || (captionsStream != null && captionsStream.Id != _selectedCaptionId.Value))
                    {
                        subtitleStreamId = _selectedCaptionId.Value.ToString();
                    }
                }

                // With nothing to change, no request is made and the counter advances
                // synchronously.
                if (!string.IsNullOrEmpty(audioStreamId) || !string.IsNullOrEmpty(subtitleStreamId))
                {
                    var client = PlexClient.FromItem(item);
                    client.SelectedStreams(partPlaybackQuality.Decision.Part, audioStreamId, subtitleStreamId, (request, response) =>
                    {
                        i++;
                        if (i >= VideoPlayActions.Count)
                        {
                            if (callback != null)
                                callback();
                        }
                    });
                }
                else
                {
                    i++;
                    if (i >= VideoPlayActions.Count)
                    {
                        if (callback != null)
                            callback();
                    }
                }
            }
        }

        public void GetVideoPlaybackDescription(PartPlaybackQuality partPlaybackQuality)
        {
            // Description text comes from the transcode protocol the decision engine chose.
            VideoPlaybackDescription = partPlaybackQuality.Decision.TranscodeProtocol.ToFriendlyString();
        }

        public void GetPlayActions(Action<List<VideoPlayActionContent>> callback)
        {
            Action<List<VideoPlayActionContent>> whenFinishedValidating = null;
            
            // The cached list is returned unless a rebuild was requested or nothing has been built
            // yet.
            if (_needsNewPlaybackActions || VideoPlayActions.Count == 0)
            {
                // The wrapper runs on both success and failure, including a null list. It clears
                // the rebuild flag and busy state and refreshes the part bindings before handing
                // the list to the caller.
                whenFinishedValidating = (playActions) =>
                {
                    //Used to force Refresh
                    _needsNewPlaybackActions = false;
                    IsBusy = false;
                    NotifyPropertyChanged("VideoItem");
                    NotifyPropertyChanged("CurrentPartPlaybackTitle");
                    callback(playActions);
                };


                IsBusy = true;

                PlexItem myItem = this.item;

                GetPlayActionsFromItem(myItem, whenFinishedValidating);
            }
            else
            {
                callback(VideoPlayActions);
            }
        }

        public void RequestPlayQueueItems()
        {
            // Deferred work: the refresh runs the next time a Paused state ping is sent.
            _isPlayQueueUpdateNeeds = true;
        }

        private void UpdatePlayQueueItems()
        {
            // The request flag is cleared first, so a missing PlayQueueId still consumes it.
            _isPlayQueueUpdateNeeds = false;
            if (string.IsNullOrEmpty(PlayQueueId))
                return;

            // After a 3-second delay, the queue is fetched again and MediaPlayList replaced. The
            // current item is found again by ratingKey; if it is gone, CurrentPlayListIndex keeps
            // its old value. A null result leaves everything unchanged.
            DispatcherTimerHelper.On(TimeSpan.FromSeconds(3), () =>
            {
                PlayQueueHelper.UpdateVideoItems(PlayQueueId,
                    (videoList) =>
                    {
                        if (videoList != null)
                        {
                            MediaPlayList = videoList;
                            var currentItem = MediaPlayList.Where(p => p.Get("ratingKey") == item.Get("ratingKey")).FirstOrDefault();
                            if (currentItem != null)
                            {
                                var currentIndex = MediaPlayList.IndexOf(currentItem);
                                CurrentPlayListIndex = currentIndex;
                            }

                            if (OnPlayQueueUpdated != null)
                                OnPlayQueueUpdated(this, new EventArgs());

                            UpdateSkipButtons();
                        }
                    });
            });
        }

        protected StreamKind GetStreamKindFromUrl(string url)
        {
            // Plain substring checks, in order: a URL containing ".m3u8" is HLS, ".ismc" or ".mpd"
            // is SS, and anything else falls back to MP4.
            if (url.Contains(".m3u8"))
            {
                return StreamKind.HLS;
            }
            else if (url.Contains(".ismc") || url.Contains(".mpd"))
            {
                return StreamKind.SS;
            }
            return StreamKind.MP4;
        }

        private void GetPlayActionsFromItem(PlexItem item, Action<List<VideoPlayActionContent>> callback)
        {
            // A fresh session for every rebuild, so the new sources and the pings that follow do
            // not reuse the previous transcode session.
            _session = Guid.NewGuid().ToString("N");

            item.GetDetailedItem(item.IsLibraryItem, false, (detailed) =>
            {
                // A failed detail lookup reaches the caller as a null list.
                if (detailed == null)
                {
                    // we didnt get a response
                    callback(null);
                    return;
                }

                GetPlayActionsFromDetailedItem(detailed, callback);
            });
        }

        private void GetPlayActionsFromDetailedItem(PlexItem detailed, Action<List<VideoPlayActionContent>> callback)
        {
            // The list is emptied before the engine answers, so VideoItem is null while sources
            // are being rebuilt.
            VideoPlayActions.Clear();

            // Tells the engine whether the current caption renders on the client, which affects
            // what it chooses for the stream.
            var hasSelectedCaption = SelectedCaption != null && SelectedCaption.CanRenderLocally;

            var engine = new MediaDecisionEngine(detailed, hasSelectedCaption, IsDirectStreamDisabled, _session
                );
            engine.ChooseMediaAsync(
                (choice) =>
                {
                    if (choice == null)
                    {
                        callback(null);
                        return;
                    }

                    MediaFlags = choice.Media.ToMediaFlags();

                    var playbacks = new List<PartPlaybackQuality>();

                    // Each part gets its own playback settings, with the account's subtitle size
                    // applied before any source URL is requested.
                    foreach (var part in choice.Parts)
                    {
                        var playback = engine.ChoosePartPlaybackQuality(part);
                        playback.Settings.SubtitleSize = MainViewModel.Instance.Account.Store.Data.SubtitleSize;
                        playbacks.Add(playback);
                    }
                    
                    // index counts finished source requests, null results included, so the final
                    // step runs even when some parts fail. orderedActions holds the results by
                    // part position.
                    int index = 0;
                    var orderedActions = new VideoPlayActionContent[playbacks.Count];
                    foreach (var playback in playbacks)
                    {
                        // Every playback is a distinct object, so IndexOf gives its part position.
                        // With parts A, B and C, a source for C that arrives first still lands in
                        // slot 2, which keeps parts in order.
                        var slot = playbacks.IndexOf(playback);
                        playback.Settings.VideoQuality = SelectedVideoQuality.Quality;
                        playback.Settings.MaxVideoBitrate = SelectedVideoQuality.Bitrate;
                        playback.GetMediaSource(TimeSpan.Zero, (sourceUri, client) =>
                        {
                            index++;
                            if (sourceUri != null)
                            {
                                var action = new VideoPlayActionContent();
                                action.StreamKind = GetStreamKindFromUrl(sourceUri.AbsoluteUri);
                                // The absolute URI text is stored as it is; the view plays its OriginalString.
                                action.PlayUrl = new Uri(sourceUri.AbsoluteUri, UriKind.RelativeOrAbsolute);
                                action.LongTitle = detailed.GetLongTitle();
                                action.SubTitle = detailed.GetLongEpisodeNumber();
                                // The media asset id is the item's key made absolute against the
                                // client that answered.
                                action.MediaAssetId = client.MakeAbsoluteUrl(detailed.Get("key"));
                                action.DurationInSeconds = playback.Decision.Part.Duration.TotalSeconds;
                                action.Tag = playback;

                                orderedActions[slot] = action;
                            }

                            // Parts without a source are dropped, so VideoPlayActions can hold
                            // fewer entries than the item has parts.
                            if (index == playbacks.Count)
                            {
                                VideoPlayActions.AddRange(orderedActions.Where(a => a != null));
                                if (VideoPlayActions != null && VideoPlayActions.Count > 0)
                                {
                                    SelectStreams(() =>
                                    {
                                        // The callback is queued on the UI dispatcher with
                                        // BeginInvoke instead of running inside the response.
                                        System.Windows.Deployment.Current.Dispatcher.BeginInvoke(callback, VideoPlayActions);
                                    });
                                }
                                else
                                {
                                    System.Windows.Deployment.Current.Dispatcher.BeginInvoke(callback, VideoPlayActions);
                                }
                            }
                        });
                    }
                });
        }
        /// <summary>
        /// Shows a playback-failed dialog with a single Return button. Confirming passes userState
        /// to callback. The current server is then rechecked.
        /// </summary>
        public void NotifySSError(object userState, Action<object> callback)
        {
            MainViewModel.Instance.ShowDialog(
                new ConfirmationModalContent
                {
                    Title = PlexResources.AppStrings.VideoPlayFailedText,
                    ConfirmActionVuiText = PlexResources.AppStrings.ReturnText,
                    ConfirmActionText = PlexResources.AppStrings.ReturnText,
                    CancelButtonVisibility = Visibility.Collapsed,
                    UserState = userState,
                    ConfirmActionWithState = callback
                });
            RetestCurrentServerIfNeeded();
        }

        /// <summary>
        /// Shows the no-server dialog with its connection-error text and a single Return button,
        /// then rechecks the current server.
        /// </summary>
        public void NotifyServerUnavailableOrSlow(object userState, Action<object> callback)
        {
            MainViewModel.Instance.ShowDialog(
                new ConfirmationModalContent
                {
                    Title = PlexResources.AppStrings.NoServersFoundText,
                    Text = PlexResources.AppStrings.MediaServerConnectionError,
                    ConfirmActionVuiText = PlexResources.AppStrings.ReturnText,
                    ConfirmActionText = PlexResources.AppStrings.ReturnText,
                    CancelButtonVisibility = Visibility.Collapsed,
                    UserState = userState,
                    ConfirmActionWithState = callback
                });
            RetestCurrentServerIfNeeded();
        }

        /// <summary>
        /// Same dialog and recheck as NotifyServerUnavailableOrSlow.
        /// </summary>
        public void NotifyServerUnavailable(object userState, Action<object> callback)
        {
            MainViewModel.Instance.ShowDialog(
                new ConfirmationModalContent
                {
                    Title = PlexResources.AppStrings.NoServersFoundText,
                    Text = PlexResources.AppStrings.MediaServerConnectionError,
                    ConfirmActionVuiText = PlexResources.AppStrings.ReturnText,
                    ConfirmActionText = PlexResources.AppStrings.ReturnText,
                    CancelButtonVisibility = Visibility.Collapsed,
                    UserState = userState,
                    ConfirmActionWithState = callback
                });
            RetestCurrentServerIfNeeded();
        }

        private void RetestCurrentServerIfNeeded()
        {
            var desiredClient = PlexClient.FromItem(item);
            var currentServer = MainViewModel.Instance.Account.CurrentServer;
            // Rechecks only when the item's client uses the address of the current server's active
            // connection and that server is available. The status is updated only if the same
            // server is still current when the connections come back.
            if (desiredClient != null && currentServer != null && currentServer.IsAvailable && currentServer.ActiveConnection != null && currentServer.ActiveConnection.Address == desiredClient.Connection.Address)
            {
                currentServer.Server.ResolveConnections(false, (tested) =>
                {
                    var c = MainViewModel.Instance.Account.CurrentServer; 
                    if (c != null && c.Id == tested.Id)
                    {
                        c.UpdateStatus();
                    }
                });
            }
        }

        private void _transcodeSessionPingTimer_Tick(object sender, EventArgs e)
        {
            var builder = new QueryStringBuilder();
            builder["session"] = _session;
            var urlPath = "/video/:/transcode/universal/ping" + builder.ToString();
            PlexClient client = PlexClient.FromItem(item);

            // The timer is paused while a ping is outstanding, so keep-alive pings never overlap.
            // It resumes only if the player is still Playing when the reply arrives.
            this._transcodeSessionPingTimer.Stop();
            client.PingTranscode(urlPath, (request, result) =>
            {
                // The timer is gone if playback was cleared while the ping was in flight.
                if (_lastPlayerState == MediaPluginState.Playing)
                {
                    this._transcodeSessionPingTimer?.Start();
                }
            });
        }

        private void SendPlayStatePing()
        {
            // Only these four states are reported, under their lowercased enum names: Paused is
            // sent as "paused". A Paused report also runs any play queue refresh that
            // RequestPlayQueueItems asked for.
            if (_lastPlayerState == MediaPluginState.Buffering || _lastPlayerState == MediaPluginState.Paused || _lastPlayerState == MediaPluginState.Stopped || _lastPlayerState == MediaPluginState.Playing)
            {
                string state = _lastPlayerState.ToString().ToLower();
                SendPlayStatePing(state);
                if (_isPlayQueueUpdateNeeds && _lastPlayerState == MediaPluginState.Paused)
                {
                    UpdatePlayQueueItems();
                }
            }
        }
        /// <summary>
        /// Last known playback position in milliseconds. UpdatePlaybackPosition and
        /// UpdateViewOffset set it, and every timeline ping sends it as the time.
        /// </summary>
        double _watchedMS;

        /// <summary>
        /// Address of the timeline ping in flight. It is null when no ping is outstanding.
        /// </summary>
        private string _activePingAddress;
        /// <summary>
        /// Newest state reported while a ping was in flight. A later state overwrites an earlier
        /// one, so only the latest is sent.
        /// </summary>
        private string _needPingState;

        /// <summary>
        /// Sends a timeline ping for the current item, and nothing at all when the item has no
        /// ratingKey. The path depends on client.IsMyPlex. Time and duration are truncated to whole
        /// milliseconds, so 5025.7 is sent as 5025. The remote helper receives every state at once,
        /// while the server ping is queued behind one in flight. A queued state is sent later with
        /// the position current at that time.
        /// </summary>
        private void SendPlayStatePing(string stateText)
        {
            var ratingKey = item.Get("ratingKey");
            var key = item.Get("key");
            var guid = item.Get("guid");
            var client = PlexClient.FromItem(item);

            if (!string.IsNullOrEmpty(ratingKey))
            {
                string path = string.Empty;
                if (!client.IsMyPlex)
                {
                    path = "/:/timeline";
                }
                else
                {
                    path = "/pms/:/progress";
                }
                string address = string.Format("{0}?ratingKey={1}&key={2}&state={3}&time={4}&duration={5}&session={6}", path, ratingKey, key, stateText, ((int)_watchedMS).ToString(), ((int)item.Duration.TotalMilliseconds).ToString(), _session);
                
                if (MainViewModel.Instance.NowPlayingVideo != null && MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem != null)
                {
                    var playQueueItemID = MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem.Get("playQueueItemID");
                    // The playQueueItemID of the now-playing item is appended only when it has
                    // one.
                    if (!string.IsNullOrEmpty(playQueueItemID))
                    {
                        address = string.Format("{0}?ratingKey={1}&key={2}&state={3}&time={4}&duration={5}&session={6}&playQueueItemID={7}", path, ratingKey, key, stateText, ((int)_watchedMS).ToString(), ((int)item.Duration.TotalMilliseconds).ToString(), _session, playQueueItemID);
                    }
                }

                RemoteHelper.Instance.SendVideoTimeline(client, path, ratingKey, key, stateText, ((int)_watchedMS).ToString(), ((int)item.Duration.TotalMilliseconds).ToString(), _session, guid, _selectedAudioId.ToString(), _selectedCaptionId.ToString());
                
                if (string.IsNullOrEmpty(_activePingAddress))
                {
                    _activePingAddress = address;
                    client.PingTranscode(address, (request, result) =>
                    {
                        _activePingAddress = null;
                        if (!string.IsNullOrEmpty(_needPingState))
                        {
                            var state = _needPingState;
                            _needPingState = null;
                            SendPlayStatePing(state);
                        }
                    });
                }
                else
                {
                    _needPingState = stateText;
                }
            }
        }

        /// <summary>
        /// Returns the quality that follows the selected one in the table's enumeration order. With
        /// order Q1, Q2, Q3 and Q2 selected, the result is Q3. When Q3 is selected, or the
        /// selection is not found, the loop ends with the first entry, Q1.
        /// </summary>
        private VideoQuality GetNextVideoQuality()
        {
            int i = 0;
            bool getNextQuality = false;
            VideoQuality quality = null;
            foreach (KeyValuePair<VideoQualitySetting, VideoQuality> current in VideoQualities)
            {
                if (i == 0)
                {
                    quality = current.Value;
                }
                if (getNextQuality)
                {
                    if (i == VideoQualities.Count)
                    {
                        break;
                    }
                    quality = current.Value;
                    break;
                }
                if (SelectedVideoQuality.Id == current.Key)
                {
                    getNextQuality = true;
                }
                i++;
            }
            return quality;
        }

        public void UpdatePlaybackPosition(TimeSpan position)
        {
            _watchedMS = position.TotalMilliseconds;
            this.SendPlayStatePing();
        }

        public void UpdateViewOffset(double totalMilliSeconds)
        {
            _watchedMS = totalMilliSeconds;
            // Positions under one minute only update _watchedMS. The item's offset is not touched
            // and no ping is sent.
            if (totalMilliSeconds < 60000.0)
            {
                return;
            }
            // Past 90% of the duration, the item counts as watched: with 100 minutes, 95 minutes
            // resets the offset to zero and sets ViewCount to 1, while 50 minutes stores a
            // 50-minute offset. With a zero duration, any position of a minute or more counts as
            // watched.
            if (totalMilliSeconds > item.Duration.TotalMilliseconds * 0.9)
            {
                item.ViewOffset = new TimeSpan();
                item.ViewCount = 1;
            }
            else
            {
                item.ViewOffset = TimeSpan.FromMilliseconds(totalMilliSeconds);
            }
            this.SendPlayStatePing();
        }

        public bool NeedsRestart()
        {
            return _needsNewPlaybackActions;
        }

        public bool PreviouslyShowingSRTNeedsRestart()
        {
            return _needPlaybackRestart;
        }

        /// <summary>
        /// Forces a rebuild and empties the list, so VideoItem is null until GetPlayActions runs
        /// again.
        /// </summary>
        public void ResetToPlaySRTCaptions()
        {
            _needsNewPlaybackActions = true;
            VideoPlayActions = new List<VideoPlayActionContent>();
        }

        /// <summary>
        /// All three outputs stay null unless the current play action carries a Tag.
        /// </summary>
        private void GetActivelySelectedStreams(out ValralioStream videoStream, out ValralioStream audioStream, out ValralioStream captionsStream)
        {
            videoStream = null;
            audioStream = null;
            captionsStream = null;
            if (VideoItem != null && VideoItem.Tag != null)
            {
                var partPlaybackQuality = VideoItem.Tag as Valralio.PartPlaybackQuality;
                partPlaybackQuality.Decision.Part.GetSelectedStreams(out videoStream, out audioStream, out captionsStream);
            }
        }

        /// <summary>
        /// Waits for the account store to load, then writes the quality id as the enum's integer
        /// text. Channel items and clips use the channel slot, everything else the library slot.
        /// The store is checked again inside the callback because it may have changed. Save still
        /// runs when item is null, with no id written.
        /// </summary>
        private void SavetoUserStore()
        {
            if (_selectedVideoQuality != null)
            {
                if (MainViewModel.Instance.Account.Store != null)
                {
                    MainViewModel.Instance.Account.Store.WhenLoaded(() =>
                    {
                        if (MainViewModel.Instance.Account.Store != null)
                        {
                            if (MainViewModel.Instance.Account.Store.Data != null)
                            {
                                if (item != null)
                                {
                                    if (item.IsChannelItem || item.Type == PlexItemType.ClipItem)
                                    {
                                        MainViewModel.Instance.Account.Store.Data.CurrentChannelVideoQualityId = (Convert.ToInt32(_selectedVideoQuality.Id)).ToString();
                                    }
                                    else
                                    {
                                        MainViewModel.Instance.Account.Store.Data.CurrentLibraryVideoQualityId = (Convert.ToInt32(_selectedVideoQuality.Id)).ToString();
                                    }
                                }
                                MainViewModel.Instance.Account.Store.Save();
                            }
                        }
                    });
                }
            }
        }

        private void GetVideoQualityFromStore()
        {
            if (MainViewModel.Instance.Account.Store != null)
            {
                if (MainViewModel.Instance.Account.Store.Data != null)
                {
                    VideoQualitySetting videoQualitySetting;

                    // A stored channel id ends the lookup even if the table has no such quality.
                    // An unknown id leaves the field null, and the getter then falls back to
                    // Preferences. Convert.ToInt32 throws on non-numeric text.
                    if (item.Type == PlexItemType.ClipItem || item.IsChannelItem)
                    {
                        if (!String.IsNullOrEmpty(MainViewModel.Instance.Account.Store.Data.CurrentChannelVideoQualityId))
                        {
                            videoQualitySetting = (VideoQualitySetting)Convert.ToInt32(MainViewModel.Instance.Account.Store.Data.CurrentChannelVideoQualityId);
                            var possbileQuality = VideoQualities.Where(p => p.Key == videoQualitySetting).FirstOrDefault();
                            if (possbileQuality.Value != null)
                            {
                                _selectedVideoQuality = possbileQuality.Value;
                            }
                            return;
                        }
                    }

                    if (!String.IsNullOrEmpty(MainViewModel.Instance.Account.Store.Data.CurrentLibraryVideoQualityId))
                    {
                        videoQualitySetting = (VideoQualitySetting)Convert.ToInt32(MainViewModel.Instance.Account.Store.Data.CurrentLibraryVideoQualityId);
                        var possbileQuality = VideoQualities.Where(p => p.Key == videoQualitySetting).FirstOrDefault();
                        if (possbileQuality.Value != null)
                        {
                            _selectedVideoQuality = possbileQuality.Value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the audio dialog with one choice per audio stream of the current part and
        /// resets _selectedAudioId to the server-selected stream. Picking a different stream
        /// records its id, marks the play actions stale and raises AudioStreamChanged. The playback
        /// itself is not changed here.
        /// </summary>
        public void InitializeAudioViewChoices()
        {
            var partPlaybackQuality = (Valralio.PartPlaybackQuality)(VideoItem.Tag as Valralio.PartPlaybackQuality);

            var audioStreams = partPlaybackQuality.Decision.Part.Streams.Where(p => p.Type == PlexStreamType.Audio).ToList();

            if (audioViewChoices == null)
                audioViewChoices = new ChooseModalContent() { Title = PlexResources.AppStrings.AudioText };
            else
                audioViewChoices.Items.Clear();

            //set default value
            var selectedStream = audioStreams.FirstOrDefault(s => s.IsSelected);
            if (selectedStream != null)
                _selectedAudioId = selectedStream.Id;

            int index = 1;
            ChoiceItem selectedChoiceItem = null;
            foreach (var stream in audioStreams)
            {
                string language = _xboxSupportedLanguages.Contains(stream.Get("languageCode")) ? stream.Get("language") : PlexResources.AppStrings.UnknownText;
                string codec = stream.Get("codec");
                string channels = stream.Get("channels");
                string writtenText = language;
                if (!string.IsNullOrEmpty(codec) && !string.IsNullOrEmpty(channels))
                {
                    // A stream with both codec and channel count is labelled as the language
                    // followed by the friendly codec name and channel layout in brackets. Other
                    // streams show the language alone.
                    writtenText = string.Format("{0} ({1})", language, codec.ToFriendlyCodecName() + " " + this.FormatAudioChannels(channels));
                }
                var choice = new ChoiceItem()
                {
                    Text = writtenText,
                    VuiText = String.Format(PlexResources.AppStrings.ItemVuiText_Index, index),
                    Tag = stream.Id,
                    ChoiceAction = (item) =>
                    {
                        var id = (int)item.Tag;
                        if (!_selectedAudioId.HasValue || (_selectedAudioId.Value != id))
                        {
                            audioViewChoices.SelectedChoice = item;
                            _selectedAudioId = id;
                            _needsNewPlaybackActions = true;
                            if (AudioStreamChanged != null)
                                AudioStreamChanged(this, System.EventArgs.Empty);
                        }
                    }
                };

                if (stream.IsSelected || (_selectedAudioId.HasValue && _selectedAudioId == stream.Id))
                    selectedChoiceItem = choice;

                audioViewChoices.Items.Add(choice);
                // SelectedChoice is reassigned on every pass, so after the loop it holds the last
                // stream that matched the selected flag or id.
                audioViewChoices.SelectedChoice = selectedChoiceItem;

                index++;
            }
        }

        private string FormatAudioChannels(string channels)
        {
            int channelsInt;
            string friendlyChannels = String.Empty;
            // 1 channel is "Mono" and 2 is "Stereo". More channels are written as one less plus
            // ".1": 6 gives "5.1" and 8 gives "7.1". A count below 1 also gives "Mono", and
            // unparsable text gives an empty string.
            if (Int32.TryParse(channels, out channelsInt))
            {
                if (channelsInt < 2)
                {
                    friendlyChannels = "Mono";
                }
                else if (channelsInt < 3)
                {
                    friendlyChannels = "Stereo";
                }
                else
                {
                    friendlyChannels = (channelsInt - 1).ToString() + ".1";
                }
            }

            return friendlyChannels;

        }

        public void InitializeCaptionViewChoices()
        {
            if (captionViewChoices == null)
                captionViewChoices = new ChooseModalContent() { Title = PlexResources.AppStrings.SubTitlesText };
            else
                captionViewChoices.Items.Clear();

            // Each choice is tagged with its caption's Id, and SelectedCaption is found again by
            // that Id when the choice is picked. Picking the choice already selected does nothing.
            var index = 1;
            foreach (var caption in AvailableCaptions)
            {
                var choice = new ChoiceItem()
                {
                    Text = caption.Language,
                    VuiText = String.Format(PlexResources.AppStrings.ItemVuiText_Index, index),
                    Tag = caption.Id,
                    ChoiceAction = (item) =>
                    {
                        if (item != captionViewChoices.SelectedChoice)
                        {
                            captionViewChoices.SelectedChoice = item;
                            SelectedCaption = AvailableCaptions.Where(i => i.Id == (int)item.Tag).FirstOrDefault();
                            if (OnCaptionChanged != null)
                                OnCaptionChanged(this, null);
                        }
                    }
                };

                captionViewChoices.Items.Add(choice);
                index++;
            }

            // The dialog marks the entry whose tag matches the current caption. It marks nothing
            // when no caption is selected.
            if (SelectedCaption != null)
            {
                captionViewChoices.SelectedChoice = captionViewChoices.Items.FirstOrDefault(c => ((int)c.Tag) == SelectedCaption.Id);
            }
        }

        public void InitializeBitRateViewChoices()
        {
            if (bitrateViewChoices == null)
                bitrateViewChoices = new ChooseModalContent() { Title = PlexResources.AppStrings.PlaybackQualityText };
            else
                bitrateViewChoices.Items.Clear();

            // On a relay connection, the dialog adds a footer with the relay reason text.
            if (MainViewModel.Instance.Account.CurrentServer.IsRelayConnected)
            {
                bitrateViewChoices.FooterText = PlexResources.AppStrings.BitRateRelayReasonText;
                bitrateViewChoices.ShowFooter = true;
            }

            var index = 1;

            foreach (var bitrateOption in VideoQualities)
            {
                // Only qualities within the connection's bit-rate ceiling are offered. A ceiling
                // of 0 or below means no limit.
                if (ValralioServerManager.Current.ActiveServer.ActiveConnection.MaximumBitRate <= 0
                    || bitrateOption.Value.Bitrate <= ValralioServerManager.Current.ActiveServer.ActiveConnection.MaximumBitRate)
                {
                    var choice = new ChoiceItem()
                    {
                        Text = bitrateOption.Value.Name,
                        VuiText = String.Format(PlexResources.AppStrings.ItemVuiText_Index, index),

                        Tag = bitrateOption.Key,
                        ChoiceAction = (item) =>
                        {
                            // A new choice persists the quality through the setter, applies it to
                            // every part's settings and fetches a fresh source URL for each part
                            // in place, without a full rebuild. A part whose source comes back
                            // null keeps its old URL but still counts. VideoQualityChanged fires
                            // once the count reaches the number of parts.
                            if (bitrateViewChoices.SelectedChoice != item)
                            {                                
                               SelectedVideoQuality = VideoQualities[(VideoQualitySetting)item.Tag];
                               bitrateViewChoices.SelectedChoice = item;

                               int actionIndex = 0;
                               foreach (var playAction in VideoPlayActions)
                               {
                                   var partPlaybackQuality = (Valralio.PartPlaybackQuality)(playAction.Tag as Valralio.PartPlaybackQuality);
                                   partPlaybackQuality.Settings.VideoQuality = SelectedVideoQuality.Quality;
                                   partPlaybackQuality.Settings.MaxVideoBitrate = SelectedVideoQuality.Bitrate;

                                   partPlaybackQuality.GetMediaSource(TimeSpan.Zero, (sourceUri, client) =>
                                   {
                                       if (sourceUri != null)
                                       {
                                           playAction.PlayUrl = new System.Uri(sourceUri.AbsoluteUri, UriKind.RelativeOrAbsolute);
                                       }
                                       actionIndex++;
                                       if (VideoQualityChanged != null && VideoPlayActions.Count == actionIndex)
                                       {
                                            VideoQualityChanged(this, null);
                                       }
                                   });
                               }
                            }
                        }
                    };

                    bitrateViewChoices.Items.Add(choice);

                    // Compared by reference against the getter, which may first clamp the
                    // selection to the ceiling.
                    if (bitrateOption.Value == SelectedVideoQuality)
                    {
                        bitrateViewChoices.SelectedChoice = choice;
                    }
                    index++;
                }
            }
        }

        /// <summary>
        /// Remote counterpart of the audio dialog choice. An id that matches no choice leaves no
        /// entry marked in the dialog, but the id is still recorded and the play actions marked
        /// stale.
        /// </summary>
        public void SetAudioFromRemote(int AudioTypeId)
        {
            if (!_selectedAudioId.HasValue || (_selectedAudioId.Value != AudioTypeId))
            {
                AudioViewChoices.SelectedChoice = audioViewChoices.Items.FirstOrDefault(choiceItem => ((int)choiceItem.Tag) == AudioTypeId);
                _selectedAudioId = AudioTypeId;
                _needsNewPlaybackActions = true;
                if (AudioStreamChanged != null)
                    AudioStreamChanged(this, System.EventArgs.Empty);
            }
        }

        public void SetSubtitleFromRemote(int SubtitleId)
        {
            // Nothing happens until the caption choices exist.
            if (captionViewChoices != null && (captionViewChoices.SelectedChoice == null || (int)captionViewChoices.SelectedChoice.Tag != SubtitleId))
            {
                // An unknown id clears both the dialog selection and SelectedCaption.
                captionViewChoices.SelectedChoice = captionViewChoices.Items.FirstOrDefault(choiceItem => ((int)choiceItem.Tag) == SubtitleId);
                SelectedCaption = AvailableCaptions.Where(i => i.Id == SubtitleId).FirstOrDefault();
                if (OnCaptionChanged != null)
                    OnCaptionChanged(this, null);
            }
        }

        private void InitializeCurrentMovie()
        {
            // The background is replaced only when the item has a background image, so a previous
            // one stays otherwise.
            if (item != null && !String.IsNullOrEmpty(item.ToImageBackground()))
            {
                BackgroundImageUri = new Uri(item.ToImageBackground());
            }

            if (item != null)
            {
                MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem = item;
                if (item.Type == PlexItemType.EpisodeItem)
                {
                    this.LongTitle = this.Title = item.GetTitle();
                }
                else
                    this.LongTitle = this.Title = item.GetTitle();
            }

            // Every new title needs fresh play actions. The index change is then announced and the
            // skip bindings refreshed.
            _needsNewPlaybackActions = true;
            // A new title starts from its own default streams.
            _selectedAudioId = null;
            _selectedCaptionId = null;
            if (CurrentPlayListIndexChanged != null)
                CurrentPlayListIndexChanged(this, new EventArgs());
            UpdateSkipButtons();
        }

        public void UpdateSkipButtons()
        {
            RaisePropertyChanged("CanEnableSkipBackward");
            RaisePropertyChanged("CanEnableSkipForward");
        }

        public void MovePrevious()
        {
            // Assumes CanEnableSkipBackward, because the index is not checked before MediaPlayList
            // is indexed. Clearing the caption lets InitializeCurrentPart select the new title's
            // default caption instead of carrying over the old language.
            if (!SkipButtonsVisibility)
                return;

            SelectedCaption = null;
            CurrentVideoIndex = 0;
            CurrentPlayListIndex = CurrentPlayListIndex - 1;
            this.item = MediaPlayList[CurrentPlayListIndex];
            InitializeCurrentMovie();
        }

        public void MoveNext()
        {
            // Assumes CanEnableSkipForward, because the index is not checked before indexing. The
            // caption is kept, so InitializeCurrentPart tries to match its language in the next
            // title.
            if (!SkipButtonsVisibility)
                return;

            CurrentVideoIndex = 0;
            CurrentPlayListIndex = CurrentPlayListIndex + 1;
            this.item = MediaPlayList[CurrentPlayListIndex];

            MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem = item;

            InitializeCurrentMovie();

            // When the app has a video play queue id, the queue is fetched again and its children
            // replace MediaPlayList. CurrentPlayListIndex is left as it is.
            if (MainViewModel.Instance.VideoPlayQueueId != null)
            {
                var path = string.Format("/playQueues/{0}", MainViewModel.Instance.VideoPlayQueueId);
                PlayQueueHelper.PlayQueueClient.GetContainerAsync(path, (req, res) =>
                {
                    MediaPlayList = res.Container.Children;
                }, true, false);
            }
        }
    }
}
