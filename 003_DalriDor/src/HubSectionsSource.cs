/*
 * Builds and maintains an observable list of hub section view models, each holding a tile grid,
 * from container responses fetched by relative address or from lists supplied by the caller. Home
 * and library hubs come from Load and are refreshed by Update: sections are matched by hub
 * identifier, then refreshed, removed, inserted or appended. On the home screen a pair of chained
 * requests can add queue and recommendation sections, either right away or deferred until Load's
 * first response. The dynamic path chunks a flat child list into fixed-size sections and pages
 * more items in as CurrentIndex moves, tracking the loaded item range and one in-flight page
 * request. A running tile index shared by the music and HD tile builders numbers every tile across
 * all sections, and it also sets the upper end of the loaded range.
 */
using Microsoft.Xbox.Services;
using DalriDor.Tiles;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.ServiceAccess;
using BraviNor;
using PlexResources;
using DalriDor.Helpers;
using DalriDor.Pages;

namespace DalriDor
{
    public class HubSectionsSource : ObservableCollection<HubSectionViewModel>
    {
        /// <summary>
        /// Relative path used by every server request here; built in the constructors, and Update
        /// appends an extra query string to it.
        /// </summary>
        string _address;
        /// <summary>
        /// The one outstanding non-paging request, so Cancel can abort it; each response handler
        /// nulls it, and the chained web content requests overwrite it, so Cancel reaches only the
        /// latest of those.
        /// </summary>
        IRequestItem _activeRequest;
        /// <summary>
        /// Set by the first Load response; it decides whether the public RequestWebContent acts at
        /// once or defers to Load through _homeNeedWebContentOnLoad.
        /// </summary>
        bool _homeIsLoadCalled;
        /// <summary>
        /// Deferred request for web content, consumed and cleared at most once by Load's response
        /// handler.
        /// </summary>
        bool _homeNeedWebContentOnLoad;
        /// <summary>
        /// Parent item of a child listing; it picks music or HD tiles in AddNewHubSection and
        /// becomes the Tag of playlist tiles.
        /// </summary>
        BraviNor.PlexItem _item;
        Action<HubSectionsSource> _callback;
        int _maxTilesPerSection;
        bool _isAudioPlayList;
        /// <summary>
        /// Passed to every AddNewHubSection call on the dynamic path and reset to 1 by
        /// LoadDynamicHubSections; Load and LoadArtistHubs use locals of the same name instead.
        /// </summary>
        int sectionMoreNumber;
        /// <summary>
        /// Running tile position across all dynamic sections, assigned to each music or HD tile and
        /// then incremented; after a page is built it equals the number of items turned into tiles
        /// since the last reset.
        /// </summary>
        int _index;
        bool _relatedStatus;
        /// <summary>
        /// Fixed identifiers let the web content sections be found again to avoid adding them twice
        /// or to remove them when unrated content is turned off.
        /// </summary>
        private string _homeQueueSectionId = "plextv.queue.items";
        private string _homeRecommendationSectionId = "plextv.recommended.items";

        /// <summary>
        /// Blocks a second web content fetch; only an empty or failed queue response clears it
        /// again.
        /// </summary>
        bool _requestedWebContent;

        PlexServerViewModel _server;

        #region constructors
        /// <summary>
        /// An empty or null key gives the home hubs address; otherwise, for key "5" the address
        /// becomes "hubs/sections/5?excludeMusic=1&amp;excludePhotos=1&amp;excludePlaylist=1".
        /// </summary>
        public HubSectionsSource(PlexServerViewModel server, string sectionKey)
        {
            _server = server;
            SectionKey = sectionKey;
            if (string.IsNullOrEmpty(sectionKey))
            {
                _address = "hubs";
            }
            else
            {
                _address = string.Format("hubs/sections/{0}?excludeMusic=1&excludePhotos=1&excludePlaylist=1", (object)sectionKey);
            }
        }

        /// <summary>
        /// The home hubs: the same as a null section key.
        /// </summary>
        public HubSectionsSource(PlexServerViewModel server)
            : this(server, null)
        {
        }

        /// <summary>
        /// Leaves _server and _address unset, so on such an instance only LoadFromList and
        /// LoadFromPlexList, which use neither, can be called.
        /// </summary>
        public HubSectionsSource()
        {

        }

        /// <summary>
        /// The address is the parent item's address with the key appended, and SectionKey stays
        /// null. A remote client, when given, is used by LoadArtistHubs, LoadDynamicHubSections and
        /// RequestPage, while Load and Update always use the server's own client.
        /// </summary>
        public HubSectionsSource(PlexServerViewModel server, PlexItem item, string key, PlexClient remoteClient = null)
        {
            _server = server;
            _address = item.Address + key;
            _item = item;
            _remoteClient = remoteClient;
        }
        #endregion

        #region properties

        public string SectionKey { get; set; }
        /// <summary>
        /// Read from the first page's "totalSize"; while it is zero, OnCurrentIndexChanged never
        /// pages.
        /// </summary>
        public int TotalCount { get; protected set; }
        /// <summary>
        /// Number of visible items; added to the current index to decide when the next page is
        /// needed.
        /// </summary>
        public int ItemsInView { get; set; }
        /// <summary>
        /// Page size for the dynamic path, set by LoadDynamicHubSections and used for each later
        /// page.
        /// </summary>
        public int BufferCount { get; set; }
        /// <summary>
        /// Raised after each page response, whether it succeeded or not.
        /// </summary>
        public Action PagedContentLoaded { get; set; }

        /// <summary>
        /// Item range already built as sections: low is inclusive and high is exclusive.
        /// </summary>
        protected int _loadedIndexLow;
        protected int _loadedIndexHigh;
        protected int _currentIndex;
        /// <summary>
        /// Start and count of the page in flight, so a repeat request for the same range is
        /// ignored.
        /// </summary>
        protected int _previousRequestIndex;
        protected int _previousRequestCount;
        protected PlexClient _remoteClient;
        protected IRequestItem _previousRequest;

