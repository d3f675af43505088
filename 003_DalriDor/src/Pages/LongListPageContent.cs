/*
 * Builds the view model for a scrolling tile list page. The constructor used and the PageKind
 * passed choose a request path and one of several loader methods. Each loader replaces Source with
 * a paged data source whose factory turns each fetched PlexItem into a tile and numbers it for
 * voice. Loaders hook Source.StateChanged to UpdateBusy, which sets IsBusy and the Searching,
 * HaveItems or NoItemsFound State. For library kinds, sort and filter options are fetched from the
 * server and turned into choices; picking one rebuilds _requestUrl from _originalRequestUrl plus
 * query parameters and runs the matching loader again. Letter counts fetched into _jumpInfo let a
 * typed letter become a JumpTo index, and friend recommendations, channel failures, photo preview,
 * theme music and the left trigger are also handled here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using IdentityMine.Xbox.Presentation.Controls;
using IdentityMine.Xbox.Presentation.Helpers;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.Presentation.ViewModel.PageContents;
using IdentityMine.Xbox.ServiceAccess;
using BraviNor;
using PlexResources;
using DalriDor.Core;
using DalriDor.Dialogs;
using DalriDor.GameResources;
using DalriDor.Helpers;
using DalriDor.ModelContents;
using DalriDor.Tiles;



namespace DalriDor.Pages
{   
    /// <summary>
    /// Every constructor sets _SkipDefaultViewChange to true, so the first non-search view change
    /// reported after construction neither edits ViewOptions nor reloads. Loaders never update
    /// Source in place; each call builds a new source and assigns it.
    /// </summary>
    public class LongListPageContent : LongListContentBase
    {
        #region All fields

        /// <summary>
        /// Item whose children or details the page shows. It feeds theme music, background art,
        /// Play and Shuffle, tile tags and the ratingKey sent in recommendations. It stays null for
        /// the constructors that take no item.
        /// </summary>
        private PlexItem _item;
        /// <summary>
        /// Selects the request path, loader, tile type and which sort, view and jump options apply.
        /// The PlexItem-only constructor never assigns it, so it keeps the enum's default there.
        /// </summary>
        private PageKind _pageKind;
        /// <summary>
        /// Library section key used to build the sorts, filters and firstCharacter paths. Only the
        /// requestUrl/itemKey constructor sets it; elsewhere it stays null.
        /// </summary>
        private string _itemKey;
        /// <summary>
        /// Server response listing the section's sort keys. It is null until the
        /// GetSortFilterOptionsForLibraryItem callback stores it, and OnAddSortChoices adds nothing
        /// while it is null.
        /// </summary>
        private ValralioContainer _librarySortOptionContainer;
        /// <summary>
        /// Server response listing the section's filters. It is null until its request returns, and
        /// OnAddViewChoices adds nothing while it is null.
        /// </summary>
        private ValralioContainer _libraryFilterOptionContainer;
        /// <summary>
        /// Path the current Source was built from. OnViewChanged overwrites it with the base path
        /// plus the current sort and filter query.
        /// </summary>
        private string _requestUrl = String.Empty;
        /// <summary>
        /// Unfiltered base path captured after each constructor's switch. Each rebuilt query is
        /// appended to this value rather than to _requestUrl, so parameters from earlier picks
        /// don't pile up.
        /// </summary>
        private string _originalRequestUrl = String.Empty;
        /// <summary>
        /// Page size for most virtualized sources and the initial item count for channel sources.
        /// Libraries passes null, and the friends, home users and filter option lists pass none.
        /// </summary>
        private int _pageSize = 16;
        /// <summary>
        /// One entry per first character with the count of items under it, in response order.
        /// SetupJumpToInfo fills it asynchronously, and OnNeedsSearchChanged sums the counts to
        /// turn a letter into a starting tile index.
        /// </summary>
        private List<LetterJumpItem> _jumpInfo = new List<LetterJumpItem>();
        /// <summary>
        /// Checked together with HasJumpToRune by both the left-trigger handler and the LT legend,
        /// so the two agree.
        /// </summary>
        private bool _canVisibleJumpToLetter = true;
        private bool _isTitleLeftAlign = true;

        /// <summary>
        /// True from construction until the first view change whose reason is not NeedsSearch.
        /// While it is true, a SortChange skips both the jump-option update and the reload.
        /// </summary>
        private bool _SkipDefaultViewChange;
        /// <summary>
        /// Sort key for the synthetic Artists sort used when albums are listed. OnViewChanged
        /// appends its defaultDirection, sending sort=artist.titleSort,album.year:asc.
        /// </summary>
        private const string albumArtistSortKey = "artist.titleSort,album.year";
        private BackgroundImageSource currentBackgroundImageSource;
        /// <summary>
        /// Set only by the PlexItem constructor; it makes SetTVShowBackgroundImage apply the item's
        /// background whatever the page kind.
        /// </summary>
        private bool isFixedImage;
        /// <summary>
        /// Chooser holding the All Artists and Albums choices on Artists pages; it is created on
        /// the first InitializeAlbumFilterGenereChoices call.
        /// </summary>
        private ChooseModalContent _albumfilterChoices;
        /// <summary>
        /// Index in ViewOptions of the album/artist entry whose SubTitle follows the selection. It
        /// is set to 0 when that entry is inserted at the head.
        /// </summary>
        private int _artistGenereindex;
        /// <summary>
        /// Set by OnNavigateFrom and cleared by OnNavigateTo. The delayed focus call in
        /// EnsureFocusWhenNoItems reads it, so focus isn't moved after the page has been left.
        /// </summary>
        private bool _isNavigatedFrom = false;
        private bool isNotUsingVirtualizedListSource = false;

        #endregion

        #region Constructors

        public LongListPageContent(PlexItem item)
        {
            _item = item;
            _SkipDefaultViewChange = true;
            isFixedImage = true;
            PlexClient plexClient = PlexClient.FromItem(item);
            string itemForKeyUrl = item.Address + "/all";
            // Lists the item's children from item.Address plus /all through a client taken from
            // the item itself, not from the current server. Tiles use the art attribute at
            // medium-rectangle size, and unloaded slots show disabled placeholders.
            Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(
                                plexClient,
                                itemForKeyUrl,
                                (listItem, index) =>
            {
                PlexItemTileContent listItemTileContent = new PlexItemTileContent(listItem);

                //// gets image for Related movies/tvshow list 
                listItemTileContent.ImageUri = listItemTileContent.GetImage(PlexItemTileImageKind.MediumRectangle, PlexItemTileConstants.Art, false);
                UpdateVUI(listItemTileContent, index);
                return listItemTileContent;
            },
                                noItem: index => new PlaceholderTileContent() { IsEnabled = false },
                                pageSize:_pageSize); 
            // Subscribed here because this constructor calls no loader method, and loaders are
            // where the other constructors subscribe.
            Source.StateChanged += Source_StateChanged;         
        }
        /// <summary>
        ///   Page for Browise options 
        /// </summary>
        /// <param name="source"></param>
        /// <param name="pageKind">Browse options</param>
        public LongListPageContent(ValralioListDataSource<PlexItemTileContent> source, PageKind pageKind)
        {
            _pageKind = pageKind;
            _SkipDefaultViewChange = true;
            // The caller's source is used as given and no StateChanged handler is attached, so
            // IsBusy and State only update when SetCurrentIndex calls UpdateBusy.
            Source = source;
        }

        public LongListPageContent(PlexItem item, PageKind pageKind,PlexClient remoteCommandClient=null)
        {
            _pageKind = pageKind;
            _item = item;
            _SkipDefaultViewChange = true;
            // When given, this client replaces the current server's client in every loader that
            // checks RemoteCommandClient.
            RemoteCommandClient = remoteCommandClient;
            var titleSize = string.Empty;

            switch (this._pageKind)
            {
                case PageKind.Playlist:
                    {
                        Rows = 2;

                        this.Title = _item.Get("title");
                        // Video playlists are requested at their address as is; any other playlist
                        // type, or a missing one, gets /all appended.
                        if (_item.Get("playlistType") != "video")
                            this._requestUrl = item.Address + "/all";
                        else
                            this._requestUrl = item.Address;
                        break;
                    }
                case PageKind.Friends:
                    {

                        // Friends come from an account-level path. The Send action recommends
                        // _item to whichever friends are selected when it runs.
                        this._requestUrl = "/pms/friends/all";
                        this.SendAction = new ActionContent() { Title = AppLocalization.GetString("SendText"), Action = new Action(OnSendAction) };
                        break;
                    }
                case PageKind.HomeUsers:
                    {
                        this._requestUrl = "/api/home/users";
                        break;
                    }
                case PageKind.TVShow:
                    {
                        this._requestUrl = item.Address + "/all";
                        break;
                    }
                case PageKind.TVEpisodes:
                    {
                        this._requestUrl = item.Address + "/all";
                        break;
                    }
                case PageKind.Tracks:
                    {
                        // Tracks use the item's key attribute rather than its address, and their
                        // titles keep original case.
                        this._requestUrl = item.Get("key");
                        this.IsTitleOrginalCase = true;
                        break;
                    }
                case PageKind.SubChannels:
                    {
                        this._requestUrl = item.Address;
                        break;
                    }
                case PageKind.PhotoSection:
                    {
                        this._requestUrl = item.Address + "/all";
                        break;
                    }
                case PageKind.PhotoChannelSection:
                    {  
                        this._requestUrl = item.Address;
                        break;
                    }
                case PageKind.ArtistAlbums:
                    {
                        this._requestUrl = item.Address + "/all";
                        break;
                    }

            }
            // Kept so later sort or filter changes rebuild their query from this unmodified path.
            _originalRequestUrl = _requestUrl;

            // TV show pages get More and Play actions and load the show's children as small
            // posters. They return before the generic loader runs.
            if (_pageKind == PageKind.TVShow)
            {
                this.More = new ActionContent()
                {
                    Title = AppStrings.MoreText,
                    VuiText = AppStrings.MoreText,
                    Action = this.OnMore
                };

                this.Play = new ActionContent()
                {
                    Title = AppStrings.PlayText,
                    VuiText = AppStrings.PlayText,
                    Action = this.OnPlay
                };
                this.GetTVItemsForShow();
                return;
            }
            // Music kinds go through GetMusicLongListItems, which builds track cards for Tracks
            // and small square tiles for Artists and ArtistAlbums.
            if (_pageKind == PageKind.Tracks || _pageKind == PageKind.ArtistAlbums ||
                _pageKind == PageKind.Artists)
            {
                this.GetMusicLongListItems();
                return;
            }
            // Remaining kinds, including Playlist, Friends, HomeUsers, TVEpisodes, SubChannels and
            // the photo kinds, are dispatched again by kind inside GetLongListItems.
            GetLongListItems();
        }

        #region Add tip and background to tilelist

        /// <summary>
        /// Sets the page background from _item's background image on TV show, episode and
        /// sub-channel pages, and on any page built by the PlexItem constructor. Nothing changes
        /// when _item is null or gives an empty path. A non-empty path goes through new
        /// Uri(string), which accepts only absolute URIs.
        /// </summary>
        public void SetTVShowBackgroundImage()
        {
            if (this._pageKind == PageKind.TVShow || isFixedImage || _pageKind == PageKind.TVEpisodes || _pageKind == PageKind.SubChannels)
            {
                if (_item != null)
                {
                    string imageSource = _item.ToImageBackground();
                    if (!string.IsNullOrEmpty(imageSource))
                    {
                        CurrentBackgroundImageSource.SetImage(new Uri(imageSource));
                    }

                }
            }
        }
        #endregion

        /// <summary>
        /// Pages reached without a parent item. Each kind gets a localized title and a fixed path,
        /// and GetLongListItems then picks the tile type. A kind not in the switch keeps an empty
        /// path.
        /// </summary>
        public LongListPageContent(PageKind pageKind)
        {
            this._pageKind = pageKind;
            _SkipDefaultViewChange = true;

            var titleSize = string.Empty;

            switch (this._pageKind)
            {
                case PageKind.Libraries:
                    {
                        this.Title = AppLocalization.GetString("LibrariesText");

                        this._requestUrl = "library/sections";
                        break;
                    }
                case PageKind.ContinueWatching:
                    {
                        this.Title = AppLocalization.GetString("ContinueWatchingText");
                        // %3E is the URL-encoded '>', so the server receives a viewOffset lower
                        // bound. Results come most recently viewed first.
                        this._requestUrl = "library/all?viewOffset%3E=60000&type=1,4&sort=lastViewedAt:desc&includeAll=0";
                        break;
                    }
                case PageKind.OnDeck:
                    {
                        this.Title = AppLocalization.GetString("OnDeckText");

                        this._requestUrl = "library/onDeck";
                        break;
                    }
                case PageKind.Queue:
                    {
                       this.Title = AppStrings.WatchLaterText;

                        this._requestUrl = "/pms/playlists/queue/all";
                        break;
                    }
                case PageKind.Recommends:
                    {
                        this.Title = AppLocalization.GetString("RecommendText");

                        this._requestUrl = "/pms/playlists/recommendations/all";
                        break;
                    }
                case PageKind.RecentlyAddedMovies:
                    {
                        this.Title = AppLocalization.GetString("RecentlyAddedMoviesText");

                        // The three recently-added kinds differ only in their type, agent and
                        // unwatched parameters; each sorts by addedAt descending.
                        this._requestUrl = @"library/all?sort=addedAt:desc&type=1&unwatched=1&agent=com.plexapp.agents.imdb&includeAll=0";
                        break;
                    }
                case PageKind.RecentlyAddedTVShows:
                    {
                        this.Title = AppLocalization.GetString("RecentlyAddedTVShowsText");

                        this._requestUrl = @"library/all?sort=addedAt:desc&type=4&unwatched=1&agent=com.plexapp.agents.thetvdb&includeAll=0";
                        break;
                    }
                case PageKind.RecentlyAddedHomeVideos:
                    {
                        this.Title = AppLocalization.GetString("RecentlyAddedHomeVideosText");

                        this._requestUrl = @"library/all?sort=addedAt:desc&type=1&agent=com.plexapp.agents.none&includeAll=0";
                        break;
                    }
                case PageKind.Playlists:
                    {
                        this.Title = AppLocalization.GetString("PlaylistsText");

                        this._requestUrl = "pms/playlists";
                        break;
                    }
                case PageKind.UserPlayLists:
                    {
                        this.Title = AppLocalization.GetString("PlaylistsText");

                        this._requestUrl = "playlists/all";
                        break;
                    }
                case PageKind.Channels:
                    {
                        this.Title = AppStrings.ChannelsText;
                        this._requestUrl = @"/channels/all";
                        break;
                    }
            }
            _originalRequestUrl = _requestUrl;

            GetLongListItems();
        }
        public LongListPageContent(PageKind pageKind, string requestUrl, string itemKey,
            string title = null)
        {
            // These fields are set before the switch because the sort/filter fetch and the loaders
            // called below read them.
            _itemKey = itemKey;
            _pageKind = pageKind;
            _requestUrl = requestUrl;
            _SkipDefaultViewChange = true;
            
            // Only the listed kinds set Title here. Movies, top genre, top actor, library photo
            // section and artist extras take the caller's title, the others use fixed strings, and
            // unlisted kinds leave Title untouched.
            switch (_pageKind)
            {
                case PageKind.Movies:
                    {
                        this.Title = title;
                        break;
                    }
                case PageKind.MovieHub_RecentlyReleased:
                    {
                        this.Title = AppStrings.RecentlyReleasedText;
                        break;
                    }
                case PageKind.HomeMovies_RecentlyAdded:
                    {
                        this.Title = AppStrings.RecentlyAddedText;
                        break;
                    }
                case PageKind.MovieHub_TopGenre:
                    {
                        this.Title = title;
                        break;
                    }
                case PageKind.MovieHub_TopActor:
                    {
                        this.Title = title;
                        break;
                    }
                case PageKind.MovieHub_TopRated:
                    {
                        this.Title = AppStrings.TopRatedText;
                        break;
                    }
                case PageKind.LibraryPhotoSection:
                    {
                        this.Title = title; 
                        break;
                    }
                case PageKind.ArtistHub_Extras:
                    {
                        this.Title = title;
                        break;
                    }
                
            }
            _originalRequestUrl = _requestUrl;
            // Library kinds with sort and filter menus start two server requests whose callbacks
            // fill the choices later. The list itself loads immediately below with the unsorted
            // path.
            if (_pageKind == PageKind.Movies || _pageKind == PageKind.TVShows
                || _pageKind == PageKind.HomeMovies || _pageKind == PageKind.Artists || _pageKind == PageKind.LibraryPhotoSection)
            {
                GetSortFilterOptionsForLibraryItem();
            }

            // TV kinds go to GetTVHubLongListItems and home movie kinds to
            // GetHomeHubLongListItems. Music and photo kinds go to their own loaders, and artist
            // extras to two-row small HD tiles. Every other kind, Movies included, falls through
            // to poster tiles from GetMoviesHubLongListItems.
            if (_pageKind == PageKind.TVShowsHub_RecentlyAired ||
                _pageKind == PageKind.TVShows ||
                 _pageKind == PageKind.TVShowsHub_StartWatching ||
                  _pageKind == PageKind.TVShowsHub_Rediscover ||
                  _pageKind == PageKind.TVShow_Related)
            {
                GetTVHubLongListItems();
            }
            else if (_pageKind == PageKind.HomeMovies || _pageKind == PageKind.HomeMovies_RecentlyAdded)
            {
                GetHomeHubLongListItems();
            }
            else if (_pageKind == PageKind.UserPlayLists)
            {
                Rows = 2;
                GetLongListItems();
            }
            else if (_pageKind == PageKind.Albums || _pageKind == PageKind.Artists)
            {
                GetMusicLongListItems();
            }else if (_pageKind == PageKind.LibraryPhotoSection || _pageKind==PageKind.PhotoSection)
            {
                Rows = 2;
                GetLongListItems();
            }
            else if (_pageKind == PageKind.ArtistHub_Extras)
            {
                Rows = 2;
                GetArtistHubLongListItems();
            }
            else
            {
                GetMoviesHubLongListItems();
            }
        }
        /// <summary>
        /// Builds the list of values for one filter, such as every genre, from the given path. Only
        /// BrowseFilterOptions loads anything; any other kind leaves Source null.
        /// </summary>
        public LongListPageContent(PageKind pageKind, string requestUrl)
        {
            _pageKind = pageKind;
            _requestUrl = requestUrl;
            _SkipDefaultViewChange = true;

            if (_pageKind == PageKind.BrowseFilterOptions)
            {
                IsTitleLeftAlign = false;
                GetOptionsLongListItems();
            }
        }
        #endregion
        /// <summary>
        /// Moves the source's window and re-evaluates busy state at once, because whether loading
        /// blocks input depends on CurrentIndex.
        /// </summary>
        public void SetCurrentIndex(int index)
        {
            Source.CurrentIndex = index;
            this.UpdateBusy();
        }
        public string ChannelTitle { get; set; }
        public bool IsTitleLeftAlign
        {
            get { return _isTitleLeftAlign; }
            set { _isTitleLeftAlign = value; }
        }

        /// <summary>
        /// Computed on each read, and UpdateBusy raises a change for it after each busy update.
        /// Busy takes precedence over item count, and a null Source or item collection reports
        /// NoItemsFound.
        /// </summary>
        public SearchInfoState State
        {
            get
            {
                if (this.IsBusy)
                {
                    return SearchInfoState.Searching;
                }
                else if (this.Source != null && this.Source.Items != null && !this.IsBusy )
                {
                    return this.Source.Items.Count != 0 ? SearchInfoState.HaveItems : SearchInfoState.NoItemsFound;
                }
                return SearchInfoState.NoItemsFound;
            }
        }
        /// <summary>
        /// Each loader assigns a new source here. OnViewChanged raises a change for Source after it
        /// reloads.
        /// </summary>
        public ValralioListDataSource<PlexItemTileContent> Source { get; private set; }
        public bool IsFriendsListPage { get { return _pageKind == PageKind.Friends; } }
        public bool IsGenericTitleVisible { get { return _pageKind != PageKind.Friends && _pageKind != PageKind.TVShow; } }
        public bool IsTVShowListPage { get { return _pageKind == PageKind.TVShow; } }
        public TVShow TVShowContent { get; set; }
        public Uri ParentImageUri { get; set; }

        /// <summary>
        /// The same five kinds as HasViewChoices. GetSortFilterOptionsForLibraryItem is started for
        /// exactly these kinds.
        /// </summary>
        public bool HasSortChoices
        {
            get
            {
                return _pageKind == PageKind.Movies || _pageKind == PageKind.TVShows ||
                    _pageKind == PageKind.HomeMovies || _pageKind == PageKind.Artists || _pageKind == PageKind.LibraryPhotoSection;
            }
        }
        /// <summary>
        /// The sort kinds minus LibraryPhotoSection. It gates the jump option, the left trigger,
        /// the LT legend and each loader's SetupJumpToInfo call.
        /// </summary>
        public bool HasJumpToRune
        {
            get
            {
                return _pageKind == PageKind.Movies || _pageKind == PageKind.TVShows ||
                    _pageKind == PageKind.HomeMovies || _pageKind == PageKind.Artists;
            }
        }
        public bool HasViewChoices
        {
            get
            {
                return _pageKind == PageKind.Movies || _pageKind == PageKind.TVShows ||
                    _pageKind == PageKind.HomeMovies || _pageKind == PageKind.Artists || _pageKind == PageKind.LibraryPhotoSection;
            }
        }
        public PageKind Kind
        {
            get {
                return _pageKind;
            }
        }
        public ActionContent SendAction
        {
            get; set;
        }
        public ActionContent More { get; set; }
        public ActionContent Play { get; set; }
        public string NoItemsFoundText
        {
            get
            {
                return AppStrings.NoItemsText;
            }
        }
        public Action<FilterOptionItemTileContent> OnSelectFilterOption { get; set; }
        public string FocusedItemLegend { get; private set; }
        public string FocusedItemSubLegend { get; private set; }
        /// <summary>
        /// Read from the main view model on each access. UpdateFocusedItemLegend raises it so
        /// bindings re-read the width along with the text.
        /// </summary>
        public decimal FocusedItemLegendWidth
        {
            get
            {
                return (decimal)MainViewModel.Instance.FocusedItemLegendWidth;
            }
        }
        /// <summary>
        /// Created on first read, so SetTVShowBackgroundImage can set an image on it without a null
        /// check.
        /// </summary>
        public BackgroundImageSource CurrentBackgroundImageSource
        {
            get
            {
                if (this.currentBackgroundImageSource == null)
                {
                    this.currentBackgroundImageSource = new BackgroundImageSource();
                }
                return this.currentBackgroundImageSource;
            }
        }

        public ObservableCollection<PhotoItemTileContent> Photos { get; set; }

        public PageKind PageKind
        {
            get
            {
                return _pageKind;
            }
        }
        public bool IsNotUsingVirtualizedListSource
        {
            get
            {
                return this.isNotUsingVirtualizedListSource;
            }
            set
            {
                if (this.isNotUsingVirtualizedListSource != value)
                {
                    this.isNotUsingVirtualizedListSource = value;
                    this.RaisePropertyChanged("IsNotUsingVirtualizedListSource");
                }
            }
        }
        public bool IsTitleOrginalCase { get; set; }

        /// <summary>
        /// The getter returns null until the chooser exists.
        /// </summary>
        public ChoiceItem SelectedAlbumArtistChoice
        {
            get
            {
                return _albumfilterChoices != null ? _albumfilterChoices.SelectedChoice : null;
            }
            set
            {
                // _artistGenereindex starts at 0, so this guard passes before initialization too.
                // The setter then relies on _albumfilterChoices and the ViewOptions entry at that
                // index existing, and on value being non-null for its Text.
                // InitializeAlbumFilterGenereChoices creates both before its first assignment.
                if (_artistGenereindex > -1)
                {
                    if (_albumfilterChoices.SelectedChoice != value)
                    {
                        _albumfilterChoices.SelectedChoice = value;
                        NotifyPropertyChanged("SelectedAlbumArtistChoice");
                        ViewOptions[_artistGenereindex].SubTitle = value.Text;
                        ReportSearchChanged(ViewChangedReason.ViewChange);
                    }
                }
            }
        }

        /// <summary>
        /// True when the Albums choice, whose Tag is AlbumsText, is selected. It drives the extra
        /// Artists sort and the type=9 firstCharacter request.
        /// </summary>
        public bool IsAlbumListing
        {
            get
            {
                return SelectedAlbumArtistChoice != null && SelectedAlbumArtistChoice.Tag.ToString() == AppStrings.AlbumsText;
            }
        }

        public PlexClient RemoteCommandClient { get; set; }


        /// <summary>
        /// Carries the tile index computed in OnNeedsSearchChanged to its handler.
        /// </summary>
        public event EventHandler<JumpToEventArgs> JumpTo;


        #region Protected/Private Methodss

        /// <summary>
        /// On a playlist page the Play All tile keeps its legend but gets the PlayAll text as
        /// sub-legend. Libraries pages and a null focus blank both texts. With useTitleAsFallback,
        /// an empty legend becomes the trimmed title, so '  Movies ' shows as 'Movies'. The three
        /// notifications make bindings re-read all legend values.
        /// </summary>
        public void UpdateFocusedItemLegend(PlexItemTileContent focusedItem = null, bool useTitleAsFallback = false)
        {
            if (focusedItem != null && _pageKind == PageKind.Playlist && focusedItem.Title == AppStrings.PlayAllText)
            {
                this.FocusedItemLegend = focusedItem.FocusedItemLegend == string.Empty && useTitleAsFallback == true ? focusedItem.Title.Trim() : focusedItem.FocusedItemLegend;
                this.FocusedItemSubLegend = AppStrings.PlayAllText;
            }
            else if (focusedItem != null && _pageKind != PageKind.Libraries)
            {
                this.FocusedItemLegend = focusedItem.FocusedItemLegend == string.Empty && useTitleAsFallback == true ? focusedItem.Title.Trim() : focusedItem.FocusedItemLegend;
                this.FocusedItemSubLegend = focusedItem.FocusedItemSubLegend;
            }
            else
            {
                this.FocusedItemLegend = "";
                this.FocusedItemSubLegend = "";
            }
            NotifyPropertyChanged("FocusedItemLegend");
            NotifyPropertyChanged("FocusedItemSubLegend");
            NotifyPropertyChanged("FocusedItemLegendWidth");
        }

        /// <summary>
        /// Requests the sorts and filters lists for section _itemKey, without a retry prompt. Each
        /// request has its own busy key, so whichever finishes first doesn't clear the other's
        /// indicator. Responses may arrive in either order. Each callback stores its container and
        /// posts choice building to the UI dispatcher. Without a current server, nothing is
        /// requested.
        /// </summary>
        private void GetSortFilterOptionsForLibraryItem()
        {
            PlexServerViewModel currentServer = MainViewModel.Instance.Account.CurrentServer;
            if (currentServer != null)
            {
                MainViewModel.Instance.SetAppBusy("GetSortOptions", true);

                currentServer.Client.GetContainerAsync(string.Format("library/sections/{0}/sorts", _itemKey),
                (request, result) =>
                    {
                        // A response without a container leaves the field as it was, which is null
                        // on a fresh page, so the choices built next come out empty.
                        if (result.Container != null)
                        {
                            _librarySortOptionContainer = result.Container;
                        }

                        MainViewModel.Instance.SetAppBusy("GetSortOptions", false);
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            InitializeSortChoices();
                           
                        });

                    },isPromptingRetry:false);

                MainViewModel.Instance.SetAppBusy("GetFilterOptions", true);

                currentServer.Client.GetContainerAsync(string.Format("library/sections/{0}/filters", _itemKey),
                (request, result) =>
                {
                    if (result.Container != null)
                    {
                        _libraryFilterOptionContainer = result.Container;

                    }

                    MainViewModel.Instance.SetAppBusy("GetFilterOptions", false);
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        // View choices are built before the album filter, which on Artists pages
                        // is inserted at position 0 of ViewOptions afterwards.
                        InitializeViewChoices();
                        InitializeAlbumFilterGenereChoices();
                    });
                },isPromptingRetry:false);
            }

        }
        /// <summary>
        /// Runs only on Artists pages and fills the chooser only once. Later calls find it
        /// non-empty and change nothing, including the selection.
        /// </summary>
        public void InitializeAlbumFilterGenereChoices()
        {
            if (_pageKind != PageKind.Artists)
                return;
            if (_albumfilterChoices == null)
            {
                _albumfilterChoices = new ChooseModalContent { Title = AppStrings.ViewUpperCaseText };
            }
            if (_albumfilterChoices.Items.Count == 0)
            {
                var viewChoices = new List<ChoiceItem>();
                this.OnAddAlbumFilterViewChoices(viewChoices);
                if (viewChoices.Count > 0)
                {
                    foreach (var choice in viewChoices)
                    {
                        if (choice.ChoiceAction == null)
                        {
                            // A choice keeps its own action; OnAlbumFilterOptionPicked is filled
                            // in only where none is set.
                            choice.ChoiceAction = this.OnAlbumFilterOptionPicked;
                        }

                        _albumfilterChoices.Items.Add(choice);
                    }
                    // After the View entry is placed at position 0, _viewIndex ends at 1 and
                    // _sortIndex at 2.
                    _artistGenereindex = _viewIndex = 0;
                    ViewOptions.Insert(_artistGenereindex, new LongListViewItem(OnOptionSelected)
                    {
                        Title = AppStrings.ViewUpperCaseText,
                        Tag = _albumfilterChoices,
                        VuiText = AppStrings.ViewTitleCaseText
                    });
                    _viewIndex = 1;
                    _sortIndex = 2;
                }
                // The first choice, All Artists, is selected through the property setter, which
                // updates the entry subtitle and reports a ViewChange.
                if (_albumfilterChoices.Items.Count > 0 && SelectedAlbumArtistChoice == null)
                {
                    SelectedAlbumArtistChoice = _albumfilterChoices.Items[0];
                }
            }

        }
        /// <summary>
        /// Keeps five sort keys from the server's list. The one marked default goes first and the
        /// rest follow in server order. For example, server order rating, titleSort (default),
        /// addedAt gives titleSort, rating, addedAt, voiced as items 1, 2 and 3. A second default
        /// would also be inserted at the top, ahead of the first.
        /// </summary>
        protected override void OnAddSortChoices(List<ChoiceItem> sortChoices, out string sortTitle)
        {
            if (HasSortChoices && _librarySortOptionContainer != null)
            {
                foreach (PlexItem item in _librarySortOptionContainer.Children)
                {
                    if (item.Get("key") == "titleSort" ||
                        item.Get("key") == "addedAt" ||
                        item.Get("key") == "originallyAvailableAt" ||
                        item.Get("key") == "rating" || item.Get("key") == "episode.addedAt")
                    {
                        var defaultvalue = !string.IsNullOrEmpty(item.Get("default")) ? true : false;
                        var choice = new ChoiceItem
                        {
                            Text = item.Get("title"),
                            Tag = item
                        };
                        if (defaultvalue)
                        {
                            sortChoices.Insert(0, choice);// add default at top
                        }
                        else
                        {
                            sortChoices.Add(choice);
                        }
                    }
                }
                int itemNumber = 0;
                // ToList copies the list but not the ChoiceItems, so VuiText is set on the same
                // objects the caller receives.
                sortChoices.ToList().ForEach(sc => { itemNumber = itemNumber + 1;sc.VuiText=string.Format(AppStrings.ItemVuiText_Index, itemNumber); });
            }

            // sortTitle comes back null on every path.
            sortTitle = null;
        }


        /// <summary>
        /// Builds the filter menu: an 'all' entry first, then one entry per allowed server filter.
        /// Photo sections allow collection and year, Artists allow genre and collection, and other
        /// kinds allow genre, year, contentRating and the two unwatched filters.
        /// </summary>
        protected override void OnAddViewChoices(List<ChoiceItem> viewChoices, out string viewTitle)
        {
            viewTitle = null;
            if (HasViewChoices && _libraryFilterOptionContainer != null)
            {
                // Voice numbering counter. 'all' is item 1 and each later entry increments before
                // use, so the third filter entry is spoken as item 4.
                int selectedItemIndex = 1;
                string allOfAMovietitle = string.Empty;
                switch (_pageKind)
                {
                    case PageKind.Artists:
                        {
                            allOfAMovietitle = AppStrings.AllGenreText;
                            viewTitle = AppStrings.FilterTitleCaseText;
                            // Artists and photo sections relabel the menu as Filter through
                            // viewTitle and ViewChoiceTitle; other kinds keep the default header.
                            base.ViewChoiceTitle = AppStrings.FilterText;

                            break;
                        }
                    case PageKind.LibraryPhotoSection:
                        {
                            allOfAMovietitle = AppStrings.AllText;
                            viewTitle =AppStrings.FilterTitleCaseText;
                            base.ViewChoiceTitle = AppStrings.FilterText;

                            break;
                        }
                    case PageKind.TVShows:
                        {
                            allOfAMovietitle = AppStrings.AllTVShowsText;
                            break;
                        }
                    default:
                        {
                            allOfAMovietitle = AppStrings.AllMoviesText;
                            break;
                        }

                }
                // The 'all' tag makes OnViewChanged add no filter parameter.
                viewChoices.Add(new ChoiceItem
                {
                    Text = allOfAMovietitle,
                    Tag = "all",
                    VuiText = string.Format(AppStrings.ItemVuiText_Index, selectedItemIndex),
                    ChoiceAction = (selectedChoice) =>
                    {
                        this.OnFilterOptionViewChanged(selectedChoice, null);
                    }
                });

                List<PlexItem> filterItems=null;
                if (_pageKind == PageKind.LibraryPhotoSection)
                {
                    filterItems=(from p in _libraryFilterOptionContainer.Children
                                                                where
                                                                    p.Get("filter") == "collection" ||
                                                                    p.Get("filter") == "year" 
                                                                        select p).ToList();
                }
                else if (_pageKind == PageKind.Artists)
                {
                    filterItems = (from p in _libraryFilterOptionContainer.Children
                                   where
                                       p.Get("filter") == "genre" ||
                                       p.Get("filter") == "collection"
                                   select p).ToList();
                }
                else
                    filterItems = (from p in _libraryFilterOptionContainer.Children
                                   where
                                       p.Get("filter") == "genre" ||
                                       p.Get("filter") == "year"  ||
                                       p.Get("filter") == "contentRating" ||
                                       p.Get("filter") == "unwatched" || p.Get("filter") == "unwatchedLeaves"
                                   select p).ToList();
                foreach (PlexItem item in filterItems)
                {
                    string selectedOptionsUrl = item.Get("key");
                    string selectLonglistTitle = string.Format(AppStrings.SelectFilterTitleText_OptionTitle, item.Get("title"));
                    // Unwatched filters apply directly. On pick, the Tag is replaced with
                    // 'unwatched:1' or 'unwatchedLeaves:1', which OnViewChanged splits into one
                    // query parameter. These locals are declared inside the loop, so each choice's
                    // lambda keeps its own filter name, key and title.
                    bool unwatchedorunwatchedLeaves = item.Get("filter") == "unwatchedLeaves" || item.Get("filter") == "unwatched";
                    var onWatchedTag = string.Format("{0}:{1}", item.Get("filter"), "1");
                    if (unwatchedorunwatchedLeaves)
                    {
                        selectedItemIndex++;
                        viewChoices.Add(new ChoiceItem
                        {
                            Text = item.Get("title"),
                            Tag = item.Get("key"),
                            VuiText = string.Format(AppStrings.ItemVuiText_Index, selectedItemIndex),
                            ChoiceAction = selectedChoice =>
                            {
                                selectedChoice.Tag = onWatchedTag;
                                this.OnFilterOptionViewChanged(selectedChoice, null);
                            }
                        });
                        continue;
                    }
                    selectedItemIndex++;
                    var filter = item.Get("filter");
                    // Other filters need a value. Picking one opens a two-row page listing that
                    // filter's values from its key path. Choosing a value goes back, tags the
                    // choice 'filter:value' (for example 'genre:12') and reloads.
                    viewChoices.Add(new FilterChoiceItem
                    {
                        Text = item.Get("title"),
                        Tag = item.Get("key"),
                        VuiText = string.Format(AppStrings.ItemVuiText_Index, selectedItemIndex),
                        ChoiceAction = selectedChoice =>
                        {
                            MainViewModel.Instance.SetAppBusy("OnSelectFilterOption", true);
                            var longListFilterOptions = new LongListPageContent(PageKind.BrowseFilterOptions, selectedOptionsUrl)
                                                        {
                                                            Title = selectLonglistTitle,
                                                            Rows = 2
                                                        };
                            longListFilterOptions.OnSelectFilterOption = (selectedTile) =>
                            {
                                MainViewModel.Instance.GoBack();
                                selectedChoice.Tag = string.Format("{0}:{1}", filter, selectedTile.Key);
                                this.OnFilterOptionViewChanged(selectedChoice, null);
                            };

                            MainViewModel.Instance.Navigate(longListFilterOptions);
                            // One second after navigating, the chooser dialog is closed and the
                            // busy flag raised for this pick is cleared.
                            DispatcherTimerHelper.On(TimeSpan.FromSeconds(1.0), () =>
                                                                                     {
                                                                                         MainViewModelBase.Instance.CloseDialog<ChooseModalContent>();
                                                                                         MainViewModel.Instance.SetAppBusy("OnSelectFilterOption", false);
                                                                                     });
                        }
                    });
                }
            }
        }
        /// <summary>
        /// Two fixed choices: 'all' for artists and AlbumsText for albums. These Tags are what
        /// IsAlbumListing, AddRemoveCustomSortOption and OnViewChanged compare.
        /// </summary>
        protected void OnAddAlbumFilterViewChoices(List<ChoiceItem> viewChoices)
        {
            viewChoices.Add(new ChoiceItem
            {
                Text = AppStrings.AllArtistsText,
                Tag = "all",
                VuiText = string.Format(AppStrings.ItemVuiText_Index, 1),
                ChoiceAction = (selectedChoice) =>
                                    {
                                        this.OnAlbumFilterOptionViewChanged(selectedChoice, null);
                                    }
            });
            viewChoices.Add(new ChoiceItem
            {
                Text = AppStrings.AlbumsText,
                Tag = AppStrings.AlbumsText,
                VuiText = string.Format(AppStrings.ItemVuiText_Index, 2),
                ChoiceAction = (selectedChoice) =>
                                    {
                                        this.OnAlbumFilterOptionViewChanged(selectedChoice, null);
                                    }
            }); 
        }
        /// <summary>
        /// Selects through the property so the subtitle and the view report update, then goes back
        /// to close the chooser.
        /// </summary>
        protected void OnAlbumFilterOptionPicked(ChoiceItem item)
        {
            this.SelectedAlbumArtistChoice = item;
            MainViewModelBase.Instance.GoBack();
        }

        /// <summary>
        /// Sets the view choice and reloads at once through the parameterless OnViewChanged, with
        /// no check whether the choice changed.
        /// </summary>
        private void OnFilterOptionViewChanged(ChoiceItem selectedChoice, string url)
        {
            this.SelectedViewChoice = selectedChoice;
            this.OnViewChanged();
        }
        /// <summary>
        /// Adds or removes the Artists sort before reloading, so the sort parameter sent matches
        /// the new album/artist mode.
        /// </summary>
        private void OnAlbumFilterOptionViewChanged(ChoiceItem selectedChoice, string url)
        {
            this.SelectedAlbumArtistChoice = selectedChoice;
            AddRemoveCustomSortOption();
            this.OnViewChanged();
        }

        /// <summary>
        /// Handles changes reported by the base. Once the skip flag is clear, a sort change keeps
        /// the jump-to-letter option only while sorting by titleSort, then reloads. Any reason
        /// except NeedsSearch clears the flag, so the first such report after construction neither
        /// edits ViewOptions nor reloads.
        /// </summary>
        protected override void OnViewChanged(ViewChangedReason reason)
        {
            if (reason == ViewChangedReason.SortChange)
            {

                if (HasSortChoices || HasViewChoices)
                {
                    if (!_SkipDefaultViewChange)
                    {
                        // Bug: 12703  TitleSort not listed when jump to letters view 
                        //          option was added is not available missed when user navigate to other filtered  view
                        LongListViewItem jumpToLetterHetOption = ViewOptions.Where(p => p.Tag.ToString() == "JumpToLetter").FirstOrDefault();
                        // Every sort choice built in this file has a PlexItem Tag, including the
                        // synthetic Artists sort, so this cast holds for them.
                        PlexItem selectedSortitem = (PlexItem)base.SelectedSortChoice.Tag;
                        if (selectedSortitem.Get("key") != "titleSort")
                        {
                            // remove the jump to letter option
                            if (jumpToLetterHetOption != null)
                            {
                                ViewOptions.Remove(jumpToLetterHetOption);
                            }
                        }
                        else
                        {
                            // add jump to option
                            if (jumpToLetterHetOption == null)
                            {
                                AddJumpToLetterViewOption();
                            }
                        }
                        NotifyPropertyChanged("ViewOptions");

                        this.OnViewChanged();
                    }
                }

            }
            if (reason != ViewChangedReason.NeedsSearch)
            {
                _SkipDefaultViewChange = false;
            }
        }

        /// <summary>
        /// Rebuilds _requestUrl from _originalRequestUrl plus sort, filter and album-type
        /// parameters, then reloads with the library kind's loader. For example, sort titleSort
        /// with direction asc and a 'year:2001' view tag give sort=titleSort:asc and year=2001.
        /// With no parameters set, _requestUrl keeps its last value.
        /// </summary>
        private void OnViewChanged()
        {
            var queryBuilder = new QueryStringBuilder();
            if (base.SelectedSortChoice != null)
            {
                var plexItem = (PlexItem)base.SelectedSortChoice.Tag;
                queryBuilder["sort"] = plexItem.Get("key") + ":" + plexItem.Get("defaultDirection");
            }
            if (base.SelectedViewChoice != null && base.SelectedViewChoice.Tag.ToString() != "all")
            {
                // Tags split on ':' must give exactly two parts. A plain key path or the 'all' tag
                // adds no filter parameter.
                string[] parts = base.SelectedViewChoice.Tag.ToString().Split(new[] { ':' });
                if (parts.Count() == 2)
                    queryBuilder[parts[0]] = parts[1];
            }
            if (_pageKind == PageKind.Artists && SelectedAlbumArtistChoice != null &&
                SelectedAlbumArtistChoice.Tag.ToString() != "all")
            {
                // Any Artists view except 'all' adds type 9, the same value SetupJumpToInfo sends
                // for album listings.
                queryBuilder["type"] = "9";
            }
            if (queryBuilder.Count > 0)
            {
                _requestUrl = _originalRequestUrl + queryBuilder.ToString();
            }
            // Library kinds reload with their own loader; other kinds only get the rebuilt path.
            if (_pageKind == PageKind.Movies)
            {
                GetMoviesHubLongListItems();
            }
            if (_pageKind == PageKind.HomeMovies)
            {
                GetHomeHubLongListItems();
            }
            if (_pageKind == PageKind.TVShows)
            {
                GetTVHubLongListItems();
            }
            if (_pageKind == PageKind.Artists)
            {
                GetMusicLongListItems();
            }
            if (_pageKind == PageKind.LibraryPhotoSection)
            {
                GetLongListItems();
            }
            NotifyPropertyChanged("Source");
        }

        /// <summary>
        /// Builds a horizontal chooser. Shuffle is added unconditionally. Play Next and Add To
        /// Queue are added only while a video is playing and the remote host is unset or equals the
        /// current server's host.
        /// </summary>
        private void OnMore()
        {
            var choose = new ChooseModalContent { Title = AppStrings.MoreText };
            var currentServerAddress = MainViewModel.Instance.Account.CurrentServer.Client.Connection.Address.Host;
            if (MainViewModel.Instance.NowPlayingVideo.HasNowPlayingVideoItem)
            {
                if (string.IsNullOrEmpty(MainViewModel.Instance.RemoteHost) || MainViewModel.Instance.RemoteHost == currentServerAddress)
                {
                    var playNextOption = new ChoiceItem
                    {
                        Text = AppStrings.PlayNextText,
                        VuiText = AppStrings.PlayNextText,
                        ChoiceAction = item =>
                        {
                            // Play Next acts only when a video play queue id exists; otherwise
                            // picking it does nothing.
                            if (MainViewModel.Instance.VideoPlayQueueId != null)
                            {
                                PlayQueueHelper.AddToVideoPlayQueue(_item, true, "");
                            }
                        }
                    };
                    choose.Items.Add(playNextOption);
                }
            }
            choose.Items.Add(new ChoiceItem
            {
                Text = AppStrings.ShuffleText,
                VuiText = AppStrings.ShuffleText,
                ChoiceAction = item => PlayQueueHelper.CreateVideoPlayQueue(_item, QueueType.Movies, "", true)
            });
            if (MainViewModel.Instance.NowPlayingVideo.HasNowPlayingVideoItem)
            {
                if (string.IsNullOrEmpty(MainViewModel.Instance.RemoteHost) || MainViewModel.Instance.RemoteHost == currentServerAddress)
                {
                    var addtoqueue = new ChoiceItem
                    {
                        Text = AppStrings.AddToQueueText,
                        VuiText = AppStrings.AddToQueueText,
                        ChoiceAction = item => PlayQueueHelper.AddToVideoPlayQueue(_item, false, "")
                    };
                    choose.Items.Add(addtoqueue);

                }
            }

            choose.Orientation = System.Windows.Controls.Orientation.Horizontal;
            MainViewModel.Instance.ShowDialog(choose);
        }

        /// <summary>
        /// Starts a new video queue from the show without shuffle; the Shuffle choice in OnMore
        /// passes true instead.
        /// </summary>
        private void OnPlay()
        {
            PlayQueueHelper.CreateVideoPlayQueue(_item, QueueType.Movies, "", false);
        }

        /// <summary>
        /// Lists filter values as option tiles carrying key and type. Pressing one calls
        /// OnSelectFilterOption, which OnAddViewChoices sets to go back and apply the value. No
        /// page size is passed here, and nothing loads without a current server.
        /// </summary>
        private void GetOptionsLongListItems()
        {
            PlexServerViewModel currentServer = MainViewModel.Instance.Account.CurrentServer;
            if (currentServer != null)
            {
                this.IsBusy = true;

                this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(
                                    currentServer.Client,
                                    this._requestUrl,
                                    (listItem, index) =>
                                    {
                                        var tileItem = new FilterOptionItemTileContent(listItem);
                                        tileItem.Title = listItem.GetTitle();
                                        tileItem.Key = listItem.Get("key");
                                        tileItem.Type = listItem.Get("type");
                                        tileItem.Action =
                                        () =>
                                        {
                                            // The handler is read when the tile is pressed, not
                                            // when it is built, so an OnSelectFilterOption
                                            // assigned after construction still takes effect.
                                            if (OnSelectFilterOption != null)
                                            {
                                                OnSelectFilterOption(tileItem);
                                            }
                                        };
                                        this.UpdateVUI(tileItem, index);

                                        return tileItem;
                                    },
                                    noItem: index => new PlaceholderOptionsSquareTileContent());
                Source.StateChanged += Source_StateChanged;
            }
        }
        /// <summary>
        /// On Artists pages, listing albums adds a synthetic Artists sort and selects it. Choosing
        /// 'all' removes that sort and, if it was selected, falls back to the first sort choice.
        /// Its voice number is one past the current count, so with four sorts it is spoken as item
        /// 5.
        /// </summary>
        private void AddRemoveCustomSortOption()
        {

            if (_pageKind != PageKind.Artists || SortChoices == null)
            {
                return;
            }
            // Found by its display text, so a second album pick finds it and doesn't add another
            // copy.
            var isArtistOptionPresnt = SortChoices.Items.FirstOrDefault(ch => ch.Text == AppStrings.ArtistsText);
            if (IsAlbumListing && isArtistOptionPresnt == null)
            {
                PlexItem artistSortOption = new PlexItem();
                artistSortOption.Set("key", albumArtistSortKey);
                artistSortOption.Set("defaultDirection", "asc");
                ChoiceItem artistSortChoice = new ChoiceItem
                {
                    Text = AppStrings.ArtistsText,
                    Tag = artistSortOption,
                    VuiText = string.Format(AppStrings.ItemVuiText_Index, SortChoices.Items.Count + 1),
                    ChoiceAction = OnSortOptionPicked
                };
                SortChoices.Items.Add(artistSortChoice);
                SelectedSortChoice = artistSortChoice;
            }
            if (SelectedAlbumArtistChoice != null && SelectedAlbumArtistChoice.Tag.ToString() == "all" && isArtistOptionPresnt != null)
            {
                SortChoices.Items.Remove(isArtistOptionPresnt);
                if (SelectedSortChoice == isArtistOptionPresnt)
                    SelectedSortChoice = SortChoices.Items.FirstOrDefault();
            }
            NotifyPropertyChanged("SelectedSortChoice");
        }
        private void UpdateBusy()
        {
            bool isBusy = false;
            if (Source.State == ValralioDataSourceState.Updating)
            {
                // Sub-channel lists stay busy for the whole update, whatever part of the window is
                // loaded.
                if (_pageKind == PageKind.SubChannels)
                {
                    this.IsBusy = true;
                    return;
                }
                else
                {
                    // The busy indicator is shown only while the view needs rows that are not
                    // loaded yet. That means the window end is above the loaded high mark or past
                    // the item count, or the first visible row is at or before the loaded low
                    // mark. Fetches that happen off screen do not block input.
                    int lastItem = Source.CurrentIndex + Source.ItemsInView;
                    // Example: CurrentIndex 20 and ItemsInView 8 give lastItem 28. With
                    // LoadedIndexHigh 23 the page is busy. With 40 loaded and 50 items, it falls
                    // to the low-mark test.
                    if (Source.Items != null && (lastItem > Source.LoadedIndexHigh || lastItem >= Source.Items.Count))
                    {
                        isBusy = true;
                    }
                    else if (Source.CurrentIndex > 0 && Source.CurrentIndex <=
                        Source.LoadedIndexLow)
                    {
                        isBusy = true;
                    }
                    else
                    {
                        isBusy = false;
                    }
                }
            }
            else
            {
                // Once the source is no longer updating, an empty list with no view options queues
                // a delayed focus reset.
                this.IsBusy = false;
                EnsureFocusWhenNoItems();
            }
            IsBusy = isBusy;
            // State depends on IsBusy and the item count, so it is raised after each evaluation.
            this.NotifyPropertyChanged("State");
        }

        /// <summary>
        /// When nothing has loaded and there are no view options to take focus, custom focus is
        /// requested after two seconds, unless the page has been left by then.
        /// </summary>
        private void EnsureFocusWhenNoItems()
        {
            if (Source.Items == null || Source.Items.Count == 0)
            {
                if (ViewOptions == null || ViewOptions.Count == 0)
                {
                    DispatcherTimerHelper.On(TimeSpan.FromSeconds(2.0), () =>
                                                                             {
                                                                                 if (!_isNavigatedFrom)
                                                                                 {
                                                                                     MainViewModel.Instance.SetCustomFocus();
                                                                                 }
                                                                             });
                }
            }
        }

        /// <summary>
        /// Adds the jump option once initialization completes. OnViewChanged later removes or
        /// re-adds it as the sort changes.
        /// </summary>
        protected override void OnInitializeCompleted()
        {
            AddJumpToLetterViewOption();
        }
        /// <summary>
        /// Appended at the end of ViewOptions with Tag 'JumpToLetter', the tag OnViewChanged looks
        /// for.
        /// </summary>
        private void AddJumpToLetterViewOption()
        {
            if (HasJumpToRune)
            {
                ViewOptions.Add(new LongListViewItem(OnJumpLetter)
                                              {
                                                  Title = AppStrings.JumpToLetterText,
                                                  Tag="JumpToLetter"
                                              });
            }
        }
        /// <summary>
        /// Menu entry path: opens the letter search unconditionally.
        /// </summary>
        private void OnJumpLetter(LongListViewItem selectedItem)
        {
            base.IsShowingSearchText = true;
        }

        /// <summary>
        /// Trigger path: sets the flag only when the search isn't already showing.
        /// </summary>
        private void OnJumpLetter()
        {
            if (!base.IsShowingSearchText)
            {
                base.IsShowingSearchText = true;
            }
        }

        protected override void OnInitialize()
        {
        }

        /// <summary>
        /// Mirrors page busy state into the app-wide indicator under its own key. It is separate
        /// from the keys used for sort, filter, filter selection and recommendation requests.
        /// </summary>
        protected override void OnIsBusyChanged(bool oldIsBusy, bool newIsBusy)
        {
            MainViewModel.Instance.SetAppBusy("LongListPageContent", newIsBusy);
        }

        /// <summary>
        /// When a search is needed on a page with jump support, the first typed character is mapped
        /// through _jumpInfo to a tile index and raised as JumpTo. The search text is then cleared
        /// and hidden. Before any letter counts arrive, the search is left as it is.
        /// </summary>
        protected override void OnNeedsSearchChanged(bool oldNeedsSearch, bool newNeedsSearch)
        {
            base.OnNeedsSearchChanged(oldNeedsSearch, newNeedsSearch);
            if (newNeedsSearch && HasJumpToRune)
            {
                // Only the first character counts, upper-cased, so typing 'mat' jumps as 'M'.
                string searchText = !string.IsNullOrEmpty(SearchText) ? SearchText.Substring(0, 1).ToUpper() : null;
                if (searchText != null && _jumpInfo.Count > 0)
                {
                    var count = _jumpInfo.Count;
                    var currentIndex = 0;
                    var index = -1;
                    // Example with groups A:5, B:3, C:4: 'B' matches after skipping 5 tiles and
                    // yields 5, and 'Z' passes every group and yields the last group's start, 8.
                    for (int i = 0; i < count; i++)
                    {
                        LetterJumpItem jumpInfoItem = _jumpInfo[i];
                        // String.Compare here is culture-sensitive. The scan assumes the server's
                        // letter order agrees with that comparison so it can stop at the first
                        // greater letter.
                        int compareResult = String.Compare(jumpInfoItem.Letter, searchText);
                        if (compareResult == 0)
                        {
                            index = currentIndex;
                            break;
                        }
                        // A greater letter means the typed one has no group. The index becomes one
                        // before the running start, the last tile of the previous group, so A:5,
                        // C:4 and 'B' give 4. A running start of 0 or 1 gives 0.
                        if (compareResult > 0)
                        {
                            if (currentIndex > 1)
                            {
                                index = currentIndex - 1;
                                break;
                            }
                            index = 0;
                            break;
                        }
                        if (i == (count - 1))
                        {
                            index = currentIndex;
                        }
                        else
                        {
                            currentIndex = currentIndex + jumpInfoItem.Size;
                        }
                    }

                    if (index >= 0)
                    {
                        if (JumpTo != null)
                        {
                            JumpTo(this, new JumpToEventArgs { JumpToIndex = index });
                        }
                    }
                    base.SearchText = null;
                    base.IsShowingSearchText = false;
                }
            }
            else
            {
                base.OnNeedsSearchChanged(oldNeedsSearch, newNeedsSearch);
            }
        }
        #region List Provider

        /// <summary>
        /// Voice text numbers tiles from 1, so index 0 is spoken as item 1.
        /// </summary>
        private void UpdateVUI(PlexItemTileContent tileItem, int index)
        {
            tileItem.VuiText = string.Format(AppStrings.SelectVuiText_Index, index + 1);
        }
        /// <summary>
        /// Picks the client, tile type and image attribute by page kind and assigns a new Source.
        /// Nothing is built without a current server. Channel and photo kinds hand off to their own
        /// loaders, which assign Source themselves.
        /// </summary>
        private void GetLongListItems()
        {
            PlexServerViewModel currentServer = MainViewModel.Instance.Account.CurrentServer;
            if (currentServer != null)
            {
                this.IsBusy = true;
                if (this._pageKind == PageKind.Libraries)
                {
                    // Libraries get an extra Playlists tile, passed as actionContent, that opens
                    // the user's playlists page in two rows.
                    PlaylistsItemActionContent playListLibrary = new PlaylistsItemActionContent()
                    {
                        Title = AppStrings.PlaylistsText,
                        ShortTitle = AppStrings.PlaylistsText,
                        ImageUri = new Uri("/PlexXbox360Application;component/Images/PlaylistImage.png", UriKind.Relative),
                        Action = () =>
                        {
                            MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.UserPlayLists) { Rows = 2 });
                        }
                    };
                    this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(
                                    currentServer.Client,
                                    this._requestUrl,
                                    (listItem, index) =>
                                    {
                                        var libraryItem = new ValralioLibraryTileContent(listItem);
                                        // A library with a composite image gets a composite Uri
                                        // built by the client at medium-rectangle resolution; one
                                        // without uses its thumb.
                                        string compositeImage = libraryItem.GetImageSourceUrl("composite");
                                        if (!string.IsNullOrEmpty(compositeImage))
                                        {
                                            libraryItem.ImageUri = PlexClient.GetCompositeUri(currentServer.Client, libraryItem.GetImageResolution(PlexItemTileImageKind.MediumRectangle), compositeImage, listItem);

                                        }
                                        else
                                        {
                                            libraryItem.ImageUri = libraryItem.GetImage(PlexItemTileImageKind.MediumRectangle, "thumb", false);
                                        }
                                        UpdateVUI(libraryItem, index);
                                        return libraryItem;
                                    },
                                    noItem: index => new PlaceholderTileContent() { IsEnabled = false },pageSize:null,actionContent:playListLibrary);
                }
                else if (this._pageKind == PageKind.ContinueWatching ||
                    this._pageKind == PageKind.Queue ||
                    this._pageKind == PageKind.Recommends || this._pageKind == PageKind.RecentlyAddedHomeVideos ||
                    this._pageKind == PageKind.TVEpisodes)
                {
                    // When set, a remote command client overrides the current server for these
                    // kinds.
                    PlexClient plexClient = RemoteCommandClient != null ? RemoteCommandClient : currentServer.Client;
                    string imageAttribute = PlexItemTileConstants.Art;
                    switch (_pageKind)
                    {
                        case PageKind.Queue:
                        case PageKind.Playlist:
                        case PageKind.Playlists:
                        case PageKind.Recommends:
                            {
                                // For Queue and Recommends, the client switches to one built from
                                // the account token and images use thumbs, unless _item is a video
                                // playlist. In that case the previous client and art stay. Pages
                                // from the PageKind-only constructor have no _item, so they take
                                // the switch.
                                if (_item != null && _item.Get("playlistType") == "video")
                                {
                                    imageAttribute = PlexItemTileConstants.Art;
                                }
                                else
                                {
                                    plexClient = PlexClient.FromMyPlexAccessToken(MainViewModel.Instance.Account.PlexAuthToken);
                                    imageAttribute = PlexItemTileConstants.Thumb;
                                }
                                break;
                            }
                        case PageKind.TVEpisodes:
                            {
                                imageAttribute = PlexItemTileConstants.Thumb;
                                break;
                            }
                    }
                    this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(
                                    plexClient,
                                    this._requestUrl,
                                    (listItem, index) =>
                                    {
                                        HDItemTileContent listItemTileContent = this.GetHDItemTileContent(listItem, PlexItemTileImageKind.MediumRectangle, imageAttribute);
                                        // Continue Watching tiles enable the view offset display.
                                        if (_pageKind == PageKind.ContinueWatching)
                                        {
                                            listItemTileContent.IsEnabledViewOffset = true;
                                        }
                                        this.UpdateVUI(listItemTileContent, index);
                                        return listItemTileContent;
                                    },
                                    noItem: index => new PlaceholderHDTileContent() { IsEnabled = false }, pageSize: _pageSize);
                }
                else if (this._pageKind == PageKind.Playlist)
                {
                    PlexClient plexClient = RemoteCommandClient != null ? RemoteCommandClient : currentServer.Client;
                    string imageAttribute = PlexItemTileConstants.Art;

                    this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(
                                    plexClient,
                                    this._requestUrl,
                                    (listItem, index) =>
                                    {
                                        PlayAllHDItemTileContent listItemTileContent = this.GetPlayAllHDItemTileContent(listItem, PlexItemTileImageKind.MediumRectangle, imageAttribute);
                                        listItemTileContent.PlaylistContainerAddress = this._requestUrl;
                                        listItemTileContent.Tag = this._item;
                                        if (_pageKind == PageKind.ContinueWatching)
                                        {
                                            listItemTileContent.IsEnabledViewOffset = true;
                                        }
                                        this.UpdateVUI(listItemTileContent, index);
                                        return listItemTileContent;
                                    },
                                    noItem: index => new PlaceholderHDTileContent() { IsEnabled = false }, pageSize: _pageSize);
                }
                else if (this._pageKind == PageKind.Playlists || this._pageKind == PageKind.UserPlayLists)
                {
                    // Account-wide playlists come through the account token client; UserPlayLists
                    // uses the current server's client instead.
                    PlexClient plexClient = PlexClient.FromMyPlexAccessToken(MainViewModel.Instance.Account.PlexAuthToken);
                    if(_pageKind== PageKind.UserPlayLists)
                    {
                        plexClient = currentServer.Client;
                    }

                    this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(
                                    plexClient,
                                    this._requestUrl,
                                    (listItem, index) =>
                                    {
                                        PlayListHDItemTileContent listItemTileContent = new PlayListHDItemTileContent(listItem);
                                        string compositeImage = listItemTileContent.GetImageSourceUrl("composite");
                                        if (!string.IsNullOrEmpty(compositeImage))
                                        {
                                            listItemTileContent.ImageUri = PlexClient.GetCompositeUri(plexClient, listItemTileContent.GetImageResolution(PlexItemTileImageKind.MediumRectangle),compositeImage,listItem);
                                            
                                        }
                                        else
                                        {
                                            listItemTileContent.ImageUri = listItemTileContent.GetImage(PlexItemTileImageKind.MediumRectangle, PlexItemTileConstants.Thumb, false);
                                        }
                                        UpdateVUI(listItemTileContent, index);
                                        return listItemTileContent;
                                    },
                                    noItem: index => new PlaceholderHDTileContent(), pageSize: _pageSize);
                }
                else if (this._pageKind == PageKind.OnDeck ||
                    this._pageKind == PageKind.RecentlyAddedMovies ||
                    this._pageKind == PageKind.RecentlyAddedTVShows)
                {
                    this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(
                                    currentServer.Client,
                                    this._requestUrl,
                                    (listItem, index) =>
                                    {
                                        SmallPosterPlexItemTileContent listItemTileContent = this.GetSmallPosterPlexItemTileContent(listItem, PlexItemTileImageKind.Portrait);
                                        this.UpdateVUI(listItemTileContent, index);
                                        return listItemTileContent;
                                    },
                                    noItem: index => new PlaceholderSmallPosterTileContent(), pageSize: _pageSize);
                }
                else if (this._pageKind == PageKind.Friends)
                {
                    PlexClient plexClient = PlexClient.FromMyPlexAccessToken(MainViewModel.Instance.Account.PlexAuthToken);
                    this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(
                                    plexClient,
                                    this._requestUrl,
                                    (listItem, index) =>
                                    {
                                        FriendItemTileContent listItemTileContent = this.GetFriendTileContent(listItem, PlexItemTileImageKind.Square);
                                        // Toggling a friend raises HasFriendsSelected, which
                                        // recounts selections across the loaded tiles.
                                        listItemTileContent.FriendSelected =
                                            () =>
                                            {
                                                this.RaisePropertyChanged("HasFriendsSelected");
                                            };

                                        listItemTileContent.VuiText = String.Format(AppStrings.FriendVuiText_Index, index + 1);
                                        return listItemTileContent;
                                    },
                                    noItem: index => new PlaceholderFriendsSquareTileContent());
                }
                else if (this._pageKind == PageKind.HomeUsers)
                {
                    PlexClient plexClient = PlexClient.FromMyPlexAccessToken(MainViewModel.Instance.Account.PlexAuthToken);
                    this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(
                                    plexClient,
                                    this._requestUrl,
                                    (listItem, index) =>
                                    {
                                        FriendItemTileContent listItemTileContent = this.GetFriendTileContent(listItem, PlexItemTileImageKind.Square);
                                        listItemTileContent.IsHome=true;
                                        listItemTileContent.VuiText = String.Format(AppStrings.FriendVuiText_Index, index + 1);
                                        return listItemTileContent;
                                    },
                                    noItem: index => new PlaceholderFriendsSquareTileContent());
                }
                else if (this._pageKind == PageKind.SubChannels)
                {
                    // Sub-channels set this flag, and GetChannelLongListItems gives them a
                    // ChannelPlexListDataSource instead of the virtualized one.
                    this.IsNotUsingVirtualizedListSource = true;
                    this.GetChannelLongListItems();
                }
                else if (this._pageKind == PageKind.Channels)
                {
                    this.GetChannelLongListItems();
                }
                else if (this._pageKind == PageKind.PhotoSection || this._pageKind == PageKind.LibraryPhotoSection 
                    || this._pageKind == PageKind.PhotoChannelSection)
                {
                    this.GetPhototems();
                }
            }

            // Attached to whatever Source exists after the branch, including the photo source,
            // which GetPhototems doesn't subscribe itself.
            if (this.Source != null)
            {
                this.Source.StateChanged += Source_StateChanged;
            }
        }
        /// <summary>
        /// The tile helpers share one rule: an explicit image attribute wins, and null or empty
        /// falls back to the tile's poster attribute. Small posters show watched flags.
        /// </summary>
        private SmallPosterPlexItemTileContent GetSmallPosterPlexItemTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null)
        {
            SmallPosterPlexItemTileContent listItemTileContent = new SmallPosterPlexItemTileContent(listItem);
            listItemTileContent.WatchedUnwatchedFlagEnabledonTiles = true;
            listItemTileContent.ImageUri = listItemTileContent.GetImage(imageKind, !string.IsNullOrEmpty(imageAttribute) ? imageAttribute : listItemTileContent.GetPosterImageAttribute(), false);
            return listItemTileContent;
        }
        private PosterPlexItemTileContent GetPosterPlexItemTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null)
        {
            PosterPlexItemTileContent listItemTileContent = new PosterPlexItemTileContent(listItem);
            // Extras pages hide the watched flag on poster tiles.
            if (_pageKind == PageKind.MovieExtras || _pageKind == PageKind.ArtistHub_Extras)
            {
                listItemTileContent.WatchedUnwatchedFlagEnabledonTiles = false;
            }
            else
            {
                listItemTileContent.WatchedUnwatchedFlagEnabledonTiles = true;
            }
            // Portrait tiles for items with a parentKey drop the requested attribute and use the
            // poster attribute instead, so such an item asked for with thumb gets its poster
            // attribute.
            if (imageKind == PlexItemTileImageKind.Portrait)
            {
                if (listItem.Has("parentKey"))
                {
                    imageAttribute = string.Empty;
                }
            }
            listItemTileContent.ImageUri = listItemTileContent.GetImage(imageKind, !string.IsNullOrEmpty(imageAttribute) ? imageAttribute : listItemTileContent.GetPosterImageAttribute(), false);
            return listItemTileContent;
        }
        private HDItemTileContent GetHDItemTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null)
        {
            HDItemTileContent listItemTileContent = new HDItemTileContent(listItem);
            listItemTileContent.WatchedUnwatchedFlagEnabledonTiles = true;
            listItemTileContent.ImageUri = listItemTileContent.GetImage(imageKind, !string.IsNullOrEmpty(imageAttribute) ? imageAttribute : listItemTileContent.GetPosterImageAttribute(), false);
            return listItemTileContent;
        }
        private SmallHDItemTileContent GetSmallHDItemTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null)
        {
            SmallHDItemTileContent listItemTileContent = new SmallHDItemTileContent(listItem);
            listItemTileContent.WatchedUnwatchedFlagEnabledonTiles = true;
            listItemTileContent.ImageUri = listItemTileContent.GetImage(imageKind, !string.IsNullOrEmpty(imageAttribute) ? imageAttribute : listItemTileContent.GetPosterImageAttribute(), false);
            return listItemTileContent;
        }
        private PlayAllHDItemTileContent GetPlayAllHDItemTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null)
        {
            PlayAllHDItemTileContent listItemTileContent = new PlayAllHDItemTileContent(listItem);
            listItemTileContent.WatchedUnwatchedFlagEnabledonTiles = true;
            listItemTileContent.ImageUri = listItemTileContent.GetImage(imageKind, !string.IsNullOrEmpty(imageAttribute) ? imageAttribute : listItemTileContent.GetPosterImageAttribute(), false);
            return listItemTileContent;
        }
        private PlayListItemHDItemTileContent GetPlayListItemHDItemTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null)
        {
            PlayListItemHDItemTileContent listItemTileContent = new PlayListItemHDItemTileContent(listItem);
            listItemTileContent.WatchedUnwatchedFlagEnabledonTiles = true;
            listItemTileContent.ImageUri = listItemTileContent.GetImage(imageKind, !string.IsNullOrEmpty(imageAttribute) ? imageAttribute : listItemTileContent.GetPosterImageAttribute(), false);
            return listItemTileContent;
        }
     
        /// <summary>
        /// Friend tiles ignore imageAttribute and always request the thumb.
        /// </summary>
        private FriendItemTileContent GetFriendTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null)
        {
            FriendItemTileContent listItemTileContent = new FriendItemTileContent(listItem);
            listItemTileContent.ImageUri = listItemTileContent.GetImage(imageKind, PlexItemTileConstants.Thumb, false);

            return listItemTileContent;
        }
        private SquareValralioItemTileContent GetSuqarePlexItemTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null)
        {
            SquareValralioItemTileContent listItemTileContent = new SquareValralioItemTileContent(listItem);
            listItemTileContent.WatchedUnwatchedFlagEnabledonTiles = false;
            listItemTileContent.ImageUri = listItemTileContent.GetImage(imageKind, !string.IsNullOrEmpty(imageAttribute) ? imageAttribute : listItemTileContent.GetPosterImageAttribute(), false);
            return listItemTileContent;
        }
        private SmallSquarePlexItemTileContent GetSmallSuqarePlexItemTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null)
        {
            SmallSquarePlexItemTileContent listItemTileContent = new SmallSquarePlexItemTileContent(listItem);
            listItemTileContent.WatchedUnwatchedFlagEnabledonTiles = false;
            // Unlike the other helpers, this one passes true as GetImage's last argument.
            listItemTileContent.ImageUri = listItemTileContent.GetImage(imageKind, !string.IsNullOrEmpty(imageAttribute) ? imageAttribute : listItemTileContent.GetPosterImageAttribute(), true);
            return listItemTileContent;
        }
        private TrackCardPlexItemTileContent GetTrackCardPlexItemTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null)
        {
            TrackCardPlexItemTileContent listItemTileContent = new TrackCardPlexItemTileContent(listItem);
            listItemTileContent.WatchedUnwatchedFlagEnabledonTiles = false;
            listItemTileContent.ImageUri = listItemTileContent.GetImage(imageKind, !string.IsNullOrEmpty(imageAttribute) ? imageAttribute : listItemTileContent.GetPosterImageAttribute(), false);
            return listItemTileContent;
        }
        private SmallSquarePlexItemTileContent GetNoImageSmallSuqarePlexItemTileContent(PlexItem listItem)
        {
            SmallSquarePlexItemTileContent listItemTileContent = new SmallSquarePlexItemTileContent(listItem);
            listItemTileContent.WatchedUnwatchedFlagEnabledonTiles = false;
            return listItemTileContent;
        }
        #endregion
        #endregion

        #region Provider
        /// <summary>
        /// Each visit subscribes to trigger events, and OnNavigateFrom unsubscribes. The pair must
        /// stay balanced, or the handler runs more than once per trigger movement.
        /// </summary>
        public override void OnNavigateTo()
        {
            base.OnNavigateTo();
            _isNavigatedFrom = false;
            // LT opens the jump-to-letter overlay on lists that offer it, and its legend says so.
            Microsoft.Xbox.XboxApplication.Current.RootFrame.GamePadTriggerMoved += RootFrame_GamePadTriggerMoved;
            UpdateJumpToLeterLegend();
            // TV show pages play the show's theme and episode lists the theme in their container
            // properties. Every other page stops theme music, so it doesn't continue from a show
            // page.
            if (this._pageKind == PageKind.TVShow)
            {
                MainViewModel.Instance.ThemeMusicPlayback.Start(_item.Get("theme"), _item.Client);
            }
            else if (this._pageKind == PageKind.TVEpisodes)
            {
                MainViewModel.Instance.ThemeMusicPlayback.Start(_item.ContainerProperties.Get("theme"), _item.Client);
            }
            else
            {
                MainViewModel.Instance.ThemeMusicPlayback.Stop();
            }

        }

        /// <summary>
        /// Repeats the constructor's sort/filter fetch and loader dispatch for the current kind. It
        /// has no Albums, Artists or photo branch, so those kinds reach the poster loader here.
        /// </summary>
        private void ReloadContent()
        {
            if (_pageKind == PageKind.Movies || _pageKind == PageKind.TVShows ||
                _pageKind == PageKind.HomeMovies || _pageKind == PageKind.Artists || _pageKind == PageKind.LibraryPhotoSection)
            {
                GetSortFilterOptionsForLibraryItem();
            }
            if (_pageKind == PageKind.TVShowsHub_RecentlyAired ||
                _pageKind == PageKind.TVShows ||
                 _pageKind == PageKind.TVShowsHub_StartWatching ||
                  _pageKind == PageKind.TVShowsHub_Rediscover ||
                  _pageKind == PageKind.TVShow_Related)
            {
                GetTVHubLongListItems();
            }
            else if (_pageKind == PageKind.HomeMovies || _pageKind == PageKind.HomeMovies_RecentlyAdded)
            {
                GetHomeHubLongListItems();
            }
            else if (_pageKind == PageKind.UserPlayLists)
            {
                Rows = 2;
                GetLongListItems();
            }
            else if (_pageKind == PageKind.ArtistHub_Extras)
            {
                Rows = 2;
                GetArtistHubLongListItems();
            }
            else
            {
                GetMoviesHubLongListItems();
            }
        }
        /// <summary>
        /// Only the left trigger counts, and only on pages that offer letter jumping.
        /// </summary>
        private void RootFrame_GamePadTriggerMoved(object sender, GamePadTriggerMovedEventArgs e)
        {
            if (e.Side == GamePadSide.Left)
            {
                if (HasJumpToRune && _canVisibleJumpToLetter)
                {
                    OnJumpLetter();
                }
            }
        }

        /// <summary>
        /// Marks the page as left, which stops the pending focus call in EnsureFocusWhenNoItems,
        /// and detaches the handler attached in OnNavigateTo.
        /// </summary>
        public override void OnNavigateFrom()
        {
            base.OnNavigateFrom();
            _isNavigatedFrom = true;
            Microsoft.Xbox.XboxApplication.Current.RootFrame.GamePadTriggerMoved -= RootFrame_GamePadTriggerMoved;
        }

        /// <summary>
        /// The LT legend uses the same condition as the trigger handler, so it shows only where the
        /// trigger works.
        /// </summary>
        private void UpdateJumpToLeterLegend()
        {
            if (HasJumpToRune && _canVisibleJumpToLetter)
            {
                MainViewModel.Instance.LTLegendVisible = true;
            }
            else
            {
                MainViewModel.Instance.LTLegendVisible = false;
            }
        }

        #region Movies Hub Provider Overriden Methods

        /// <summary>
        /// Portrait poster tiles with thumbs, from the remote client or the current one.
        /// MovieExtras tiles are tagged as extras. Letter counts are requested alongside when the
        /// kind supports jumping.
        /// </summary>
        private void GetMoviesHubLongListItems()
        {
            PlexServerViewModel currentServer = MainViewModel.Instance.Account.CurrentServer;
            if (currentServer != null)
            {
                base.IsBusy = true;
                PlexClient plexClient = (RemoteCommandClient != null ? RemoteCommandClient : currentServer.Client);
                this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(plexClient, this._requestUrl, delegate(PlexItem listItem, int index)
                {
                    PosterPlexItemTileContent listItemTileContent = this.GetPosterPlexItemTileContent(listItem, PlexItemTileImageKind.Portrait, PlexItemTileConstants.Thumb);
                    if (this._pageKind == PageKind.MovieExtras)
                    {
                        listItemTileContent.Tag = PlexItemTileConstants.MoviesExtras;
                    }
                    this.UpdateVUI(listItemTileContent, index);
                    return listItemTileContent;
                }, delegate(int index)
                {
                    return new PlaceholderPosterTileContent();
                }, this._pageSize);
                this.Source.StateChanged += new EventHandler(this.Source_StateChanged);
                if (this.HasJumpToRune)
                {
                    this.SetupJumpToInfo(this._itemKey);
                }
            }
        }

        #endregion
        #region Movies Extras Touch Screen Provider Overriden Methods
        /// <summary>
        /// Artist extras are shown as small HD thumbs. Each tile is tagged as extras and the source
        /// is flagged IsExtras, while placeholders use the poster shape.
        /// </summary>
        private void GetArtistHubLongListItems()
        {
            PlexServerViewModel currentServer = MainViewModel.Instance.Account.CurrentServer;
            if (currentServer != null)
            {
                base.IsBusy = true;

                PlexClient plexClient = (RemoteCommandClient != null ? RemoteCommandClient : currentServer.Client);
                this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(plexClient, this._requestUrl, delegate(PlexItem listItem, int index)
                {
                    SmallHDItemTileContent listItemTileContent = this.GetSmallHDItemTileContent(listItem, PlexItemTileImageKind.MediumRectangle, PlexItemTileConstants.Thumb);
                    listItemTileContent.Tag = PlexItemTileConstants.MoviesExtras;
                    this.UpdateVUI(listItemTileContent, index);
                    return listItemTileContent;
                }, delegate(int index)
                {
                    return new PlaceholderPosterTileContent();
                }, this._pageSize) { IsExtras = true };
                this.Source.StateChanged += new EventHandler(this.Source_StateChanged);
                if (this.HasJumpToRune)
                {
                    this.SetupJumpToInfo(this._itemKey);
                }
            }
        }
        #endregion
        #region Home Movies Provider Overriden Methods
        /// <summary>
        /// Home video tiles are small HD with art images, from the remote client or the current
        /// one.
        /// </summary>
        private void GetHomeHubLongListItems()
        {
            PlexServerViewModel currentServer = MainViewModel.Instance.Account.CurrentServer;
            if (currentServer != null)
            {
                base.IsBusy = true;
                PlexClient plexClient = (RemoteCommandClient != null ? RemoteCommandClient : currentServer.Client);
                this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(plexClient, this._requestUrl,
                    delegate(PlexItem listItem, int index)
                {
                    SmallHDItemTileContent listItemTileContent = this.GetSmallHDItemTileContent(listItem, PlexItemTileImageKind.MediumRectangle, PlexItemTileConstants.Art);
                    this.UpdateVUI(listItemTileContent, index);
                    return listItemTileContent;
                }, delegate(int index)
                {
                    return new PlaceholderHDTileContent();
                }, this._pageSize);
                this.Source.StateChanged += new EventHandler(this.Source_StateChanged);
                if (this.HasJumpToRune)
                {
                    this.SetupJumpToInfo(this._itemKey);
                }
            }
        }
        #endregion

        #region TVShows Hub Provider Overriden Methods

        /// <summary>
        /// RecentlyAired uses small posters with each tile's own poster attribute; the other TV
        /// kinds use thumb posters. Both read from the current server's client, never the remote
        /// one.
        /// </summary>
        private void GetTVHubLongListItems()
        {
            PlexServerViewModel currentServer = MainViewModel.Instance.Account.CurrentServer;
            if (currentServer != null)
            {
                base.IsBusy = true;
                if (_pageKind == PageKind.TVShowsHub_RecentlyAired)
                {
                    PlexClient plexClient = currentServer.Client;
                    this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(plexClient, this._requestUrl,
                        delegate(PlexItem listItem, int index)
                        {
                            SmallPosterPlexItemTileContent listItemTileContent = this.GetSmallPosterPlexItemTileContent(listItem, PlexItemTileImageKind.Portrait, null);
                            this.UpdateVUI(listItemTileContent, index);
                            return listItemTileContent;
                        }, delegate(int index)
                        {
                            return new PlaceholderSmallPosterTileContent();
                        }, this._pageSize);
                }
                else if (_pageKind == PageKind.TVShows || _pageKind == PageKind.TVShowsHub_StartWatching ||
                     _pageKind == PageKind.TVShowsHub_Rediscover || _pageKind == PageKind.TVShow_Related)
                {
                    PlexClient plexClient = currentServer.Client;
                    this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(plexClient, this._requestUrl,
                        delegate(PlexItem listItem, int index)
                        {
                            PosterPlexItemTileContent listItemTileContent = this.GetPosterPlexItemTileContent(listItem, PlexItemTileImageKind.Portrait, PlexItemTileConstants.Thumb);
                            this.UpdateVUI(listItemTileContent, index);
                            return listItemTileContent;
                        }, delegate(int index)
                        {
                            return new PlaceholderPosterTileContent();
                        }, this._pageSize);
                }
                this.Source.StateChanged += new EventHandler(this.Source_StateChanged);
                if (this.HasJumpToRune)
                {
                    this.SetupJumpToInfo(this._itemKey);
                }
            }
        }

        #endregion
        #region Jump to support

        /// <summary>
        /// Clears _jumpInfo at once and refills it when the firstCharacter response for section
        /// containerKey arrives, so letter jumps find no data in between. Album listings add type 9
        /// so the counts come from the same listing OnViewChanged requests. A failed response
        /// leaves the list empty.
        /// </summary>
        private void SetupJumpToInfo(string containerKey)
        {
            PlexServerViewModel currentServer = MainViewModel.Instance.Account.CurrentServer;
            if (currentServer != null)
            {
                this._jumpInfo.Clear();
                string uri;
                if (IsAlbumListing)
                {
                   var  queryBuilder = new QueryStringBuilder();
                   queryBuilder["type"] = "9";
                   uri = string.Format("/library/sections/{0}/firstCharacter",containerKey) + queryBuilder.ToString();
                }
                else
                {
                    uri = string.Format("/library/sections/{0}/firstCharacter", containerKey);
                }

                currentServer.Client.GetContainerAsync(uri,(request, result) =>
                {
                    if (result.IsSuccessful)
                    {
                        List<PlexItem> characters = result.Container.Children;
                        foreach (PlexItem character in characters)
                        {
                            string key = character.Get("key");
                            int size = character.Get<int>("size");
                            // Entries keep response order, and OnNeedsSearchChanged sums Size
                            // values in that order to find a group's start.
                            this._jumpInfo.Add(new LetterJumpItem { Letter = character.Get("key"), Size = character.Get<int>("size") });
                        }
                    }
                },isPromptingRetry:false);
            }
        }

        #endregion

        #region Music

        /// <summary>
        /// Each loader's source reports state changes here, so busy state and State follow loading.
        /// </summary>
        private void Source_StateChanged(Object sender, EventArgs e)
        {
            this.UpdateBusy();
        }

        /// <summary>
        /// Artists get small square thumbs. Tracks get track cards tagged with _item, built through
        /// the source overload that takes a leading bool. Other kinds, such as Albums and
        /// ArtistAlbums, get small squares.
        /// </summary>
        private void GetMusicLongListItems()
        {
            PlexServerViewModel currentServer = MainViewModel.Instance.Account.CurrentServer;
            // The remote client is preferred, but nothing loads without a current server.
            var plexClient = RemoteCommandClient != null ? RemoteCommandClient : (currentServer != null ? currentServer.Client : null);
            if (currentServer != null)
            {
                base.IsBusy = true;
                if (this._pageKind == PageKind.Artists)
                {
                    this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(plexClient, this._requestUrl,
                        (listItem, index) =>
                        {
                            var listItemTileContent = GetSmallSuqarePlexItemTileContent(listItem, PlexItemTileImageKind.Square, PlexItemTileConstants.Thumb);
                            this.UpdateVUI(listItemTileContent, index);
                            return listItemTileContent;
                        },
                        noItem: index => new PlaceholderSmallSquareTileContent(),pageSize:_pageSize);
                }
                else if (this._pageKind == PageKind.Tracks)
                {
                    bool isTracksList = true;
                    this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(
                                   isTracksList, plexClient, this._requestUrl,
                        (listItem, index) =>
                        {
                            var listItemTileContent = GetTrackCardPlexItemTileContent(listItem, PlexItemTileImageKind.Square, PlexItemTileConstants.Thumb);
                            listItemTileContent.Tag = _item;
                            this.UpdateVUI(listItemTileContent, index);
                            return listItemTileContent;
                        },
                        noItem: index => new PlaceholderTrackCardTileContent(),pageSize:_pageSize);
                }
                else
                {
                    this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(
                                    plexClient,
                                    this._requestUrl,
                        (listItem, index) =>
                        {
                            var epsiodeChildList = this.GetSmallSuqarePlexItemTileContent(listItem, PlexItemTileImageKind.Square, PlexItemTileConstants.Thumb);
                            this.UpdateVUI(epsiodeChildList, index);
                            if (_pageKind == PageKind.Tracks)
                            {
                                epsiodeChildList.Tag = _item.Get("parentKey");
                            }
                            return epsiodeChildList;
                        },
                        noItem: index => new PlaceholderSmallSquareTileContent(),pageSize:_pageSize);
                }
                this.Source.StateChanged += new EventHandler(this.Source_StateChanged);
                if (this.HasJumpToRune)
                {
                    this.SetupJumpToInfo(this._itemKey);
                }
            }
        }


        #endregion
        #region Music

        /// <summary>
        /// Recreates Photos and fills it as photo tiles are built, so it holds only photos created
        /// so far, in creation order, for the preview to page through. Non-photo items get a tile
        /// but no preview action. Uses the current server's client unless a remote one is set.
        /// </summary>
        private void GetPhototems()
        {
            PlexServerViewModel currentServer = MainViewModel.Instance.Account.CurrentServer;
            var plexClient = RemoteCommandClient != null ? RemoteCommandClient : currentServer.Client;

            Photos = new ObservableCollection<PhotoItemTileContent>();

            this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(
                            plexClient, this._requestUrl,
               (listItem, index) =>
               {
                   var photoItem = GetPhotoItemTileContent(listItem, PlexItemTileImageKind.MediumRectangle, PlexItemTileConstants.Thumb);
                   if (listItem.Type == PlexItemType.PhotoItem)
                   {
                       Action<PlexItemTileContent> showPreview = OnPhotoPreviewAction;
                       photoItem.Tag = showPreview;
                   }
                   this.UpdateVUI(photoItem, index);
                   if (listItem.Type == PlexItemType.PhotoItem)
                    Photos.Add(photoItem);
                   return photoItem;
               },
               noItem: index =>
               {
                   // Library photo sections use square placeholders and other photo pages HD ones;
                   // both are disabled.
                   var plexPlaceHolder = (_pageKind != PageKind.LibraryPhotoSection ?
                       new PlaceholderHDTileContent() as PlaceholderTileContent
                       : new PlaceholderSmallSquareTileContent());
                   plexPlaceHolder.IsEnabled = false;
                   return plexPlaceHolder;
               }
            ,pageSize: _pageSize);
        }

        /// <summary>
        /// Opens a preview over the same Source and Photos. selectedItem is cast with 'as', so a
        /// non-photo tile arrives as null.
        /// </summary>
        public void OnPhotoPreviewAction(PlexItemTileContent selectedItem)
        {
            PhotoPreviewContent showPhoto = new PhotoPreviewContent(Source, selectedItem as PhotoItemTileContent, Photos);
            MainViewModel.Instance.Navigate(showPhoto);
           
        }
        /// <summary>
        /// Library photo sections build the square subtype; other pages build the standard photo
        /// tile.
        /// </summary>
        private PhotoItemTileContent GetPhotoItemTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null)
        {
            PhotoItemTileContent listItemTileContent =null; 
            if (_pageKind != PageKind.LibraryPhotoSection)
            {
                listItemTileContent = new PhotoItemTileContent(listItem);
            }
            else
            {
                listItemTileContent = new PhotoItemSquareTileContent(listItem);
            }
                
            listItemTileContent.WatchedUnwatchedFlagEnabledonTiles = true;
            listItemTileContent.ImageUri = listItemTileContent.GetImage(imageKind, !string.IsNullOrEmpty(imageAttribute) ? imageAttribute : listItemTileContent.GetPosterImageAttribute(), false);

            // Photo tiles show no title text; other items keep theirs.
            if (listItem.Type == PlexItemType.PhotoItem)
            {                
                listItemTileContent.Title = string.Empty;
            }
            return listItemTileContent;
        }
     
        #endregion

        /// <summary>
        /// Sends a recommendation request for _item to each selected friend and counts completions.
        /// The last callback clears the busy key and goes back, unless the sign-in dialog is
        /// showing while the user is signed in locally. With no friend selected, only the busy flag
        /// is cleared.
        /// </summary>
        private void OnSendAction()
        {

            MainViewModel.Instance.SetAppBusy("RecommendItem", true);
            var selectedItems = this.GetSelectedFriends();
            if (selectedItems.Count > 0)
            {
                // index is declared outside the loop, so every callback shares it. With three
                // friends, the third completion to arrive, in any order, sees 3 and finishes.
                var index = 0; Action callBack = null;
                foreach (FriendItemTileContent item in selectedItems)
                {
                    PlexItem friend = item.Friend;
                    callBack = () =>
                    {
                        index = index + 1;
                        if (index == selectedItems.Count)
                        {
                            MainViewModel.Instance.SetAppBusy("RecommendItem", false);
                            if (!(MainViewModel.Instance.DialogContent is PlexSignInModelContent) || MainViewModel.Instance.SignedInGamers.State != IdentityMine.Xbox.Presentation.ViewModel.SignInState.SignedInLocal)
                            {
                                MainViewModel.Instance.GoBack();
                            }
                        }
                    };
                    this.Recommend(friend, callBack);
                }
            }
            else
            {
                MainViewModel.Instance.SetAppBusy("RecommendItem", false);
            }
        }
        /// <summary>
        /// Walks the entries present in Source.Items. Any exception while walking, such as an entry
        /// whose content isn't a friend tile, returns an empty list rather than a partial one.
        /// </summary>
        private List<FriendItemTileContent> GetSelectedFriends()
        {
            List<FriendItemTileContent> selectedItems = new List<FriendItemTileContent>();
            try
            {
                if (this.Source == null || this.Source.Items == null)
                    return selectedItems;

                foreach (KeyValuePair<int, WrappedItem> item in this.Source.Items)
                {
                    WrappedItem wItem = item.Value;
                    FriendItemTileContent tileItem = (FriendItemTileContent)wItem.Content;
                    if (tileItem.IsSelected)
                    {
                        selectedItems.Add(tileItem);
                    }
                }
            }
            catch (Exception)
            {
                selectedItems = new List<FriendItemTileContent>();
            }
            return selectedItems;
        }

        /// <summary>
        /// Adds _item's ratingKey to the friend's recommendations playlist through the account
        /// token client. The callback runs whatever the request's result, and immediately for a
        /// friend without a playlist id, so the counter in OnSendAction still reaches its total.
        /// </summary>
        private void Recommend(PlexItem friendItem, Action callback)
        {
            string itemLibrarykey = _item.Get("ratingKey");
            PlexClient plexClient = PlexClient.FromMyPlexAccessToken(MainViewModel.Instance.Account.PlexAuthToken);
            string friendPlaylistId = friendItem.Get("recommendationsPlaylistId");
            if (!string.IsNullOrEmpty(friendPlaylistId))
            {
                string playlistItemsUrl = "/pms/playlists/" + friendPlaylistId + "/items";
                var parameters = new Dictionary<string, string>
                                       {
                                           {"url", itemLibrarykey}
                                       };
                plexClient.GetContainerAsyncNonResult(playlistItemsUrl, parameters,
             (request, result) =>
             {
                 callback.Invoke();
             }, true);
            }
            else
            {
                callback.Invoke();
            }

        }

        /// <summary>
        /// Recounts selected friends on each read rather than caching the result.
        /// </summary>
        public bool HasFriendsSelected
        {
            get
            {
                var selectedItems = this.GetSelectedFriends();
                return selectedItems != null && selectedItems.Count > 0;
            }
        }

        # region TVShow
        /// <summary>
        /// Wraps the show in TVShowContent and lists its children as small posters with disabled
        /// placeholders. The handler is attached only when a source was built.
        /// </summary>
        private void GetTVItemsForShow()
        {
            TVShowContent = new TVShow(_item);
            PlexServerViewModel currentServer = MainViewModel.Instance.Account.CurrentServer;

            if (currentServer != null)
            {
                base.IsBusy = true;
                PlexClient plexClient = (RemoteCommandClient != null ? RemoteCommandClient : currentServer.Client);
                this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(
                               plexClient,
                               this._requestUrl,
               (listItem, index) =>
               {
                   var listItemTileContent = this.GetSmallPosterPlexItemTileContent(listItem, PlexItemTileImageKind.Portrait);
                   this.UpdateVUI(listItemTileContent, index);
                   return listItemTileContent;
               },
               noItem: index =>
               {
                   return new PlaceholderSmallPosterTileContent() { IsEnabled = false };
               },pageSize:_pageSize);
            }
            if (Source != null)
            {
                Source.StateChanged += new EventHandler(this.Source_StateChanged);
            }
        }
        #endregion

        #region Channels Support

        /// <summary>
        /// Channels are listed as square thumbs. Sub-channels use ChannelPlexListDataSource, which
        /// starts with _pageSize items and reports failures through channelFailed. Photos is reset
        /// first, so previews see only this list's photos.
        /// </summary>
        private void GetChannelLongListItems()
        {
            PlexServerViewModel currentServer = MainViewModel.Instance.Account.CurrentServer;
            Photos = new ObservableCollection<PhotoItemTileContent>();
            if (currentServer != null)
            {
                base.IsBusy = true;
                if (this._pageKind == PageKind.Channels)
                {
                    PlexClient plexClient = currentServer.Client;

                    this.Source = new VirtualizedPlexListDataSource<PlexItemTileContent>(plexClient, this._requestUrl,
                   (listItem, index) =>
                   {
                       var listItemTileContent = GetSuqarePlexItemTileContent(listItem, PlexItemTileImageKind.Square, PlexItemTileConstants.Thumb);
                       this.UpdateVUI(listItemTileContent, index);
                       return listItemTileContent;
                   },
                        noItem: index => new PlaceholderSquareTileContent(),pageSize:_pageSize);
                }
                else
                {
                    // Shared by every tile this factory builds. Once a track is seen, later items
                    // are made as track cards too, and those that aren't tracks carry ChannelTitle
                    // in Tag.
                    var isTracksList = false;
                    this.Source = new ChannelPlexListDataSource<PlexItemTileContent>(currentServer.Client, this._requestUrl,
                    (listItem, index) =>
                    {
                        PlexItemTileContent listItemTileContent = GetSmallSuqarePlexItemTileContent(listItem, PlexItemTileImageKind.Square, PlexItemTileConstants.Thumb);
                        if (listItem.Type == PlexItemType.TrackItem || isTracksList)
                        {
                            isTracksList = true;
                            listItemTileContent = this.GetTrackCardPlexItemTileContent(listItem, PlexItemTileImageKind.Square, PlexItemTileConstants.Thumb);
                            listItemTileContent.Tag = _item;

                            //Fix -when it last item has percentage then full window was used used to display tune title
                            if (listItem.Type != PlexItemType.TrackItem)
                            {
                                listItemTileContent.Tag = ChannelTitle ;
                            }
                        }
                        else if (listItem.Type == PlexItemType.PhotoItem)
                        {
                            // Photos without a thumb fall back to the key attribute for their
                            // image.
                            listItemTileContent = this.GetPhotoItemTileContent(listItem, PlexItemTileImageKind.MediumRectangle,
                                 listItem.Has(PlexItemTileConstants.Thumb) ? PlexItemTileConstants.Thumb : "key");
                            Action<PlexItemTileContent> showPreview = OnPhotoPreviewAction;
                            listItemTileContent.Tag = showPreview;

                            Photos.Add(listItemTileContent as PhotoItemTileContent);
                        }
                        else
                        {
                            listItemTileContent.Tag = ChannelTitle;
                        }



                        this.UpdateVUI(listItemTileContent, index);
                        return listItemTileContent;
                    },
                           initialItemsCount: _pageSize,
                           channelFailed: (header, errorMessage) =>
                           {
                               // A failure shows a confirmation only when no dialog is visible, so
                               // repeated failures don't stack dialogs. Confirming closes the
                               // page.
                               if (MainViewModel.Instance.DialogVisibility != Visibility.Visible)
                               {
                                   NotifyChannelFailed(null, header, errorMessage, (obj2) =>
                                    {
                                        MainViewModelBase.Instance.ClosePage();
                                    });
                               }
                           });
                };
                this.Source.StateChanged += new EventHandler(this.Source_StateChanged);
                if (this.HasJumpToRune)
                {
                    this.SetupJumpToInfo(this._itemKey);
                }
            }
        }
        /// <summary>
        /// Single-button dialog with cancel hidden and confirm labelled Return. The callback
        /// receives userState when confirmed.
        /// </summary>
        public void NotifyChannelFailed(object userState, string title, string errorMessage, System.Action<object> callback)
        {
            MainViewModel.Instance.ShowDialog(new ConfirmationModalContent
            {
                Title = title,
                Text = errorMessage,
                ConfirmActionVuiText = AppStrings.ReturnText,
                ConfirmActionText = AppStrings.ReturnText,
                CancelButtonVisibility = System.Windows.Visibility.Collapsed,
                UserState = userState,
                ConfirmActionWithState = callback
            });
        }
        #endregion
        /// <summary>
        /// Forwards the visible items so their voice text uses the select format.
        /// </summary>
        public override void OnItemsInViewChanged(System.Collections.IList items)
        {
            MainViewModel.Instance.UpdateVuiText(AppStrings.SelectVuiText_Index, items);
        }  
    }  
    #endregion
  
}
