using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IdentityMine.Xbox.Presentation.Storage;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.ServiceAccess;
using BraviNor;
using PlexResources;
using DalriDor.Core;
using DalriDor.Pages;
using DalriDor.Tiles;

namespace DalriDor.Helpers
{
    public static class PlayQueueHelper
    {
        /// <summary>
        /// Tile list for the current photo queue, handed to PhotoPreviewContent. CreatePhotoQueue
        /// sets it to null before its request and assigns a new collection on success, and
        /// SetPhotosFromUrl also assigns a new one. GetPhotoItems and the app-launch restore refill
        /// it in place with Clear and Add.
        /// </summary>
        public static ObservableCollection<PhotoItemTileContent> Photos;

        /// <summary>
        /// Returns playQueueClient when it is set, otherwise the client of the account's current
        /// server. That fallback is read again on every call, so a server change is picked up. The
        /// fetch, refresh and shuffle methods go through this property, while the create methods
        /// use the item's own client.
        /// </summary>
        public static PlexClient PlayQueueClient
        {
            get
            {
                if (playQueueClient == null)
                    return MainViewModel.Instance.Account.CurrentServer.Client;
                else
                    return playQueueClient;
            }
        }

        /// <summary>
        /// Every successful create callback resets this to null, so later queue reads fall back to
        /// the current server's client. Because the field is public, it can be set from outside
        /// this class.
        /// </summary>
        public static PlexClient playQueueClient = null;
        /// <summary>
        /// Shared by GetVideoItems, UpdateVideoItems and GetPhotoItems, so only one of those reads
        /// is in flight at a time. Each sets it before sending and clears it first thing in its
        /// callback.
        /// </summary>
        private static bool isFetchingQueue = false;
        /// <summary>
        /// Guards CreateAudioQueue only; a call made while its request is pending returns without
        /// doing anything.
        /// </summary>
        private static bool isCreatingQueue = false;
        #region MusicPlayQueue
        /// <summary>
        /// Entry point for starting an audio queue. When a queue is active and the confirmation
        /// flag is set, the queue is built only from the dialog's ConfirmAction; otherwise it is
        /// built at once.
        /// </summary>
        public static void CreatePlayQueue(PlexItem item, QueueType queueType, string playListId = "", bool shuffle = false, bool isValralioMix = false, bool playFromBegining = false)
        {
            if (MainViewModel.Instance.hasActivePlayQueue && MainViewModel.Instance.ShowQueueDeleteConfirmation)
            {
                ConfirmationModalContent confirmationDialog = new ConfirmationModalContent
                {
                    Text = AppStrings.ClearQueueConfirmationText,
                    ConfirmAction = () =>
                    {
                        CreateAudioQueue(item, queueType, playListId, shuffle, isValralioMix, playFromBegining);
                        MainViewModel.Instance.CloseAnyDialogs();
                        // Once the user confirms, later creates skip the prompt until one of the
                        // Add methods sets the flag again.
                        MainViewModel.Instance.ShowQueueDeleteConfirmation = false;
                    },
                    ConfirmActionText = AppStrings.AcceptText,
                    CancelActionText = AppStrings.RejectText
                };
                MainViewModel.Instance.ShowDialog(confirmationDialog);
            }
            else
            {
                // No active queue, or the prompt is turned off, so the request goes out directly.
                CreateAudioQueue(item, queueType, playListId, shuffle, isValralioMix, playFromBegining);
            }
        }

        /// <summary>
        /// Builds the audio queue request from the queue type, sends it with the item's client and,
        /// on success, makes it the only active queue and opens the now-playing page.
        /// isCreatingQueue is cleared on the mix early return and at the end of the callback,
        /// whatever the result.
        /// </summary>
        static void CreateAudioQueue(PlexItem item, QueueType queueType, string playListId, bool shuffle, bool isValralioMix, bool playFromBegining)
        {
            if (isCreatingQueue)
                return;

            isCreatingQueue = true;

            // Busy state is switched on with the same label that switches it off in the callback
            // and in the mix early return.
            MainViewModel.Instance.SetAppBusy("Creating audio queue", true);

            var parentKey = item.GetAbsolute("parentKey");
            QueryStringBuilder queueParameters = new QueryStringBuilder();
            // Shuffle stays available for track, playlist and mix queues. Only an album queue
            // turns it off, and the value is stored only once the request succeeds.
            var isShuffleEnabled = true;
            var librarySectionUuid = item.LibrarySectionUuid;
            var selectedKey = item.Address;
            // Tracks queue the item's whole container as a directory URI, while Album queues the
            // single metadata item by its ratingKey. Other types set no uri here.
            if (queueType == QueueType.Tracks)
            {
                var libraryAddress = item.ContainerAddress;
                queueParameters["uri"] = GetLibraryUri(librarySectionUuid, libraryAddress);
            }
            else if (queueType == QueueType.Album)
            {
                queueParameters["uri"] = GetLibraryUriForAlbum(librarySectionUuid, item.Get("ratingKey"));
                isShuffleEnabled = false;
            }

            queueParameters["type"] = "audio";
            // The shuffle request is sent as "1" or "0".
            queueParameters["shuffle"] = shuffle ? "1" : "0";

            // For tracks or a playlist, either the mix URI replaces any uri set above, or the
            // selected item's address is sent as key so the queue starts at it.
            if (queueType == QueueType.Tracks || queueType == QueueType.Playlist)
            {
                if (isValralioMix)
                {
                    // The mix URI is built from the key of the first related item. Without one
                    // there is nothing to queue, so the busy state and the creation flag are reset
                    // before returning; otherwise every later create would be blocked.
                    if (item != null && item.Related.FirstOrDefault() != null)
                    {
                        queueParameters["uri"] = GetValralioMixUri(librarySectionUuid,item.Related.FirstOrDefault().Get("key"));
                    }
                    else
                    {
                        MainViewModel.Instance.SetAppBusy("Creating audio queue", false);
                        isCreatingQueue = false;
                        return;
                    }
                }
                else
                {
                    queueParameters["key"] = selectedKey;
                }
            }
            
            // Playlist queues also carry the playlist id; this method sets no uri for a playlist.
            if(queueType == QueueType.Playlist)
            {
                queueParameters["playlistID"] = playListId;
            }
            
            // The builder's string form is appended directly after the queue path.
            string queueUrl = string.Format("/playQueues/{0}", queueParameters);
            
            var headers = new Dictionary<String, String>();
            // The client comes from the item rather than from PlayQueueClient, and its access
            // token is sent as a header with the request.
            PlexClient client = PlexClient.FromItem(item);
            headers.Add("X-Valralio-Token", client.Connection.AccessToken);
            client.GetContainerAsync(queueUrl, headers,(IRequestBase req, ValralioMediaServerResult res) =>
            {
                MainViewModel.Instance.SetAppBusy("Creating audio queue", false);
                // Success needs a container holding at least one item; an empty queue is handled
                // as a failure.
                if (res.IsSuccessful && res.Container != null && res.Container.Children.Count > 0)
                {
                    playQueueClient = null;
                    MainViewModel.Instance.NowPlaying.IsShuffleEnabled = isShuffleEnabled;
                    // AddToPlayQueue, ShufflePlayQueue, RefreshAudioQueue and CreatePlaylist later
                    // use this id and version. Setting RemoteHost to null marks the queue as
                    // local, so DeletePlayQueue will call the server for it.
                    MainViewModel.Instance.NowPlaying.AudioPlayQueueId = res.Container.Get("playQueueID");
                    MainViewModel.Instance.NowPlaying.AudioPlayQueueVersion = res.Container.Get("playQueueVersion");
                    MainViewModel.Instance.RemoteHost = null;

                    // Only one media kind keeps a queue: any video or photo queue is cleared on
                    // its player, and its id and version are dropped.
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
                    // Album queues and playFromBegining load the tracks with no selected
                    // ratingKey. Otherwise the item's ratingKey is passed so playback starts at
                    // that track.
                    if (queueType == QueueType.Album || playFromBegining)
                    {
                        MainViewModel.Instance.NowPlaying.GetNowPlayingTracks(client, "", "", true, MainViewModel.Instance.NowPlaying.AudioPlayQueueId, false, false, true);
                    }
                    else
                    {
                        MainViewModel.Instance.NowPlaying.GetNowPlayingTracks(client, "", item.Get("ratingKey"), true, MainViewModel.Instance.NowPlaying.AudioPlayQueueId, false, false, true);

                    }
                    MainViewModel.Instance.NavigateToNowPlayingPage(false);
                    // IsShuffled is reset after navigating, whatever shuffle flag the request
                    // carried.
                    MainViewModel.Instance.NowPlaying.IsShuffled = false;
                }
                else if(isValralioMix)
                {
                    MainViewModel.Instance.Toaster.Toast(AppStrings.ValralioMixErrorText);
                }
                isCreatingQueue = false;
            });
        }