        public int CurrentIndex
        {
            get
            {
                return _currentIndex;
            }
            set
            {
                // A change fires the paging check, and so does setting 0 while already 0, so an
                // initial assignment of 0 still runs OnCurrentIndexChanged once.
                if (_currentIndex != value || (_currentIndex == 0 && value == 0))
                {
                    _currentIndex = value;
                    OnCurrentIndexChanged();
                }
            }
        }
        #endregion

        #region methods
        public void Cancel()
        {
            // Only the hub or web request is cancelled; a paging request held in _previousRequest
            // is not affected.
            if (_activeRequest != null)
            {
                _activeRequest.Cancel();
                _activeRequest = null;
            }
        }

        #region Load HUBS
        public void Load(Action<HubSectionsSource> callback)
        {
            // Each returned hub with a positive size and a child container is matched by
            // identifier. A match gets refreshed content, or is removed when no content can be
            // built. An unmatched "continue" hub is inserted at position 1, and any other hub is
            // appended.
            _activeRequest = _server.Client.GetContainerAsyncNoCache(_address, (request, response) =>
            {
                // Recorded before processing so any later public RequestWebContent call goes
                // straight to OnAllowUnratedContentChanged instead of deferring.
                _homeIsLoadCalled = true;
                _activeRequest = null;
                // Counts every hub in the response, including skipped ones, so a section's number
                // is its position in the response: the third hub gets 3 even if the second was
                // empty.
                int sectionMoreNumber = 1;
                if (response.IsSuccessful && response.Container != null)
                {
                    var hubsItems = response.Container.Children;
                    if (hubsItems != null)
                    {
                        MainViewModel.Instance.SetAppBusy("UpdatingHubs", true);

                        foreach (var hubSection in hubsItems)
                        {
                            if (hubSection.Get<int>("size") > 0 && hubSection.HubContainer != null && hubSection.HubContainer.Children != null)
                            {
                                string hubSectionId = hubSection.Get("hubIdentifier");
                                HubSectionViewModel section = this.FirstOrDefault(hubVM => hubVM.Id == hubSectionId);
                                if (section != null)
                                {
                                    HeroTileContent content = GetHubSectionTileContent(hubSection, section.SectionMoreNumber);
                                    if (content != null)
                                    {
                                        section.Content = content;
                                    }
                                    else
                                    {
                                        Remove(section);
                                    }
                                }
                                else if (hubSectionId.ToLower().EndsWith("continue"))
                                {
                                    HeroTileContent content = GetHubSectionTileContent(hubSection, 1);
                                    if (content != null)
                                    {
                                        var continueWatching = new HubSectionViewModel
                                        {
                                            Id = hubSection.Get("hubIdentifier"),
                                            Header = hubSection.GetTitle().ToUpper(),
                                            Content = content,
                                            SectionMoreNumber = 1
                                        };
                                        // Placed at index 1, after whatever section is first,
                                        // rather than appended at the end.
                                        this.Insert(1, continueWatching);
                                        continueWatching.Content = content;
                                    }
                                }
                                else
                                {
                                    HeroTileContent content = GetHubSectionTileContent(hubSection, sectionMoreNumber);
                                    if (content != null)
                                    {
                                    var hubItem = new HubSectionViewModel
                                    {
                                        Id = hubSection.Get("hubIdentifier"),
                                        Header = hubSection.GetTitle().ToUpper(),
                                        Content = content,
                                        SectionMoreNumber = sectionMoreNumber
                                    };
                                    this.Add(hubItem);
                                    }
                                }
                            }
                            sectionMoreNumber++;
                        }
                    }
                }
                // Cleared whatever the outcome, including failed responses where the busy flag was
                // never set.
                MainViewModel.Instance.SetAppBusy("UpdatingHubs", false);
                // The caller is notified before any web content request; RequestWebContent calls
                // the same callback again once its sections are added.
                callback(this);

                // Library section sources never get queue or recommendation sections.
                if (!string.IsNullOrEmpty(SectionKey))
                {
                    return;
                }

                if (_homeNeedWebContentOnLoad
                    && MainViewModel.Instance.AllowUnratedContent
                    && MainViewModel.Instance.Account.IsAccountHasOwnServer)
                {
                    _homeNeedWebContentOnLoad = false;
                    // Continues numbering after the last hub, so the queue and recommended
                    // sections get the next More numbers.
                    RequestWebContent(sectionMoreNumber, callback);
                }
            }, true, false);
        }
        #endregion

        #region LoadArtistHubs
        public void LoadArtistHubs(Action<HubSectionsSource> callback)
        {
            // A remote client, when present, takes precedence over the server's own client.
            PlexClient requestClient = _remoteClient != null ? _remoteClient : _server.Client;

            _activeRequest = requestClient.GetContainerAsyncNoCache(_address, (request, response) =>
            {
                _activeRequest = null;
                int sectionMoreNumber = 1;
                if (response.IsSuccessful && response.Container != null && response.Container.Children != null)
                {
                    // Only album directories are kept; each section then holds two of them.
                    var hubsItems = response.Container.Children.Where(p => p.Type == PlexItemType.AlbumDirectory).ToList();

                    if (hubsItems != null)
                    {
                        MainViewModel.Instance.SetAppBusy("UpdatingHubs", true);

                        List<PlexItem> hubResults = new List<PlexItem>();
                        // Counted down before each full pair to give descending Ids. For 5 albums
                        // this starts at 2, so the pairs get "1" and "0", and the leftover album
                        // also gets "0".
                        var totalSections = hubsItems.Count / 2;
                        // Formatted with the total album count; AddArtistHubSection shows it only
                        // on the section added while the collection holds exactly two entries.
                        string headerText = string.Format(AppStrings.AvailableAlbumsText, hubsItems.Count);
                        for (int i = 0; i < hubsItems.Count; i++)
                        {
                            hubResults.Add(hubsItems[i]);
                            if ((i + 1) % 2 == 0)
                            {
                                totalSections--;
                                // Every artist section gets sectionMoreNumber 1, because the local
                                // is never incremented here.
                                AddArtistHubSection(sectionMoreNumber, hubResults, totalSections, headerText);
                                hubResults.Clear();
                            }
                        }

                        if (hubResults != null && hubResults.Count > 0)
                        {
                            AddArtistHubSection(sectionMoreNumber, hubResults, totalSections, headerText);
                        }
                    }
                }
                MainViewModel.Instance.SetAppBusy("UpdatingHubs", false);
                callback(this);
            }, true, false);
        }
        #endregion

