/*
 * Builds the action sets shown on detail pages for artists, albums, photo albums, playlists, TV
 * seasons and the current play queue. Each section keeps the item it was built for and wraps its
 * handlers in ActionContent objects. The Action delegate of each object runs when the user picks
 * that action. The handlers read shared state on MainViewModel.Instance, mainly the current audio,
 * video and photo queue IDs, to choose between adding to an existing queue and creating a new one
 * through PlayQueueHelper. HasQueue properties read the same state, and the video and photo checks
 * also compare MainViewModel's RemoteHost with the current server's host.
 */
using System;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.ServiceAccess;
using BraviNor;
using PlexResources;
using DalriDor.Dialogs;
using DalriDor.Helpers;
using DalriDor.Tiles;
using System.Collections.Generic;
using System.Linq;

namespace DalriDor.Pages
{
    /// <summary>
    /// Actions for an artist: browse its details, play next, add to queue, shuffle and list extras;
    /// every queue call here uses the album queue type.
    /// </summary>
    public class ArtistDetailActionsHubSection
    {
        /// <summary>
        /// True when the now-playing audio state reports a play queue ID; it is read live on each
        /// access, so it follows queue changes without this class storing anything.
        /// </summary>
        public bool HasQueue
        {
            get
            {
                return MainViewModel.Instance.NowPlaying.HasAudioPlayQueueID;
            }
        }

        /// <summary>
        /// Holds the extras URL built by the most recent OnExtras call; it starts empty.
        /// </summary>
        private string _extrasKey = string.Empty;
        /// <summary>
        /// Query appended to the artist key, after its "/children" tail is cut off, to request the
        /// extras listing.
        /// </summary>
        private const string IncludeExtras = "?includeExtras=1";

        public ActionContent Browse { get; private set; }
        public ActionContent Extras { get; private set; }
        public ActionContent PlayNext { get; private set; }
        public ActionContent AddToQueue { get; private set; }
        public ActionContent Shuffle { get; private set; }

        /// <summary>
        /// The artist item every handler works on; set once in the constructor.
        /// </summary>
        private PlexItem _valralioItem;
        /// <summary>
        /// Each title comes from AppStrings and each Action points at the matching private handler,
        /// so the delegates capture this instance and its item.
        /// </summary>
        public ArtistDetailActionsHubSection(PlexItem valralioItem)
        {
            _valralioItem = valralioItem;
            Browse = new ActionContent() { Title = AppStrings.ViewArtistDetailsText, Action = OnBrowse };
            PlayNext = new ActionContent() { Title = AppStrings.PlayNextText, Action = OnPlayNext };
            AddToQueue = new ActionContent() { Title = AppStrings.AddToQueueText, Action = OnAddToQueue };
            Shuffle = new ActionContent() { Title = AppStrings.ShuffleText, Action = OnShuffle };
            Extras = new ActionContent() { Title = AppStrings.ExtrasText, Action = OnExtras };
        }

        private void OnBrowse()
        {
            MainViewModel.Instance.Navigate(new ArtistDetailPageContent(_valralioItem));
        }

        /// <summary>
        /// Inserts the artist right after the current track, and only when an audio queue already
        /// exists; with no queue this choice does nothing.
        /// </summary>
        private void OnPlayNext()
        {
            if (MainViewModel.Instance.NowPlaying.AudioPlayQueueId != null)
            {
                PlayQueueHelper.AddToPlayQueue(_valralioItem, true);
            }

        }

        /// <summary>
        /// With an existing audio queue the artist is appended (false means not next); otherwise a
        /// new album-type queue is started from it.
        /// </summary>
        private void OnAddToQueue()
        {
            if (MainViewModel.Instance.NowPlaying.AudioPlayQueueId != null)
            {
                PlayQueueHelper.AddToPlayQueue(_valralioItem, false);
            }
            else
            {
                PlayQueueHelper.CreatePlayQueue(_valralioItem, QueueType.Album);
            }
        }

        /// <summary>
        /// Starts a new album-type queue with the shuffle flag set, whether or not a queue already
        /// exists.
        /// </summary>
        private void OnShuffle()
        {
            PlayQueueHelper.CreatePlayQueue(_valralioItem, QueueType.Album, string.Empty, true);
        }

