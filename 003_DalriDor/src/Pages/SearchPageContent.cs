/*
 * Drives a media search page. Typed text is filtered and sent to the current server's /search
 * endpoint. The returned items are sorted into one tile collection per category: movies, episodes,
 * shows, clips, artists, albums and tracks. Control runs from OnViewChanged through
 * GetSearchResults(), GetSearchResults(string) and its reply callback, then ProcessSearchResponse,
 * FinalizeSearch and PoulateSearchResult. That last step builds one header per non-empty category
 * and sets CurrentHeader, whose setter points Source.Items at that category's collection. A
 * "Tracks" directory in a reply starts a second request whose reply ends the search instead.
 * Replies whose query no longer matches SearchText are dropped, and SearchRequests drives IsBusy
 * and the loading state.
 */
using System.Collections;
using System.Collections.ObjectModel;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.PageContents;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.MarketPlace;
using BraviNor;
using PlexResources;
using DalriDor.Tiles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalriDor.Pages
{
    public class SearchPageContent : SearchPageContentBase
    {
        /// <summary>
        /// Starts at -1; the setter raises SelectedIndex only when the value actually changes.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// Source.Items refers directly to one of these collections, or to its own empty list.
        /// Clearing a category therefore also empties the visible list. Each main search reply
        /// replaces all seven with new instances.
        /// </summary>
        private ObservableCollection<PlexItemTileContent> _moviesSource, _tvShowsSource, _episodesSource, _clipsSource, _artistsSource, _albumsSource, _tracksSource;
        /// <summary>
        /// Set by OnNavigateFrom. The next CurrentHeader assignment uses this header instead of the
        /// assigned value and then clears it, so coming back to the page restores the earlier
        /// category.
        /// </summary>
        private SearchHeaderViewModel _savedHeader;
        /// <summary>
        /// The main /search request in flight, cancelled before each new search. The follow-up
        /// Tracks requests are not stored here.
        /// </summary>
        private IRequestItem _activeSearchRequest;

        private SearchListDataSource _source;
        private ObservableCollection<SearchHeaderViewModel> _headerItems;
        private SearchHeaderViewModel _currentHeader;
        /// <summary>
        /// Number of main search requests in flight. It is changed only through SearchRequests so
        /// that IsBusy and the loading state follow it.
        /// </summary>
        private int _searchRequets;

        public SearchPageContent()
        {
            Title = AppStrings.SearchText;
            _moviesSource = new ObservableCollection<PlexItemTileContent>();
            _episodesSource = new ObservableCollection<PlexItemTileContent>();
            _tvShowsSource = new ObservableCollection<PlexItemTileContent>();
            _clipsSource = new ObservableCollection<PlexItemTileContent>();
            _artistsSource = new ObservableCollection<PlexItemTileContent>();
            _albumsSource = new ObservableCollection<PlexItemTileContent>();
            _tracksSource = new ObservableCollection<PlexItemTileContent>();
        }

        public SearchListDataSource Source
        {
            get
            {
                // Created lazily, so the getter never returns null, even after a null assignment.
                if (_source == null)
                {
                    _source = new SearchListDataSource();
                }
                return _source;
            }

            set
            {
                _source = value;
                NotifyPropertyChanged("Source");
            }
        }

        public bool IsGenericTitleVisible
        {
            get { return true; }
        }

        public bool IsTVShowListPage
        {
            // True whenever search input is disabled.
            get { return !IsSearchEnabled; }
        }

        public bool IsFriendsListPage
        {
            get { return false; }
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                if (_selectedIndex != value)
                {
                    _selectedIndex = value;
                    this.NotifyPropertyChanged("SelectedIndex");
                }
            }
        }

        public ObservableCollection<SearchHeaderViewModel> HeaderItems
        {
            get
            {
                // Created lazily, so PoulateSearchResult and ClearSearchResult can use HeaderItems
                // without a null check.
                if (_headerItems == null)
                {
                    _headerItems = new ObservableCollection<SearchHeaderViewModel>();
                }
                return _headerItems;
            }
            set
            {
                _headerItems = value;
                NotifyPropertyChanged("HeaderItems");
            }
        }

        public SearchHeaderViewModel CurrentHeader
        {
            get { return _currentHeader; }
            set
            {
                // Also runs when a saved header is waiting, so the restore happens even if the
                // same object is assigned again.
                if (_currentHeader != value || _savedHeader != null)
                {
                    if (_savedHeader == null)
                    {
                        _currentHeader = value;
                    }
                    else
                    {
                        _currentHeader = _savedHeader;
                        _savedHeader = null;
                    }

                    NotifyPropertyChanged("CurrentHeader");
                    ObservableCollection<PlexItemTileContent> items = null;
                    if (_currentHeader != null)
                    {
                        // A header type the switch does not match falls back to the movies
                        // collection.
                        items = _moviesSource;
                        switch (_currentHeader.SearchHeaderType)
                        {
                            case SearchHeaderType.Movies:
                                items = _moviesSource;
                                break;
                            case SearchHeaderType.Episodes:
                                items = _episodesSource;
                                break;
                            case SearchHeaderType.Shows:
                                items = _tvShowsSource;
                                break;
                            case SearchHeaderType.Clips:
                                items = _clipsSource;
                                break;
                            case SearchHeaderType.Artists:
                                items = _artistsSource;
                                break;
                            case SearchHeaderType.Albums:
                                items = _albumsSource;
                                break;
                            case SearchHeaderType.Tracks:
                                items = _tracksSource;
                                break;
                        }
                    }
                    else
                    {
                        // With no header, Source.Items is set to null. The SearchListDataSource
                        // getter then supplies a fresh empty list, so UpdateVUI and later Count
                        // checks see an empty collection.
                        items = null;
                    }

                    // The category collection itself is assigned, not a copy, so later Clear calls
                    // on it also clear what is displayed.
                    Source.Items = items;
                    // Each category is numbered from 1, so the VUI text is renumbered after every
                    // switch.
                    UpdateVUI();
                    NotifyPropertyChanged("Source");
                }
            }
        }

        private int SearchRequests
        {
            get { return _searchRequets; }
            set
            {
                if (_searchRequets != value)
                {
                    _searchRequets = value;
                    // IsBusy is true exactly while at least one main search is pending. For
                    // example, going from 0 to 1 sets busy and loading, while going from 1 to 0
                    // clears busy but leaves State for FinalizeSearch to set.
                    this.IsBusy = _searchRequets > 0;

                    if (_searchRequets > 0)
                    {
                        State = SearchPageState.loading;
                    }
                }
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

        public decimal FocusedItemLegendWidth
        {
            // Read from the app-wide MainViewModel; UpdateFocusedItemLegend raises its change
            // notice.
            get { return MainViewModel.Instance.FocusedItemLegendWidth; }

        }

        public string NoItemsFoundText
        {
            get { return AppStrings.NoItemsText; }
        }

        public bool IsNotUsingVirtualizedListSource
        {
            get
            {
                // Same value as IsSearchEnabled, and the inverse of IsTVShowListPage.
                return IsSearchEnabled;
            }
        }

        public bool IsTitleOrginalCase { get; set; }

        /// <summary>
        /// Optional callback, invoked by ClearSearchResult just before existing headers are
        /// removed.
        /// </summary>
        public Action ResetHeaders { get; set; }

        /// <summary>
        /// Update VUI list views for search suggestions view and
        /// search results view.
        /// </summary>        
        private void UpdateVUI()
        {
            // Each tile gets a 1-based index: the first item is formatted with 1, the third with
            // 3. The loop casts every entry to PlexItemTileContent, which matches the category
            // collections that Source.Items is pointed at.
            int i = 0;

            foreach (PlexItemTileContent item in Source.Items)
            {
                item.VuiText = string.Format(AppStrings.SelectVuiText_Index, i + 1);
                i++;
            }
        }

        protected override string HideKeyboardText
        {
            get { return AppStrings.CloseKeyboardText; }
        }

        protected override string ShowKeyboardText
        {
            get { return AppStrings.ShowKeyboardText; }
        }

        protected override void OnViewChanged(ViewChangedReason reason)
        {
            // Every view change reruns the whole search from the current SearchText. OnSearch does
            // nothing, so searches start here.
            GetSearchResults();
        }

        /// <summary>
        /// Initiate network request for search 
        /// </summary>
        private void GetSearchResults()
        {
            // Old results and the selection are wiped before any checks, so even a rejected query
            // leaves an empty list.
            ClearItems();
            // Any change of the text ends the pending search; a longer query starts a new one.
            if (_activeSearchRequest != null)
            {
                _activeSearchRequest.Cancel();
                _activeSearchRequest = null;
            }

            if (string.IsNullOrEmpty(SearchText))
            {
                State = SearchPageState.noQuery;
                return;
            }

            string searched_tracked = SearchText;
            // Removes every character except letters, combining marks, digits, underscore, hyphen,
            // apostrophe and space. The cleaned text is written back to SearchText, which the
            // reply callbacks later compare against.
            SearchText = Regex.Replace(SearchText, @"[^\p{L}\p{M}\p{N}_\-' ]+", "");
            var searcheHeader = SearchText.Trim();

            // The three-character minimum is checked after cleaning. For example, "a#b" cleans to
            // "ab" but its raw trimmed length is 3, so the page shows no results; a plain "ab"
            // shows the no-query state.
            if (searcheHeader.Length < 3)
            {
                if (searched_tracked.Trim().Length >= 3)
                {
                    State = SearchPageState.noResultsFound;
                    return;
                }
                else
                {
                    State = SearchPageState.noQuery;
                    return;
                }
            }
            else
            {
                GetSearchResults(searcheHeader);
            }
        }

        /// <summary>
        /// Does nothing; searches are started from OnViewChanged instead.
        /// </summary>
        protected override void OnSearch(string text, ViewChangedReason reason)
        {
        }

        private void GetSearchResults(string searchText)
        {

            var currentServerViewModel = MainViewModel.Instance.Account.CurrentServer;
            // With no current server, no request is sent, SearchRequests is untouched and State is
            // not changed here.
            if (currentServerViewModel != null)
            {
                //stop previouse request
                if (_activeSearchRequest != null)
                {
                    _activeSearchRequest.Cancel();
                    _activeSearchRequest = null;
                }

                // Incremented before sending and decremented at the start of the callback,
                // including for replies that are then dropped.
                SearchRequests++;
                // searchText is the cleaned, trimmed query, so it holds only letters, marks,
                // digits, underscore, hyphen, apostrophe and space.
                var path = string.Format("/search?query={0}", searchText);
                _activeSearchRequest =
                    currentServerViewModel.Client.GetContainerAsync(path, (request, result) =>
                    {
                        SearchRequests--;
                        // A reply for an older query (or a cancelled one) is dropped.
                        if (string.IsNullOrEmpty(SearchText) || searchText != SearchText.Trim())
                        {
                            return;
                        }
                        _activeSearchRequest = null;
                        // New collections are created rather than cleared, so the list bound
                        // through Source.Items keeps its old items until PoulateSearchResult
                        // switches CurrentHeader.
                        _moviesSource = new ObservableCollection<PlexItemTileContent>();
                        _episodesSource = new ObservableCollection<PlexItemTileContent>();
                        _tvShowsSource = new ObservableCollection<PlexItemTileContent>();
                        _clipsSource = new ObservableCollection<PlexItemTileContent>();
                        _artistsSource = new ObservableCollection<PlexItemTileContent>();
                        _albumsSource = new ObservableCollection<PlexItemTileContent>();
                        _tracksSource = new ObservableCollection<PlexItemTileContent>();

                        if (result.IsSuccessful)
                        {
                            ProcessSearchResponse(searchText, result.Container.Children);
                        }
                        else
                        {
                            // A failed request still finalizes. With all collections empty, no
                            // header is chosen, Source.Items is empty and the cleaned text has at
                            // least three characters, so the page shows no results.
                            FinalizeSearch();
                        }
                    }, true, false);
            }
        }

        private void GetInnerSearchResults(string searchText, string searchKey)
        {
            var currentServerViewModel = MainViewModel.Instance.Account.CurrentServer;
            if (currentServerViewModel != null)
            {
                // searchKey is the Tracks directory's key with "&query=" and the search text
                // appended, as built in ProcessSearchResponse.
                var path = searchKey;
                // This request is neither stored in _activeSearchRequest nor counted in
                // SearchRequests. Stale replies are filtered only by the text comparison in the
                // callback.
                currentServerViewModel.Client.GetContainerAsync(path,
                    (request, result) =>
                    {
                        // Both sides are trimmed here, while the main callback trims only
                        // SearchText.
                        if (!string.IsNullOrEmpty(SearchText) && searchText.Trim() == this.SearchText.Trim())
                        {
                            if (result.IsSuccessful)
                            {
                                // The reply's items are appended to the collections built by the
                                // main reply, which are not recreated here. The container is
                                // passed so track tiles can carry it as their Tag.
                                ProcessSearchResponse(searchText, result.Container.Children, result.Container);
                            }
                            else
                            {
                                FinalizeSearch();
                            }
                        }
                    }, true, false);
            }
        }

        /// <summary>
        /// container is null for the main /search reply and is the inner Tracks reply's container
        /// otherwise.
        /// </summary>
        private void ProcessSearchResponse(string searchText, List<PlexItem> items, ValralioContainer container = null)
        {
            bool trackListsStillLoading = false;
            foreach (var item in items)
            {
                switch (item.Type)
                {
                    case PlexItemType.MovieItem:
                        this._moviesSource.Add(GetPosterPlexItemTileContent(item));
                        break;
                    case PlexItemType.EpisodeItem:
                        this._episodesSource.Add(GetPosterPlexItemTileContent(item));
                        break;
                    case PlexItemType.ShowDirectory:
                        this._tvShowsSource.Add(GetPosterPlexItemTileContent(item));
                        break;
                    case PlexItemType.ArtistDirectory:
                        // Artist, album and track tiles all use square "thumb" images with the
                        // watched flag turned off.
                        this._artistsSource.Add(GetSmallSuqarePlexItemTileContent(item, PlexItemTileImageKind.Square, "thumb".ToString()));
                        break;
                    case PlexItemType.AlbumDirectory:
                        this._albumsSource.Add(GetSmallSuqarePlexItemTileContent(item, PlexItemTileImageKind.Square, "thumb".ToString()));
                        break;
                    case PlexItemType.TrackItem:
                        SmallSquarePlexItemTileContent trackTileContent = GetSmallSuqarePlexItemTileContent(item, PlexItemTileImageKind.Square, "thumb".ToString());
                        // Tracks from the main reply get a null Tag; tracks from the inner reply
                        // get that reply's container.
                        trackTileContent.Tag = container;
                        this._tracksSource.Add(trackTileContent);
                        break;
                    case PlexItemType.Directory:
                        //The query results will include matching tracks, but we need to fetch them from a different endpoint
                        if (item.GetTitle().Equals("Tracks"))
                        {
                            var key = item.Get("key");
                            // For example, a key K with the query "blue" gives the path
                            // "K&query=blue".
                            var searchKey = string.Format("{0}&query={1}", key, searchText);
                            GetInnerSearchResults(searchText, searchKey);
                            trackListsStillLoading = true;
                        }
                        break;
                    // Clip and person entries produce no tiles.
                    case PlexItemType.ClipItem:
                    case PlexItemType.Person:
                        break;
                    default:
                        break;
                }
            }

            //While the track results are still loading, their response finalizes the search
            if (!trackListsStillLoading)
                FinalizeSearch();
        }

        /// <summary>
        /// Empties every category collection in place, which also empties the list bound through
        /// Source.Items, then removes the headers. ResetHeaders is called first, and only if
        /// headers existed.
        /// </summary>
        private void ClearSearchResult()
        {
            this._moviesSource.Clear();
            this._tvShowsSource.Clear();
            this._episodesSource.Clear();
            _clipsSource.Clear();
            _artistsSource.Clear();
            _albumsSource.Clear();
            _tracksSource.Clear();
            if (HeaderItems != null && HeaderItems.Count > 0)
            {
                if (ResetHeaders != null)
                {
                    ResetHeaders();
                }
                HeaderItems.Clear();
            }
        }

        /// <summary>
        /// Sets the final page state from whatever Source.Items holds after the headers are rebuilt
        /// or cleared.
        /// </summary>
        private void FinalizeSearch()
        {
            // SearchText may be null, so Trim is only called when it has text. If it is null or
            // empty, sText is an empty string.
            var sText = string.IsNullOrEmpty(SearchText) ? string.Empty : SearchText.Trim();
            if (!string.IsNullOrEmpty(sText))
                PoulateSearchResult();
            else
                ClearSearchResult();

            // Source.Items is the collection of the header chosen by PoulateSearchResult, so a
            // count above zero means that category has tiles. Its first tile is then selected.
            if (Source.Items.Count > 0)
            {
                State = SearchPageState.searchResults;
                SelectedItem = Source.Items[0];
            }
            else
            {
                // Matches the three-character rule in GetSearchResults. For example, a
                // two-character text shows the no-query state rather than no results.
                if (sText.Length > 2)
                {
                    State = SearchPageState.noResultsFound;
                }
                else
                {
                    State = SearchPageState.noQuery;
                }
                SelectedItem = null;
            }
            NotifyPropertyChanged("Source");
        }

        /// <summary>
        /// Movies use the portrait "thumb" image, and episodes and shows take the attribute name
        /// from GetPosterImageAttribute. Any other type gets no ImageUri assignment here.
        /// </summary>
        private PosterPlexItemTileContent GetPosterPlexItemTileContent(PlexItem listItem)
        {
            PosterPlexItemTileContent movieTileContent = new PosterPlexItemTileContent(listItem);

            if (listItem.Type == PlexItemType.MovieItem)
            {
                movieTileContent.ImageUri = movieTileContent.GetImage(PlexItemTileImageKind.Portrait, "thumb");
            }
            else if (listItem.Type == PlexItemType.EpisodeItem || listItem.Type == PlexItemType.ShowDirectory)
            {
                String imageType = movieTileContent.GetPosterImageAttribute();
                movieTileContent.ImageUri = movieTileContent.GetImage(PlexItemTileImageKind.Portrait, imageType);
            }

            return movieTileContent;
        }

        /// <summary>
        /// Builds a tile that uses the medium-rectangle "thumb" image.
        /// </summary>
        private HDItemTileContent GetHDItemTileContent(PlexItem listItem)
        {
            HDItemTileContent movieTileContent = new HDItemTileContent(listItem) { };
            movieTileContent.ImageUri = movieTileContent.GetImage(PlexItemTileImageKind.MediumRectangle, "thumb");
            return movieTileContent;
        }

        /// <summary>
        /// Turns off the watched/unwatched flag. It uses imageAttribute when that is non-empty and
        /// the tile's poster attribute otherwise.
        /// </summary>
        private SmallSquarePlexItemTileContent GetSmallSuqarePlexItemTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null)
        {
            SmallSquarePlexItemTileContent movieTileContent = new SmallSquarePlexItemTileContent(listItem);
            movieTileContent.WatchedUnwatchedFlagEnabledonTiles = false;
            movieTileContent.ImageUri = movieTileContent.GetImage(imageKind, !string.IsNullOrEmpty(imageAttribute) ? imageAttribute : movieTileContent.GetPosterImageAttribute());
            return movieTileContent;
        }

        /// <summary>
        /// Clears all category collections and headers, drops the selection and empties the bound
        /// list, then raises Source so the view refreshes.
        /// </summary>
        private void ClearItems()
        {
            ClearSearchResult();
            SelectedItem = null;
            if (Source != null)
            {
                Source.Items.Clear();
                NotifyPropertyChanged("Source");
            }

        }

        protected override void OnIsBusyChanged(bool oldIsBusy, bool newIsBusy)
        {
            // Passes busy changes to the app-wide busy indicator under the key
            // "SearchPageContent".
            MainViewModel.Instance.SetAppBusy("SearchPageContent", newIsBusy);
        }

        public override void OnNavigateTo()
        {
            // Entering the page stops theme music and removes the global search voice command and
            // the Y-button label. OnNavigateFrom puts both back.
            MainViewModel.Instance.ThemeMusicPlayback.Stop();
            MainViewModel.Instance.Legend.YButtonText = string.Empty;
            MainViewModel.Instance.Vui.RemoveVuiCommand(MainViewModel.Instance.SearchVuiCommand);
            base.OnNavigateTo();
        }

        public override void OnNavigateFrom()
        {
            MainViewModel.Instance.Vui.AddVuiCommand(MainViewModel.Instance.SearchVuiCommand, VuiCommandKind.ShowContextMenu);
            MainViewModel.Instance.Legend.YButtonText = AppStrings.SearchText;
            MainViewModel.Instance.IsAppHeaderEnabled = true;
            // Saved so that the next CurrentHeader assignment restores this category.
            _savedHeader = CurrentHeader;
            base.OnNavigateFrom();
        }

        protected override void OnInitialize()
        {
            // Replaces the data source on initialisation, which raises Source.
            Source = new SearchListDataSource();
        }

        private void PoulateSearchResult()
        {
            // Headers are rebuilt from scratch on every call in a fixed order: Movies, Episodes,
            // Shows, Clips, Artists, Albums, Tracks. The first non-empty category becomes current.
            HeaderItems.Clear();

            // Example: no movies, 2 episodes and 5 tracks give the headers Episodes (2) and Tracks
            // (5), and Episodes is selected. With no results, selectedType stays Movies, no header
            // matches, and CurrentHeader becomes null.
            SearchHeaderType selectedType = SearchHeaderType.Movies;
            bool checkForCurrentHeader = false;

            if (this._moviesSource != null && this._moviesSource.Count > 0)
            {
                if (!checkForCurrentHeader)
                {
                    checkForCurrentHeader = true;
                    selectedType = SearchHeaderType.Movies;
                }
                this.HeaderItems.Add(new SearchHeaderViewModel()
                {
                    Title = PlexResources.AppStrings.MoviesText,
                    Count = this._moviesSource.Count,
                    SearchHeaderType = SearchHeaderType.Movies,
                    VuiText = PlexResources.AppStrings.MoviesText
                });
            }

            if (this._episodesSource != null && this._episodesSource.Count > 0)
            {
                if (!checkForCurrentHeader)
                {
                    checkForCurrentHeader = true;
                    selectedType = SearchHeaderType.Episodes;
                }
                this.HeaderItems.Add(new SearchHeaderViewModel()
                {
                    Title = PlexResources.AppStrings.EpisodesText,
                    Count = this._episodesSource.Count,
                    SearchHeaderType = SearchHeaderType.Episodes,
                    VuiText = PlexResources.AppStrings.EpisodesText
                });
            }

            if (this._tvShowsSource != null && this._tvShowsSource.Count > 0)
            {
                if (!checkForCurrentHeader)
                {
                    checkForCurrentHeader = true;
                    selectedType = SearchHeaderType.Shows;
                }
                this.HeaderItems.Add(new SearchHeaderViewModel()
                {
                    Title = PlexResources.AppStrings.ShowsText,
                    Count = this._tvShowsSource.Count,
                    SearchHeaderType = SearchHeaderType.Shows,
                    VuiText = PlexResources.AppStrings.ShowsText
                });
            }

            if (this._clipsSource != null && this._clipsSource.Count > 0)
            {
                if (!checkForCurrentHeader)
                {
                    checkForCurrentHeader = true;
                    selectedType = SearchHeaderType.Clips;
                }
                this.HeaderItems.Add(new SearchHeaderViewModel()
                                    {
                                        Title = PlexResources.AppStrings.ClipsText,
                                        Count = this._clipsSource.Count,
                                        SearchHeaderType = SearchHeaderType.Clips,
                                        VuiText = PlexResources.AppStrings.ClipsText
                                    });
            }

            if (this._artistsSource != null && this._artistsSource.Count > 0)
            {
                if (!checkForCurrentHeader)
                {
                    checkForCurrentHeader = true;
                    selectedType = SearchHeaderType.Artists;
                }
                this.HeaderItems.Add(new SearchHeaderViewModel()
                {
                    Title = PlexResources.AppStrings.ArtistsText,
                    Count = this._artistsSource.Count,
                    SearchHeaderType = SearchHeaderType.Artists,
                    VuiText = PlexResources.AppStrings.ArtistsText
                });
            }

            if (this._albumsSource != null && this._albumsSource.Count > 0)
            {
                if (!checkForCurrentHeader)
                {
                    checkForCurrentHeader = true;
                    selectedType = SearchHeaderType.Albums;
                }
                this.HeaderItems.Add(new SearchHeaderViewModel()
                {
                    Title = PlexResources.AppStrings.AlbumsText,
                    Count = this._albumsSource.Count,
                    SearchHeaderType = SearchHeaderType.Albums,
                    VuiText = PlexResources.AppStrings.AlbumsText
                });
            }

            if (this._tracksSource != null && this._tracksSource.Count > 0)
            {
                if (!checkForCurrentHeader)
                {
                    checkForCurrentHeader = true;
                    selectedType = SearchHeaderType.Tracks;
                }
                this.HeaderItems.Add(new SearchHeaderViewModel()
                {
                    Title = PlexResources.AppStrings.TracksText,
                    Count = this._tracksSource.Count,
                    SearchHeaderType = SearchHeaderType.Tracks,
                    VuiText = PlexResources.AppStrings.TracksText
                });

            }


            // Assigning CurrentHeader switches Source.Items to that category and renumbers its VUI
            // text. A pending _savedHeader overrides this choice.
            this.CurrentHeader = this.HeaderItems.FirstOrDefault(h => h.SearchHeaderType == selectedType);
            // Raised so bindings re-read HasNoItems after the headers change.
            NotifyPropertyChanged("HasNoItems");
        }

        /// <summary>
        /// With no focused item, both legends become empty strings. All three legend properties are
        /// re-announced either way, including the width held by MainViewModel.
        /// </summary>
        public void UpdateFocusedItemLegend(PlexItemTileContent focusedItem = null)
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

        public override void OnItemsInViewChanged(IList items)
        {
            // Numbering of the items currently in view is handed to MainViewModel with the same
            // index format that UpdateVUI uses.
            MainViewModel.Instance.UpdateVuiText(AppStrings.SelectVuiText_Index, items);
        }
    }

    /// <summary>
    /// Holds the list the page shows. The Items setter raises no notice, so the page raises its own
    /// Source notice after changing Items.
    /// </summary>
    public class SearchListDataSource : ViewModelBase
    {
        private IList _items;

        public SearchListDataSource()
        {
        }

        public int Count
        {
            // Reads through Items, so it returns 0 instead of failing when no list was set.
            get { return Items.Count; }
        }

        public IList Items
        {
            get
            {
                // A null or unset list is replaced by a new empty
                // ObservableCollection<WrappedItem> on first read, so Items never returns null.
                if (_items == null)
                {
                    _items = new ObservableCollection<WrappedItem>();
                }
                return _items;
            }
            set
            {
                _items = value;
            }
        }
    }
}