        #region Load from VirtualList
        /// <summary>
        /// Reuses the tile objects already held by the virtualized list, cast to track tiles,
        /// instead of creating new ones. maxTilesPerSection must be positive, because both the
        /// division and the modulus use it.
        /// </summary>
        internal void LoadFromList(VirtualizedPlexListDataSource<PlexItemTileContent> _nowPlayingSource, int maxTilesPerSection)
        {
            var list = _nowPlayingSource.Items as VirtualizedList;
            var trackTileContents = list.GetItemsList().Select(p => (PlayerTrackPlexItemTileContent)p.Value.Content).ToList();

            // For 7 tracks and 3 per section this is 2, so the full chunks get Ids "1" and "0" and
            // the single leftover track also gets "0".
            var totalSections = trackTileContents.Count / maxTilesPerSection;
            List<PlayerTrackPlexItemTileContent> hubResults = new List<PlayerTrackPlexItemTileContent>();
            for (int i = 0; i < trackTileContents.Count; i++)
            {
                hubResults.Add(trackTileContents[i]);
                if ((i + 1) % maxTilesPerSection == 0)
                {
                    totalSections--;
                    AddFromList(hubResults, totalSections);
                    hubResults.Clear();
                }
            }

            if (hubResults != null && hubResults.Count > 0)
            {
                AddFromList(hubResults, totalSections);
            }
        }

        /// <summary>
        /// Same chunking as LoadFromList, but builds new HD tiles from items; the queue flags only
        /// decide the tile Tag and image attribute.
        /// </summary>
        internal void LoadFromPlexList(List<PlexItem> _items, int maxTilesPerSection, bool isVideoQueue = false, bool isPhotoQueue = false)
        {
            var totalSections = _items.Count / maxTilesPerSection;
            List<PlexItem> hubResults = new List<PlexItem>();
            for (int i = 0; i < _items.Count; i++)
            {
                hubResults.Add(_items[i]);
                if ((i + 1) % maxTilesPerSection == 0)
                {
                    totalSections--;
                    AddFromList(hubResults, totalSections, isVideoQueue, isPhotoQueue);
                    hubResults.Clear();
                }
            }

            if (hubResults != null && hubResults.Count > 0)
            {
                AddFromList(hubResults, totalSections, isVideoQueue, isPhotoQueue);
            }
        }

        private void AddFromList(List<PlayerTrackPlexItemTileContent> _items, int totalSections)
        {
            // No header or More number is set, so these sections keep the view model defaults.
            var trackTileContent = GetMusicHubSectionTileContentFromList(_items, 1);

            if (trackTileContent != null)
            {
                var hubItem = new HubSectionViewModel
                {
                    Id = totalSections.ToString(),
                    Content = trackTileContent
                };
                this.Add(hubItem);
            }
        }

        private void AddFromList(List<PlexItem> _items, int totalSections, bool isVideoQueue = false, bool isPhotoPlayqueue = false)
        {
            // Playlist mode is off here, so tiles are tagged only through the video or photo queue
            // flags.
            var hubSection = GetHDTileHubSectionTileContent(_items, 1, false, isVideoQueue, isPhotoPlayqueue);

            if (hubSection != null)
            {
                var hubItem = new HubSectionViewModel
                {
                    Id = totalSections.ToString(),
                    Content = hubSection,
                };
                this.Add(hubItem);
            }
        }
        #endregion


        #region Dynamic Load

        /// <summary>
        /// The settings are stored in fields because OnInitialResponse and later page responses
        /// build sections from them long after this call returns. Resetting _index restarts tile
        /// numbering at 0.
        /// </summary>
        public void LoadDynamicHubSections(Action<HubSectionsSource> callback, int maxTilesPerSection, bool relatedStatus = false, bool isAudioPlayList = false)
        {
            _callback = callback;
            _maxTilesPerSection = maxTilesPerSection;
            _relatedStatus = relatedStatus;
            _isAudioPlayList = isAudioPlayList;
            _index = 0;
            sectionMoreNumber = 1;
            // With three tiles per section a 21-item page splits into seven full sections; with
            // four per section, 20 splits into five.
            if (maxTilesPerSection == 3)
                BufferCount = 21;
            else
                BufferCount = 20;
            MainViewModel.Instance.SetAppBusy("UpdatingHubs", true);
            PlexClient requestClient = _remoteClient != null ? _remoteClient : _server.Client;
            // Requests items 0 to BufferCount-1; OnInitialResponse then builds the first sections
            // and sets the loaded range.
            _activeRequest = requestClient.GetContainerAsyncNoCache(_address, OnInitialResponse, 0, BufferCount, true, _relatedStatus);
        }

        private void AddArtistHubSection(int sectionMoreNumber, List<PlexItem> items, int totalSections, string headertext)
        {
            // Builds square album tiles with empty titles and no More tile.
            var hubItemcontent = GetHubSectionTileContent(items, sectionMoreNumber);
            if (hubItemcontent != null)
            {
                HubSectionViewModel section =
                    new HubSectionViewModel()
                    {
                        Id = totalSections.ToString(),
                        Header = this.Count == 2 ? headertext : string.Empty,
                        Content = hubItemcontent,
                        SectionMoreNumber = sectionMoreNumber
                    };
                this.Add(section);
            }
        }

