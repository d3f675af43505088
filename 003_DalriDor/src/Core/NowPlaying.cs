using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IdentityMine.Xbox.Presentation.ViewModel;
using Microsoft.Xbox.Controls;
using Microsoft.Xbox.Media;
using BraviNor;
using DalriDor.Core;
using DalriDor.Pages;
using DalriDor.Tiles;
using IdentityMine.Xbox.ServiceAccess;
using DalriDor.Helpers;
using System.Windows.Threading;
using IdentityMine.Xbox.Presentation.Helpers;
using Silverlight.Samples.HttpLiveStreaming;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using Valralio;
using System.Windows;
using PlexResources;
using IdentityMine.Xbox.Presentation.Storage;

namespace DalriDor.Core
{
    /// <summary>
    /// Contains all the logic and properties required to manage the Now Playing Queue UI
    /// </summary>
    public class NowPlaying : ViewModelBase
    {
        private Func<MediaElement> _getMediaElement;

        private DispatcherTimer _timer = new DispatcherTimer() { Interval = new TimeSpan(0, 0, 0, 0, 200) };

        /// <summary>
        /// Timeout used to display the dialog when a player has not responded
        /// </summary>
        public static readonly TimeSpan PlaybackTimeout = TimeSpan.FromSeconds(120);

        private DispatcherTimer _playerStateChangeDispatchTimer;

        private DispatcherTimer _transcodeSessionPingTimer;

        private DateTime _lastPlayerStateChange = DateTime.Now;

        private string _containerKey;

        private string _selectedTrackKey;

        private IRequestItem _activeRequest;

        private bool _playonInitialize = true;

        private VirtualizedPlexListDataSource<PlexItemTileContent> _nowPlayingSource_InitialPlaylist;

        private MediaElementState _lastPlayerState;

        private string _artistKey;

        private string _audioStreamId;

        private string _subTitleId;

        private bool isShuffleEnabled = true;

        /// <summary>
        /// This will be needed when setting the player state on application launch, 
        /// This flag will tell the MediaElement to autoplay when showing the Mini player 
        /// This is to prevent the player from starting the next track when autoplay as reached
        /// </summary>
        private bool _initializeonAppLaunch = true;

        /// <summary>
        /// Repeat modes of the player.
        /// </summary>
        public enum LoopStates
        {
            LS_RepeatOff = 0,
            LS_RepeatON = 1,
            LS_RepeatOnce = 2,
        }

        /// <summary>
        /// Occurs when playlist ends.
        /// </summary>
        public event EventHandler OnPlaylistEnd;

        /// <summary>
        /// Gets a value indicating whether this instance can rate.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance can rate; otherwise, <c>false</c>.
        /// </value>
        public bool CanRate
        {
            get
            {
                if (CurrentTrack == null || CurrentTrack.IsChannelItem)
                {
                    return false;
                }

                return CurrentTrack.CanRate;
            }
        }

        private MediaElement _mediaElement;
        /// <summary>
        /// Gets or sets the media element.
        /// </summary>
        /// <value>The media element.</value>
        public MediaElement MediaElement
        {
            get
            {
                return _mediaElement;
            }
            set
            {
                if (this.MediaElement != null)
                {
                    if (this.MediaElement != null)
                    {
                        this.MediaElement.CurrentStateChanged -= new RoutedEventHandler(this.MediaElement_CurrentStateChanged);
                        this.MediaElement.MediaEnded -= new RoutedEventHandler(this.MediaElement_MediaEnded);
                        this.MediaElement.MediaFailed -= new EventHandler<ExceptionRoutedEventArgs>(this.MediaElement_MediaFailed);
                        this.MediaElement.MediaOpened -= new RoutedEventHandler(this.MediaElement_MediaOpened);
                        this.MediaElement.Loaded -= new RoutedEventHandler(this.MediaElement_Loaded);
                    }
                }

                _mediaElement = value;

                if (value != null)
                {
                    if (_mediaElement != null)
                    {
                        _mediaElement.CurrentStateChanged += new RoutedEventHandler(this.MediaElement_CurrentStateChanged);
                        _mediaElement.MediaEnded += new RoutedEventHandler(this.MediaElement_MediaEnded);
                        _mediaElement.MediaFailed += new EventHandler<ExceptionRoutedEventArgs>(this.MediaElement_MediaFailed);
                        _mediaElement.MediaOpened += new RoutedEventHandler(this.MediaElement_MediaOpened);
                        _mediaElement.Loaded += new RoutedEventHandler(this.MediaElement_Loaded);

                        // AutoPlay is off until a track's source is set with play requested.
                        _mediaElement.AutoPlay = false;
                        _mediaElement.Volume = 1;
                    }
                }

                RaisePropertyChanged("MediaElement");
            }
        }

        private string audioPlayQueueId;

        private List<PlayerTrackPlexItemTileContent> tracks;

        /// <summary>
        /// Gets or sets the tracks.
        /// </summary>
        /// <value>The tracks.</value>
        public List<PlayerTrackPlexItemTileContent> Tracks
        {
            get
            {
                if (tracks == null)
                {
                    tracks = new List<PlayerTrackPlexItemTileContent>();
                }
                return tracks;
            }
            set
            {
                tracks = value;
                RaisePropertyChanged("Tracks");
            }
        }

        /// <summary>
        /// Gets the tracks text.
        /// </summary>
        /// <value>The tracks text.</value>
        public string TracksText
        {
            get
            {
                return AppStrings.TracksText;
                
            }
        }

        /// <summary>
        /// Gets the plex mix text.
        /// </summary>
        /// <value>The plex mix text.</value>
        public string PlexMixText
        {
            get
            {
                return AppStrings.PlexMixText;
            }
        }

        /// <summary>
        /// Gets the queue button text.
        /// </summary>
        /// <value>The queue button text.</value>
        public string QueueButtonText
        {
            get
            {
                return AppStrings.QueueButtonText;
                
            }
        }

        private bool hasNextTrack;

        /// <summary>
        /// Gets or sets a value indicating whether this instance has next track.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance has next track; otherwise, <c>false</c>.
        /// </value>
        public bool HasNextTrack
        {
            get
            {
                return hasNextTrack;
            }
            set
            {
                hasNextTrack = value;
                RaisePropertyChanged("HasNextTrack");
            }
        }

        /// <summary>
        /// Gets the rating.
        /// </summary>
        /// <value>The rating.</value>
        public double Rating
        {
            get
            {
                if (CurrentTrack != null)
                {
                    if (CurrentTrack.Rating != null)
                    {
                        return (double)CurrentTrack.Rating;
                    }
                }

                return 0;
            }
        }

        private bool hasNowPlayingItem;

        /// <summary>
        /// Gets or sets a value indicating whether [has now playing item].
        /// </summary>
        /// <value>If <c>true</c> [has now playing item].</value>
        public bool HasNowPlayingItem
        {
            get
            {
                return hasNowPlayingItem;
            }
            private set
            {
                if (value == true)
                {
                    // The mini player stays hidden while the queue page is open.
                    if (!((MainViewModel.Instance.Content is DynamicHubPageContent) && ((MainViewModel.Instance.Content as DynamicHubPageContent).CurrentGeneralHubPageKind == DynamicHubPageContent.GeneralHubPageKind.Queue)))
                    {
                        MainViewModel.Instance.HideMiniPlayer = false;
                    }
                }
                else
                {
                    MainViewModel.Instance.HideMiniPlayer = true;
                }
                hasNowPlayingItem = value;
                RaisePropertyChanged("HasNowPlayingItem");
                if (value == true)
                {
                    // Only the first true (the timer still stopped) sets these up; a reload on a
                    // track change leaves them as they are.
                    if (!_timer.IsEnabled)
                    {
                        //set last player state to playing or closed
                        if (IsPlaying)
                        {
                            _lastPlayerState = MediaElementState.Playing;
                        }
                        else
                        {
                            _lastPlayerState = MediaElementState.Closed;
                        }

                        _timer.Tick += new EventHandler(timer_Tick);
                        _timer.Start();

                        RegisterVuiCommands();
                    }
                }
                else
                {
                    UnRegisterVuiCommands();

                    this._timer.Stop();
                    this._timer.Tick -= new EventHandler(timer_Tick);
                }
            }
        }

        public bool HasAudioPlayQueueID
        {
            get
            {
                // The queue id counts only while no remote host is set or the remote host matches
                // the current server.
                string playqueueServer = MainViewModel.Instance.Account.CurrentServer.Client.Connection.Address.Host;
                return (!String.IsNullOrEmpty(AudioPlayQueueId)) && (String.IsNullOrEmpty(MainViewModel.Instance.RemoteHost) || MainViewModel.Instance.RemoteHost == playqueueServer);
            }
        }

        private bool hasPreviousTrack;