        /// <summary>
        /// Same form as GetLibraryUri: the key is escaped as one segment and placed after
        /// /directory/.
        /// </summary>
        private static string GetValralioMixUri(string libraryUuid, string key)
        {
            return String.Format("library://{0}/directory/{1}", libraryUuid, Uri.EscapeDataString(key));
        }

        #endregion MusicPlayQueue

        #region VideoPlayQueue

        /// <summary>
        /// Video counterpart of CreatePlayQueue. Here any open dialog is closed before the
        /// confirmation is shown, not after the user confirms.
        /// </summary>
        public static void CreateVideoPlayQueue(PlexItem item, QueueType queueType, string playListId = "", bool shuffle = false, VideoMetaData videoMetaData = null, bool playSeason = false)
        {
            if (MainViewModel.Instance.hasActivePlayQueue && MainViewModel.Instance.ShowQueueDeleteConfirmation)
            {
                ConfirmationModalContent confirmationDialog = new ConfirmationModalContent
                {
                    Text = AppStrings.ClearQueueConfirmationText,
                    ConfirmAction = () =>
                    {
                        CreateVideoQueue(item, queueType, playListId, shuffle, videoMetaData, playSeason);
                        MainViewModel.Instance.ShowQueueDeleteConfirmation = false;
                    },
                    ConfirmActionText = AppStrings.AcceptText,
                    CancelActionText = AppStrings.RejectText
                };
                MainViewModel.Instance.CloseAnyDialogs();
                MainViewModel.Instance.ShowDialog(confirmationDialog);
            }
            else
            {
                CreateVideoQueue(item, queueType, playListId, shuffle, videoMetaData, playSeason);
            }
        }

        /// <summary>
        /// Builds the video queue request and sends it with item.Client and that client's token. On
        /// success it stores the queue, clears any audio and photo queues and opens the video
        /// player on the returned items.
        /// </summary>
        static void CreateVideoQueue(PlexItem item, QueueType queueType, string playListId, bool shuffle, VideoMetaData videoMetaData, bool playSeason=false)
        {
            MainViewModel.Instance.SetAppBusy("Creating video queue", true);

            QueryStringBuilder queueParameters = new QueryStringBuilder();
            // The library uuid is read from the container properties, not from
            // item.LibrarySectionUuid as on the audio path.
            var librarySectionUuid = item.ContainerProperties.Get("librarySectionUUID");
            var selectedKey = item.Address;
            var videoItemKey = item.Get("ratingKey");

            queueParameters["type"] = "video";
            queueParameters["shuffle"] = shuffle ? "1" : "0";

            // Playlist queues send the playlist id plus the item's address as key. Movies queue
            // the single item by ratingKey. Series queue a directory: the item's container, or the
            // item's own address when playSeason is set. Any other type sends only type and
            // shuffle.
            if (queueType == QueueType.Playlist)
            {
                queueParameters["playlistID"] = playListId;
                queueParameters["key"] = selectedKey;
                
            }
            else if(queueType == QueueType.Movies)
            {
                queueParameters["uri"] = GetLibraryUriForAlbum(librarySectionUuid, videoItemKey);
            }
            else if (queueType == QueueType.Series)
            {
                var libraryAddress = item.ContainerAddress;
                if(playSeason)
                {
                    libraryAddress = selectedKey;
                }
                queueParameters["uri"] = GetLibraryUri(librarySectionUuid, libraryAddress);
            }
            string queueUrl = string.Format("/playQueues/{0}", queueParameters);

            var headers = new Dictionary<String, String>();
            headers.Add("X-Valralio-Token", item.Client.Connection.AccessToken);

            item.Client.GetContainerAsync(queueUrl, headers, (IRequestBase req, ValralioMediaServerResult res) =>
            {
                MainViewModel.Instance.SetAppBusy("Creating video queue", false);
                
                // Same success rule as the audio path: the container must hold at least one item.
                if (res.IsSuccessful && res.Container != null && res.Container.Children.Count > 0)
                {
                    // The next queue reads go back to the current server's client.
                    playQueueClient = null;
                    MainViewModel.Instance.VideoPlayQueueId = res.Container.Get("playQueueID");
                    MainViewModel.Instance.VideoPlayQueueVersion = res.Container.Get("playQueueVersion");
                    MainViewModel.Instance.RemoteHost = null;

                    // An audio queue is cleared so the video queue is the only one active; a photo
                    // queue is cleared the same way below.
                    if (MainViewModel.Instance.NowPlaying.AudioPlayQueueId != null)
                    {
                        MainViewModel.Instance.NowPlaying.ClearNowPlaying();
                        MainViewModel.Instance.NowPlaying.AudioPlayQueueId = null;
                        MainViewModel.Instance.NowPlaying.AudioPlayQueueVersion = null;
                    }

                    if (MainViewModel.Instance.PhotoPlayQueueId != null)
                    {
                        MainViewModel.Instance.NowPlayingPhoto.ClearNowPlaying(false);
                        MainViewModel.Instance.PhotoPlayQueueId = null;
                        MainViewModel.Instance.PhotoPlayQueueVersion = null;
                    }

                    // Movies with metadata open the player with its title, long title, background
                    // and LastPosition. Movies without metadata fall through to the start-at-zero
                    // branch.
                    if (queueType == QueueType.Movies && videoMetaData != null)
                    {
                        MainViewModel.Instance.Navigate(new PlexVideoPlayerContent(res.Container.Children, 0, "")
                        {
                            Title = videoMetaData.Title,
                            LongTitle = videoMetaData.LongTitle,
                            BackgroundImageUri = videoMetaData.BackgroundImageUri,
                            LastPosition = videoMetaData.LastPosition
                        });
                    }
                    else if (queueType == QueueType.Playlist)
                    {
                        // A playlist opens at the entry whose ratingKey equals the selected
                        // item's. On no match FirstOrDefault gives null and IndexOf gives -1,
                        // which the ternary clamps to 0. Example: a match at index 3 starts at 3,
                        // and a miss starts at 0.
                        int currentPosition = 0;
                        if (res.Container.Children.Count > 0)
                        {
                            currentPosition = res.Container.Children.IndexOf(res.Container.Children.FirstOrDefault(a => a.Get("ratingKey") == videoItemKey));
                        }
                        MainViewModel.Instance.Navigate(new PlexVideoPlayerContent(res.Container.Children, currentPosition > 0 ? currentPosition : 0,""));
                    }
                    else
                    {
                        MainViewModel.Instance.Navigate(new PlexVideoPlayerContent(res.Container.Children, 0,""));
                    }

                }
            });
        }