        /// <summary>
        /// Music track cards are used when the parent is an album directory, or when the audio
        /// playlist flag is set and a parent exists. Any other case, including a null parent, gets
        /// HD tiles.
        /// </summary>
        private void AddNewHubSection(int sectionMoreNumber, List<PlexItem> items, int totalSections, bool isAudioPlayList = false)
        {
            HeroTileHDAlbumContent content = null;

            // The parent's "type" attribute, not its PlexItemType, decides playlist mode, in which
            // each tile is tagged with the parent instead of its own item.
            var isPlaylist = _item != null && _item.Get("type") == "playlist";
            if ((_item != null && _item.Type == PlexItemType.AlbumDirectory) || (_item != null && isAudioPlayList == true))
            {
                content = GetMusicHubSectionTileContent(items, sectionMoreNumber, isPlaylist);
            }
            else
            {
                content = GetHDTileHubSectionTileContent(items, sectionMoreNumber, isPlaylist);
            }
            if (content != null)
            {
                HubSectionViewModel section =
                    new HubSectionViewModel()
                    {
                        Id = totalSections.ToString(),
                        Header = string.Empty,
                        Content = content,
                        SectionMoreNumber = sectionMoreNumber
                    };
                this.Add(section);
            }
        }

        private void RequestWebContent(int sectionMoreNumber, Action<HubSectionsSource> callback)
        {
            // Returns early when either web section is already listed, or when a fetch was already
            // started, so repeated calls add each section at most once.
            if (this.Items != null && this.Items.Count > 0)
            {
                bool isAlreadyContainTheData = this.Items.Any(p => p.Id == _homeQueueSectionId || p.Id == _homeRecommendationSectionId);
                if (isAlreadyContainTheData)
                {
                    return;
                }
            }

            if (_requestedWebContent)
            {
                return;
            }

            _requestedWebContent = true;
            MainViewModel.Instance.SetAppBusy("UpdatingHubs", true);

            // Both requests go through a client built from the signed-in account's auth token, not
            // the media server client; the recommendations request is chained inside the queue
            // callback.
            var plexTVClient = PlexClient.FromMyPlexAccessToken(MainViewModel.Instance.Account.PlexAuthToken);
            _activeRequest = plexTVClient.GetContainerAsync("/pms/playlists/queue/all", (plexTVRequest, plexTVResponse) =>
            {
                _activeRequest = null;
                HeroTileHDContent content = null;

                if (plexTVResponse.IsSuccessful && plexTVResponse.Container != null && plexTVResponse.Container.Children != null && plexTVResponse.Container.Children.Count > 0)
                {
                    content = GetClipsContent(plexTVResponse.Container.Children, sectionMoreNumber, OnMoreQueue);
                }
                else
                {
                    // Only a failed or empty queue response clears the guard, allowing a later
                    // retry; the recommendations request is still sent either way.
                    _requestedWebContent = false;
                }

                if (content != null)
                {
                    var section =
                        new HubSectionViewModel
                        {
                            Id = _homeQueueSectionId,
                            Header = AppStrings.WatchLaterText,
                            Content = content,
                            SectionMoreNumber = sectionMoreNumber
                        };
                    this.Add(section);
                }

                // Advanced whether or not the queue section was added, so recommendations always
                // take the next number.
                sectionMoreNumber++;

                _activeRequest = plexTVClient.GetContainerAsync("/pms/playlists/recommendations/all", (plexRecRequest, plexRecResponse) =>
                {
                    _activeRequest = null;

                    HeroTileHDContent recContent = null;

                    if (plexRecResponse.IsSuccessful && plexRecResponse.Container != null && plexRecResponse.Container.Children != null && plexRecResponse.Container.Children.Count > 0)
                    {
                        recContent = GetClipsContent(plexRecResponse.Container.Children, sectionMoreNumber, OnMoreRecommended);
                    }

                    if (recContent != null)
                    {
                        var section =
                            new HubSectionViewModel
                            {
                                Id = _homeRecommendationSectionId,
                                Header = AppStrings.RecommendHubTitle,
                                Content = recContent,
                                SectionMoreNumber = sectionMoreNumber
                            };
                        this.Add(section);
                    }

                    sectionMoreNumber++;
                    // The busy flag set before the first request is cleared only here, after both
                    // responses.
                    MainViewModel.Instance.SetAppBusy("UpdatingHubs", false);

                    // A null callback is allowed, as when the call came through
                    // OnAllowUnratedContentChanged without one.
                    if (callback != null)
                    {
                        callback(this);
                    }
                }, false, false);
            }, false, false);
        }

        private HeroTileHDContent GetClipsContent(List<PlexItem> plexItems, int sectionMoreNumber, Action moreAction)
        {
            // 5 items + 1 more item
            var itemsCount = plexItems.Count > 6 ? 5 : plexItems.Count;

            // Wide two-by-two hero layout with three rows of 226-wide tiles; the first clip uses
            // the hero image and the rest use medium rectangles.
            HeroTileHDContent content = new HeroTileHDContent();
            content.HeroTileColumnSpan = 2;
            content.HeroTileRowSpan = 2;
            content.TileWidth = 226;
            content.TileRows = 3;

            for (int i = 0; i < itemsCount; i++)
            {
                PlexItem item = plexItems[i];
                var tileContent = new PlexItemTileContent(item);
                tileContent.ImageUri = tileContent.GetImage(i == 0 ? PlexItemTileImageKind.Hero : PlexItemTileImageKind.MediumRectangle, "thumb", false);

                content.Items.Add(tileContent);
            }

            // With 7 children, 5 tiles plus a More tile are shown; with exactly 6, all 6 are shown
            // and no More tile is added.
            if (itemsCount != plexItems.Count)
            {
                content.Items.Add(new ValralioItemActionContent { Title = AppStrings.MoreText, ShortTitle = AppStrings.MoreText, VuiText = string.Format(AppStrings.MoreVuiText, sectionMoreNumber), Action = moreAction });
            }
            return content;
        }

