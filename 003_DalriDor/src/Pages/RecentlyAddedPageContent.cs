/*
 * Builds a hub page with up to three rows of recently added items (movies, TV shows, and home
 * videos or other clips) from the account's current server. The constructor calls GetData, which
 * creates one tile source per row. Each source gets a query sorted by addedAt descending, a
 * factory that turns each list item into an image tile, and a "more" action. GetData subscribes to
 * each source's StateChanged. item_StateChanged waits until no source is still pending, then
 * replaces HubSections with only the non-empty rows and clears the page's busy flag. A row's
 * header is chosen by its position in _activeTileLists, so the order in which GetData adds the
 * sources matters.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.PageContents;
using PlexResources;
using DalriDor.Tiles;
using BraviNor;

namespace DalriDor.Pages
{
	public class RecentlyAddedPageContent : PageContentBase
	{
		private ObservableCollection<HubSectionViewModel> _hubSections;
		private bool _isReady;
		private int _activeRequests;

		/// <summary>
		/// Holds the sources in a fixed order: index 0 is movies, 1 is TV shows and 2 is home
		/// videos. item_StateChanged picks each header from this index.
		/// </summary>
		private readonly List<ValralioHeroTileContent> _activeTileLists = new List<ValralioHeroTileContent>();

		public RecentlyAddedPageContent()
		{
			// Runs once per page instance. With no current server nothing is loaded: HubSections
			// stays null and the hub stays collapsed.
			GetData();
		}

		public ObservableCollection<HubSectionViewModel> HubSections
		{
			get
			{
				return _hubSections;
			}
			private set
			{
				if (_hubSections != value)
				{
					_hubSections = value;
					NotifyPropertyChanged("HubSections");
				}
            }
		}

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
					NotifyPropertyChanged(() => IsReady);
					// HubVisibility is computed from _isReady and has no setter, so it must be
					// notified here whenever IsReady changes.
					NotifyPropertyChanged(() => HubVisibility);
				}
			}
		}

		public Visibility HubVisibility
		{
			get
			{
				return _isReady ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		private int ActiveRequests
		{
			get
			{
				return _activeRequests;
			}
			set
			{
				if (_activeRequests != value)
				{
					_activeRequests = value;
					MainViewModel.Instance.SetAppBusy("LibraryLandingPageUpdate", _activeRequests > 0);
					IsReady = value == 0;
				}
			}
		}

		public override void OnNavigateTo()
		{
			// Stops theme music before base navigation handling runs.
			MainViewModel.Instance.ThemeMusicPlayback.Stop();
            base.OnNavigateTo();
        }

		private void GetData()
		{
			var server = MainViewModel.Instance.Account.CurrentServer;

			// Stop listening to old hub source events before clearing the sources
			foreach (var tileContent in _activeTileLists)
			{
				tileContent.Source.StateChanged -= item_StateChanged;
			}
			_activeTileLists.Clear();
			// Hides the hub until item_StateChanged sees every source settle.
			IsReady = false;
			if(server != null)
			{
                // This busy key is cleared only in item_StateChanged, once no source is Updating
                // or None.
                MainViewModel.Instance.SetAppBusy("RecentlyAddedPageUpdate", true);
                var recentlyAddedMovies = new ValralioHeroTileContent(server.Client,
					"library/all?sort=addedAt:desc&type=1&unwatched=1&agent=com.plexapp.agents.imdb&includeAll=0",
					(listItem, index) =>
					{
						var movie = new PlexItemTileContent(listItem);
						// Movies and shows use the portrait poster attribute with 132-pixel tiles;
						// the clip row uses the "art" attribute as a medium rectangle, hence its
						// wider 226 width.
						movie.ImageUri = movie.GetImage(PlexItemTileImageKind.Portrait, movie.GetPosterImageAttribute(), false);
						return movie;
					},
					6)
				{
					TileWidth = 132,
					TileRows = 2,
					MoreText = AppLocalization.GetString("MoreMoviesText"),
					MoreAction = OnMoreMovies
				};
				_activeTileLists.Add(recentlyAddedMovies);

				var recentlyAddedTVShows = new ValralioHeroTileContent(server.Client,
					"library/all?sort=addedAt:desc&type=4&unwatched=1&agent=com.plexapp.agents.thetvdb&includeAll=0",
					(listItem, index) =>
					{
						var show = new PlexItemTileContent(listItem);
						show.ImageUri = show.GetImage(PlexItemTileImageKind.Portrait, show.GetPosterImageAttribute(), false);
						return show;
					},
					6)
				{
					TileWidth = 132,
					TileRows = 2,
					MoreText = AppLocalization.GetString("MoreTVShowsText"),
					MoreAction = OnMoreTVShows
				};
				_activeTileLists.Add(recentlyAddedTVShows);

				// Home Videos and other clips.
				var recentlyAddedHomeVideos = new ValralioHeroTileContent(server.Client,
					"library/all?sort=addedAt:desc&type=1&agent=com.plexapp.agents.none&includeAll=0",
					(listItem, index) =>
					{
						var video = new PlexItemTileContent(listItem);
						video.ImageUri = video.GetImage(PlexItemTileImageKind.MediumRectangle, "art", false);
						return video;
					},
					6)
				{
					TileWidth = 226,
					TileRows = 2,
					MoreText = AppLocalization.GetString("MoreHomeVideosText"),
					MoreAction = OnMoreHomeVideos
				};
				_activeTileLists.Add(recentlyAddedHomeVideos);

				// Subscribing only after all three sources are in the list means each handler call
				// checks the full set.
				foreach (var tileContent in _activeTileLists)
				{
					tileContent.Source.StateChanged += item_StateChanged;
				}
			}
		}

		private void OnMoreTVShows()
		{
			// Each "more" action opens the matching long list in two rows, like this page's rows.
			MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.RecentlyAddedTVShows)
			{
				Rows = 2
			});
		}

		private void OnMoreMovies()
		{
			MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.RecentlyAddedMovies)
			{
				Rows = 2
			});
		}

		private void OnMoreHomeVideos()
		{
			MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.RecentlyAddedHomeVideos)
			{
				Rows = 2
			});
		}

		void item_StateChanged(object sender, System.EventArgs e)
		{
			// A source in state None (not started) counts as still pending, just like Updating.
			// For example, states {settled, Updating, None} keep the page waiting; only when
			// neither state remains are the sections built.
			var updating = _activeTileLists.Any(source => source.Source.State == ValralioDataSourceState.Updating 
                || source.Source.State == ValralioDataSourceState.None);
			if (!updating)
			{
				var sections = new ObservableCollection<HubSectionViewModel>();
                // Add back only sections that have items
				for (int i = 0; i < _activeTileLists.Count; i++)
				{
					var source = _activeTileLists[i];
					if (source.Source.Items.Count > 0)
					{
						// The switch uses the list position, not the count of sections already
						// added. If movies come back empty, the TV row still gets the TV header
						// because i is 1, and it becomes the first section.
						switch(i)
						{
							case 0:
								sections.Add(new HubSectionViewModel
								{
									Header = AppLocalization.GetString("RecentlyAddedMoviesText"),
									Content = source
								});
								break;
							case 1:
								sections.Add(new HubSectionViewModel
								{
									Header = AppLocalization.GetString("RecentlyAddedTVShowsText"),
									Content = source
								});
								break;
							case 2:
								sections.Add(new HubSectionViewModel
								{
									Header = AppLocalization.GetString("RecentlyAddedHomeVideosText"),
									Content = source
								});
								break;
						}
					}
				}
				// The whole collection is swapped rather than edited in place, so bindings see one
				// HubSections change.
				HubSections = sections;
				IsReady = true;
                MainViewModel.Instance.SetAppBusy("RecentlyAddedPageUpdate", false);
			}
		}

		public override void OnNavigateFrom()
		{
            base.OnNavigateFrom();
		}
	}
}