        #endregion VideoPlayQueue

        #region PhotoPlayQueue

        /// <summary>
        /// Photo entry point. selectedItem may be null, in which case CreatePhotoQueue builds a
        /// tile for item.
        /// </summary>
        public static void CreatePhotoPlayQueue(PhotoItemTileContent selectedItem, PlexItem item, PhotoType photoType, string playListId = "", bool shuffle = false, bool isPlayAll = false)
        {
            if (MainViewModel.Instance.hasActivePlayQueue && MainViewModel.Instance.ShowQueueDeleteConfirmation)
            {
                ConfirmationModalContent confirmationDialog = new ConfirmationModalContent
                {
                    Text = AppStrings.ClearQueueConfirmationText,
                    ConfirmAction = () =>
                    {
                        CreatePhotoQueue(selectedItem, item, photoType, playListId, shuffle, isPlayAll);
                        MainViewModel.Instance.ShowQueueDeleteConfirmation = false;
                    },
                    ConfirmActionText = AppStrings.AcceptText,
                    CancelActionText = AppStrings.RejectText
                };
                MainViewModel.Instance.CloseAnyDialogs();
                MainViewModel.Instance.ShowDialog(confirmationDialog);
            }
            else
            {
                CreatePhotoQueue(selectedItem, item, photoType, playListId, shuffle, isPlayAll);
            }
        }

        /// <summary>
        /// Builds and sends the photo queue request. On success it makes a tile for each returned
        /// item in Photos and opens the preview at the selected photo.
        /// </summary>
        static void CreatePhotoQueue(PhotoItemTileContent selectedItem, PlexItem item, PhotoType photoType, string playListId, bool shuffle, bool isPlayAll = false)
        {
            MainViewModel.Instance.SetAppBusy("Creating photo queue", true);
            // This is set before the request is sent, so it changes even if the request fails.
            MainViewModel.Instance.NowPlayingPhoto.NowPlayingMediaItem = item;
            QueryStringBuilder queueParameters = new QueryStringBuilder();

            queueParameters["type"] = "photo";
            queueParameters["shuffle"] = shuffle ? "1" : "0";
            var librarySectionUuid = item.ContainerProperties.Get("librarySectionUUID");
            // A missing library uuid is replaced by the literal "xyz", so the URI is never built
            // with an empty library segment.
            if(String.IsNullOrEmpty(librarySectionUuid))
            {
                librarySectionUuid = "xyz";
            }
            // Album play-all uses the photo form (the escaped key plus "/all", unless the key has
            // a query), and a plain album uses the directory of its key. An image or library
            // queues the item's container, and a playlist sets no uri.
            if (photoType == PhotoType.Album && isPlayAll == true)
            {
                queueParameters["uri"] = GetLibraryUriForPhoto(librarySectionUuid, item.Get("key")); 
            }
            else if (photoType == PhotoType.Album)
            {
                queueParameters["uri"] = GetLibraryUri(librarySectionUuid, item.Get("key")); 
            }
            else if (photoType == PhotoType.Image || photoType == PhotoType.Library)
            {
                queueParameters["uri"] = GetLibraryUri(librarySectionUuid, item.ContainerAddress);
            }

            // Image, library and playlist queues also send the item's key.
            if (photoType == PhotoType.Image || photoType == PhotoType.Library || photoType == PhotoType.Playlist)
            {
                 queueParameters["key"] = item.Get("key");
            }
            
            if(photoType == PhotoType.Playlist)
            {
                queueParameters["playlistID"] = playListId;
            }

            string queueUrl = string.Format("/playQueues/{0}", queueParameters);
            var headers = new Dictionary<String, String>();
            // The tile is needed only for its ratingKey, which the callback uses to find the
            // starting photo.
            if(selectedItem == null)
            {
                selectedItem = GetPhotoItemTileContent(item, PlexItemTileImageKind.MediumRectangle, "thumb");
            }
            
            headers.Add("X-Valralio-Token", item.Client.Connection.AccessToken);
            // Photos is cleared before sending. While this request is pending, GetPhotoItems skips
            // refilling, and the list stays null if the request fails.
            Photos = null;
            item.Client.GetContainerAsync(queueUrl, headers, (IRequestBase req, ValralioMediaServerResult res) =>
            {
                MainViewModel.Instance.SetAppBusy("Creating photo queue",false);
                
                if (res.IsSuccessful && res.Container != null && res.Container.Children.Count > 0)
                {
                    playQueueClient = null;
                    // Video and audio queues are cleared. Only their ids are dropped here; the
                    // version fields are left as they are.
                    if (MainViewModel.Instance.VideoPlayQueueId != null)
                    {
                        MainViewModel.Instance.NowPlayingVideo.ClearNowPlaying(true);
                        MainViewModel.Instance.VideoPlayQueueId = null;
                    }
                    if (MainViewModel.Instance.NowPlaying.AudioPlayQueueId != null)
                    {
                        MainViewModel.Instance.NowPlaying.ClearNowPlaying();
                        MainViewModel.Instance.NowPlaying.AudioPlayQueueId = null;
                    }

                    MainViewModel.Instance.PhotoPlayQueueId = res.Container.Get("playQueueID");
                    MainViewModel.Instance.PhotoPlayQueueVersion = res.Container.Get("playQueueVersion");
                    MainViewModel.Instance.RemoteHost = null;
                    // A new collection is assigned rather than the old one cleared.
                    Photos = new ObservableCollection<PhotoItemTileContent>();
                    res.Container.Children.ForEach(photoItem =>
                    {
                        var photoTileItem = GetPhotoItemTileContent(photoItem, PlexItemTileImageKind.MediumRectangle, "thumb");
                        Photos.Add(photoTileItem);
                    });
                    // The starting photo is found by ratingKey. If none matches, FirstOrDefault
                    // returns null, IndexOf returns -1, and that value is passed to the preview as
                    // it is.
                    var indexOfSelectedItem = Photos.IndexOf(Photos.FirstOrDefault(a => a.Item.Get("ratingKey") == selectedItem.Item.Get("ratingKey")));
                    MainViewModel.Instance.Navigate(new PhotoPreviewContent(indexOfSelectedItem, Photos));
                }

            });
        }

