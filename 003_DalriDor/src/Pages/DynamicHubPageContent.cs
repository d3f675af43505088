/*
 * Drives a hub page chosen by GeneralHubPageKind. It shows either one library item's detail
 * (artist, album, season episodes, photo library, playlist) or one of the music, video or photo
 * play queues. Each constructor stores the input its kind needs: an item, a virtualized
 * now-playing source, or a plain list. OnNavigateTo builds a HubSectionsSource with an actions
 * section first and fills it, directly for queues or through a load callback for item pages. It
 * then publishes the sections via HubSections and IsReady. OnNavigateFrom restores the mini
 * players the queue kinds hid, and the NowPlaying_ properties locate the current queue entry
 * within the built sections.
 */
namespace DalriDor.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Threading;

    using IdentityMine.Xbox.Presentation.ViewModel;
    using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
    using IdentityMine.Xbox.Presentation.ViewModel.PageContents;
    using Microsoft.Xbox.Controls;
    using BraviNor;

    using PlexResources;

    using DalriDor.Helpers;
    using DalriDor.Tiles;

    public class DynamicHubPageContent : PageContentBase
    {
        /// <summary>
        /// Null until OnNavigateTo first builds it; on a later visit to an item page, a non-null
        /// value means the existing sections are reused rather than reloaded.
        /// </summary>
        private HubSectionsSource _hubsSource;
        /// <summary>
        /// Set only by the list constructor; the VideoQueue branch of OnNavigateTo and both
        /// NowPlaying_ index properties read it.
        /// </summary>
        private List<PlexItem> list;
        private PlexItem _item;
        private string _itemKey;
        public GeneralHubPageKind CurrentGeneralHubPageKind;
        /// <summary>
        /// Set only by the now-playing-source constructor and read by the music Queue branch of
        /// OnNavigateTo.
        /// </summary>
        private VirtualizedPlexListDataSource<PlexItemTileContent> _nowPlayingSource;

        #region constructor

        /// <summary>
        /// Always yields an ArtistDetail page titled with the item's title; the optional remote
        /// client is kept in RemoteCommandClient for the section source.
        /// </summary>
        public DynamicHubPageContent(PlexItem item, PlexClient remoteCommandClient = null)
        {
            RemoteCommandClient = remoteCommandClient;
            _item = item;
            _itemKey = _item.Get("key");
            Title = _item.Get("title");

            CurrentGeneralHubPageKind = GeneralHubPageKind.ArtistDetail;
        }

        /// <summary>
        /// With no title given, the item's parentTitle is prefixed when present: parentTitle "A"
        /// and title "B" give "A - B", and without a parentTitle the result is just "B".
        /// </summary>
        public DynamicHubPageContent(PlexItem item, GeneralHubPageKind generalHubPageKind, string title = "")
        {
            _item = item;
            _itemKey = _item.Get("key");

            if (string.IsNullOrEmpty(title))
            {
                var parentTitle = _item.Get("parentTitle");

                if (!string.IsNullOrEmpty(parentTitle))
                {
                    Title = parentTitle + " - " + _item.Get("title");
                }
                else
                {
                    Title = _item.Get("title");
                }
            }
            else
            {
                Title = title;
            }

            CurrentGeneralHubPageKind = generalHubPageKind;
        }

        /// <summary>
        /// Title is set only for the three queue kinds; any other kind leaves it unset.
        /// </summary>
        public DynamicHubPageContent(VirtualizedPlexListDataSource<PlexItemTileContent> NowPlayingSource, GeneralHubPageKind generalHubPageKind)
        {
            switch (generalHubPageKind)
            {
                case GeneralHubPageKind.Queue:
                case GeneralHubPageKind.VideoQueue:
                case GeneralHubPageKind.PhotoPlayQueue:
                    Title = AppStrings.QueueText;
                    break;
            }

            _nowPlayingSource = NowPlayingSource;

            CurrentGeneralHubPageKind = generalHubPageKind;
        }

        /// <summary>
        /// Uses the same title rule as the source constructor; the list is later read by the
        /// VideoQueue branch and the NowPlaying_ index properties.
        /// </summary>
        public DynamicHubPageContent(List<PlexItem> list, GeneralHubPageKind generalHubPageKind)
        {
            switch (generalHubPageKind)
            {
                case GeneralHubPageKind.Queue:
                case GeneralHubPageKind.VideoQueue:
                case GeneralHubPageKind.PhotoPlayQueue:
                    Title = AppStrings.QueueText;
                    break;
            }

            this.list = list;

            CurrentGeneralHubPageKind = generalHubPageKind;
        }

        #endregion 

        #region

        public PlexItem Item
        {
            get
            {
                return _item;
            }
        }

        public bool HasItems
        {
            get
            {
                return HubSections != null && HubSections.Count <= 1;
            }
        }

        public string NoItemsFoundText
        {
            get { return AppStrings.NoItemsText; }
        }

        private bool isHeaderVisible;

        public bool IsHeaderVisible
        {
            get
            {
                return isHeaderVisible;
            }
            set
            {
                isHeaderVisible = value;
                RaisePropertyChanged("IsHeaderVisible");
            }
        }

        /// <summary>
        /// Requests the item's thumb transcoded to 339 by 198 from the item's own client, building
        /// a new Uri on every read; returns null when there is no item or no thumb address.
        /// </summary>
        public Uri ArtistImageUri
        {
            get
            {
                double x = 339;
                double y = 198;

                if (_item != null)
                {
                    string artistImageSourceUri = _item.ToImageSourceAddress("thumb");
                    if (!string.IsNullOrEmpty(artistImageSourceUri))
                    {
                        return PlexClient.GetPhotoTranscodeUri(_item.Client, new MediaResolution { X = (int)x, Y = (int)y }, artistImageSourceUri, true);
                    }
                }

                return null;
            }
        }

        public string ArtistTitle
        {
            get
            {
                if (_item != null)
                {
                    return _item.Get("title");
                }

                return string.Empty;
            }
        }

        public Uri BackgroundImageUri { get; set; }

        public Uri ParentImageUri { get; set; }

        private ObservableCollection<HubSectionViewModel> _hubSections;

        /// <summary>
        /// HasItems is raised along with HubSections because it is computed from it; assigning the
        /// same collection raises nothing.
        /// </summary>
        public ObservableCollection<HubSectionViewModel> HubSections
        {
            get { return _hubSections; }
            private set
            {
                if (_hubSections != value)
                {
                    _hubSections = value;
                    NotifyPropertyChanged("HubSections");
                    NotifyPropertyChanged("HasItems");
                }
            }
        }


        private bool _isReady;

        /// <summary>
        /// HubVisibility is raised too because it is computed from this flag.
        /// </summary>
        public bool IsReady
        {
            get
            {
                return _isReady;
            }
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

        /// <summary>
        /// Keeps the hub collapsed until sections have been published and IsReady set.
        /// </summary>
        public Visibility HubVisibility
        {
            get
            {
                if (!_isReady)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        public string FocusedItemLegend
        {
            get;
            private set;
        }

        public string FocusedItemSubLegend
        {
            get;
            private set;
        }

        /// <summary>
        /// Read from MainViewModel on each access, so bindings only pick up a new width when
        /// UpdateFocusedItemLegend raises its change.
        /// </summary>
        public decimal FocusedItemLegendWidth
        {
            get
            {
                return MainViewModel.Instance.FocusedItemLegendWidth;
            }
        }

        public HubSectionsSource HubsSource
        {
            get
            {
                return _hubsSource;
            }
        }

        /// <summary>
        /// Hub section index of the current queue entry, counting the actions section at index 0.
        /// For music, entries go in rows of three: rawIndex is the 1-based track position and the
        /// result is rawIndex divided by 3, rounded up. Track index 0 gives 1, index 2 gives 1 and
        /// index 3 gives 2. Video uses pairs the same way: list index 2 gives raw 3 and section 2.
        /// Returns -1 when the playing video is not in the list, and 0 for other kinds or when
        /// nothing is playing.
        /// </summary>
        public int NowPlaying_CurrentTrackHubIndex
        {
            get
            {
                int index = 0;
                if (CurrentGeneralHubPageKind == GeneralHubPageKind.Queue && MainViewModel.Instance.NowPlaying.CurrentTrack != null)
                {
                    var rawIndex = MainViewModel.Instance.NowPlaying.CurrentTrackIndex + 1;
                    if ((3 * (rawIndex / 3)) == rawIndex)
                    {
                        index = (int)(rawIndex / 3);
                    }
                    else
                    {
                        index = (int)(rawIndex / 3) + 1;
                    }
                }
                else if (CurrentGeneralHubPageKind == GeneralHubPageKind.VideoQueue && MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem != null)
                {
                    index = -1;
                    var currentItem = MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem;
                    // The playing video is matched to a list entry by its playQueueItemID value,
                    // not by reference.
                    currentItem = this.list.FirstOrDefault(queueItem => (queueItem.Get("playQueueItemID") == currentItem.Get("playQueueItemID")));
                    if (currentItem != null)
                    {
                        var rawIndex = this.list.IndexOf(currentItem) + 1;
                        if ((2 * (rawIndex / 2)) == rawIndex)
                        {
                            index = (int)(rawIndex / 2);
                        }
                        else
                        {
                            index = (int)(rawIndex / 2) + 1;
                        }
                    }
                }

                return index;
            }
        }

        /// <summary>
        /// Position of the current entry inside its section, that is the 0-based index modulo 3 for
        /// music or modulo 2 for video. Track index 4 gives 4 - 3 = 1, and index 3 gives 0. Unlike
        /// the section index, a video missing from the list yields 0 rather than -1.
        /// </summary>
        public int NowPlaying_CurrentTrackHubSectionIndex
        {
            get
            {
                int index = 0;
                if (CurrentGeneralHubPageKind == GeneralHubPageKind.Queue && MainViewModel.Instance.NowPlaying.CurrentTrack != null)
                {
                    var rawIndex = MainViewModel.Instance.NowPlaying.CurrentTrackIndex;
                    if ((3 * (rawIndex / 3)) == rawIndex)
                    {
                        index = 0;
                    }
                    else
                    {
                        index = rawIndex - (int)(rawIndex / 3) * 3;
                    }
                }
                else if (CurrentGeneralHubPageKind == GeneralHubPageKind.VideoQueue && MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem != null)
                {
                    var currentItem = MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem;
                    currentItem = this.list.FirstOrDefault(queueItem => (queueItem.Get("playQueueItemID")== currentItem.Get("playQueueItemID")));
                    if (currentItem != null)
                    {
                        var rawIndex = this.list.IndexOf(currentItem);
                        if ((2 * (rawIndex / 2)) == rawIndex)
                        {
                            index = 0;
                        }
                        else
                        {
                            index = rawIndex - (int)(rawIndex / 2) * 2;
                        }
                    }
                }

                return index;
            }
        }

        /// <summary>
        /// When set, OnNavigateTo hands it to each HubSectionsSource and, on a first TVEpisodes
        /// visit, plays the theme through it instead of the item's client.
        /// </summary>
        public PlexClient RemoteCommandClient { get; set; }

        #endregion 



        public override void OnNavigateTo()
        {
            if (CurrentGeneralHubPageKind != GeneralHubPageKind.TVEpisodes)
            {
                // Theme music keeps playing only for season episode pages, which start their own
                // theme further down.
                MainViewModel.Instance.ThemeMusicPlayback.Stop();
            }

            var _client = MainViewModel.Instance.Account.CurrentServer;
            if(CurrentGeneralHubPageKind==GeneralHubPageKind.Queue)
            {
                // The queue kinds disable the show-player voice command and hide their mini
                // player; OnNavigateFrom re-enables and shows them for the same kinds.
                MainViewModel.Instance.NowPlaying.ShowPlayerVuiCommand.IsEnabled = false;
                MainViewModel.Instance.NowPlaying.HideMiniPlayer();
            
                IsHeaderVisible = true;
                _hubsSource = new HubSectionsSource();
                // The actions section is added first, at hub index 0, which the NowPlaying_ index
                // properties count past; its count is 0 when there is no source.
                _hubsSource.Add(new HubSectionViewModel() { Content = new QueueDetailActionsHubSection(true, _nowPlayingSource != null ? _nowPlayingSource.TotalCount : 0) });
                if (_nowPlayingSource != null)
                {
                   // The 3 passed here and the 2 passed for video are the same group sizes
                   // NowPlaying_CurrentTrackHubIndex divides by.
                   _hubsSource.LoadFromList(_nowPlayingSource, 3);
                }
                IsReady = true;
                HubSections = _hubsSource;
            }
            else if (CurrentGeneralHubPageKind == GeneralHubPageKind.VideoQueue)
            {
                MainViewModel.Instance.NowPlayingVideo.HideVideoMiniPlayer();
                MainViewModel.Instance.NowPlayingVideo.ShowPlayerVuiCommand.IsEnabled = false;

                IsHeaderVisible = true;
                _hubsSource = new HubSectionsSource();
                _hubsSource.Add(new HubSectionViewModel() { Content = new QueueDetailActionsHubSection(false, list != null ? list.Count : 0) });
                if (list != null)
                {
                    _hubsSource.LoadFromPlexList(list, 2, true);
                }
                IsReady = true;
                HubSections = _hubsSource;
            }
            else if(CurrentGeneralHubPageKind == GeneralHubPageKind.PhotoPlayQueue)
            {
                MainViewModel.Instance.NowPlayingPhoto.ShowPlayerVuiCommand.IsEnabled = false;
                MainViewModel.Instance.NowPlayingPhoto.HidePhotoMiniPlayer();

                IsHeaderVisible = true;
                _hubsSource = new HubSectionsSource();
                
                // If the callback receives null, no sections are added, but the page is still
                // marked ready and the empty source is published.
                Action<List<BraviNor.PlexItem>> actionCreateHub = plexItems =>
                    {
                        if (plexItems != null)
                        {
                            _hubsSource.Add(new HubSectionViewModel() { Content = new QueueDetailActionsHubSection(false, plexItems.Count, true) });
                            _hubsSource.LoadFromPlexList(plexItems, 2, false, true);
                        }

                            IsReady = true;
                            HubSections = _hubsSource;
                    };

				PlayQueueHelper.GetPhotoItems(actionCreateHub);

            }

            // Queue constructors set no _item, so only item pages enter this block, and only when
            // the account has a current server.
            if (_item != null && _client != null)
            {
                // First visit: the busy flag set here is cleared in each load callback, along with
                // publishing the sections and setting IsReady.
                if (_hubsSource == null)
                {
                    MainViewModel.Instance.SetAppBusy("LibraryLandingPageUpdate", true);
                    IsReady = false;

                    // AlbumDetail and AudioPlaylist pass 3 to LoadDynamicHubSections and the other
                    // item kinds pass 2; the two boolean arguments also differ by kind.
                    if (CurrentGeneralHubPageKind == GeneralHubPageKind.AlbumDetail)
                    {
                        IsHeaderVisible = true;
						_hubsSource = new HubSectionsSource(_client, _item, string.Empty, RemoteCommandClient);
						_hubsSource.Add(new HubSectionViewModel() { Content = new AlbumDetailActionsHubSection(_item) });
						_hubsSource.LoadDynamicHubSections(sections =>
							{
								MainViewModel.Instance.SetAppBusy("LibraryLandingPageUpdate", false);
								HubSections = sections;
								IsReady = true;
							},
							3,
							true,
							false);
                    }
                    else if (CurrentGeneralHubPageKind == GeneralHubPageKind.AudioPlaylist)
                    {
                        IsHeaderVisible = true;
						_hubsSource = new HubSectionsSource(_client, _item, string.Empty, RemoteCommandClient);
						_hubsSource.Add(new HubSectionViewModel() { Content = new PlaylistActionsHubSection(_item) });
						_hubsSource.LoadDynamicHubSections(sections =>
							{
								MainViewModel.Instance.SetAppBusy("LibraryLandingPageUpdate", false);
								HubSections = sections;
								IsReady = true;
							},
							3,
							true,
							true);
                    }
                    else if (CurrentGeneralHubPageKind == GeneralHubPageKind.MediaPlaylist)
                    {
                        IsHeaderVisible = true;
						_hubsSource = new HubSectionsSource(_client, _item, string.Empty, RemoteCommandClient);
						_hubsSource.Add(new HubSectionViewModel() { Content = new PlaylistActionsHubSection(_item) });
						_hubsSource.LoadDynamicHubSections(sections =>
							{
								MainViewModel.Instance.SetAppBusy("LibraryLandingPageUpdate", false);
								HubSections = sections;
								IsReady = true;
							},
							2,
							true,
							false);
                    }
                    else if (CurrentGeneralHubPageKind == GeneralHubPageKind.ArtistDetail)
                    {
                        // The artist page hides the page header; the artist image and title appear
                        // instead in the play-all section, whose Header is the artist title.
                        IsHeaderVisible = false;
                        _hubsSource = new HubSectionsSource(_client, _item, "/all", RemoteCommandClient);
						_hubsSource.Add(new HubSectionViewModel() { Content = new ArtistDetailActionsHubSection(_item) });
						_hubsSource.Add(new HubSectionViewModel() { Content = new ArtistAbbumPlayAllHubSection(_item, ArtistImageUri), Header = ArtistTitle });
                        _hubsSource.LoadArtistHubs(sections =>
                            {
								MainViewModel.Instance.SetAppBusy("LibraryLandingPageUpdate", false);
                                HubSections = sections;
                                IsReady = true;
                            });
					}
					else if (CurrentGeneralHubPageKind == GeneralHubPageKind.TVEpisodes)
                    {
                        // The theme falls back from the item's theme to its parentTheme and then
                        // to the container's theme; an empty result is still passed to
                        // ThemeMusicPlayback.Start.
                        string themeUriString = _item.Get("theme");
                        if (string.IsNullOrEmpty(themeUriString))
                        {
                            themeUriString = _item.Get("parentTheme");
                        }
                        if (string.IsNullOrEmpty(themeUriString))
                        {
                            themeUriString = _item.ContainerProperties.Get("theme");
                        }

						// A remote command client, when present, plays the theme instead of the
						// item's own client.
						PlexClient client = RemoteCommandClient != null ? RemoteCommandClient : _item.Client;

						MainViewModel.Instance.ThemeMusicPlayback.Start(themeUriString, client);

                        IsHeaderVisible = true;
                        // BackgroundImageUri is assigned only when the item has a background, but
                        // the change is raised either way.
                        var backImageUri = _item.ToImageBackground();
                        if (backImageUri != null)
                        {
                            BackgroundImageUri = new Uri(backImageUri);
                        }

                        RaisePropertyChanged("BackgroundImageUri");

                        _hubsSource = new HubSectionsSource(_client, _item, "/all", RemoteCommandClient);
						_hubsSource.Add(new HubSectionViewModel() { Content = new SeasonDetailActionsHubSection(_item) });

                        _hubsSource.LoadDynamicHubSections(sections =>
                            {
                                MainViewModel.Instance.SetAppBusy("LibraryLandingPageUpdate", false);
                                HubSections = sections;
                                IsReady = true;
                            },
                            2,
                            false,
                            false);
                    }
                    else if (CurrentGeneralHubPageKind == GeneralHubPageKind.PhotoLibrary)
                    {
						_hubsSource = new HubSectionsSource(_client, _item, "", RemoteCommandClient);
						_hubsSource.Add(new HubSectionViewModel() { Content = new PhotoDetailActionsHubSection(_item) });

                        _hubsSource.LoadDynamicHubSections(sections =>
                            {
                                MainViewModel.Instance.SetAppBusy("LibraryLandingPageUpdate", false);
                                HubSections = sections;
                                IsReady = true;
                            },
                            2,
							false,
                            false);
                    }
                }
                else
                {
                    // Return visit: the existing sections are kept and only the season theme is
                    // restarted, this time always through the item's own client.
                    if (CurrentGeneralHubPageKind == GeneralHubPageKind.TVEpisodes && _item != null)
                    {
                        string themeUriString = _item.Get("theme");
                        if (string.IsNullOrEmpty(themeUriString))
                        {
                            themeUriString = _item.Get("parentTheme");
                        }
                        if (string.IsNullOrEmpty(themeUriString))
                        {
                            themeUriString = _item.ContainerProperties.Get("theme");
                        }

                        MainViewModel.Instance.ThemeMusicPlayback.Start(themeUriString, _item.Client);
                    }                    
                }
            }

            base.OnNavigateTo();
        }

        /// <summary>
        /// Reverses, per queue kind, the mini player hiding and command disabling done in
        /// OnNavigateTo; item pages change nothing here.
        /// </summary>
        public override void OnNavigateFrom()
        {
            switch (CurrentGeneralHubPageKind)
            {
                case GeneralHubPageKind.Queue:
                    {
                        MainViewModel.Instance.NowPlaying.ShowMiniPlayer();
                        MainViewModel.Instance.NowPlaying.ShowPlayerVuiCommand.IsEnabled = true;
                    }
                    break;
                case GeneralHubPageKind.PhotoPlayQueue:
                    {
                        MainViewModel.Instance.NowPlayingPhoto.ShowPhotoMiniPlayer();
                        MainViewModel.Instance.NowPlayingPhoto.ShowPlayerVuiCommand.IsEnabled = true;
                    }
                    break;
                case GeneralHubPageKind.VideoQueue:
                    {
                        MainViewModel.Instance.NowPlayingVideo.ShowVideoMiniPlayer();
                        MainViewModel.Instance.NowPlayingVideo.ShowPlayerVuiCommand.IsEnabled = true;
                    }
                    break;
            }
            

            base.OnNavigateFrom();
        }

        /// <summary>
        /// Forwards the scroll position only on item pages that have a section source; queue pages
        /// ignore it. ItemsInView is set before CurrentIndex.
        /// </summary>
        public void OnCurrentIndexChanged(int currentIndex, int itemsInView)
        {
            if (_hubsSource != null && _item != null)
            {
                _hubsSource.ItemsInView = itemsInView;
                _hubsSource.CurrentIndex = currentIndex;
            }
        }

        /// <summary>
        /// A null tile clears both legends; the width change is raised too so its binding rereads
        /// the value from MainViewModel.
        /// </summary>
        public void UpdateFocusedItemLegend(DalriDor.Tiles.PlexItemTileContent focusedItem = null)
        {
            if (focusedItem != null)
            {
                FocusedItemLegend = focusedItem.FocusedItemLegend;
                FocusedItemSubLegend = focusedItem.FocusedItemSubLegend;
            }
            else
            {
                FocusedItemLegend = string.Empty;
                FocusedItemSubLegend = string.Empty;
            }
            NotifyPropertyChanged("FocusedItemLegend");
            NotifyPropertyChanged("FocusedItemSubLegend");
            NotifyPropertyChanged("FocusedItemLegendWidth");
        }

        public void OnItemsInViewChanged(System.Collections.IList items)
        {
            // Refreshes the voice select text for the items now in view.
            MainViewModel.Instance.UpdateVuiText(AppStrings.SelectVuiText_Index, items);
        }

        /// <summary>
        /// Selects which sections OnNavigateTo builds, which mini player is hidden and restored,
        /// and how the current queue entry is located.
        /// </summary>
        public enum GeneralHubPageKind
        {
            ArtistDetail,
            AlbumDetail,
            TVEpisodes,
            Queue,
            PhotoLibrary,
            PhotoPlayQueue,
            VideoQueue,
            MediaPlaylist,
            AudioPlaylist,
        }
    }
}