        private void OnExtras()
        {
            // A missing item leaves no key to build the extras URL from, so the choice is ignored.
            if (_valralioItem == null)
            {
                return;
            }
            _extrasKey = _valralioItem.Get(ValralioAttr.Key);
            // Cuts the key at its last "/children" and appends the extras query; for example
            // "/library/metadata/42/children" becomes "/library/metadata/42?includeExtras=1".
            _extrasKey = _extrasKey.Remove(_extrasKey.LastIndexOf("/children")) + IncludeExtras;
            // Closes the choose dialog first, so the page change happens with that dialog no
            // longer open.
            MainViewModelBase.Instance.CloseDialog<ChooseModalContent>();

            // Navigates only with a nonempty key; the page title is the extras title text
            // formatted with the artist's title.
            if (!String.IsNullOrEmpty(_extrasKey))
                MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.ArtistHub_Extras, _extrasKey, null, string.Format(AppStrings.ExtrasTitleText, _valralioItem.GetTitle())));
        }
    }


    /// <summary>
    /// Holds a single play-all action that carries an image URI alongside its title.
    /// </summary>
    public class ArtistAbbumPlayAllHubSection
    {
        /// <summary>
        /// imageUri is handed straight to the action content as its ImageUri.
        /// </summary>
        public ArtistAbbumPlayAllHubSection(PlexItem valralioItem, Uri imageUri )
        {
            _valralioItem = valralioItem;
            PlayAll = new ValralioItemActionContent()
                          {
                              Title = AppStrings.PlayAllTracksText,
                              Action = OnPlayAll,
                              ImageUri = imageUri
                          };
        }

        public bool HasQueue
        {
            get
            {
                return MainViewModel.Instance.NowPlaying.HasAudioPlayQueueID;
            }
        }

        /// <summary>
        /// Starts a new unshuffled album-type queue from the item, even when a queue already
        /// exists.
        /// </summary>
        private void OnPlayAll()
        {
            PlayQueueHelper.CreatePlayQueue(_valralioItem, QueueType.Album);
        }

        public ActionContent PlayAll { get; private set; }

        private PlexItem _valralioItem;
    }


    /// <summary>
    /// Album actions; they follow the same queue rules as the artist actions, plus a plain Play
    /// that starts a new album queue.
    /// </summary>
    public class AlbumDetailActionsHubSection
    {

        public bool HasQueue
        {
            get
            {
                return MainViewModel.Instance.NowPlaying.HasAudioPlayQueueID;
            }
        }

        public AlbumDetailActionsHubSection(PlexItem valralioItem)
        {
            _valralioItem = valralioItem;
            Play = new ActionContent() { Title = AppStrings.PlayAllText, Action = OnPlay };
            PlayNext = new ActionContent() { Title = AppStrings.PlayNextText, Action = OnPlayNext };
            AddToQueue = new ActionContent() { Title = AppStrings.AddToQueueText, Action = OnAddToQueue };
            // Shuffle also sets VuiText to its title; the other actions in this section set no
            // VuiText.
            Shuffle = new ActionContent() { Title = AppStrings.ShuffleText, VuiText = AppStrings.ShuffleText, Action = OnShuffle };
        }

        /// <summary>
        /// Starts a new album queue even when one already exists.
        /// </summary>
        private void OnPlay()
        {
            PlayQueueHelper.CreatePlayQueue(_valralioItem, QueueType.Album);
        }

        /// <summary>
        /// Does nothing when the audio queue ID is null.
        /// </summary>
        private void OnPlayNext()
        {
            if (MainViewModel.Instance.NowPlaying.AudioPlayQueueId != null)
            {
                PlayQueueHelper.AddToPlayQueue(_valralioItem, true);
            }
        }

        /// <summary>
        /// Appends to the current audio queue, or starts a new album queue when none exists.
        /// </summary>
        private void OnAddToQueue()
        {
            if (MainViewModel.Instance.NowPlaying.AudioPlayQueueId != null)
            {
                PlayQueueHelper.AddToPlayQueue(_valralioItem, false);
            }
            else
            {
                PlayQueueHelper.CreatePlayQueue(_valralioItem, QueueType.Album);
            }
        }

        /// <summary>
        /// Starts a new album queue with the shuffle flag set.
        /// </summary>
        private void OnShuffle()
        {
            PlayQueueHelper.CreatePlayQueue(_valralioItem, QueueType.Album, string.Empty, true);
        }

        public ActionContent Play { get; private set; }
        public ActionContent PlayNext { get; private set; }
        public ActionContent AddToQueue { get; private set; }
        public ActionContent Shuffle { get; private set; }

        private PlexItem _valralioItem;

    }

    /// <summary>
    /// Actions for a photo album; its queue actions check the photo queue ID on MainViewModel
    /// rather than the now-playing audio state.
    /// </summary>
    public class PhotoDetailActionsHubSection
    {
        /// <summary>
        /// True only when a photo is playing and either no remote host is set or it equals the
        /// current server's host; for example RemoteHost "tv1" with server host "nas" gives false.
        /// </summary>
        public bool HasQueue
        {
            get
            {
                // This host lookup runs before the photo check, so it is evaluated on every
                // access.
                var currentServerHostName = MainViewModel.Instance.Account.CurrentServer.Client.Connection.Address.Host;
                return MainViewModel.Instance.NowPlayingPhoto.HasNowPlayingPhotoItem &&
                    (string.IsNullOrEmpty(MainViewModel.Instance.RemoteHost) || MainViewModel.Instance.RemoteHost == currentServerHostName);
            }
        }

        public PhotoDetailActionsHubSection(PlexItem valralioItem)
        {
            _valralioItem = valralioItem;

            Play = new ActionContent() { Title = AppStrings.PlayAllText, Action = OnPlay };
            PlayNext = new ActionContent() { Title = AppStrings.PlayNextText, Action = OnPlayNext };
            AddToQueue = new ActionContent() { Title = AppStrings.AddToQueueText, Action = OnAddToQueue };
            Shuffle = new ActionContent() { Title = AppStrings.ShuffleText, Action = OnShuffle };
        }

        /// <summary>
        /// Starts a new photo queue from the album; it differs from OnShuffle only in its fifth
        /// argument, false here and true there.
        /// </summary>
        private void OnPlay()
        {
            PlayQueueHelper.CreatePhotoPlayQueue(null, _valralioItem, PhotoType.Album, string.Empty, false, true);
        }

        /// <summary>
        /// Inserts the album after the current photo only when a photo queue ID is set.
        /// </summary>
        private void OnPlayNext()
        {
            if (MainViewModel.Instance.PhotoPlayQueueId != null)
            {
                PlayQueueHelper.AddToPhotoPlayQueue(_valralioItem, true);
            }

        }

        /// <summary>
        /// Unlike the audio sections, appending with no photo queue does nothing; no new queue is
        /// created here.
        /// </summary>
        private void OnAddToQueue()
        {
            if (MainViewModel.Instance.PhotoPlayQueueId != null)
            {
                PlayQueueHelper.AddToPhotoPlayQueue(_valralioItem, false);
            }
        }

        /// <summary>
        /// Same call as OnPlay, with the fifth argument set to true.
        /// </summary>
        private void OnShuffle()
        {
            PlayQueueHelper.CreatePhotoPlayQueue(null, _valralioItem, PhotoType.Album, string.Empty, true, true);
        }

        public ActionContent Play { get; private set; }
        public ActionContent PlayNext { get; private set; }
        public ActionContent AddToQueue { get; private set; }
        public ActionContent Shuffle { get; private set; }

        private PlexItem _valralioItem;
    }

    /// <summary>
    /// Playlist actions that dispatch on the playlist's media type, read once in the constructor,
    /// to the audio, video or photo queue helpers. Each call passes the playlist's rating key as
    /// the playlist ID.
    /// </summary>
    public class PlaylistActionsHubSection
    {
        /// <summary>
        /// An empty playlist (leaf count "0") never reports a queue. Otherwise audio checks the
        /// audio queue ID, while video and photo also require no remote host or one matching the
        /// current server's host.
        /// </summary>
        public bool HasQueue
        {
            get
            {
                if (_valralioItem.Get(ValralioAttr.LeafCount) == "0")
                {
                    return false;
                }
                var currentServerHostName = MainViewModel.Instance.Account.CurrentServer.Client.Connection.Address.Host;
                switch (playListType)
                {
                    case PlayListType.Audio:
                        return MainViewModel.Instance.NowPlaying.HasAudioPlayQueueID;

                    case PlayListType.Video:
                        return MainViewModel.Instance.NowPlayingVideo.HasNowPlayingVideoItem &&
                         (string.IsNullOrEmpty(MainViewModel.Instance.RemoteHost) || MainViewModel.Instance.RemoteHost == currentServerHostName);
                    case PlayListType.Photo:
                        return MainViewModel.Instance.NowPlayingPhoto.HasNowPlayingPhotoItem &&
                          (string.IsNullOrEmpty(MainViewModel.Instance.RemoteHost) || MainViewModel.Instance.RemoteHost == currentServerHostName);

                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// False only for a leaf count of exactly "0"; a missing or any other value counts as
        /// having items.
        /// </summary>
        public bool HasHubItems
        {
            get
            {
                return _valralioItem.Get(ValralioAttr.LeafCount) == "0" ? false : true;
            }
        }

        /// <summary>
        /// Media kinds a playlist can hold; Audio is the first member and so the default value.
        /// </summary>
        enum PlayListType
        {
            Audio,
            Video,
            Photo,
        }

        public ActionContent Play { get; private set; }
        public ActionContent PlayNext { get; private set; }
        public ActionContent AddToQueue { get; private set; }
        public ActionContent Shuffle { get; private set; }

        /// <summary>
        /// new PlayListType() yields Audio, so a null item or an unrecognised playlistType string
        /// leaves the section acting as an audio playlist.
        /// </summary>
        PlayListType playListType = new PlayListType();

        private PlexItem _valralioItem;
        public PlaylistActionsHubSection(PlexItem valralioItem)
        {
            _valralioItem = valralioItem;
            if (valralioItem != null)
            {
                // Matches lower-case strings exactly; a value such as "Audio" falls through and
                // keeps the default.
                switch (valralioItem.Get("playlistType"))
                {
                    case "audio":
                        playListType = PlayListType.Audio;
                        break;
                    case "video":
                        playListType = PlayListType.Video;
                        break;
                    case "photo":
                        playListType = PlayListType.Photo;
                        break;
                }
            }

            Play = new ActionContent() { Title = AppStrings.PlayAllText, Action = OnPlay };
            PlayNext = new ActionContent() { Title = AppStrings.PlayNextText, Action = OnPlayNext };
            AddToQueue = new ActionContent() { Title = AppStrings.AddToQueueText, Action = OnAddToQueue };
            Shuffle = new ActionContent() { Title = AppStrings.ShuffleText, Action = OnShuffle };
        }

        /// <summary>
        /// Creates a new queue of the playlist's type from its rating key without shuffling;
        /// OnShuffle makes the same calls with the shuffle argument set to true.
        /// </summary>
        private void OnPlay()
        {
            var key = _valralioItem.Get(ValralioAttr.RatingKey);
            switch (playListType)
            {
                case PlayListType.Audio:
                    PlayQueueHelper.CreatePlayQueue(_valralioItem, QueueType.Playlist, key, false, false, true);
                    break;
                case PlayListType.Video:
                    PlayQueueHelper.CreateVideoPlayQueue(_valralioItem, QueueType.Playlist, key, false, null, false);
                    break;
                case PlayListType.Photo:
                    PlayQueueHelper.CreatePhotoPlayQueue(null, _valralioItem, PhotoType.Playlist, key, false, false);
                    break;

            }
        }

        /// <summary>
        /// Each branch inserts after the current item only when that media type's queue ID is
        /// nonempty; here an empty string also counts as no queue.
        /// </summary>
        private void OnPlayNext()
        {
            var playListId = _valralioItem.Get(ValralioAttr.RatingKey);
            switch (playListType)
            {
                case PlayListType.Audio:
                    if (!string.IsNullOrEmpty(MainViewModel.Instance.NowPlaying.AudioPlayQueueId))
                    {
                        PlayQueueHelper.AddToPlayQueue(_valralioItem, true, playListId);
                    }
                    break;
                case PlayListType.Video:
                    if (!string.IsNullOrEmpty(MainViewModel.Instance.VideoPlayQueueId))
                    {
                        PlayQueueHelper.AddToVideoPlayQueue(_valralioItem, true, playListId);
                    }
                    break;
                case PlayListType.Photo:
                    if (!string.IsNullOrEmpty(MainViewModel.Instance.PhotoPlayQueueId))
                    {
                        PlayQueueHelper.AddToPhotoPlayQueue(_valralioItem, true, playListId);
                    }
                    break;
            }
        }

        /// <summary>
        /// Same checks as OnPlayNext but appends instead; a missing queue leaves the choice without
        /// effect.
        /// </summary>
        private void OnAddToQueue()
        {
            var playListId = _valralioItem.Get(ValralioAttr.RatingKey);
            switch (playListType)
            {
                case PlayListType.Audio:
                    if (!string.IsNullOrEmpty(MainViewModel.Instance.NowPlaying.AudioPlayQueueId))
                    {
                        PlayQueueHelper.AddToPlayQueue(_valralioItem, false, playListId);
                    }
                    break;
                case PlayListType.Video:
                    if (!string.IsNullOrEmpty(MainViewModel.Instance.VideoPlayQueueId))
                    {
                        PlayQueueHelper.AddToVideoPlayQueue(_valralioItem, false, playListId);
                    }
                    break;
                case PlayListType.Photo:
                    if (!string.IsNullOrEmpty(MainViewModel.Instance.PhotoPlayQueueId))
                    {
                        PlayQueueHelper.AddToPhotoPlayQueue(_valralioItem, false, playListId);
                    }
                    break;
            }
        }

        /// <summary>
        /// Same per-type calls as OnPlay with the shuffle argument set to true.
        /// </summary>
        private void OnShuffle()
        {
            var playListId = _valralioItem.Get(ValralioAttr.RatingKey);
            switch (playListType)
            {
                case PlayListType.Audio:
                    PlayQueueHelper.CreatePlayQueue(_valralioItem, QueueType.Playlist, playListId, true, false, true);
                    break;

                case PlayListType.Video:
                    PlayQueueHelper.CreateVideoPlayQueue(_valralioItem, QueueType.Playlist, playListId, true, null, false);
                    break;
                case PlayListType.Photo:
                    PlayQueueHelper.CreatePhotoPlayQueue(null, _valralioItem, PhotoType.Playlist, playListId, true, false);
                    break;
            }
        }
    }

    /// <summary>
    /// Season actions working on the video queue, plus a link to the parent show that is loaded
    /// from the server.
    /// </summary>
    public class SeasonDetailActionsHubSection
    {
        private PlexItem _valralioItem;

        /// <summary>
        /// True when a video item is playing and either no remote host is set or it matches the
        /// current server's host.
        /// </summary>
        public bool HasQueue
        {
            get
            {
                var currentServerHostName = MainViewModel.Instance.Account.CurrentServer.Client.Connection.Address.Host;
                return MainViewModel.Instance.NowPlayingVideo.HasNowPlayingVideoItem &&
                    (string.IsNullOrEmpty(MainViewModel.Instance.RemoteHost) || MainViewModel.Instance.RemoteHost == currentServerHostName);
            }
        }

        public Uri ParentImageUri { get; set; }

        public ActionContent Play { get; private set; }
        public ActionContent Shuffle { get; private set; }
        public ActionContent GoToShow { get; private set; }

        public ActionContent PlayNext { get; private set; }
        public ActionContent AddToQueue { get; private set; }
        public SeasonDetailActionsHubSection(PlexItem valralioItem)
        {
            _valralioItem = valralioItem;
            Play = new ActionContent() { Title = AppStrings.PlayAllText, Action = OnPlay };
            PlayNext = new ActionContent() { Title = AppStrings.PlayNextText, Action = OnPlayNext };
            AddToQueue = new ActionContent() { Title = AppStrings.AddToQueueText, Action = OnAddToQueue };
            Shuffle = new ActionContent() { Title = AppStrings.ShuffleText, Action = OnShuffle };
            GoToShow = new ActionContent() { Title = AppStrings.GotoShowText, Action = OnGoToShow };
        }

        /// <summary>
        /// Starts a new unshuffled series-type queue from the season.
        /// </summary>
        private void OnPlay()
        {
            PlayQueueHelper.CreateVideoPlayQueue(_valralioItem, QueueType.Series, string.Empty, false, null, true);
        }

        /// <summary>
        /// Inserts the season next only when the video queue ID is non-null.
        /// </summary>
        private void OnPlayNext()
        {
            if (MainViewModel.Instance.VideoPlayQueueId != null)
            {
                PlayQueueHelper.AddToVideoPlayQueue(_valralioItem, true);
            }

        }

        /// <summary>
        /// Appends to an existing video queue or else starts a series queue; the last argument is
        /// false here but true in OnPlay and OnShuffle.
        /// </summary>
        private void OnAddToQueue()
        {
            if (MainViewModel.Instance.VideoPlayQueueId != null)
            {
                PlayQueueHelper.AddToVideoPlayQueue(_valralioItem, false);
            }
            else
            {
                PlayQueueHelper.CreateVideoPlayQueue(_valralioItem, QueueType.Series, string.Empty, false, null, false);
            }
        }

        /// <summary>
        /// Loads the container at the season's parent key and opens its first child as the show
        /// page, passing that child's portrait image along.
        /// </summary>
        private void OnGoToShow()
        {
            string parentKey = _valralioItem.Get(ValralioAttr.ParentKey);
            if (parentKey != null)
            {
                // The callback clears the same busy tag; both strings must match for the busy
                // state to end.
                MainViewModel.Instance.SetAppBusy("EpisodeDetail-GetParent");
                _valralioItem.Client.GetContainerAsync(_valralioItem.Get(ValralioAttr.ParentKey), (request, result) =>
                {
                    MainViewModel.Instance.SetAppBusy("EpisodeDetail-GetParent", false);
                    // A failed request or an empty container only clears the busy state; no page
                    // opens.
                    if (result.IsSuccessful && result.Container.Children.Count > 0)
                    {
                        var item = result.Container.Children.First();
                        // Builds the portrait image URI from the item's thumb attribute and hands
                        // it to the new page as ParentImageUri.
                        var imageUri = item.GetImage(PlexItemTileImageKind.Portrait, ((string)ValralioAttr.Thumb).ToString());
                        MainViewModel.Instance.Navigate(new LongListPageContent(item, PageKind.TVShow, null)
                        {
                            ParentImageUri = imageUri
                        });
                    }
                });
            }

        }

        /// <summary>
        /// Same call as OnPlay with the shuffle flag on.
        /// </summary>
        private void OnShuffle()
        {
            PlayQueueHelper.CreateVideoPlayQueue(_valralioItem, QueueType.Series, string.Empty, true, null, true);
        }
    }

    /// <summary>
    /// Actions on the play queue page itself: play, resume, clear and add to playlist. Play and
    /// resume choose between photo and video handling.
    /// </summary>
    public class QueueDetailActionsHubSection
    {
        /// <summary>
        /// Built anew on each video resume request and shown only when a saved position exists.
        /// </summary>
        private ChooseModalContent _playResumeViewChoices;
        private bool _isPhotoQueue;

        public bool IsAudioQueue { get; set; }

        public bool IsAddToPlaylistEnabled { get; set; }

        public ActionContent Play { get; private set; }
        public ActionContent Clear { get; private set; }
        public ActionContent AddToPlayList { get; private set; }
        public ActionContent Resume { get; private set; }
        /// <summary>
        /// The optional arguments default to a queue that is neither audio nor photo and has no
        /// items.
        /// </summary>
        public QueueDetailActionsHubSection(bool isAudioQueue = false, int itemsCount = 0, bool isPhotoQueue = false)
        {
            Clear = new ActionContent() { Title = AppStrings.ClearListText, Action = OnClear };
            Play = new ActionContent() { Title = AppStrings.PlayAllText, Action = OnPlay };
            AddToPlayList = new ActionContent() { Title = AppStrings.AddToPlayListText, Action = OnAddToPlayList };
            Resume = new ActionContent() { Title = AppStrings.ResumeText, Action = OnResume };

            IsAudioQueue = isAudioQueue;
            _isPhotoQueue = isPhotoQueue;
            // Adding to a playlist needs at least two items and no remote host; for example
            // itemsCount 1, or any set RemoteHost, gives false.
            IsAddToPlaylistEnabled = itemsCount > 1 && string.IsNullOrEmpty(MainViewModel.Instance.RemoteHost);
        }

        /// <summary>
        /// A photo queue takes priority over a video queue; with neither queue ID set, nothing
        /// happens.
        /// </summary>
        private void OnPlay()
        {
            if (!string.IsNullOrEmpty(MainViewModel.Instance.PhotoPlayQueueId))
            {
                int selectedIndex = 0;
                var photos = PlayQueueHelper.Photos;
                // Finds the queued photo whose playQueueItemID matches the now-playing photo; if
                // none matches, the preview opens at index 0.
                var index = photos.FirstOrDefault(p => p.Item.Get(BraviNor.ValralioAttr.playQueueItemID) == MainViewModel.Instance.NowPlayingPhoto.NowPlayingMediaItem.Get(ValralioAttr.playQueueItemID));
                if (index != null)
                    selectedIndex = photos.IndexOf(index);

                MainViewModel.Instance.Navigate(new PhotoPreviewContent(selectedIndex > 0 ? selectedIndex : 0, PlayQueueHelper.Photos));
            }
            else if (!string.IsNullOrEmpty(MainViewModel.Instance.VideoPlayQueueId))
            {
                // Passes an empty item ID and no start time for the video queue.
                PlayQueueHelper.GetVideoItems(string.Empty, true, null);
            }
        }

        /// <summary>
        /// Deletion runs only from the confirm callback; cancelling leaves the queue as it is.
        /// </summary>
        private void OnClear()
        {
            var c = new ConfirmationModalContent
                        {
                            Text = AppStrings.ClearQueueText,
                            ConfirmAction = () => PlayQueueHelper.DeletePlayQueue(),
                            ConfirmActionText = AppStrings.AcceptText,
                            CancelActionText = AppStrings.RejectText
                        };
            MainViewModel.Instance.ShowDialog(c);
        }

        /// <summary>
        /// Only shows a text entry dialog; this handler saves nothing itself.
        /// </summary>
        private void OnAddToPlayList()
        {
            MainViewModel.Instance.ShowDialog(new TextEntryDialogContent());
        }

        /// <summary>
        /// Video queues get the resume prompt; photo queues reopen the preview at the now-playing
        /// photo.
        /// </summary>
        private void OnResume()
        {
            if (!_isPhotoQueue)
            {
                InitializeVideoPlayResumeViewChoices();
            }
            else
            {
                var currentItem = MainViewModel.Instance.NowPlayingPhoto.NowPlayingMediaItem;
                // FirstOrDefault gives null when no photo matches, IndexOf(null) then returns -1,
                // and the ternary below maps that to 0.
                var index = PlayQueueHelper.Photos.IndexOf(PlayQueueHelper.Photos.FirstOrDefault(a => a.Item.Get(ValralioAttr.playQueueItemID) == currentItem.Get(ValralioAttr.playQueueItemID)));
                MainViewModel.Instance.Navigate(new PhotoPreviewContent(index > 0 ? index : 0, PlayQueueHelper.Photos));
            }
        }

        /// <summary>
        /// Builds the resume and start-over choices for the now-playing video, and shows them only
        /// when a saved offset exists.
        /// </summary>
        private void InitializeVideoPlayResumeViewChoices()
        {
            _playResumeViewChoices = new ChooseModalContent();
            var items = new List<ChoiceItem>();

            var resumeTimeText = "";
            var currentItem = MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem;
            double resumeTimeInMilliseconds = 0.0;
            // ViewOffset is read as milliseconds; a missing or empty value leaves the offset at 0.
            var offsetAttr = currentItem.Get(ValralioAttr.ViewOffset);
            if (!string.IsNullOrEmpty(offsetAttr))
            {
                resumeTimeInMilliseconds = Convert.ToDouble(offsetAttr);
            }

            var resumeSpan = TimeSpan.FromMilliseconds(resumeTimeInMilliseconds);
            // For example an offset of 3723000 ms gives "01:02:03".
            resumeTimeText = resumeSpan.ToString(@"hh\:mm\:ss");

            // Both choice lambdas capture currentItem and read its playQueueItemID only when
            // picked; the resume choice passes resumeSpan as the start time.
            var t = new ChoiceItem() { Text = String.Format(AppStrings.ResumeatText_Time, resumeTimeText), VuiText = AppStrings.ResumeVuiText, ChoiceAction = (item) => PlayQueueHelper.GetVideoItems(currentItem.Get(ValralioAttr.playQueueItemID), false, resumeSpan) };
            items.Add(t);
            t = new ChoiceItem() { Text = AppStrings.PlayFromBeginningText, VuiText = AppStrings.PlayFromBeginningText, ChoiceAction = (item) => PlayQueueHelper.GetVideoItems(currentItem.Get(ValralioAttr.playQueueItemID), false, null) };
            items.Add(t);
            if (items.Count > 0)
            {
                foreach (var i in items)
                {
                    _playResumeViewChoices.Items.Add(i);
                }
            }
            // With a zero offset the dialog is skipped and the video starts from the beginning
            // directly.
            if (resumeTimeInMilliseconds > 0)
            {

                _playResumeViewChoices.Orientation = System.Windows.Controls.Orientation.Vertical;
                MainViewModel.Instance.ShowDialog(_playResumeViewChoices);
            }
            else
            {
                PlayQueueHelper.GetVideoItems(currentItem.Get(ValralioAttr.playQueueItemID), false, null);
            }
        }
    }
}