        /// <summary>
        /// For updating watch status of items.
        /// </summary>
        /// <param name="callback"></param>
        public void Update(Action<HubSectionsSource> callback)
        {
            // The appender is seeded with _address, and only its query string is appended, adding
            // onlyTransient=1 to the normal hubs request.
            var updateClient = new QueryStringAppender(_address);
            updateClient.Add("onlyTransient", "1");
            // Unlike Load, this refreshes or removes only sections already listed and inserts new
            // "continue" hubs; other new hubs are ignored, and the busy flag is not touched.
            _activeRequest = _server.Client.GetContainerAsyncNoCache(_address + updateClient.ToString(), (request, response) =>
            {
                _activeRequest = null;
                if (response.IsSuccessful && response.Container != null)
                {
                    var hubsItems = response.Container.Children;
                    if (hubsItems != null)
                    {
                        foreach (var hubSection in hubsItems)
                        {
                            string hubSectionId = hubSection.Get("hubIdentifier");
                            HubSectionViewModel section = this.FirstOrDefault(hubVM => hubVM.Id == hubSectionId);
                            if (section != null)
                            {
                                // Size is not checked before this call, so a listed hub that is
                                // now empty yields null and its section is removed.
                                HeroTileContent content = GetHubSectionTileContent(hubSection, section.SectionMoreNumber);
                                if (content != null)
                                {
                                    section.Content = content;
                                }
                                else
                                {
                                    Remove(section);
                                }
                            }
                            else if (hubSectionId.ToLower().EndsWith("continue"))
                            {
                                HeroTileContent content = GetHubSectionTileContent(hubSection, 1);
                                if (content != null)
                                {
                                    var continueWatching = new HubSectionViewModel
                                    {
                                        Id = hubSection.Get("hubIdentifier"),
                                        Header = hubSection.GetTitle().ToUpper(),
                                        Content = content,
                                        SectionMoreNumber = 1
                                    };
                                    this.Insert(1, continueWatching);
                                    continueWatching.Content = content;
                                }
                            }
                        }
                    }
                }
                // Called even when the request failed, with the collection unchanged.
                callback(this);
            }, true, false);
        }

        #endregion

        #region tile content generation
        /// <summary>
        /// Returns null for an empty hub, a missing child container or a missing identifier, and
        /// callers treat null as skip or remove. The layout is chosen by matching the lower-cased
        /// identifier and the type, in this order: continue, album or music or photo, clip or
        /// playlist, then a default portrait grid.
        /// </summary>
        private HeroTileContent GetHubSectionTileContent(PlexItem hubSection, int sectionMoreNumber)
        {
            if (hubSection.Get<int>("size") == 0 || hubSection.HubContainer == null || hubSection.HubContainer.Children == null)
            {
                return null;
            }

            HeroTileContent content;

            var children = hubSection.HubContainer.Children;
            int maxChildren = 0;
            PlexItemTileImageKind heroImageKind = PlexItemTileImageKind.HeroPortrait;
            PlexItemTileImageKind imageKind = PlexItemTileImageKind.Portrait;
            var hubSectionId = hubSection.Get("hubIdentifier");
            var hubSectionType = hubSection.Get("type");

            if (string.IsNullOrEmpty(hubSectionId))
            {
                return null;
            }

            hubSectionId = hubSectionId.ToLower();

            // Checked first, so a continue hub gets the rectangle layout even when its type is
            // "album".
            if (hubSectionId.EndsWith("continue"))
            {
                content = new HeroTileHDContent();
                content.TileWidth = 226;
                content.TileRows = 3;
                maxChildren = 3;
                heroImageKind = PlexItemTileImageKind.MediumRectangle;
                imageKind = PlexItemTileImageKind.MediumRectangle;
            }
            else if (hubSectionType == "album" || hubSectionId.StartsWith("music") || hubSectionId.Contains("photo"))
            {
                content = new HeroTileHDContent();
                content.HeroTileColumnSpan = 3;
                content.HeroTileRowSpan = 3;
                content.TileWidth = 156;
                content.TileRows = 3;
                maxChildren = 4;
                heroImageKind = PlexItemTileImageKind.HeroSquare;
                imageKind = PlexItemTileImageKind.Square;
            }
            else if (hubSectionType == "clip" || hubSectionType == "playlist")
            {
                content = new HeroTileHDContent();
                content.HeroTileColumnSpan = 2;
                content.HeroTileRowSpan = 2;
                content.TileWidth = 226;
                content.TileRows = 3;
                maxChildren = 6;
                heroImageKind = PlexItemTileImageKind.Hero;
                imageKind = PlexItemTileImageKind.MediumRectangle;


            }
            else
            {
                content = new HeroTileContent();
                content.HeroTileColumnSpan = 2;
                content.HeroTileRowSpan = 2;
                content.TileWidth = 132;
                content.TileRows = 2;
                maxChildren = 5;
                heroImageKind = PlexItemTileImageKind.HeroPortrait;
                imageKind = PlexItemTileImageKind.Portrait;
            }
            bool hasMore = hubSection.Get("more") == "1";

            // A slot is kept for the More tile only when the children fill the maximum. An album
            // hub with 10 children and more="1" shows 3 tiles plus More; with 2 children it shows
            // both plus More.
            int childrenCount = Math.Min(maxChildren, children.Count);

            if (childrenCount == maxChildren)
            {
                if (hasMore)
                {
                    childrenCount -= 1;
                }
            }

            ObservableCollection<PhotoItemTileContent> albumContentList = new ObservableCollection<PhotoItemTileContent>();

            for (int i = 0; i < childrenCount; i++)
            {

                var listItem = children[i];
                PlexItemTileContent tileContent = new PlexItemTileContent(listItem);
                if (hubSectionType == "album" || hubSectionId.StartsWith("music"))
                {
                    tileContent.Title = string.Empty;
                }
                if (hubSectionId.EndsWith("continue"))
                {
                    // Video items use their "thumb" image and other items use "art"; the view
                    // offset flag is enabled only for tiles in continue hubs.
                    tileContent.ImageUri = tileContent.GetImage(i == 0 ? heroImageKind : imageKind, listItem.Type == PlexItemType.Video ? "thumb" : "art", false);
                    tileContent.IsEnabledViewOffset = true;
                }
                else if (hubSectionType == "playlist")
                {
                    // Playlist tiles are rebuilt as playlist tiles, and a composite image URI,
                    // when present, is resolved through the client built from the account token.
                    tileContent = new PlayListHDItemTileContent(listItem);
                    string compositeUri = tileContent.GetImageSourceUrl("composite");

                    // generate the playlist Composite Uri if it has composite uri attribute.
                    if (!string.IsNullOrEmpty(compositeUri))
                    {
                        var client = PlexClient.FromMyPlexAccessToken(MainViewModel.Instance.Account.PlexAuthToken);

                        tileContent.ImageUri = PlexClient.GetCompositeUri(client, tileContent.GetImageResolution(i == 0 ? heroImageKind : imageKind), compositeUri, listItem);
                    }
                    else
                    {
                        tileContent.ImageUri = tileContent.GetImage(i == 0 ? heroImageKind : imageKind, "thumb", false);
                    }
                }
                else if (hubSectionType == "album" || hubSectionId.StartsWith("music"))
                {
                    tileContent.ImageUri = tileContent.GetImage(i == 0 ? heroImageKind : imageKind, tileContent.GetPosterIThumbmageAttribute(), true);
                }
                else if (hubSectionType == "photo")
                {
                    // Photo hubs ignore the hero and portrait kinds chosen above and always use
                    // medium rectangle images.
                    tileContent = GetPhotoItemTileContent(listItem, PlexItemTileImageKind.MediumRectangle, "thumb");

                    if (listItem.Type == PlexItemType.PhotoItem)
                    {
                        // listItem is declared inside the loop body, so each closure keeps its own
                        // photo item for building the play queue.
                        Action<PlexItemTileContent> onPhotoItemSelectedAction = (selectedItem) =>
                        {
                            PlayQueueHelper.CreatePhotoPlayQueue(selectedItem as PhotoItemTileContent, listItem, PhotoType.Library, string.Empty, false, false);
                        };
                        tileContent.Tag = onPhotoItemSelectedAction;
                    }
                    if (listItem.Type == PlexItemType.PhotoItem)
                    {
                        albumContentList.Add(tileContent as PhotoItemTileContent);
                    }
                }
                else
                {
                    tileContent.ImageUri = tileContent.GetImage(i == 0 ? heroImageKind : imageKind, tileContent.GetPosterImageAttribute(), false);
                }
                content.Items.Add(tileContent);
            }

            if (hasMore)
            {
                // The hub item itself is the More tile's Tag, and OnMore uses its key, title and
                // identifier to choose the target page.
                content.Items.Add(new ValralioItemActionContent { Title = AppStrings.MoreText, ShortTitle = AppStrings.MoreText, VuiText = string.Format(AppStrings.MoreVuiText, sectionMoreNumber), ActionWithContent = OnMore, Tag = hubSection });
            }
            return content;
        }