        /// <summary>
        /// Wraps one item in a tile with the watched flag on and an image of the given kind. A
        /// non-empty imageAttribute such as "thumb" chooses the image attribute; otherwise the
        /// tile's poster attribute is used.
        /// </summary>
        public static PhotoItemTileContent GetPhotoItemTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null)
        {
            PhotoItemTileContent _tileItem = null;
            _tileItem = new PhotoItemTileContent(listItem);
            _tileItem.WatchedUnwatchedFlagEnabledonTiles = true;
            _tileItem.ImageUri = _tileItem.GetImage(imageKind, !String.IsNullOrEmpty(imageAttribute) ? imageAttribute : _tileItem.GetPosterImageAttribute(), false);

            // Single photo items get an empty title.
            if(listItem.Type == PlexItemType.PhotoItem)
            {
                _tileItem.Title = String.Empty;
            }
            return _tileItem;
        }

        /// <summary>
        /// Adds the item, or a playlist when playlistId is given, to the current photo queue with a
        /// PUT, placed next when isNext is set. The queue id is read from MainViewModel, so a photo
        /// queue must already exist.
        /// </summary>
        public static void AddToPhotoPlayQueue(PlexItem item, bool isNext, string playlistId="")
        {
            MainViewModel.Instance.SetAppBusy("Adding to photo queue", true);
            QueryStringBuilder queueParameters = new QueryStringBuilder();
            var librarySectionUuid = item.LibrarySectionUuid;
            if (String.IsNullOrEmpty(librarySectionUuid))
            {
                librarySectionUuid = "xyz";
            }
            var libraryAddress = item.ContainerAddress;
            var selectedKey = item.Address;
            // Without a playlist id, the item's key goes through GetLibraryUriForPhoto; with one,
            // only the playlist id is sent.
            if(String.IsNullOrEmpty(playlistId))
                queueParameters["uri"] = GetLibraryUriForPhoto(librarySectionUuid, item.Get("key"));
            else
                queueParameters["playlistID"] = playlistId;

            queueParameters["type"] = "photo";
            queueParameters["next"] = isNext ? "1" : "0";
            // The parameters follow the queue id as a further path segment.
            string queueUrl = string.Format("/playQueues/{0}/{1}", MainViewModel.Instance.PhotoPlayQueueId, queueParameters);

            // Unlike the create methods, no token header is passed with this request.
            item.Client.GetContainerAsync(queueUrl, (IRequestBase req, ValralioMediaServerResult res) =>
            {
                MainViewModel.Instance.SetAppBusy("Adding to photo queue", false);
                
                if (res.IsSuccessful)
                {
                    // When the returned queue has more than one item, the confirmation flag is set
                    // so the next create prompts before replacing it.
                    if (res.Container != null && res.Container.Children.Count > 1)
                    {
                        MainViewModel.Instance.ShowQueueDeleteConfirmation = true;
                    }
                    // On success the photo queue hub page is opened.
                    GoToPhotoPlayQueue();
                }
            }, "PUT");
        }

        #endregion PhotoPlayQueue

        #region Common

        /// <summary>
        /// Audio version of AddToPhotoPlayQueue; without a playlist id, the single item is added by
        /// its ratingKey.
        /// </summary>
        public static void AddToPlayQueue(PlexItem item, bool isNext, string playlistId="")
        {
            MainViewModel.Instance.SetAppBusy("Adding to audio queue", true);
            QueryStringBuilder queueParameters = new QueryStringBuilder();
            var librarySectionUuid = item.LibrarySectionUuid;
            var libraryAddress = item.ContainerAddress;
            var selectedKey = item.Address;
            if(String.IsNullOrEmpty(playlistId))
                queueParameters["uri"] = GetLibraryUriForAlbum(librarySectionUuid, item.Get("ratingKey"));
            else
                queueParameters["playlistID"] = playlistId;
            queueParameters["type"] = "audio";
            queueParameters["next"] = isNext ? "1" : "0";
            // Targets the stored audio queue id, so an audio queue must exist.
            string queueUrl = string.Format("/playQueues/{0}/{1}", MainViewModel.Instance.NowPlaying.AudioPlayQueueId, queueParameters);

            var client = PlexClient.FromItem(item);
            client.GetContainerAsync(queueUrl, (IRequestBase req, ValralioMediaServerResult res) =>
            {
                MainViewModel.Instance.SetAppBusy("Adding to audio queue",false);
                
                if (res.IsSuccessful)
                {
                    if (res.Container != null && res.Container.Children.Count > 1)
                    {
                        MainViewModel.Instance.ShowQueueDeleteConfirmation = true;
                    }
                    MainViewModel.Instance.NavigateToNowPlayingPage(false);
                }
                // These two steps run whether or not the PUT succeeded: shuffle is turned off, and
                // the tracks of the stored queue are reloaded with the item's address as the
                // selected key.
                MainViewModel.Instance.NowPlaying.IsShuffleEnabled = false;
                MainViewModel.Instance.NowPlaying.GetNowPlayingTracks(client, selectedKey, "", false, MainViewModel.Instance.NowPlaying.AudioPlayQueueId, false, false, true);
            }, "PUT");
        }

        /// <summary>
        /// Video version of AddToPlayQueue.
        /// </summary>
        public static void AddToVideoPlayQueue(PlexItem item, bool isNext, string playlistId="")
        {
            MainViewModel.Instance.SetAppBusy("Adding to video queue", true);
            QueryStringBuilder queueParameters = new QueryStringBuilder();
            var librarySectionUuid = item.LibrarySectionUuid;
            var libraryAddress = item.ContainerAddress;
            var selectedKey = item.Address;
            if(String.IsNullOrEmpty(playlistId))
            {
                // An all-leaves item is queued as a directory of its own address; any other item
                // is queued singly by its ratingKey.
                if(!item.IsAllLeavesItem)
                {
                    queueParameters["uri"] = GetLibraryUriForAlbum(librarySectionUuid, item.Get("ratingKey")); ;
                }
                else
                {
                    queueParameters["uri"] = GetLibraryUri(librarySectionUuid, selectedKey);
                }
            }
            else
                queueParameters["playlistID"] = playlistId;

            queueParameters["type"] = "video";
            queueParameters["next"] = isNext ? "1" : "0";
            string queueUrl = string.Format("/playQueues/{0}/{1}", MainViewModel.Instance.VideoPlayQueueId, queueParameters);

            item.Client.GetContainerAsync(queueUrl, (IRequestBase req, ValralioMediaServerResult res) =>
            {
                MainViewModel.Instance.SetAppBusy("Adding to video queue", false);
                
                if (res.IsSuccessful)
                {
                    if (res.Container != null && res.Container.Children.Count > 1)
                    {
                        MainViewModel.Instance.ShowQueueDeleteConfirmation = true;
                    }
                    // On success the video queue is reloaded through GetVideoItems with default
                    // arguments, which pushes the queue hub page.
                    GetVideoItems();
                }
            }, "PUT");
        }