        /// <summary>
        /// Gets or sets a value indicating whether this instance has previous track.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance has previous track; otherwise, <c>false</c>.
        /// </value>
        public bool HasPreviousTrack
        {
            get
            {
                return hasPreviousTrack;
            }
            set
            {
                hasPreviousTrack = value;
                RaisePropertyChanged("HasPreviousTrack");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is paused.
        /// </summary>
        public bool IsPaused { get; set; }

        private bool isPlaying;
        /// <summary>
        /// Gets or sets a value indicating whether this instance is playing.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is playing; otherwise, <c>false</c>.
        /// </value>
        public bool IsPlaying
        {
            get
            {
                return isPlaying;
            }
            set
            {
                if (isPlaying != value)
                {
                    isPlaying = value;

                    RaisePropertyChanged("IsPlaying");
                    var title = CurrentTrack != null ? CurrentTrack.GetTitle() : string.Empty;
                    MainViewModel.Instance.UpdateGamersPresence(isPlaying, title, true, false);
                }
            }
        }

        private bool isShuffled;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is shuffled.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is shuffled; otherwise, <c>false</c>.
        /// </value>
        public bool IsShuffled
        {
            get
            {
                return isShuffled;
            }
            set
            {
                if (isShuffled != value)
                {
                    isShuffled = value;

                    RaisePropertyChanged("IsShuffled");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is stopped.
        /// </summary>
        /// <value><c>true</c> if this instance is stopped; otherwise, <c>false</c>.</value>
        public bool IsStopped { get; set; }

        private LoopStates currentLoopingState;

        /// <summary>
        /// Gets or sets the state of the current looping.
        /// </summary>
        /// <value>The state of the current looping.</value>
        public LoopStates CurrentLoopingState
        {
            get
            {
                return currentLoopingState;
            }
            set
            {
                currentLoopingState = value;
                RaisePropertyChanged("IsRepeatOff");
                RaisePropertyChanged("IsRepeatON");
                RaisePropertyChanged("IsRepeatOnce");

                SavetoUserStore();
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is repeat off.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is repeat off; otherwise, <c>false</c>.
        /// </value>
        public bool IsRepeatOff
        {
            get
            {
                return CurrentLoopingState == LoopStates.LS_RepeatOff;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is repeat ON.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is repeat ON; otherwise, <c>false</c>.
        /// </value>
        public bool IsRepeatON
        {
            get
            {
                return CurrentLoopingState == LoopStates.LS_RepeatON;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is repeat once.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is repeat once; otherwise, <c>false</c>.
        /// </value>
        public bool IsRepeatOnce
        {
            get
            {
                return CurrentLoopingState == LoopStates.LS_RepeatOnce;
            }
        }

        /// <summary>
        /// Gets the repeat vui command text.
        /// </summary>
        /// <value>The repeat vui command text.</value>
        public string RepeatVuiCommandText
        {
            get
            {
                String stateText = string.Empty;
                if (CurrentLoopingState == LoopStates.LS_RepeatOff)
                {
                    stateText = AppStrings.RepeatVuiText;
                }
                else if (CurrentLoopingState == LoopStates.LS_RepeatON)
                {
                    stateText = AppStrings.RepeatOnceVuiText;
                }
                else
                {
                    stateText = AppStrings.RepeatOffVuiText;
                }

                return stateText;

            }
        }

        /// <summary>
        /// Gets the rate text.
        /// </summary>
        /// <value>The rate text.</value>
        public string RateText
        {
            get
            {
                return AppStrings.RateText;
            }
        }

        private bool isScrubbingAllowed;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is scrubbing allowed.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is scrubbing allowed; otherwise, <c>false</c>.
        /// </value>
        public bool IsScrubbingAllowed
        {
            get
            {
                return isScrubbingAllowed;
            }
            set
            {
                isScrubbingAllowed = value;
                RaisePropertyChanged("IsScrubbingAllowed");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is video playback active.
        /// </summary>
        public bool IsVideoPlaybackActive { get; set; }

        /// <summary>
        /// Gets or sets the audioplay queue id.
        /// </summary>
        /// <value>The audioplay queue id.</value>
        public string AudioPlayQueueId
        {
            get
            {
                return audioPlayQueueId;
            }
            set
            {
                audioPlayQueueId = value; 
                RaisePropertyChanged("AudioPlayQueueId");
                if (string.IsNullOrEmpty(value))
                {
                    MainViewModel.Instance.NowPlaying.UnRegisterVuiCommands();
                }
            }
        }

        /// <summary>
        /// Gets or sets the audioplay queue version.
        /// </summary>
        /// <value>The audioplay queue version.</value>
        public string AudioPlayQueueVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is shuffle enabled.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is shuffle enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsShuffleEnabled
        {
            get
            {
                return isShuffleEnabled;
            }
            set
            {
                isShuffleEnabled = value;
                RaisePropertyChanged("IsShuffleEnabled");
            }
        }

        private PlexItem currentTrack;

        /// <summary>
        /// Gets or sets the current track.
        /// </summary>
        /// <value>The current track.</value>
        public PlexItem CurrentTrack
        {
            get
            {
                return currentTrack;
            }
            set
            {
                //Reset artist image to show placeholer image at start of each track
                HasArtist = false;

                // Clearing the source first stops the old stream before the new track's URL is
                // resolved asynchronously.
                if (this.currentTrack != null)
                {
                    // A closed player has already sent its stop. Otherwise the old transcode
                    // session is stopped and the "stopped" state is reported for the old track.
                    if (_lastPlayerState != MediaElementState.Closed)
                    {
                        OnPlaybackCleared();
                    }

                    MediaElement.Source = null;
                }

                if (value != null)
                {
                    // A new track resets the refresh flag, so Play calls MediaElement.Play instead
                    // of reloading the queue again.
                    _refreshCurrentTrackSource = false;
                    _artistKey = string.Empty;
                    if (MediaElement == null)
                    {
                        MediaElement = _getMediaElement();
                    }

                    currentTrack = value;
                    _hLSMediaStreamSource = null;

                    MainViewModel.Instance.SetAppBusy("Getting Url", true);

                    GetPartDecision(value, new Action<string>
                    (
                        delegate(string uri)
                        {                            
                            MainViewModel.Instance.SetAppBusy("Getting Url", false);

                            if (!string.IsNullOrEmpty(uri))
                            {
                                _hLSMediaStreamSource = new HLSMediaStreamSource(new HLSMediaStreamSourceOpenParam { uri = new Uri(uri) }) { BufferLength = TimeSpan.FromSeconds(30) };
                                MediaElement.SetSource(_hLSMediaStreamSource);

                                // AutoPlay is set after SetSource, on only when play was
                                // requested, so a reused player does not keep an earlier track's.
                                MediaElement.AutoPlay = _playonInitialize;
                            }

                            // Both flags reset after every resolution, including a failed one with
                            // an empty URL. Only the next load can suppress autoplay again.
                            _playonInitialize = true;
                            _initializeonAppLaunch = false;
                        }
                    ));

                    // The index and the previous/next flags are updated right away from the list,
                    // before the stream URL arrives.
                    SetCurrentTrackIndex();
                    UpdatePriviousNextTrackAvailability();

                    // Save now playing
                    SavetoUserStore();
                    MainViewModel.Instance.SavePlayQueueDetails();
                }
                else
                {
                    currentTrack = value;
                }

                RaisePropertyChanged("HasPlexMix");
                RaisePropertyChanged("CanRate");
                RaisePropertyChanged("Rating");
                RaisePropertyChanged("CurrentTrack");
                RaisePropertyChanged("NowPlayingTitle");
                RaisePropertyChanged("TrackDuration");
                RaisePropertyChanged("CurrentTrackAtristandAlbumTitle");
                RaisePropertyChanged("ContainerImageUri");
                                
            }
        }

        /// <summary>
        /// Gets or sets the index of the current track.
        /// </summary>
        /// <value>The index of the current track.</value>
        public int CurrentTrackIndex
        {
            get;
            set;
        }

        private TimeSpan trackPosition;

        /// <summary>
        /// Gets or sets the track position.
        /// </summary>
        /// <value>The track position.</value>
        public TimeSpan TrackPosition
        {
            get
            {
                return trackPosition;
            }
            set
            {
                if (trackPosition != value)
                {
                    trackPosition = value;

                    this.NotifyPropertyChanged("TrackPosition");

                    bool includesHours = (trackPosition.TotalHours >= 1.0);

                    CurrentTrackPositionDisplayText = FormatTimeSpan(trackPosition, includesHours, false);
                }
            }
        }

        /// <summary>
        /// Gets or sets the track duration.
        /// </summary>
        /// <value>The track duration.</value>
        public TimeSpan TrackDuration
        {
            get
            {
                TimeSpan timeSpan = default(TimeSpan);

                if (CurrentTrack != null)
                {
                    string duration = CurrentTrack.Get("duration");
                    if (!string.IsNullOrEmpty(duration))
                    {
                        // The server's duration is in milliseconds, for example "245000" gives
                        // 4:05. A non-numeric value throws.
                        timeSpan = TimeSpan.FromMilliseconds(Convert.ToDouble(duration));
                    }

                    bool includesHours = (timeSpan.TotalHours >= 1.0);

                    // This getter also updates the duration display text as a side effect of being
                    // read.
                    CurrentTrackDurationDisplayText = FormatTimeSpan(timeSpan, includesHours, false);

                }

                return timeSpan;
            }
        }


        private string currentTrackPositionDisplayText;

        /// <summary>
        /// Gets or sets the current track position display text.
        /// </summary>
        /// <value>The current track position display text.</value>
        public string CurrentTrackPositionDisplayText
        {
            get
            {
                return currentTrackPositionDisplayText;
            }
            set
            {
                if (currentTrackPositionDisplayText != value)
                {
                    currentTrackPositionDisplayText = value;
                    this.NotifyPropertyChanged("CurrentTrackPositionDisplayText");
                }
            }
        }

        private string currentTrackDurationDisplayText;

        /// <summary>
        /// Gets or sets the current track duration display text.
        /// </summary>
        /// <value>The current track duration display text.</value>
        public string CurrentTrackDurationDisplayText
        {
            get
            {
                return currentTrackDurationDisplayText;
            }
            set
            {
                if (currentTrackDurationDisplayText != value)
                {
                    currentTrackDurationDisplayText = value;
                    this.NotifyPropertyChanged("CurrentTrackDurationDisplayText");
                }
            }
        }

        /// <summary>
        /// Gets or sets the now playing title.
        /// </summary>
        /// <value>The now playing title.</value>
        public string NowPlayingTitle
        {
            get
            {
                if (CurrentTrack != null)
                {
                    
                    return CurrentTrack.GetTitle();                    
                }

                return string.Empty;
                
            }
        }

        /// <summary>
        /// Gets the current track atrist and album title.
        /// </summary>
        /// <value>The current track atrist and album title.</value>
        public string CurrentTrackAtristandAlbumTitle
        {
            get
            {
                string returnValue = string.Empty;
                if (CurrentTrack != null)
                {
                    if (!string.IsNullOrEmpty(CurrentTrack.Get("grandparentTitle")) || !string.IsNullOrEmpty(CurrentTrack.Get("parentTitle")))
                    {
                        returnValue = !string.IsNullOrEmpty(CurrentTrack.Get("grandparentTitle"))
                            ? string.Format("{0}, {1}", CurrentTrack.Get("grandparentTitle"), CurrentTrack.Get("parentTitle"))
                            : CurrentTrack.Get("parentTitle");
                    }
                    else
                    {
                        returnValue = !string.IsNullOrEmpty(CurrentTrack.ContainerProperties.Get("grandparentTitle"))
                            ? string.Format("{0}, {1}", CurrentTrack.ContainerProperties.Get("grandparentTitle"), CurrentTrack.ContainerProperties.Get("parentTitle"))
                            : CurrentTrack.ContainerProperties.Get("parentTitle");
                    }
                }

                return returnValue;
            }
        }

        /// <summary>
        /// Gets the container image URI.
        /// </summary>
        /// <value>The container image URI.</value>
        public Uri ContainerImageUri
        {
            get
            {
                Int32 imageHeight = 468;
                Int32 imageWidth = 468;
                

                if (CurrentTrack != null)
                {
                    if (!string.IsNullOrEmpty(CurrentTrack.ContainerProperties.Get("thumb")))
                    {
                        return PlexClient.GetPhotoTranscodeUri(CurrentTrack.Client, new MediaResolution { X = imageWidth, Y = imageHeight }, CurrentTrack.ContainerProperties.Get("thumb"));
                    }
                    else if (!string.IsNullOrEmpty(CurrentTrack.Get("thumb")))
                    {
                        return PlexClient.GetPhotoTranscodeUri(CurrentTrack.Client, new MediaResolution { X = imageWidth, Y = imageHeight }, CurrentTrack.Get("thumb"));
                    }                    
                }

                return null;
            }
        }

        /// <summary>
        /// Gets now playing source.
        /// </summary>
        /// <value>The now playing source.</value>
        public VirtualizedPlexListDataSource<PlexItemTileContent> NowPlayingSource
        {
            get;
            private set;
        }

        private bool _setCurrentTrackOnSourceChange = true;

        private string albumTitle;

        /// <summary>
        /// Gets or sets the album title.
        /// </summary>
        /// <value>The album title.</value>
        public string AlbumTitle
        {
            get
            {
                return albumTitle;
            }
            set
            {
                if (albumTitle != value)
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        albumTitle = value;
                    }
                    else
                    {
                        albumTitle = AppStrings.UnknownText;
                    }
                    this.NotifyPropertyChanged("AlbumTitle");
                }
            }
        }

        private string artistTitle;

        /// <summary>
        /// Gets or sets the artist title.
        /// </summary>
        /// <value>The artist title.</value>
        public string ArtistTitle
        {
            get
            {
                return artistTitle;
            }
            set
            {
                if (artistTitle != value)
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        artistTitle = value;
                    }
                    else
                    {
                        artistTitle = AppStrings.UnknownText;
                    }
                    this.NotifyPropertyChanged("ArtistTitle");
                    this.NotifyPropertyChanged("ArtistTitleAllTracks");
                }
            }
        }


        /// <summary>
        /// Gets the artist title all tracks.
        /// </summary>
        /// <value>The artist title all tracks.</value>
        public string ArtistTitleAllTracks
        {
            get
            {                
                return ArtistTitle + "\n" + AppStrings.AllTracksText;
            }
        }

        /// <summary>
        /// Gets the artist vui text.
        /// </summary>
        /// <value>The artist vui text.</value>
        public string ArtistVuiText
        {
            get
            {
                return AppStrings.ArtistVuiText;
            }
        }

        private bool hasArtist;

        /// <summary>
        /// Gets or sets a value indicating whether this instance has artist.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance has artist; otherwise, <c>false</c>.
        /// </value>
        public bool HasArtist
        {
            get
            {
                return hasArtist;
            }
            set
            {
                if (hasArtist != value)
                {
                    hasArtist = value;
                    this.NotifyPropertyChanged("HasArtist");
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has plex mix.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance has plex mix; otherwise, <c>false</c>.
        /// </value>
        public bool HasPlexMix
        {
            get
            {
                if (CurrentTrack == null)
                {
                    return false;
                }
                return (CurrentTrack.Related.Count > 0);
            }
        }

        private ICommand artistCommand;

        /// <summary>
        /// Gets the artist command.
        /// </summary>
        /// <value>The artist command.</value>
        public ICommand ArtistCommand
        {
            get
            {
                if (artistCommand == null)
                {
                    artistCommand = new RelayCommand(() => OnArtistCommand());
                }
                return artistCommand;
            }
        }

        private ICommand rateCommand;

        /// <summary>
        /// Gets the rate command.
        /// </summary>
        /// <value>The rate command.</value>
        public ICommand RateCommand
        {
            get
            {
                if (rateCommand == null)
                {
                    rateCommand = new RelayCommand(() => OnRateCommand());
                }
                return rateCommand;
            }
        }

        private ICommand plexmixCommand;

        /// <summary>
        /// Gets the plex mix command.
        /// </summary>
        /// <value>The plex mix command.</value>
        public ICommand PlexMixCommand
        {
            get
            {
                if (plexmixCommand == null)
                {
                    plexmixCommand = new RelayCommand(() => OnPlexMix());
                }
                return plexmixCommand;
            }
        }

        private ICommand nowPlayingTracksCommand;

        /// <summary>
        /// Gets the now playing tracks command.
        /// </summary>
        /// <value>The now playing tracks command.</value>
        public ICommand NowPlayingTracksCommand
        {
            get
            {
                if (nowPlayingTracksCommand == null)
                {
                    nowPlayingTracksCommand = new RelayCommand(() => OnNowPlayingTracksCommand());
                }
                return nowPlayingTracksCommand;
            }
        }

        private ICommand playPauseCommand;

        /// <summary>
        /// Gets the Play Pause command.
        /// </summary>
        /// <value>The Play Pause command.</value>
        public ICommand PlayPauseCommand
        {
            get
            {
                if (this.playPauseCommand == null)
                {
                    this.playPauseCommand = new RelayCommand(() => PlayPause());
                }
                return this.playPauseCommand;
            }
        }

        private ICommand previousTrackCommand;

        /// <summary>
        /// Gets the Previous Track command.
        /// </summary>
        /// <value>The Previous Track command.</value>
        public ICommand PreviousTrackCommand
        {
            get
            {
                if (this.previousTrackCommand == null)
                {
                    this.previousTrackCommand = new RelayCommand(() => GoToPreviousTrack(true));
                }
                return this.previousTrackCommand;
            }
        }

        private ICommand nextTrackCommand;

        /// <summary>
        /// Gets the Next Track command.
        /// </summary>
        /// <value>The Next Track command.</value>
        public ICommand NextTrackCommand
        {
            get
            {
                if (this.nextTrackCommand == null)
                {
                    this.nextTrackCommand = new RelayCommand(() => GoToNextTrack(true));
                }
                return this.nextTrackCommand;
            }
        }

        private ICommand stopTrackCommand;

        /// <summary>
        /// Gets the Stop Track command.
        /// </summary>
        /// <value>The Stops Track command.</value>
        public ICommand StopTrackCommand
        {
            get
            {
                if (this.stopTrackCommand == null)
                {
                    this.stopTrackCommand = new RelayCommand(() => this.Stop());
                }
                return this.stopTrackCommand;
            }
        }


        private ICommand shuffleCommand;

        /// <summary>
        /// Gets the shuffle command.
        /// </summary>
        /// <value>The shuffle command.</value>
        public ICommand ShuffleCommand
        {
            get
            {
                if (this.shuffleCommand == null)
                {
                    this.shuffleCommand = new RelayCommand(() => ToggleShuffle());
                }
                return this.shuffleCommand;
            }
        }

        private ICommand repeatCommand;

        /// <summary>
        /// Gets the repeat command.
        /// </summary>
        /// <value>The repeat command.</value>
        public ICommand RepeatCommand
        {
            get
            {
                if (this.repeatCommand == null)
                {
                    this.repeatCommand = new RelayCommand(() => ToggleLooping());
                }
                return this.repeatCommand;
            }
        }

        private ICommand showPlayerCommand;

        /// <summary>
        /// Gets the show player command.
        /// </summary>
        /// <value>The show player command.</value>
        public ICommand ShowPlayerCommand
        {
            get
            {
                if (this.showPlayerCommand == null)
                {
                    this.showPlayerCommand = new RelayCommand(() => MainViewModel.Instance.NavigateToNowPlayingPage(false));
                }
                return this.showPlayerCommand;
            }
        }

        private VuiCommand showPlayerVuiCommand;

        /// <summary>
        /// Gets the show player VUI command.
        /// </summary>
        /// <value>The show player VUI command.</value>
        public VuiCommand ShowPlayerVuiCommand
        {
            get
            {
                if (this.showPlayerVuiCommand == null)
                {
                    this.showPlayerVuiCommand = new VuiCommand
                    {
                        DisplayText = AppStrings.NowPlayingVuiText,
                        SemanticValue = "NowPlaying",
                        Persistence = VuiPersistence.Normal,
                        TargetCommand = this.ShowPlayerCommand,
                    };
                }
                return this.showPlayerVuiCommand;
            }
        }

        private VuiCommand playPauseVuiCommand;

        /// <summary>
        /// Gets the play Pause VUI command.
        /// </summary>
        /// <value>The plays Pause VUI command.</value>
        public VuiCommand PlayPauseVuiCommand
        {
            get
            {
                if (this.playPauseVuiCommand == null)
                {
                    this.playPauseVuiCommand = new VuiCommand
                    {
                        DisplayText = AppStrings.PlayVuiText,
                        SemanticValue = "TogglePlayPause_Music",
                        Persistence = VuiPersistence.Normal,
                        TargetCommand = this.PlayPauseCommand,
                    };
                }
                return this.playPauseVuiCommand;
            }
        }

        private VuiCommand nextTrackVuiCommand;

        /// <summary>
        /// Gets the next track VUI command.
        /// </summary>
        /// <value>The next track VUI command.</value>
        public VuiCommand NextTrackVuiCommand
        {
            get
            {
                if (this.nextTrackVuiCommand == null)
                {
                    this.nextTrackVuiCommand = new VuiCommand
                    {
                        DisplayText = AppStrings.NextTrackVuiText,
                        SemanticValue = "Next_Music",
                        Persistence = VuiPersistence.Normal,
                        TargetCommand = this.NextTrackCommand,
                    };
                }
                return this.nextTrackVuiCommand;
            }
        }

        private VuiCommand previousTrackVuiCommand;

        /// <summary>
        /// Gets the previous track VUI command.
        /// </summary>
        /// <value>The previous track VUI command.</value>
        public VuiCommand PreviousTrackVuiCommand
        {
            get
            {
                if (this.previousTrackVuiCommand == null)
                {
                    this.previousTrackVuiCommand = new VuiCommand
                    {
                        DisplayText = AppStrings.PreviousTrackVuiText,
                        SemanticValue = "Previous_Music",
                        Persistence = VuiPersistence.Normal,
                        TargetCommand = this.PreviousTrackCommand,
                    };
                }
                return this.previousTrackVuiCommand;
            }
        }

        private VuiCommand shuffleVuiCommand;

        /// <summary>
        /// Gets the Shuffle VUI command.
        /// </summary>
        /// <value>The Shuffle VUI command.</value>
        public VuiCommand ShuffleVuiCommand
        {
            get
            {
                if (this.shuffleVuiCommand == null)
                {
                    this.shuffleVuiCommand = new VuiCommand
                    {
                        DisplayText = AppStrings.ShuffleVuiText,
                        SemanticValue = "ToggleShuffle_Music",
                        Persistence = VuiPersistence.Normal,
                        TargetCommand = this.ShuffleCommand,
                    };
                }
                return this.shuffleVuiCommand;
            }
        }

        private VuiCommand repeatVuiCommand;

        /// <summary>
        /// Gets the Repeat VUI command.
        /// </summary>
        /// <value>The Repeat VUI command.</value>
        public VuiCommand RepeatVuiCommand
        {
            get
            {
                if (this.repeatVuiCommand == null)
                {
                    this.repeatVuiCommand = new VuiCommand
                    {
                        DisplayText = AppStrings.RepeatVuiText,
                        SemanticValue = "ToggleRepeat_Music",
                        Persistence = VuiPersistence.Normal,
                        TargetCommand = this.RepeatCommand,
                    };
                }
                return this.repeatVuiCommand;
            }
        }

        private VuiCommand stopTrackVuiCommand;
        /// <summary>
        /// Gets the Stop Track command.
        /// </summary>
        /// <value>The Stops Track command.</value>
        public VuiCommand StopTrackVuiCommand
        {
            get
            {
                if (this.stopTrackVuiCommand == null)
                {
                    this.stopTrackVuiCommand = new VuiCommand
                    {
                        DisplayText = AppStrings.StopText,
                        SemanticValue = "Stop_Music",
                        Persistence = VuiPersistence.Normal,
                        TargetCommand = this.StopTrackCommand,
                    };
                }
                return this.stopTrackVuiCommand;
            }
        }

        private string _session;

        private string _activePingAddress;

        private string _needPingState;

        /// <summary>
        /// Gets the now playing tracks.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="containerKey">The container key.</param>
        /// <param name="selectedTrackKey">The selected track key.</param>
        /// <param name="playonInitialize">if set to <c>true</c> [playon initialize].</param>
        public void GetNowPlayingTracks(PlexClient client, string containerKey, string selectedTrackKey, bool playonInitialize = true, string playQueueID = "", bool initializeOnAppLaunch = false, bool setPlayQueueId = false, bool playSelected = true)
        {
            MainViewModel.Instance.SetAppBusy("LoadingPlaylist", false);

            // A running poller is stopped and its busy flag cleared, so only the poller for this
            // load runs.
            _omuTimer?.Stop();
            MainViewModel.Instance.SetAppBusy("OptionalMediaUpdate", false);
            _omuTimer = null;

            if (string.IsNullOrEmpty(playQueueID))
            {
                _containerKey = containerKey;
            }
            else
            {
                // A queue id takes precedence over containerKey, so the server's play queue is
                // loaded.
                _containerKey = "/playQueues/" + playQueueID;
            }
            _initializeonAppLaunch = initializeOnAppLaunch;
            _selectedTrackKey = selectedTrackKey;
            _playonInitialize = playonInitialize;

            //Clear Songs list and add new songs
            Tracks.Clear();

            if (OptionalMediaUpdate.IsInstalled)
            {
                GetNowPlayingTracks(client, setPlayQueueId, playSelected);
            }
            else
            {
                WaitForOptionalMediaUpdateReady(client);
            }
        }

        private void GetTracksUsingRequest(PlexClient client, int start = 0, int size = 50)
        {
            _activeRequest = client.GetContainerAsync(_containerKey, start, size, new Action<IRequestBase, ValralioMediaServerResult>
                (
                    delegate(IRequestBase request, ValralioMediaServerResult response)
                    {
                        _activeRequest = null;
                        if (response.IsSuccessful && response.Container != null && response.Container.Children != null)
                        {
                            // A missing totalSize converts to 0, so the first page is then treated
                            // as the whole list.
                            int totalsize = Convert.ToInt32(response.Container.Get("totalSize"));

                            foreach (var listItem in response.Container.Children)
                            {
                                PlayerTrackPlexItemTileContent playerPlexItemTileContent = new PlayerTrackPlexItemTileContent(listItem);
                                playerPlexItemTileContent.ImageUri = playerPlexItemTileContent.GetImage(PlexItemTileImageKind.Square, "thumb", false);
                                Tracks.Add(playerPlexItemTileContent);
                            }

                            //Refresh UI with new songs
                            RaisePropertyChanged("Tracks");

                            // Paging request asks for start Tracks.Count + 1 and size Tracks.Count
                            // + 50, so the page size grows with each call. Example: after 50
                            // tracks it asks start 51, size 100. Recursion stops only once
                            // Tracks.Count reaches the container's totalSize.
                            if (Tracks.Count < totalsize)
                            {
                                //Paging only works with Start Index greater then 0
                                GetTracksUsingRequest(client, Tracks.Count + 1, Tracks.Count + 50);
                            }
                            else
                            {
                                //check weather there is a selected track specified, set that as current
                                if (!string.IsNullOrEmpty(_selectedTrackKey))
                                {
                                    // The track is matched by ratingKey. If no loaded track
                                    // matches, CurrentTrack keeps its previous value.
                                    PlayerTrackPlexItemTileContent selectedTrack = Tracks.Where(p => p.Item.Get("ratingKey") == _selectedTrackKey).FirstOrDefault();
                                    if (selectedTrack != null)
                                    {
                                        CurrentTrack = selectedTrack.Item;
                                    }
                                }
                                else if (Tracks != null && Tracks.Count > 0)
                                {
                                    CurrentTrack = Tracks[0].Item;
                                }
                            }
                        }
                    }), true, false);
        }

        private void GetNowPlayingTracks(PlexClient client, bool setPlayQueueId = false, bool playSelected = true)
        {
            _setCurrentTrackOnSourceChange = true;
            if (client != null)
            {
                MainViewModel.Instance.SetAppBusy("LoadingPlaylist", true);
                bool compactLoader = true;
                NowPlayingSource = new VirtualizedPlexListDataSource<PlexItemTileContent>(
                                                                                            compactLoader,
                                                                                            client,
                                                                                            _containerKey,
                                                                                            ((listItem, index) =>
                                                                                                {
                                                                                                    if (setPlayQueueId)
                                                                                                    {
                                                                                                        MainViewModel.Instance.NowPlaying.AudioPlayQueueId = listItem.ContainerProperties.Get("playQueueID");
                                                                                                        MainViewModel.Instance.NowPlaying.AudioPlayQueueVersion = listItem.ContainerProperties.Get("playQueueVersion");
                                                                                                        // The server's queue id, version and host are taken
                                                                                                        // from each loaded item. An audio queue then clears
                                                                                                        // any video or photo queue.
                                                                                                        MainViewModel.Instance.RemoteHost = client.Connection.Address.Host;

                                                                                                        if (MainViewModel.Instance.VideoPlayQueueId != null)
                                                                                                        {
                                                                                                            MainViewModel.Instance.NowPlayingVideo.ClearNowPlaying(true);
                                                                                                            MainViewModel.Instance.VideoPlayQueueId = null;
                                                                                                            MainViewModel.Instance.VideoPlayQueueVersion = null;
                                                                                                        }
                                                                                                        if (MainViewModel.Instance.PhotoPlayQueueId != null)
                                                                                                        {
                                                                                                            MainViewModel.Instance.NowPlayingPhoto.ClearNowPlaying(false);
                                                                                                            MainViewModel.Instance.PhotoPlayQueueId = null;
                                                                                                            MainViewModel.Instance.PhotoPlayQueueVersion = null;
                                                                                                        }
                                                                                                    }

                                                                                                    var plexItemTileContent = new PlayerTrackPlexItemTileContent(listItem);
                                                                                                    plexItemTileContent.Title = listItem.GetTitle();
                                                                                                    plexItemTileContent.ImageUri = plexItemTileContent.GetImage(PlexItemTileImageKind.Square, "thumb", false);
                                                                                                    UpdateVUI(plexItemTileContent, index);
                                                                                                    return plexItemTileContent;
                                                                                                }
                                                                                            ),
                                                                                            (index => new PlaceholderOptionsSquareTileContent()),
                                                                                            null,
                                                                                            true
                                                                                        );

                if (!playSelected)
                {
                    _setCurrentTrackOnSourceChange = false;
                }
                NowPlayingSource.StateChanged += new EventHandler(NowPlayingSource_StateChanged);
            }
        }

        private void UpdateVUI(PlexItemTileContent tileItem, Int32 index)
        {
            tileItem.VuiText = string.Format(AppStrings.SelectVuiText_Index, index + 1);
        }

        private void NowPlayingSource_StateChanged(object sender, EventArgs e)
        {
            MainViewModel.Instance.SetAppBusy("LoadingPlaylist", false);

            // Only the load's end counts: later page loads of the same list leave the track alone.
            var source = (ValralioListDataSource<PlexItemTileContent>)sender;
            if (source.State == ValralioDataSourceState.Updating)
            {
                return;
            }
            source.StateChanged -= NowPlayingSource_StateChanged;

            if (NowPlayingSource == null || NowPlayingSource.Items == null || NowPlayingSource.Items.Count == 0)
            {
                return;
            }

            // When not auto-playing, a queue whose first item is a channel is ignored entirely
            // while unrated content is disallowed.
            if (!_playonInitialize && !CanAllowChannelPlaybackOnUnratedChange())
            {
                return;
            }

            // A reload in a new order (the server's shuffle) moves the current track.
            if (CurrentTrack != null)
            {
                SetCurrentTrackIndex();
            }
            UpdatePriviousNextTrackAvailability();

            // Without play-on-initialize or an app-launch restore, only the previous and next
            // availability is refreshed. The current track and the playlist snapshot stay
            // unchanged.
            if (!_playonInitialize && !_initializeonAppLaunch)
            {
                return;
            }

            _nowPlayingSource_InitialPlaylist = NowPlayingSource;
            HasNowPlayingItem = NowPlayingSource.Items.Count > 0;

            // When playSelected was false, the source is kept as the initial playlist but no track
            // is picked.
            if (!_setCurrentTrackOnSourceChange)
            {
                return;
            }

            if(!string.IsNullOrEmpty(_selectedTrackKey))
            {
                VirtualizedList itemsList = NowPlayingSource.Items as VirtualizedList;
                var result = itemsList.GetItemsList().Where(p => ((PlayerTrackPlexItemTileContent)p.Value.Content).Item.Get("ratingKey") == _selectedTrackKey).FirstOrDefault();
                // result is a KeyValuePair, so FirstOrDefault yields a default pair rather than
                // null. A null Value marks "not found".
                if (result.Value != null)
                {
                    PlayerTrackPlexItemTileContent playerTrackTileContent = (PlayerTrackPlexItemTileContent)result.Value.Content;
                    CurrentTrack = playerTrackTileContent.Item;
                }
            }
            else if (NowPlayingSource != null && NowPlayingSource.Items.Count > 0)
            {
                //select first track
                CurrentTrack = ((PlayerTrackPlexItemTileContent)((WrappedItem)NowPlayingSource.Items[0]).Content).Item;
            }

            // A radio channel is shuffled locally, not on the server. The saved seed is reused so
            // the order after relaunch matches the order the user last heard.
            if (IsShuffled && CurrentTrack != null && CurrentTrack.IsChannelItem) //For radio channel, ensure the Original source is set to unshuffled state
            {
                int shuffleSeed = 0;
                if (MainViewModel.Instance.Account.Store != null && MainViewModel.Instance.Account.Store.Data.NowPlayingPlaylistShuffleSeed > 0)
                {
                    shuffleSeed = MainViewModel.Instance.Account.Store.Data.NowPlayingPlaylistShuffleSeed;
                }
                ShufflePlaylist(shuffleSeed);
            }

            SavetoUserStore();
        }

        /// <summary>
        /// Saves the state of the now playing.
        /// </summary>
        private void SavetoUserStore()
        {
            // Only saved when there is an active queue. The write waits until the user store has
            // loaded.
            if (HasNowPlayingItem && MainViewModel.Instance.Account.Store != null)
            {
                MainViewModel.Instance.Account.Store.WhenLoaded(() =>
                    {
                        if (MainViewModel.Instance.Account.Store != null && MainViewModel.Instance.Account.Store.Data != null)
                        {
                            MainViewModel.Instance.Account.Store.Data.NowPlayingContainerAddress = _containerKey;
                            if (CurrentTrack != null)
                            {
                                MainViewModel.Instance.Account.Store.Data.NowPlayingCurrentTrackId = CurrentTrack.Get("ratingKey");
                            }
                            MainViewModel.Instance.Account.Store.Data.NowPlayingLoopingSate = (int)CurrentLoopingState;
                            MainViewModel.Instance.Account.Store.Data.NowPlayingIsShuffled = IsShuffled;
                            MainViewModel.Instance.Account.Store.Save();
                        }
                    });
            }
        }

        private HLSMediaStreamSource _hLSMediaStreamSource;

        /// <summary>
        /// Initializes the MediaElement.
        /// </summary>
        /// <param name="getMediaElement">The get media element.</param>
        public void Initialize(Func<MediaElement> getMediaElement)
        {
            _getMediaElement = getMediaElement;
        }

        /// <summary>
        /// Gets the part decision.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="callback">The callback.</param>
        private void GetPartDecision(PlexItem item, Action<string> callback)
        {
            // MP3 items are normalized against the loaded container instead of fetching details
            // from the server. Both branches then request a new transcode session with a fresh
            // session id.
            if (item.Address.Contains(".mp3"))
            {
                item.Normalize(NowPlayingSource.ResultContainer);
                _artistKey = item.Get("grandparentKey");
                if (!string.IsNullOrEmpty(_artistKey))
                {
                    HasArtist = true;
                    ArtistTitle = item.Get("grandparentTitle");
                }
                else
                {
                    ArtistTitle = string.Empty;
                }
                AlbumTitle = item.Get("parentTitle");

                // Each track gets a new session id. The ping, stop and timeline calls all use the
                // latest one, so a stop after a switch targets the new session.
                _session = Guid.NewGuid().ToString("N");

                var engine = new MediaDecisionEngine(item, true, false, _session);
                engine.ChooseMediaAsync(new Action<MediaChoice>(
                    delegate(MediaChoice choice)
                    {
                        if (choice != null)
                        {
                            // Stream type "2" is passed for audio and "3" for subtitles.
                            // GetAudioStreamId and GetSubtitlesStreamId return "0" when nothing
                            // matches.
                            _audioStreamId = GetAudioStreamId(choice.Media, "2");
                            _subTitleId = GetSubtitlesStreamId(choice.Media, "3");

                            PartDecision partDecision = choice.Parts.FirstOrDefault();
                            PartPlaybackQuality mediaQuality = engine.ChoosePartPlaybackQuality(partDecision);
                            // Playback always starts at offset zero, and only the first part of
                            // the chosen media is used.
                            mediaQuality.GetMediaSource(TimeSpan.Zero,
                                (sourceUri, client) => callback(sourceUri.AbsoluteUri));
                        }
                        else
                        {
                            callback(null);
                        }
                    }));
            }
            else
            {
                item.GetDetailedItem(item.IsLibraryItem, true, new Action<PlexItem>(
                    delegate(PlexItem detailed)
                    {
                        if (detailed == null)
                        {
                            callback(null);
                            return;
                        }
                        _artistKey = detailed.Get("grandparentKey");
                        if (!string.IsNullOrEmpty(_artistKey))
                        {
                            HasArtist = true;
                            ArtistTitle = detailed.Get("grandparentTitle");
                        }
                        else
                        {
                            ArtistTitle = string.Empty;
                        }
                        AlbumTitle = detailed.Get("parentTitle");

                        _session = Guid.NewGuid().ToString("N");

                        var engine = new MediaDecisionEngine(detailed, true, false, _session);
                        engine.ChooseMediaAsync(new Action<MediaChoice>(
                            delegate(MediaChoice choice)
                            {
                                if (choice != null)
                                {
                                    _audioStreamId = GetAudioStreamId(choice.Media, "2");
                                    _subTitleId = GetSubtitlesStreamId(choice.Media, "3");

                                    PartDecision partDecision = choice.Parts.FirstOrDefault();
                                    PartPlaybackQuality mediaQuality = engine.ChoosePartPlaybackQuality(partDecision);
                                    mediaQuality.GetMediaSource(TimeSpan.Zero,
                                        (sourceUri, client) => callback(sourceUri.AbsoluteUri));
                                }
                                else
                                {
                                    callback(null);
                                }
                            }));
                    }));
            }
        }

        /// <summary>
        /// Starts the timer.
        /// </summary>
        private void StartTimer()
        {
            // Only one watchdog runs at a time. Repeated buffering states do not restart the 120
            // second countdown.
            if (_playerStateChangeDispatchTimer == null)
            {
                _lastPlayerStateChange = DateTime.Now;
                _playerStateChangeDispatchTimer = DispatcherTimerHelper.On(PlaybackTimeout, () =>
                {
                    OnIssueWithMediaPlayback();

                    // The watchdog stops itself after firing once, so a stalled stream shows the
                    // dialog only once per wait.
                    if (_playerStateChangeDispatchTimer != null)
                    {
                        _playerStateChangeDispatchTimer.Stop();
                        _playerStateChangeDispatchTimer = null;
                    }
                });
            }
        }

        /// <summary>
        /// Nullifies the timer.
        /// </summary>
        private void NullifyTimer()
        {
            this._lastPlayerStateChange = DateTime.Now;

            if (_playerStateChangeDispatchTimer != null)
            {
                _playerStateChangeDispatchTimer.Stop();
                _playerStateChangeDispatchTimer = null;
            }
        }

        /// <summary>
        /// Called when [issue with media playback].
        /// </summary>
        /// <param name="error">The error.</param>
        private void OnIssueWithMediaPlayback(string error = null)
        {
            //Refresh on play in any case
            _refreshCurrentTrackSource = true;

            if (MainViewModel.Instance.DialogVisibility == System.Windows.Visibility.Visible)
            {
                return;
            }
            // Error text containing "4001" on a channel item gets the channel-unavailable dialog.
            // A single-item or radio queue is cleared once the user confirms.
            if (CurrentTrack.IsChannelItem && error != null && error.Contains("4001"))
            {
                //Old channel item is played from history
                NotifyChannelUnavailable(null, new Action<object>(delegate(object obj2)
                {
                    MainViewModel.Instance.ClosePage();
                    if (Tracks.Count <= 1) //Clear if its a single channel, Clear Now palying queue if its a Radio channel
                    {
                        ClearNowPlayingQueue();
                    }
                }));
                NullifyTimer();
                return;
            }

            NotifyServerUnavailableOrSlow(null, new Action<object>(delegate(object obj2)
            {
            }));
        }

        /// <summary>
        /// Notifies the server unavailable or slow.
        /// </summary>
        /// <param name="userState">State of the user.</param>
        /// <param name="callback">The callback.</param>
        public void NotifyServerUnavailableOrSlow(object userState, Action<object> callback)
        {
            MainViewModel.Instance.ShowDialog(new ConfirmationModalContent
            {
                Title = AppStrings.NoServersFoundText,
                Text = AppStrings.MediaServerConnectionError,
                ConfirmActionVuiText = AppStrings.ReturnText,
                ConfirmActionText = AppStrings.ReturnText,
                CancelButtonVisibility = System.Windows.Visibility.Collapsed,
                UserState = userState,
                ConfirmActionWithState = callback,
            });
        }

        /// <summary>
        /// Notifies the channel unavailable.
        /// </summary>
        /// <param name="userState">State of the user.</param>
        /// <param name="callback">The callback.</param>
        public void NotifyChannelUnavailable(object userState, Action<object> callback)
        {

            MainViewModel.Instance.ShowDialog(new ConfirmationModalContent
            {
                Title = AppStrings.ChannelUnavailableText,
                Text = AppStrings.ChannelUnavailableErrorMessage,
                ConfirmActionVuiText = AppStrings.ReturnText,
                ConfirmActionText = AppStrings.ReturnText,
                CancelButtonVisibility = System.Windows.Visibility.Collapsed,
                UserState = userState,
                ConfirmActionWithState = callback,
            });
        }

        /// <summary>
        /// Formats the time span.
        /// </summary>
        /// <param name="timeSpan">The time span.</param>
        /// <param name="includeHours">if set to <c>true</c> [include hours].</param>
        /// <param name="negative">if set to <c>true</c> [negative].</param>
        /// <returns></returns>
        private string FormatTimeSpan(TimeSpan timeSpan, bool includeHours, bool negative)
        {
            // Without hours the format skips argument 1, so the minutes do not include the hours.
            // For example, 1:05:09 shows as 5:09 unless includeHours is set; callers set it from
            // TotalHours >= 1.
            return string.Format(includeHours ? "{0}{1}:{2:00}:{3:00}" : "{0}{2}:{3:00}",
                                                        negative ? "-" : "",
                                                        timeSpan.Hours,
                                                        timeSpan.Minutes,
                                                        timeSpan.Seconds);
        }

        /// <summary>
        /// Switches to Now Playing tracks.
        /// </summary>
        private void OnNowPlayingTracksCommand()
        {
            if (CurrentTrack == null || MainViewModel.Instance.IsAppBusy)
            {
                return;
            }

            if (CurrentTrack.IsChannelItem) //ie, Radio Channel, No Queue support
            {
                //Show the now playing tracks in a regular list page when the item is a channel
                ValralioListDataSource<PlexItemTileContent> datasource = NowPlayingSource;
                MainViewModel.Instance.Navigate(new LongListPageContent(datasource, PageKind.NowPlayingTracks)
                {
                    Rows = 3,
                    Title = NowPlayingSource.ContentTitle,
                });
            }
            else //Show queue page
            {
                MainViewModel.Instance.Navigate(new DynamicHubPageContent(NowPlayingSource, DynamicHubPageContent.GeneralHubPageKind.Queue) { Title = PlexResources.AppStrings.QueueText });
            }
        }

        /// <summary>
        /// Called when [artist command].
        /// </summary>
        private void OnArtistCommand()
        {
            CurrentTrack.Client.GetContainerAsync(_artistKey, new Action<IRequestBase, ValralioMediaServerResult>(
                    delegate(IRequestBase request, ValralioMediaServerResult response)
                    {
                        if (response.IsSuccessful && response.Container != null && response.Container.Children != null)
                        {
                            PlexItem artist = response.Container.Children.FirstOrDefault();
                            MainViewModel.Instance.Navigate(new DynamicHubPageContent(artist, null));
                        }
                    }), true, false);
        }

        /// <summary>
        /// Called when [rate command].
        /// </summary>
        private void OnRateCommand()
        {
            CurrentTrack.RateItem(rating =>
                                  RaisePropertyChanged("Rating")
                );
        }

        /// <summary>
        /// Called when [plex mix].
        /// </summary>
        private void OnPlexMix()
        {
            PlayQueueHelper.CreatePlayQueue(currentTrack, QueueType.Tracks, "", false, true, false);
        }

        /// <summary>
        /// Hides the mini player.
        /// </summary>
        public void HideMiniPlayer()
        {
            MainViewModel.Instance.HideMiniPlayer = true;
        }

        /// <summary>
        /// Shows the mini player.
        /// </summary>
        public void ShowMiniPlayer()
        {
            if (HasNowPlayingItem)
            {
                MainViewModel.Instance.HideMiniPlayer = false;
            }
        }

        private DispatcherTimer _playerTrackChangeDispatchTimer;

        private void RegisterVuiCommands()
        {
            VuiInfo vuiinfo = MainViewModel.Instance.Vui;

            /* VUI commands */
            vuiinfo.AddVuiCommand(PreviousTrackVuiCommand, VuiCommandKind.Base);
            vuiinfo.AddVuiCommand(NextTrackVuiCommand, VuiCommandKind.Base);
            vuiinfo.AddVuiCommand(StopTrackVuiCommand, VuiCommandKind.Base);

            vuiinfo.AddVuiCommand(ShuffleVuiCommand, VuiCommandKind.Set);
            vuiinfo.AddVuiCommand(RepeatVuiCommand, VuiCommandKind.Set);

            vuiinfo.AddGrammarItem(AppStrings.ShuffleOffVuiText, ShuffleVuiCommand.SemanticValue);
            vuiinfo.AddGrammarItem(AppStrings.RepeatOffVuiText, RepeatVuiCommand.SemanticValue);            
           

            vuiinfo.AddVuiCommand(ShowPlayerVuiCommand, VuiCommandKind.Base);

            // Voice commands are registered disabled. Enabling them is left to callers.
            MainViewModel.Instance.NowPlaying.PlayPauseVuiCommand.IsEnabled = false;
            MainViewModel.Instance.NowPlaying.StopTrackVuiCommand.IsEnabled = false;
            MainViewModel.Instance.NowPlaying.NextTrackVuiCommand.IsEnabled = false;
            MainViewModel.Instance.NowPlaying.PreviousTrackVuiCommand.IsEnabled = false;
            MainViewModel.Instance.NowPlaying.ShuffleVuiCommand.IsEnabled = false;
            MainViewModel.Instance.NowPlaying.RepeatVuiCommand.IsEnabled = false;
        }

        private void UnRegisterVuiCommands()
        {
            VuiInfo vuiinfo = MainViewModel.Instance.Vui;

            vuiinfo.RemoveVuiCommand(NextTrackVuiCommand);
            vuiinfo.RemoveVuiCommand(ShowPlayerVuiCommand);
            
            //Shuffle, Repeat VUIs
            vuiinfo.RemoveGrammarItem(ShuffleVuiCommand.SemanticValue);
            vuiinfo.RemoveGrammarItem(RepeatVuiCommand.SemanticValue);            
            
            vuiinfo.RemoveVuiCommand(PreviousTrackVuiCommand);
            vuiinfo.RemoveVuiCommand(ShuffleVuiCommand);
            vuiinfo.RemoveVuiCommand(RepeatVuiCommand);
        }

        public void OnAllowUnratedContentChanged()
        {
            if (MainViewModel.Instance.AllowUnratedContent == false && CurrentTrack != null && CurrentTrack.IsChannelItem)
            {
                ClearNowPlaying();
            }
        }

        /// <summary>
        /// Determines whether the first item of the playlist may be played; a channel is not allowed when unrated content is disallowed.
        /// </summary>
        public bool CanAllowChannelPlaybackOnUnratedChange()
        {
            bool returnValue = true;
            if (MainViewModel.Instance.AllowUnratedContent == false && NowPlayingSource != null && NowPlayingSource.Items.Count > 0)
            {
                VirtualizedList itemsList = NowPlayingSource.Items as VirtualizedList;
                var result = itemsList.GetItemsList().FirstOrDefault();
                if (result.Value != null)
                {
                    PlayerTrackPlexItemTileContent playerTrackTileContent = (PlayerTrackPlexItemTileContent)result.Value.Content;

                    if (playerTrackTileContent != null && playerTrackTileContent.Item.IsChannelItem)
                    {
                        returnValue = false;
                    }
                } 
            }

            return returnValue;
        }

        public string GetAudioStreamId(PlexMedia item, String streamType)
        {
            if (item.Parts != null && item.Parts.Count > 0)
            {
                ValralioStream currentStream = item.Parts.FirstOrDefault().Streams.Where(p => p.Get("streamType") == streamType).FirstOrDefault();
                if (currentStream == null)
                {
                    return "0";
                }
                return Convert.ToString(currentStream.Id);
            }


            return "0";
        }

        public string GetSubtitlesStreamId(PlexMedia item, String streamType)
        {

            if (item.Parts != null && item.Parts.Count > 0)
            {
                // Only subtitle streams whose languageCode is in _xboxSupportedLanguages are
                // considered. A selected stream is preferred, otherwise the first match is used.
                var streams = item.Parts.FirstOrDefault().Streams.Where(p => (p.Get("streamType") == streamType && _xboxSupportedLanguages.Contains(p.Get("languageCode")))).ToList();
                if (streams != null && streams.Count > 0)
                {
                    ValralioStream currentStream = streams.Where(p => (p.Get("streamType") == streamType && p.IsSelected)).FirstOrDefault();
                    if (currentStream == null)
                    {
                        currentStream = streams.Where(p => p.Get("streamType") == streamType).FirstOrDefault();
                    }

                    if (currentStream != null)
                    {
                        return Convert.ToString(currentStream.Id);
                    }
                }
            }

            return "0";
        }

        private string[] _xboxSupportedLanguages = new string[] {
                    "eng",
			        "fre",
			        "ger",
			        "jpn",
			        "por",
			        "spa",
			        "chi",
			        "ita",
			        "rus",
			        "kor",
			        "swe",
			        "dut",
			        "pol",
			        "nob" };


        /// <summary>
        /// Handles the Loaded event of the HLSPlayer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void MediaElement_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Handles the Tick event of the timer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void timer_Tick(object sender, EventArgs e)
        {
            // Position is read only when the track reports a positive duration. Otherwise the
            // display stays at zero.
            if (TrackDuration.TotalSeconds > 0 && MediaElement != null)
            {
                TrackPosition = MediaElement.Position;
            }
            else
            {
                TrackPosition = TimeSpan.Zero;
            }
            // Runs every 200 ms. SendPlayStatePing lets only one timeline request run at a time,
            // and the newest state waits for the next slot.
            SendPlayStatePing();
        }

        /// <summary>
        /// Handles the CurrentStateChanged event of the HLSPlayer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void MediaElement_CurrentStateChanged(object sender, EventArgs e)
        {
            switch (((MediaElement)sender).CurrentState)
            {
                case MediaElementState.Buffering:
                case MediaElementState.Opening:
                case MediaElementState.AcquiringLicense:
                case MediaElementState.Individualizing:
                    //wait timeout user charge of the action
                    this.StartTimer();
                    break;
                case MediaElementState.Playing:
                    // While this player is playing, the system music player is paused. It resumes
                    // on pause, stop or close.
                    MusicPlayer.Pause();
                    // When video playback is active, audio that starts is paused right away, so
                    // the two never play together.
                    if (IsVideoPlaybackActive)
                    {
                        MediaElement.Pause();
                    }
                    this.NullifyTimer();
                    break;
                case MediaElementState.Paused:
                    MusicPlayer.Resume();
                    break;
                case MediaElementState.Stopped:
                case MediaElementState.Closed:
                    MusicPlayer.Resume();
                    break;
                default:
                    this.NullifyTimer();
                    break;
            }

            // The 30 second transcode keep-alive runs only while paused. Playback itself keeps the
            // session busy.
            if (_transcodeSessionPingTimer != null)
            {
                if (MediaElement.CurrentState == MediaElementState.Paused)
                {
                    if (!_transcodeSessionPingTimer.IsEnabled)
                    {
                        _transcodeSessionPingTimer.Start();
                    }
                }
                else
                {
                    if (_transcodeSessionPingTimer.IsEnabled)
                    {
                        _transcodeSessionPingTimer.Stop();
                    }
                }
            }

            if (MediaElement.CurrentState == MediaElementState.Playing)
            {
                IsPlaying = true;
            }
            else
            {
                IsPlaying = false;
            }


            // The recorded state drives SendPlayStatePing. Only buffering, playing, stopped and
            // paused are reported, as lower-case state names.
            _lastPlayerState = MediaElement.CurrentState;
            SendPlayStatePing();
        }

        /// <summary>
        /// Handles the MediaEnded event of the HLSPlayer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void MediaElement_MediaEnded(object sender, EventArgs e)
        {
            // Closed is set first, so the cleanup and the move to the next track do not send stop
            // again.
            _lastPlayerState = MediaElementState.Closed;
            OnPlaybackCleared();
            OnCurrentTrackEnded();
        }

        /// <summary>
        /// Handles the MediaFailed event of the HLSPlayer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.ExceptionRoutedEventArgs"/> instance containing the event data.</param>
        private void MediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            _lastPlayerState = MediaElementState.Closed;
            // The error state goes out while CurrentTrack is still set. OnPlaybackCleared then
            // reports "stopped".
            SendPlayStatePing("error");
            this.OnIssueWithMediaPlayback(e.ErrorException.Message);
            OnPlaybackCleared();
            IdentityMine.Xbox.ServiceAccess.Helpers.LoggerHelper.Error("Audio Playback failed" + e.ErrorException.Message);
        }

        private void OnPlaybackCleared()
        {
            if (_transcodeSessionPingTimer != null)
            {
                _transcodeSessionPingTimer.Stop();
                _transcodeSessionPingTimer = null;
            }

            // The stop goes out now, for the track being left, even while a ping is in flight.
            _activePingAddress = null;
            SendPlayStatePing("stopped");

            QueryStringBuilder query = new QueryStringBuilder();

            query["session"] = _session;

            // Tells the server to stop the transcode session for the current _session id. Any
            // result is ignored.
            string uri = "/music/:/transcode/universal/stop" + query.ToString();
            PlexClient client = PlexClient.FromItem(CurrentTrack);
            client.PingTranscode(uri, new Action<IRequestBase, EmptyWebResult>(
                    delegate(IRequestBase request, EmptyWebResult result)
                    {
                    }));
        }


        /// <summary>
        /// Handles the MediaOpened event of the HLSPlayer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void MediaElement_MediaOpened(object sender, EventArgs e)
        {

            if (_transcodeSessionPingTimer != null)
            {
                _transcodeSessionPingTimer.Stop();
                _transcodeSessionPingTimer = null;
            }

            // The keep-alive timer is created stopped. MediaElement_CurrentStateChanged starts it
            // only on pause.
            _transcodeSessionPingTimer = new DispatcherTimer();
            _transcodeSessionPingTimer.Interval = TimeSpan.FromSeconds(30);
            _transcodeSessionPingTimer.Tick += new EventHandler(_transcodeSessionPingTimer_Tick);
        }


        /// <summary>
        /// Called when [current track ended].
        /// </summary>
        private void OnCurrentTrackEnded()
        {
            // Repeat-once replays the same index by reloading the queue. It takes precedence over
            // moving to the next track.
            if (CurrentLoopingState == LoopStates.LS_RepeatOnce)
            {
                PlexClient client = PlexClient.FromItem(CurrentTrack);
                SetCurrentTrack(client, CurrentTrackIndex);

                return;
            }

            if (HasNextTrack)
            {
                GoToNextTrack(false);                
            }
            else
            {
                OnFinishedPlaying();
            }
        }

        /// <summary>
        /// Go to next track.
        /// </summary>
        public void GoToNextTrack(bool needTimerCheck = true)                               
        {
            if (HasNextTrack)
            {                
                PlexClient client = PlexClient.FromItem(CurrentTrack);
                
                // User-issued skips wait one second, and further presses during that wait are
                // dropped. Example: three quick presses move one track, not three.
                if (needTimerCheck)
                {
                    //Keeps the soft buttons responsive when track commands are executed repeatedly
                    if (_playerTrackChangeDispatchTimer == null)
                    {
                        _playerTrackChangeDispatchTimer = DispatcherTimerHelper.On(TimeSpan.FromMilliseconds(1000), () =>
                                {
                                    // ClearNowPlaying nulls this timer. The check then stops a
                                    // pending skip from firing after the queue is cleared.
                                    if (_playerTrackChangeDispatchTimer != null)
                                    {
                                        SetCurrentTrack(client, CurrentTrackIndex + 1);
                                    }

                                    if (_playerTrackChangeDispatchTimer != null)
                                    {
                                        _playerTrackChangeDispatchTimer.Stop();
                                        _playerTrackChangeDispatchTimer = null;
                                    }
                                });                    
                    }
                }
                else
                {
                    SetCurrentTrack(client, CurrentTrackIndex + 1);
                }
            }
        }

        /// <summary>
        /// Go to previous track.
        /// </summary>
        public void GoToPreviousTrack(bool needTimerCheck = true)
        {
            if (HasPreviousTrack)
            {                                
                PlexClient client = PlexClient.FromItem(CurrentTrack);
                
                if (needTimerCheck)
                {
                    //Keeps the soft buttons responsive when track commands are executed repeatedly
                    if (_playerTrackChangeDispatchTimer == null)
                    {
                        _playerTrackChangeDispatchTimer = DispatcherTimerHelper.On(TimeSpan.FromMilliseconds(1000), () =>
                                {
                                                                        
                                    if (_playerTrackChangeDispatchTimer != null)
                                    {
                                        SetCurrentTrack(client, CurrentTrackIndex - 1);
                                    }

                                    if (_playerTrackChangeDispatchTimer != null)
                                    {
                                        _playerTrackChangeDispatchTimer.Stop();
                                        _playerTrackChangeDispatchTimer = null;
                                    }
                                });                    
                    }
                }
                else
                {
                    SetCurrentTrack(client, CurrentTrackIndex - 1);
                }
            }
        }

        /// <summary>
        /// Called when [finished playing].
        /// </summary>
        private void OnFinishedPlaying()
        {
            // Repeat-all restarts from index 0. The queue is cleared only when repeat-all is off.
            if (CurrentLoopingState == LoopStates.LS_RepeatON)
            {
                PlexClient client = PlexClient.FromItem(CurrentTrack);
                SetCurrentTrack(client, 0);
            }
            else
            {
                if (MainViewModel.Instance.Content is DynamicHubPageContent && ((MainViewModel.Instance.Content as DynamicHubPageContent).CurrentGeneralHubPageKind == DynamicHubPageContent.GeneralHubPageKind.Queue))
                {
                    //If On Queue page, Close it and go back to Previous page
                    MainViewModel.Instance.ClosePage();

                    //Wait till the page is closed and then clear the player queue

                    MainViewModel.Instance.SetAppBusy("Clearing Playqueue", true);

                    // The 3 second delay lets the queue page close before the queue is cleared,
                    // while the busy indicator shows.
                    DispatcherTimerHelper.On(System.TimeSpan.FromSeconds(3), () =>
                    {
                        ClearNowPlayingQueue();
                    });
                }
                else
                {
                    //Nothing after queue
                    ClearNowPlayingQueue();
                }
                               
            }
        }

        /// <summary>
        /// Clears the now playing queue.
        /// </summary>
        private void ClearNowPlayingQueue()
        {
            ClearNowPlaying();

            if (OnPlaylistEnd != null)
            {
                OnPlaylistEnd(this, null);
            }
            
            
            MainViewModel.Instance.SetAppBusy("Clearing Playqueue", false);
            MainViewModel.Instance.ClearPlayQueueDetails();
        }

        private void _transcodeSessionPingTimer_Tick(object sender, EventArgs e)
        {
            QueryStringBuilder query = new QueryStringBuilder();

            query["session"] = _session;

            string uri = "/music/:/transcode/universal/ping" + query.ToString();

            PlexClient client = PlexClient.FromItem(CurrentTrack);

            // The timer is stopped while the ping is in flight and restarted only if still paused,
            // so pings never overlap.
            _transcodeSessionPingTimer.Stop();

            client.PingTranscode(uri, new Action<IRequestBase, EmptyWebResult>(
                    delegate(IRequestBase request, EmptyWebResult result)
                    {
                        // The timer is gone if the track changed while the ping was in flight.
                        if (_lastPlayerState == MediaElementState.Paused)
                        {
                            _transcodeSessionPingTimer?.Start();
                        }
                    }));
        }

        private void SetCurrentTrack(PlexClient client, int index)
        {
            List<KeyValuePair<int, WrappedItem>> itemsList = (NowPlayingSource.Items as VirtualizedList).GetItemsList();
            // The index must be within the items already loaded into the virtualized list. An
            // index past the end throws here.
            PlayerTrackPlexItemTileContent playerTrackTileItem = itemsList[index].Value.Content as PlayerTrackPlexItemTileContent;

            _playonInitialize = true;

            // This does not change the stream in place. It reloads the list being played (the
            // play queue, or a list without one) with the target track's ratingKey as the selection, and
            // NowPlayingSource_StateChanged then sets CurrentTrack.
            GetNowPlayingTracks(client, _containerKey, playerTrackTileItem.Item.Get("ratingKey"), true, "", false, false, true);
        }

        public void SetCurrentTrackFromQueue(PlexItem selectedItem)
        {
            // The 5 second delay runs before the queue is reloaded with this item selected.
            // playSelected is false, so the reload does not switch CurrentTrack.
            DispatcherTimerHelper.On(System.TimeSpan.FromMilliseconds(5000), () =>
            {
                PlexClient client = PlexClient.FromItem(CurrentTrack);

                GetNowPlayingTracks(client, "", selectedItem.Get("ratingKey"), true, MainViewModel.Instance.NowPlaying.AudioPlayQueueId, false, false, false);
            });
        }

        private void SetCurrentTrackIndex()
        {
            List<KeyValuePair<int, WrappedItem>> itemsList = (NowPlayingSource.Items as VirtualizedList).GetItemsList();
            var result = itemsList.Where(p => ((PlayerTrackPlexItemTileContent)p.Value.Content).Item.Get("ratingKey") == CurrentTrack.Get("ratingKey")).FirstOrDefault();
            if (result.Value != null)
            {
                CurrentTrackIndex = itemsList.IndexOf(result);
            }
        }

        /// <summary>
        /// Updates the priviousnext track availability.
        /// </summary>
        private void UpdatePriviousNextTrackAvailability()
        {
            // With 10 items and index 9 there is no next track. Counts come from the items already
            // loaded.
            HasNextTrack = ((NowPlayingSource.Items.Count - 1) > CurrentTrackIndex);
            HasPreviousTrack = (CurrentTrackIndex > 0);
        }

        #region Player Commands

        /// <summary>
        /// This Method is used for binding in Pause Play Button
        /// This method is used to toggle Pause/ Play
        /// </summary>
        public void PlayPause()
        {
            if (IsPlaying)
            {
                this.Pause();
            }
            else
            {
                this.Play();
            }
        }

        /// <summary>
        /// This method is used to Play from current position
        /// </summary>
        public void Play()
        {
            MainViewModel.Instance.Vui.AddVuiCommand(StopTrackVuiCommand, VuiCommandKind.Base);

            if (CurrentTrack != null)
            {
                // After a playback failure, Play reloads the queue at the current index instead of
                // resuming the broken source.
                if (_refreshCurrentTrackSource)
                {
                    RefreshCurrentTrackSource();
                }
                else
                {
                    MediaElement.Play();
                }
            }
        }

        /// <summary>
        /// This method is used to Stop player
        /// </summary>
        public void Stop()
        {
            MainViewModel.Instance.Vui.RemoveVuiCommand(StopTrackVuiCommand);

            if (CurrentTrack != null)
            {
                MediaElement.Stop();
            }

            //Since its unrealistic to use player stop button, Clear playlist is executed along with Stop;
            //its OnPlaylistEnd takes the music player page back to the page playback started from
            this.ClearNowPlayingQueue();
        }

        /// <summary>
        /// This method is used to Pause player
        /// </summary>
        public void Pause()
        {
            if (IsPlaying)
            {
                MediaElement.Pause();
            }
        }

        /// <summary>
        /// This Method is used for binding in shuffle button
        /// Updates the property IsShuffled, and shuffles or unshuffles the playlist
        /// </summary>
        public void ToggleShuffle()
        {
            if (CurrentTrack != null && !CurrentTrack.IsChannelItem) //For Queue support, Server Side shuffle, udpate using ShuffleCommand
            {
                // The server shuffles non-channel queues. The local flag flips right after the
                // request, without waiting for it.
                PlayQueueHelper.ShufflePlayQueue(!IsShuffled);
                this.IsShuffled = !IsShuffled;
            }
            else //For Windows player support like Channel, do it locally
            {                
                this.IsShuffled = !IsShuffled;
                if (NowPlayingSource != null && NowPlayingSource.Items.Count > 0)
                {
                    ShufflePlaylist();
                }
            }
        }

        /// <summary>
        /// Toggles the looping.
        /// </summary>
        private void ToggleLooping()
        {
            if (CurrentLoopingState == LoopStates.LS_RepeatOff)
            {
                CurrentLoopingState = LoopStates.LS_RepeatON;
            }
            else if (CurrentLoopingState == LoopStates.LS_RepeatON)
            {
                CurrentLoopingState = LoopStates.LS_RepeatOnce;
            }
            else if (CurrentLoopingState == LoopStates.LS_RepeatOnce)
            {
                CurrentLoopingState = LoopStates.LS_RepeatOff;
            }
        }

        /// <summary>
        /// This method is used to shuffle playlist
        /// </summary>
        /// <param name="appLaunchSeed">The shuffle seed restored on application launch, or 0 for a new seed.</param>
        private void ShufflePlaylist(int appLaunchSeed = 0)
        {
            if (IsShuffled)
            {
                var newNowPlayingSource = NowPlayingSource.Clone();
                VirtualizedList newItemsList = newNowPlayingSource.Items as VirtualizedList;

                // seedPoint is the current track, so a fresh shuffle keeps it as the shuffle seed
                // point. A restored seed clears seedPoint, which lets the saved order be rebuilt
                // from the seed alone.
                WrappedItem seedPoint = newItemsList[CurrentTrackIndex] as WrappedItem;
                if (appLaunchSeed == 0)
                {
                    // The seed is kept positive: 0 or less would be taken as "no seed", and on
                    // the next launch it would not be restored.
                    appLaunchSeed = Math.Max(1, Environment.TickCount & int.MaxValue);
                }
                else
                {
                    seedPoint = null;
                }

                newNowPlayingSource.Shuffle(seedPoint, appLaunchSeed, new Action(delegate()
                {
                    var index = 1;
                    var items = newNowPlayingSource.Items;
                    // The list is copied before enumerating because the cached order is not valid
                    // after shuffling. VUI numbers start at 1 here, to match UpdateVUI's index + 1
                    // elsewhere.
                    var itemsList = newItemsList.GetItemsList().ToList(); //CachedItemsList order is not valid after shuffling, Need to skip and take using index.
                    foreach (var item in itemsList)
                    {
                        UpdateVUI(item.Value.Content as PlexItemTileContent, index);
                        index++;
                    }
                    NowPlayingSource = newNowPlayingSource;
                    RaisePropertyChanged("NowPlayingSource");
                    SetCurrentTrackIndex();
                    UpdatePriviousNextTrackAvailability();

                    // The seed is saved so that ShufflePlaylist(seed) at app launch reproduces the
                    // same order for channel playlists.
                    MainViewModel.Instance.Account.Store.Data.NowPlayingPlaylistShuffleSeed = appLaunchSeed;

                    //Snapshot of shuffled playlist will be saved on track Change
                    SavetoUserStore();
                }
                ));
            }
            else
            {
                // Reading Items before swapping back lets the source re-enumerate, so the wrapped
                // items point to their unshuffled originals again.
                var items = _nowPlayingSource_InitialPlaylist.Items;//Enumerate to set _Original WrappedItem to Original accordingly
                NowPlayingSource = _nowPlayingSource_InitialPlaylist;
                RaisePropertyChanged("NowPlayingSource");
                SetCurrentTrackIndex();
                UpdatePriviousNextTrackAvailability();
                //Snapshot of shuffled playlist will be removed on track Change
                SavetoUserStore();
            }
        }

        #endregion

        /// <summary>
        /// Clears the now playing settings and HUB
        /// </summary>
        public void ClearNowPlaying()
        {
            // Order matters. HasNowPlayingItem false stops the progress timer and VUI before
            // CurrentTrack is nulled. Setting CurrentTrack to null clears the media source.
            if (IsPlaying)
            {
                Pause();
            }
           
            NowPlayingSource = null;
            HasNowPlayingItem = false;

            AudioPlayQueueId = "";

            MainViewModel.Instance.HideMiniPlayer = true;

            CurrentTrack = null;

            IsShuffled = false;
            // Resetting the loop state also saves, but SavetoUserStore does nothing here because
            // HasNowPlayingItem is already false.
            CurrentLoopingState = LoopStates.LS_RepeatOff;

            if (_playerTrackChangeDispatchTimer != null)
            {
                _playerTrackChangeDispatchTimer.Stop();
                _playerTrackChangeDispatchTimer = null;
            }
        }

        /// <summary>
        /// This is used to Send infomation to Plex Server that a track has stared playing
        /// </summary>
        private void SendPlayStatePing(string stateText)
        {
            if (CurrentTrack == null)
            {
                return;
            }

            string ratingKey = CurrentTrack.Get("ratingKey");
            string key = CurrentTrack.Get("key");
            // Tracks without a ratingKey are never reported to the server.
            if (!string.IsNullOrEmpty(ratingKey))
            {
                TimeSpan tspan = MediaElement.Position;
                // The int cast keeps milliseconds within about 24.8 days, which is enough for any
                // track.
                string timeText = ((int)tspan.TotalMilliseconds).ToString();
                string durationText = ((int)CurrentTrack.Duration.TotalMilliseconds).ToString();
                string uri = string.Format("/:/timeline?ratingKey={0}&key={1}&state={2}&time={3}&duration={4}", ratingKey, key, stateText, timeText, durationText);
                if (string.IsNullOrEmpty(_activePingAddress))
                {
                    _activePingAddress = uri;
                    PlexClient client = PlexClient.FromItem(CurrentTrack);
                    client.PingTranscode(uri, new Action<IRequestBase, EmptyWebResult>(
                            delegate(IRequestBase request, EmptyWebResult result)
                            {
                                _activePingAddress = null;

                                if (!string.IsNullOrEmpty(_needPingState))
                                {
                                    string ping = _needPingState;
                                    _needPingState = null;

                                    SendPlayStatePing(ping);
                                }
                            }));

                    //Remote Management
                    Helpers.RemoteHelper.Instance.SendAudioTimeline(CurrentTrack, AudioPlayQueueId, AudioPlayQueueVersion, stateText, timeText, _audioStreamId, _subTitleId);
                }
                else
                {
                    // Only the latest pending state is kept. Older states reported while a ping is
                    // in flight are dropped.
                    _needPingState = stateText;
                }
            }
        }

        private void SendPlayStatePing()
        {
            if (_lastPlayerState == MediaElementState.Buffering || _lastPlayerState == MediaElementState.Playing
                || _lastPlayerState == MediaElementState.Stopped || _lastPlayerState == MediaElementState.Paused)
            {
                string state = _lastPlayerState.ToString().ToLower();
                SendPlayStatePing(state);
            }
        }

        private bool _refreshCurrentTrackSource = false;

        /// <summary>
        /// Refreshes the current track source.
        /// </summary>
        private void RefreshCurrentTrackSource()
        {
            PlexClient client = PlexClient.FromItem(CurrentTrack);
            SetCurrentTrack(client, CurrentTrackIndex);            
        }

        private DispatcherTimerEx _omuTimer;

        /// <summary>
        /// Waits for optional media update ready.
        /// </summary>
        private void WaitForOptionalMediaUpdateReady(PlexClient client)
        {
            MainViewModel.Instance.SetAppBusy("OptionalMediaUpdate", true);
            
            if (_omuTimer == null)
            {
                // The queue is polled every 2 seconds until the optional media update is
                // installed. Only one poller runs.
                _omuTimer = new DispatcherTimerEx() { Interval = TimeSpan.FromSeconds(2) };
                _omuTimer.Tick += new EventHandler(_omuTimer_Tick);
                _omuTimer.UserState = client;
                _omuTimer.Start();
            }
        }

        private void _omuTimer_Tick(object sender, EventArgs e)
        {
            if (OptionalMediaUpdate.IsInstalled)
            {
                PlexClient client = (PlexClient)_omuTimer.UserState;

                _omuTimer.Tick -= new EventHandler(_omuTimer_Tick);
                _omuTimer.Stop();
                _omuTimer = null;
                
                // After install, loading waits a further 5 seconds and then goes ahead with
                // playSelected set and no queue id update.
                DispatcherTimerHelper.On(TimeSpan.FromSeconds(5), () =>
                {
                    MainViewModel.Instance.SetAppBusy("OptionalMediaUpdate", false);
                    GetNowPlayingTracks(client, false, true);
                });
            }
        }

        /// <summary>
        /// Skips to track.
        /// </summary>
        /// <param name="trackKey">The track key.</param>
        public void SkipToTrack(string trackKey)
        {
            if (!string.IsNullOrEmpty(trackKey))
            {
                VirtualizedList itemsList = NowPlayingSource.Items as VirtualizedList;
                // Matches on "key", unlike other lookups that use "ratingKey".
                var result = itemsList.GetItemsList().Where(p => ((PlayerTrackPlexItemTileContent)p.Value.Content).Item.Get("key") == trackKey).FirstOrDefault();
                if (result.Value != null)
                {
                    PlayerTrackPlexItemTileContent playerTrackTileContent = (PlayerTrackPlexItemTileContent)result.Value.Content;
                    CurrentTrack = playerTrackTileContent.Item;
                }
            }
        }
        #region Speech Commands

        /// <summary>
        /// Nulling the cached commands rebuilds them on next access with current strings.
        /// Registered old instances are not removed here.
        /// </summary>
        internal void ClearVui()
        {
            this.showPlayerVuiCommand = null;
            this.nextTrackVuiCommand = null;
            this.previousTrackVuiCommand = null;
        }

        #endregion
    }
}