        /// <summary>
        /// All items become square album art tiles with empty titles in a one-column grid 220 wide
        /// and 440 high; this layout never adds a More tile.
        /// </summary>
        private HeroTileHDAlbumContent GetHubSectionTileContent(List<PlexItem> items, int sectionMoreNumber)
        {
            HeroTileHDAlbumContent content;

            PlexItemTileImageKind imageKind = PlexItemTileImageKind.Portrait;

            content = new HeroTileHDAlbumContent();
            content.HeroTileColumnSpan = 1;
            content.HeroTileRowSpan = 1;
            content.TileWidth = 220;
            content.TileRows = 2;
            content.HeroTileGridWidth = 220;
            content.HeroTileGridHeight = 440;
            imageKind = PlexItemTileImageKind.Square;

            for (int i = 0; i < items.Count; i++)
            {
                var listItem = items[i];
                PlexItemTileContent tileContent = new PlexItemTileContent(listItem);
                tileContent.Title = string.Empty;
                tileContent.ImageUri = tileContent.GetImage(imageKind, "thumb", true);
                content.Items.Add(tileContent);
            }

            return content;
        }

        /// <summary>
        /// Tiles are tagged with the parent item in playlist mode, otherwise with their own item.
        /// Their Index continues the shared counter, so with three per section the second section's
        /// tiles get 3, 4 and 5.
        /// </summary>
        private HeroTileHDAlbumContent GetMusicHubSectionTileContent(List<PlexItem> items, int sectionMoreNumber, bool isPlaylist = false)
        {
            HeroTileHDAlbumContent content = new HeroTileHDAlbumContent();
            content.HeroTileColumnSpan = 1;
            content.HeroTileRowSpan = 1;
            content.TileWidth = 350;
            content.TileRows = 3;
            content.HeroTileGridWidth = 370;
            content.HeroTileGridHeight = 395;

            for (int i = 0; i < items.Count; i++)
            {
                var listItem = items[i];
                TrackCardPlexItemTileContent tileContent = null;
                tileContent = GetTrackCardPlexItemTileContent(listItem, PlexItemTileImageKind.Square, "thumb");

                if (isPlaylist)
                {
                    tileContent.Tag = _item;
                }
                else
                {
                    tileContent.Tag = listItem;
                }

                tileContent.Index = _index;

                content.Items.Add(tileContent);
                _index++;
            }

            return content;
        }

        /// <summary>
        /// The given track tiles are added as they are, with no new tile objects and no change to
        /// their index or tag.
        /// </summary>
        private HeroTileHDAlbumContent GetMusicHubSectionTileContentFromList(List<PlayerTrackPlexItemTileContent> items, int sectionMoreNumber)
        {
            HeroTileHDAlbumContent content = new HeroTileHDAlbumContent();
            content.HeroTileColumnSpan = 1;
            content.HeroTileRowSpan = 1;
            content.TileWidth = 350;
            content.TileRows = 3;
            content.HeroTileGridWidth = 350;
            content.HeroTileGridHeight = 395;

            for (int i = 0; i < items.Count; i++)
            {
                var listItem = items[i];

                content.Items.Add(listItem);
            }

            return content;
        }