        /// <summary>
        /// Reads the current video queue without cache and picks one of three pages. With
        /// playQueueItemID, the player replaces the current page at that entry. With playAll, the
        /// player replaces it from the start. Otherwise the queue hub page is pushed.
        /// </summary>
        public static void GetVideoItems(string playQueueItemID="",bool playAll=false, TimeSpan? resumePosition=null)
        {
            // A call made while any queue read holds isFetchingQueue is dropped, with no page
            // change.
            if (isFetchingQueue)
               return;

            isFetchingQueue = true;

            MainViewModel.Instance.SetAppBusy("Get video queue", true);

            string queueUrl = string.Format("/playQueues/{0}", MainViewModel.Instance.VideoPlayQueueId);
            PlayQueueClient.GetContainerAsyncNoCache(queueUrl, (IRequestBase req, ValralioMediaServerResult res) =>
            {
                isFetchingQueue = false;
                MainViewModel.Instance.SetAppBusy("Get video queue", false);
                
                if (res.IsSuccessful)
                {
                    if (!string.IsNullOrEmpty(playQueueItemID))
                    {
                        int currentPosition = 0;
                        if (res.Container.Children.Count > 0)
                        {
                            // Entries are matched on playQueueItemID. A miss gives -1 from
                            // IndexOf, which is clamped to 0 below. Example: an ID found at index
                            // 2 starts the player at 2.
                            currentPosition = res.Container.Children.IndexOf(res.Container.Children.FirstOrDefault(a => a.Get("playQueueItemID") == playQueueItemID));
                        }
                        // Stays at zero unless resumePosition has a value.
                        TimeSpan lastPos = new TimeSpan();
                        if(resumePosition.HasValue) 
                        {
                            lastPos = resumePosition.Value;
                        }

                        MainViewModel.Instance.NavigateButReplace(new PlexVideoPlayerContent(res.Container.Children, currentPosition>0 ? currentPosition : 0, MainViewModel.Instance.VideoPlayQueueId) { LastPosition = lastPos });
                    }
                    else if (playAll)
                    {
                        MainViewModel.Instance.NavigateButReplace(new PlexVideoPlayerContent(res.Container.Children, 0, MainViewModel.Instance.VideoPlayQueueId));
                    }
                    else
                    {
                        MainViewModel.Instance.Navigate(new DynamicHubPageContent(res.Container.Children, DynamicHubPageContent.GeneralHubPageKind.VideoQueue));
                    }
                    
                }
            }, true, false);
        }
        
        /// <summary>
        /// Reads the given video queue and hands its items to callback. The callback gets null when
        /// another read is pending or when the request fails, so it is invoked once on each path.
        /// </summary>
        public static void UpdateVideoItems(string VideoPlayQueueId, Action<List<PlexItem>> callback)
        {
            if (isFetchingQueue)
            {
                callback(null);
                return;
            }

            isFetchingQueue = true;

            MainViewModel.Instance.SetAppBusy("Get video queue", true);

            string queueUrl = string.Format("/playQueues/{0}", VideoPlayQueueId);
            PlayQueueClient.GetContainerAsyncNoCache(queueUrl, (IRequestBase req, ValralioMediaServerResult res) =>
            {
                isFetchingQueue = false;
                MainViewModel.Instance.SetAppBusy("Get video queue",false);
                
                if (res.IsSuccessful)
                {
                    callback(res.Container.Children);
                }
                else
                {
                    callback(null);
                }

            }, true, false);
        }
        
        /// <summary>
        /// Opens the photo queue hub page with an empty item list; no items are passed from here.
        /// </summary>
        public static void GoToPhotoPlayQueue()
        {
            MainViewModel.Instance.Navigate(new DynamicHubPageContent(new List<PlexItem>(), DynamicHubPageContent.GeneralHubPageKind.PhotoPlayQueue));
        }

        /// <summary>
        /// Reloads the current photo queue. On a non-empty success it refills Photos in place, if
        /// Photos exists, then passes the raw items to the callback. On failure or an empty queue
        /// the callback gets null. A call made during another queue read returns without invoking
        /// the callback.
        /// </summary>
        public static void GetPhotoItems(Action<List<PlexItem>> OnRecievedPhotoItems)
        {
            if (isFetchingQueue)
                return;
            isFetchingQueue = true;

            MainViewModel.Instance.SetAppBusy("Loading Photos", true);

            string queueUrl = string.Format("/playQueues/{0}", MainViewModel.Instance.PhotoPlayQueueId);
            PlayQueueClient.GetContainerAsyncNoCache(queueUrl, (IRequestBase req, ValralioMediaServerResult res) =>
            {
                isFetchingQueue = false;
                MainViewModel.Instance.SetAppBusy("Loading Photos",false);
                
                if (res.IsSuccessful && res.Container.Children.Count > 0)
                {
                    if (Photos != null)
                    {
                        // Clearing and refilling keeps the same collection instance that the
                        // preview was given.
                        Photos.Clear();
                        res.Container.Children.ForEach(photoItem =>
                        {
                            var photoTileItem = GetPhotoItemTileContent(photoItem, PlexItemTileImageKind.MediumRectangle, "thumb");
                            Photos.Add(photoTileItem);
                        });
                    }
                    if (OnRecievedPhotoItems != null)
                    {
                        OnRecievedPhotoItems(res.Container.Children);
                    }
                }
                else
                {
                    if (OnRecievedPhotoItems != null)
                        OnRecievedPhotoItems(null);
                }

            }, true, false);
        }

        #endregion Common

        #region PlayQueueManagement

        /// <summary>
        /// Asks the server with a PUT to shuffle or unshuffle the audio queue. It then reloads the
        /// queue's tracks through the same client, whether or not the request succeeded.
        /// </summary>
        public static void ShufflePlayQueue(bool isShuffle)
        {
            MainViewModel.Instance.SetAppBusy("shuffling audio queue", true);
            var action = isShuffle ? "shuffle" : "unshuffle";
            string queueUrl = string.Format("/playQueues/{0}/{1}", MainViewModel.Instance.NowPlaying.AudioPlayQueueId, action);

            var server = MainViewModel.Instance.Account.CurrentServer;
            var client = PlayQueueClient;
            client.GetContainerAsync(queueUrl, (IRequestBase req, ValralioMediaServerResult res) =>
            {
                MainViewModel.Instance.SetAppBusy("shuffling audio queue",false);
                
                MainViewModel.Instance.NowPlaying.GetNowPlayingTracks(client, "", "", false, MainViewModel.Instance.NowPlaying.AudioPlayQueueId, false, false, true);
            }, "PUT");
        }