        /// <summary>
        /// Video items always use "thumb". Other items switch to "art" in a video queue, or in a
        /// playlist when the item is a video item.
        /// </summary>
        private HeroTileHDAlbumContent GetHDTileHubSectionTileContent(List<PlexItem> items, int sectionMoreNumber, bool isPlaylist = false, bool isVideoQueue = false, bool isPhotoQueue = false)
        {
            HeroTileHDAlbumContent content = new HeroTileHDAlbumContent();
            content.HeroTileColumnSpan = 1;
            content.HeroTileRowSpan = 1;
            content.TileWidth = 325;
            content.TileRows = 2;
            content.HeroTileGridWidth = 325;
            content.HeroTileGridHeight = 395;

            for (int i = 0; i < items.Count; i++)
            {
                var listItem = items[i];
                string imageAttribute = "thumb";
                if (listItem.Type != PlexItemType.Video)
                {
                    if (isVideoQueue || (isPlaylist && listItem.IsVideoItem))
                    {
                        imageAttribute = "art";
                    }
                }

                HDItemTileContent tileContent = HDItemTileContent.GetHDItemTileContent(listItem, PlexItemTileImageKind.MediumRectangle, imageAttribute, isVideoQueue);

                // Tag priority is playlist parent, then the "VideoQueue" string, then
                // "PhotoQueue"; when none applies the tile keeps its default Tag.
                if (isPlaylist)
                {
                    tileContent.Tag = _item;
                }
                else if (isVideoQueue)
                {
                    tileContent.Tag = "VideoQueue";
                }
                else if (isPhotoQueue)
                {
                    tileContent.Tag = "PhotoQueue";
                }

                tileContent.Index = _index;

                content.Items.Add(tileContent);
                _index++;

                // Photo items lose their title after the tile is added, so their tiles show only
                // the image.
                if (listItem.Type == PlexItemType.PhotoItem)
                {
                    tileContent.Title = string.Empty;
                }
            }

            return content;
        }

        /// <summary>
        /// An empty or null attribute falls back to the tile's poster image attribute; photo items
        /// get an empty title.
        /// </summary>
        private PhotoItemTileContent GetPhotoItemTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null)
        {
            PhotoItemTileContent tileContent = new PhotoItemSquareTileContent(listItem);
            tileContent.ImageUri = tileContent.GetImage(imageKind, !string.IsNullOrEmpty(imageAttribute) ? imageAttribute : tileContent.GetPosterImageAttribute(), false);
            if (listItem.Type == PlexItemType.PhotoItem)
            {
                tileContent.Title = string.Empty;
            }
            return tileContent;
        }
        #endregion

        #region OnMore