        /// <summary>
        /// Deletes the active queue's items on the server, then clears the local queue state and
        /// returns home.
        /// </summary>
        public static void DeletePlayQueue()
        {
            MainViewModel.Instance.SetAppBusy("deleting queue", true);
            // The queue is chosen by fixed priority: the audio id if non-empty, else the video id,
            // else the photo id. ClearQueueAndGoHome clears in the same order, so the queue
            // deleted here is the one cleared there.
            var queueId = !String.IsNullOrEmpty(MainViewModel.Instance.NowPlaying.AudioPlayQueueId) ? MainViewModel.Instance.NowPlaying.AudioPlayQueueId : !String.IsNullOrEmpty(MainViewModel.Instance.VideoPlayQueueId) ? MainViewModel.Instance.VideoPlayQueueId : MainViewModel.Instance.PhotoPlayQueueId;
            // With no queue at all there is nothing to delete, so the method only returns home.
            if(String.IsNullOrEmpty(queueId))
            {
                MainViewModel.Instance.SetAppBusy("deleting queue", false);
                MainViewModel.Instance.GoHome();
                return;
            }
            // A queue loaded from a remote device has RemoteHost set, and it is cleared locally
            // without a server request.
            if (!String.IsNullOrEmpty(MainViewModel.Instance.RemoteHost))
            {
                MainViewModel.Instance.SetAppBusy("deleting queue", false);
                ClearQueueAndGoHome();
                return;
            }
            string queueUrl = string.Format("/playQueues/{0}/items", queueId);

            var server = MainViewModel.Instance.Account.CurrentServer;
            var client = server.Client;
            // Local state is cleared only after the DELETE succeeds. On failure the busy state
            // ends and the queue stays.
            client.GetContainerAsync(queueUrl, (IRequestBase req, ValralioMediaServerResult res) =>
            {
                MainViewModel.Instance.SetAppBusy("deleting queue", false);
                
                if (res.IsSuccessful)
                {
                    ClearQueueAndGoHome();
                }
            }, "DELETE");
        }

        /// <summary>
        /// Clears only the first non-empty queue id, in audio, video, photo order. It then blanks
        /// the four stored play-queue fields, saves the store and returns home.
        /// </summary>
        static void ClearQueueAndGoHome()
        {
            if(!String.IsNullOrEmpty(MainViewModel.Instance.NowPlaying.AudioPlayQueueId))
            {
                MainViewModel.Instance.NowPlaying.ClearNowPlaying();
                MainViewModel.Instance.NowPlaying.AudioPlayQueueId = null;
                MainViewModel.Instance.NowPlaying.AudioPlayQueueVersion = null;
            }
            else if(!String.IsNullOrEmpty(MainViewModel.Instance.VideoPlayQueueId))
            {
                MainViewModel.Instance.VideoPlayQueueId = null;
                MainViewModel.Instance.VideoPlayQueueVersion = null;
            }
            else if(!String.IsNullOrEmpty(MainViewModel.Instance.PhotoPlayQueueId))
            {
                MainViewModel.Instance.PhotoPlayQueueId = null;
                MainViewModel.Instance.PhotoPlayQueueVersion = null;
            }
            // Blank values are written and saved, so no queue id, type, item or host remains in
            // the stored data.
            MainViewModel.Instance.Account.Store.Data.CurrentPlayQueueId = "";
            MainViewModel.Instance.Account.Store.Data.CurrentPlayQueueType = "";
            MainViewModel.Instance.Account.Store.Data.CurrentPlayQueueItemId = "";
            MainViewModel.Instance.Account.Store.Data.CurrentPlayQueueHost = "";
            MainViewModel.Instance.Account.Store.Save();
            MainViewModel.Instance.GoHome();
        }

        /// <summary>
        /// Saves the active queue as a non-smart playlist named title, choosing the queue in audio,
        /// video, photo priority. With no queue it only ends the busy state.
        /// </summary>
        public static void CreatePlaylist(string title)
        {
            MainViewModel.Instance.SetAppBusy("creating playlist",true);
            QueryStringBuilder queueParameters = new QueryStringBuilder();
            queueParameters["title"] = title;
            queueParameters["smart"] = "0";
            bool dataAvailable = false;
            //using priority based method to determine data availability and its type.
            if(MainViewModel.Instance.NowPlaying.AudioPlayQueueId != null)
            {
                dataAvailable = true;
                queueParameters["type"] = "audio";
                queueParameters["playQueueID"] = MainViewModel.Instance.NowPlaying.AudioPlayQueueId;
            }
            else if(MainViewModel.Instance.VideoPlayQueueId != null)
            {
                dataAvailable = true;
                queueParameters["type"] = "video";
                queueParameters["playQueueID"] = MainViewModel.Instance.VideoPlayQueueId;
            }
            else if(MainViewModel.Instance.PhotoPlayQueueId != null)
            {
                dataAvailable = true;
                queueParameters["type"] = "photo";
                queueParameters["playQueueID"] = MainViewModel.Instance.PhotoPlayQueueId;
            }
            
            if(!dataAvailable)
            {
                MainViewModel.Instance.SetAppBusy("creating playlist",false);
                
                return;
            }

            string queueUrl = string.Format("/playlists/{0}", queueParameters);

            var headers = new Dictionary<String, String>();

            var server = MainViewModel.Instance.Account.CurrentServer;
            var client = server.Client;
            headers.Add("X-Valralio-Token", client.Connection.AccessToken);

            client.GetContainerAsync(queueUrl, headers,(IRequestBase req, ValralioMediaServerResult res) =>
            {
                MainViewModel.Instance.SetAppBusy("creating playlist",false);
                
                // On success it returns home and shows a toast with the title formatted into the
                // message; on failure it shows the error toast.
                if (res.IsSuccessful)
                {
                    MainViewModel.Instance.GoHome();
                    MainViewModel.Instance.Toaster.Toast(string.Format(AppStrings.PlaylistCreatedMessage, title));

                }
                else
                {
                    MainViewModel.Instance.Toaster.Toast(AppStrings.PlaylistErrorMessage);
                }
            });
        }

        #endregion PlayQueueManagement

        #region RemoteQueue
        /// <summary>
        /// Loads a video queue from a URL sent by a remote request and plays it. Unlike the local
        /// create paths, it records the client's host in RemoteHost, so DeletePlayQueue later
        /// clears this queue without a server call. It leaves playQueueClient as it is.
        /// </summary>
        public static void SetVideosFromUrl(PlexClient client, string queueUrl, VideoMetaData videoMetaData = null, string selectedKey = null)
        {
            client.GetContainerAsync(queueUrl, (IRequestBase req, ValralioMediaServerResult res) =>
            {
                if (res.IsSuccessful && res.Container != null && res.Container.Children.Count > 0)
                {
                    MainViewModel.Instance.VideoPlayQueueId = res.Container.Get("playQueueID");
                    MainViewModel.Instance.VideoPlayQueueVersion = res.Container.Get("playQueueVersion");
                    MainViewModel.Instance.RemoteHost = client.Connection.Address.Host;

                    if (MainViewModel.Instance.NowPlaying.AudioPlayQueueId != null)
                    {
                        MainViewModel.Instance.NowPlaying.ClearNowPlaying();
                        MainViewModel.Instance.NowPlaying.AudioPlayQueueId = null;
                        MainViewModel.Instance.NowPlaying.AudioPlayQueueVersion = null;
                    }

                    if (MainViewModel.Instance.PhotoPlayQueueId != null)
                    {
                        MainViewModel.Instance.NowPlayingPhoto.ClearNowPlaying(false);
                        MainViewModel.Instance.PhotoPlayQueueId = null;
                        MainViewModel.Instance.PhotoPlayQueueVersion = null;
                    }

                    // When the current page already came from a remote command, the player
                    // replaces that page instead of stacking on top of it.
                    bool isFromRemote = MainViewModel.Instance.Content != null && MainViewModel.Instance.Content.Context == "FromRemote";
                    // Playback starts on the item whose key the remote device sent (the first one if none matches).
                    int selectedIndex = Math.Max(0, res.Container.Children.FindIndex(c => c.Get("key") == selectedKey));
                    
                    if (isFromRemote)
                    {
                        // LastPosition is zero when no metadata is given.
                        MainViewModel.Instance.NavigateButReplace(new PlexVideoPlayerContent(res.Container.Children, selectedIndex, "") { IsFromRemote = true, Context = "FromRemote" ,LastPosition = videoMetaData != null ? videoMetaData.LastPosition : TimeSpan.FromMilliseconds(0) });
                    }
                    else
                    {
                        MainViewModel.Instance.Navigate(new PlexVideoPlayerContent(res.Container.Children, selectedIndex, "") { IsFromRemote = true, Context = "FromRemote" , LastPosition = videoMetaData != null ? videoMetaData.LastPosition : TimeSpan.FromMilliseconds(0)});
                    }
                }
            }, true, false);
        }

        /// <summary>
        /// Plays a single channel item without any queue request. It replaces the current page when
        /// that page came from a remote command, and otherwise pushes a new one.
        /// </summary>
        public static void SetChannelVideosFromUrl(PlexItem item, VideoMetaData videoMetaData= null)
        {
           bool isFromRemote = MainViewModel.Instance.Content != null && MainViewModel.Instance.Content.Context == "FromRemote";
            
            if (isFromRemote)
            {
                MainViewModel.Instance.NavigateButReplace(new PlexVideoPlayerContent(item) { IsFromRemote = true, Context = "FromRemote", LastPosition = videoMetaData != null ? videoMetaData.LastPosition : TimeSpan.FromMilliseconds(0) });
            }
            else
            {
                MainViewModel.Instance.Navigate(new PlexVideoPlayerContent(item) { IsFromRemote = true, Context = "FromRemote", LastPosition = videoMetaData != null ? videoMetaData.LastPosition : TimeSpan.FromMilliseconds(0) });
            }
        }

        /// <summary>
        /// Starts audio from a remote queue URL by passing it to GetNowPlayingTracks, with the last
        /// path segment of selectedKey as the ratingKey. Example: "/library/metadata/42" gives
        /// "42". A key with no "/" is used whole, since LastIndexOf returns -1 and the substring
        /// then starts at 0. selectedKey must not be null.
        /// </summary>
        public static void SetAudioFromUrl(PlexClient client, string queueUrl, string selectedKey)
        {
            var selectedRatingKey = selectedKey.Substring(selectedKey.LastIndexOf("/")+1);
            MainViewModel.Instance.NowPlaying.GetNowPlayingTracks(client, queueUrl, selectedRatingKey, true, "", false, true, true);
            // A remotely started queue begins with repeat off and unshuffled.
            MainViewModel.Instance.NowPlaying.CurrentLoopingState = NowPlaying.LoopStates.LS_RepeatOff;
            MainViewModel.Instance.NowPlaying.IsShuffled = false;
            MainViewModel.Instance.NavigateToNowPlayingPage(true);
        }

        /// <summary>
        /// Like SetAudioFromUrl, but loads from the item's address with the item's ratingKey; no
        /// queue id is stored here.
        /// </summary>
        public static void SetChannelAudiosFromUrl(PlexClient client, PlexItem item)
        {
            MainViewModel.Instance.NowPlaying.GetNowPlayingTracks(client, item.Address, item.Get("ratingKey"), true, "", false, false, true);
            MainViewModel.Instance.NowPlaying.CurrentLoopingState = NowPlaying.LoopStates.LS_RepeatOff;
            MainViewModel.Instance.NowPlaying.IsShuffled = false;
            MainViewModel.Instance.NavigateToNowPlayingPage(true);
        }

        /// <summary>
        /// Photo version of SetVideosFromUrl: stores the queue, records RemoteHost, clears any
        /// video and audio queues, rebuilds Photos and opens the preview.
        /// </summary>
        public static void SetPhotosFromUrl(PlexClient client, string queueUrl, string selectedKey)
        {
            client.GetContainerAsync(queueUrl, (IRequestBase req, ValralioMediaServerResult res) =>
            {
                if (res.IsSuccessful && res.Container != null && res.Container.Children.Count > 0)
                {
                    MainViewModel.Instance.PhotoPlayQueueId = res.Container.Get("playQueueID");
                    MainViewModel.Instance.PhotoPlayQueueVersion = res.Container.Get("playQueueVersion");
                    MainViewModel.Instance.RemoteHost = client.Connection.Address.Host;

                    if (MainViewModel.Instance.VideoPlayQueueId != null)
                    {
                        MainViewModel.Instance.NowPlayingVideo.ClearNowPlaying(true);
                        MainViewModel.Instance.VideoPlayQueueId = null;
                    }
                    if (MainViewModel.Instance.NowPlaying.AudioPlayQueueId != null)
                    {
                        MainViewModel.Instance.NowPlaying.ClearNowPlaying();
                        MainViewModel.Instance.NowPlaying.AudioPlayQueueId = null;
                    }
                    Photos = new ObservableCollection<PhotoItemTileContent>();
                    res.Container.Children.ForEach(photoItem =>
                    {
                        var photoTileItem = GetPhotoItemTileContent(photoItem, PlexItemTileImageKind.MediumRectangle, "thumb");
                        Photos.Add(photoTileItem);
                    });
                    // The selected photo is matched on its key rather than on ratingKey. A miss
                    // gives -1, which is passed to the preview as it is.
                    var indexOfSelectedItem = Photos.IndexOf(Photos.FirstOrDefault(a => a.Item.Get("key") == selectedKey));
                    bool isFromRemote = MainViewModel.Instance.Content != null && MainViewModel.Instance.Content.Context == "FromRemote";

                    if (isFromRemote)
                    {
                        MainViewModel.Instance.NavigateButReplace(new PhotoPreviewContent(indexOfSelectedItem, Photos) { IsFromRemote = true, Context = "FromRemote" });
                    }
                    else
                    {
                        MainViewModel.Instance.Navigate(new PhotoPreviewContent(indexOfSelectedItem, Photos) { IsFromRemote = true, Context = "FromRemote" });
                    }
                }
            }, true, false);
        }
        #endregion RemoteQueue