        private void OnMoreQueue()
        {
            MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.Queue) { Rows = 2 });
        }

        private void OnMoreRecommended()
        {
            MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.Recommends) { Rows = 2 });
        }

        /// <summary>
        /// The More tile's Tag holds the hub item. Routing checks, in order, a "playlists" suffix,
        /// music prefixes, photo prefixes, then a generic list. Unlike GetHubSectionTileContent,
        /// the identifier is not lower-cased here, so these matches are case-sensitive.
        /// </summary>
        private void OnMore(ActionContent content)
        {
            if (content.Tag != null)
            {
                PlexItem item = (PlexItem)content.Tag;
                string key = item.Get("key");
                string title = item.Get("title");
                // A More tile is only created for hubs with a non-empty identifier, so this value
                // is set whenever a More tile exists.
                string hubSectionId = item.Get("hubIdentifier");
                if (hubSectionId.EndsWith("playlists"))
                {
                    MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.UserPlayLists, key, SectionKey, null) { Title = title });
                }
                else if (hubSectionId.StartsWith("music") || hubSectionId.StartsWith("home.music"))
                {
                    MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.Albums, key, SectionKey, null) { Title = title, Rows = 2 });
                }
                else if (hubSectionId.StartsWith("photo") || hubSectionId.StartsWith("home.photos"))
                {
                    MainViewModel.Instance.Navigate(new DynamicHubPageContent(item, DynamicHubPageContent.GeneralHubPageKind.PhotoLibrary, ""));
                }
                else
                {
                    MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.GenericLongList, key, SectionKey, null) { Title = title });
                }
            }
        }

        #endregion

        public void OnAllowUnratedContentChanged(Action<HubSectionsSource> callback = null)
        {
            // With unrated content allowed and an owned server, the fetch runs only when no queue
            // section exists; the current section count becomes its More number.
            if (MainViewModel.Instance.AllowUnratedContent && MainViewModel.Instance.Account.IsAccountHasOwnServer)
            {
                HubSectionViewModel section = this.FirstOrDefault(hubVM => hubVM.Id == _homeQueueSectionId);
                if (section == null)
                {
                    RequestWebContent(this.Count, callback);
                }
            }
            else
            {
                // Otherwise both web sections are removed if present; each is looked up separately
                // because either one may be missing.
                HubSectionViewModel queueSection = this.FirstOrDefault(hubVM => hubVM.Id == _homeQueueSectionId);
                if (queueSection != null)
                {
                    Remove(queueSection);
                }

                HubSectionViewModel recommendSection = this.FirstOrDefault(hubVM => hubVM.Id == _homeRecommendationSectionId);
                if (recommendSection != null)
                {
                    Remove(recommendSection);
                }
            }
        }

        /// <summary>
        /// Before the first Load response this only sets a flag, and Load's handler then sends the
        /// request; afterwards it checks settings at once through OnAllowUnratedContentChanged.
        /// </summary>
        public void RequestWebContent(Action<HubSectionsSource> callback = null)
        {
            if (_homeIsLoadCalled)
            {
                OnAllowUnratedContentChanged(callback);
            }
            else
            {
                _homeNeedWebContentOnLoad = true;
            }
        }
        #endregion
        /// <summary>
        /// The busy flag is cleared and the stored callback runs even on failure; sections are
        /// built only when the response has a child list.
        /// </summary>
        private void OnInitialResponse(IRequestBase request, ValralioMediaServerResult result)
        {
            _activeRequest = null;

            if (result.IsSuccessful)
            {
                if (result.Container != null && result.Container.Children != null)
                {
                    OnInitialResponse(result);
                }
            }
            MainViewModel.Instance.SetAppBusy("UpdatingHubs", false);
            _callback(this);
        }

        /// <summary>
        /// The loaded range becomes 0 up to the number of tiles just built, because every built
        /// item advanced _index.
        /// </summary>
        protected virtual void OnInitialResponse(ValralioMediaServerResult result)
        {
            TotalCount = result.Container.Get<int>("totalSize");

            BuildHubSectionFromPlexItem(result.Container.Children);

            _loadedIndexLow = 0;
            _loadedIndexHigh = _index;
        }

        private void BuildHubSectionFromPlexItem(List<PlexItem> plexItems)
        {
            // Same chunking as the list loaders, but using the stored section size and shared More
            // number, and always appending the new sections.
            var totalSections = plexItems.Count / _maxTilesPerSection;

            List<PlexItem> plexHubItems = new List<PlexItem>();
            for (int i = 0; i < plexItems.Count; i++)
            {
                plexHubItems.Add(plexItems[i]);
                if ((i + 1) % _maxTilesPerSection == 0)
                {
                    totalSections--;
                    AddNewHubSection(sectionMoreNumber, plexHubItems, totalSections, _isAudioPlayList);
                    plexHubItems.Clear();
                }
            }

            if (plexHubItems != null && plexHubItems.Count > 0)
            {
                AddNewHubSection(sectionMoreNumber, plexHubItems, totalSections, _isAudioPlayList);
            }
        }

        /// <summary>
        /// Pages are requested only once a total is known. For example, with BufferCount 21, high
        /// 21, ItemsInView 6 and TotalCount 50, index 15 requests items 21 to 41, while index 10
        /// requests nothing and cancels any pending page.
        /// </summary>
        public void OnCurrentIndexChanged()
        {
            if (TotalCount > 0)
            {
                int bufferCount = BufferCount;
                if (_currentIndex < _loadedIndexLow && _loadedIndexLow > 0)
                {
                    // Requests the buffer just before the loaded range, clamped at 0.
                    RequestPage(Math.Max(_loadedIndexLow - bufferCount, 0), bufferCount);
                }
                else if (_currentIndex + ItemsInView >= _loadedIndexHigh && _loadedIndexHigh < TotalCount)
                {
                    RequestPage(_loadedIndexHigh, bufferCount);
                }
                else if (_previousRequest != null)
                {
                    _previousRequest.Cancel();
                    _previousRequestIndex = 0;
                    _previousRequestCount = 0;
                }
            }
        }

        /// <summary>
        /// The in-flight markers are cleared first so the same range can be requested again.
        /// PagedContentLoaded and the busy flag then run whatever the outcome.
        /// </summary>
        private void OnPageResponse(IRequestBase request, ValralioMediaServerResult result)
        {
            _previousRequest = null;
            _previousRequestIndex = 0;
            _previousRequestCount = 0;

            if (result.IsSuccessful)
            {
                ValralioMediaServerRequest plexRequest = (ValralioMediaServerRequest)request;
                OnPageResponse(plexRequest, result);
            }

            if (PagedContentLoaded != null)
            {
                PagedContentLoaded();
            }

            MainViewModel.Instance.SetAppBusy("UpdatingHubs", false);
        }

        protected virtual void OnPageResponse(ValralioMediaServerRequest request, ValralioMediaServerResult result)
        {
            ValralioContainer plexContainer = result.Container;

            // The page's start comes from the request itself (0 when absent), so the response can
            // be placed in the loaded range.
            int index = request.Start.HasValue ? request.Start.Value : 0;
            int count = plexContainer.Children.Count;
            int end = index + count;

            // loaded earlier items
            if (index < _loadedIndexLow)
            {
                if (index < _loadedIndexLow)
                {
                    BuildHubSectionFromPlexItem(plexContainer.Children);
                }
                _loadedIndexLow = index;
            }
            else
            {
                // loaded later items
                if (index >= _loadedIndexHigh)
                {
                    // Forward pages are built only when they start at or past the loaded end. With
                    // high 21, a 21-item page starting at 21 adds sections, tile indexes continue
                    // from 21, and high becomes 42.
                    BuildHubSectionFromPlexItem(plexContainer.Children);
                }
                _loadedIndexHigh = end;
            }
        }

        protected void RequestPage(int index, int count)
        {
            // An identical range already in flight is not sent again; a different range cancels
            // the earlier request before the new one is sent.
            if (_previousRequestIndex == index && _previousRequestCount == count)
            {
                // This request is already in progress don't worry about it
                return;
            }

            if (_previousRequest != null)
            {
                _previousRequest.Cancel();
            }
            _previousRequestIndex = index;
            _previousRequestCount = count;
            MainViewModel.Instance.SetAppBusy("UpdatingHubs", true);

            PlexClient requestClient = _remoteClient != null ? _remoteClient : _server.Client;

            // The page response is handled by OnPageResponse, which clears these markers and
            // extends the loaded range.
            _previousRequest = requestClient.GetContainerAsyncNoCache(_address, OnPageResponse, index, count, true, _relatedStatus);
        }

        private TrackCardPlexItemTileContent GetTrackCardPlexItemTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null)
        {
            // Track cards hide the watched and unwatched flag; an empty attribute falls back to
            // the poster image attribute.
            TrackCardPlexItemTileContent tileContent = new TrackCardPlexItemTileContent(listItem);
            tileContent.WatchedUnwatchedFlagEnabledonTiles = false;
            tileContent.ImageUri = tileContent.GetImage(imageKind, !string.IsNullOrEmpty(imageAttribute) ? imageAttribute : tileContent.GetPosterImageAttribute(), false);
            return tileContent;
        }
    }
}