        /// <summary>
        /// Restores a saved queue after launch. It reads the queue from the current server's client
        /// and, according to type, stores the id and version and shows the matching mini player at
        /// the saved entry. Only a non-empty container is checked, not IsSuccessful, and any type
        /// other than "audio" or "video" is handled as photo.
        /// </summary>
        public static void GetplayQueueOnAppLaunch(string queueId, string type, string playQueueItemId)
        {
            string queueUrl = string.Format("/playQueues/{0}", queueId);

            var server = MainViewModel.Instance.Account.CurrentServer;
            var client = server.Client;
            client.GetContainerAsync(queueUrl, (IRequestBase req, ValralioMediaServerResult res) =>
            {
                if (res.Container != null && res.Container.Children.Count > 0)
                {
                    var playQueueVersion = res.Container.Get("playQueueVersion");

                    if (type == "audio")
                    {
                        // For audio nothing is stored unless the saved entry is still in the
                        // queue; video and photo store the id and version before their lookup.
                        var item = res.Container.Children.FirstOrDefault(queueItem => queueItem.Get("playQueueItemID") == playQueueItemId);
                        if (item == null)
                            return;
                        // A positive playQueueLastAddedItemID, read as an int, turns shuffle off;
                        // zero or less leaves it on.
                        var playQueueLastAddedItemID = res.Container.Get<int>("playQueueLastAddedItemID");
                        if (playQueueLastAddedItemID > 0)
                        {
                            MainViewModel.Instance.NowPlaying.IsShuffleEnabled = false;
                        }
                        else
                        {
                            MainViewModel.Instance.NowPlaying.IsShuffleEnabled = true;
                        }
                        MainViewModel.Instance.NowPlaying.AudioPlayQueueId = queueId;
                        MainViewModel.Instance.NowPlaying.AudioPlayQueueVersion = playQueueVersion;
                        MainViewModel.Instance.NowPlaying.GetNowPlayingTracks(client, queueUrl, item.Get("ratingKey"), false,"",true, false, true);
                        MainViewModel.Instance.NowPlaying.ShowMiniPlayer();
                    }
                    else if (type == "video")
                    {
                        MainViewModel.Instance.VideoPlayQueueId = queueId;
                        MainViewModel.Instance.VideoPlayQueueVersion = playQueueVersion;
                        var item = res.Container.Children.FirstOrDefault(queueItem => queueItem.Get("playQueueItemID") == playQueueItemId);
                        if (item == null)
                            return;
                        MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem = item;
                        MainViewModel.Instance.NowPlayingVideo.ShowVideoMiniPlayer();
                    }
                    else
                    {
                        MainViewModel.Instance.PhotoPlayQueueId = queueId;
                        MainViewModel.Instance.PhotoPlayQueueVersion = playQueueVersion;
                        var item = res.Container.Children.FirstOrDefault(queueItem => queueItem.Get("playQueueItemID") == playQueueItemId);
                        if (item == null)
                            return;
                        MainViewModel.Instance.NowPlayingPhoto.NowPlayingMediaItem = item;
                        MainViewModel.Instance.NowPlayingPhoto.ShowPhotoMiniPlayer();

                        // Photos is created if missing, then refilled in place with a tile per
                        // queue item.
                        if (Photos == null)
                            Photos = new ObservableCollection<PhotoItemTileContent>();
                        Photos.Clear();
                        res.Container.Children.ForEach(photoItem =>
                        {
                            var photoTileItem = GetPhotoItemTileContent(photoItem, PlexItemTileImageKind.MediumRectangle, "thumb");
                            Photos.Add(photoTileItem);
                        });
                    }
                }
            }, true, false);
        }

        /// <summary>
        /// Reloads the tracks only when queueId equals the current, non-empty audio queue id. Any
        /// other id, including the empty default, returns at once.
        /// </summary>
        public static void RefreshAudioQueue(string queueId="")
        {
            if (MainViewModel.Instance.NowPlaying == null || String.IsNullOrEmpty(MainViewModel.Instance.NowPlaying.AudioPlayQueueId) || MainViewModel.Instance.NowPlaying.AudioPlayQueueId != queueId)
                return;
            
                MainViewModel.Instance.NowPlaying.GetNowPlayingTracks(PlayQueueClient, "", "", false, String.IsNullOrEmpty(queueId) ? MainViewModel.Instance.NowPlaying.AudioPlayQueueId : queueId, false, false, true);
        }

        /// <summary>
        /// When queueId is the current video queue, reloads it without cache and pushes the queue
        /// hub page. It does not take isFetchingQueue, so it can run alongside GetVideoItems.
        /// </summary>
        public static void RefreshVideoQueue(string queueId)
        {
            if (String.IsNullOrEmpty(MainViewModel.Instance.VideoPlayQueueId) || MainViewModel.Instance.VideoPlayQueueId != queueId)
                return;

            MainViewModel.Instance.SetAppBusy("Get video queue", true);

            string queueUrl = string.Format("/playQueues/{0}", queueId);
            PlayQueueClient.GetContainerAsyncNoCache(queueUrl, (IRequestBase req, ValralioMediaServerResult res) =>
            {
                MainViewModel.Instance.SetAppBusy("Get video queue",false);
                if (res.IsSuccessful)
                {
                    MainViewModel.Instance.Navigate(new DynamicHubPageContent(res.Container.Children, DynamicHubPageContent.GeneralHubPageKind.VideoQueue));
                }

            }, true, false);
        }

        /// <summary>
        /// Photo equivalent: for the current photo queue id, it only reopens the photo queue hub
        /// page.
        /// </summary>
        public static void RefreshPhotoQueue(string queueId)
        {
            if (String.IsNullOrEmpty(MainViewModel.Instance.PhotoPlayQueueId) || MainViewModel.Instance.PhotoPlayQueueId != queueId)
                return;

            GoToPhotoPlayQueue();
        }

        private static string GetLibraryUri(string libraryUuid, string libraryPath)
        {
            return String.Format("library://{0}/directory/{1}", libraryUuid, Uri.EscapeDataString(libraryPath));
        }

        private static string GetLibraryUriForAlbum(string libraryUuid, string ratingKey)
        {
            return String.Format("library://{0}/item/library/metadata/{1}", libraryUuid, ratingKey);
        }

        private static string GetLibraryUriForPhoto(string libraryUuid, string libraryPath)
        {
            if(libraryPath.Contains("?"))
		        return GetLibraryUri(libraryUuid, libraryPath);

	        return String.Format("library://{0}/directory/{1}/all", libraryUuid, Uri.EscapeDataString(libraryPath));
        }
    }
}
