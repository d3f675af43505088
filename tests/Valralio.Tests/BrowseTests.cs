/*
 * Drives the signed-in app through AppHost: each test reaches home through SignedInAtHome or
 * HomeActions, acts on tiles and choices by running their commands on the UI thread, and polls
 * App.Content and data sources with WaitFor until the expected page or titles appear. The helpers
 * read list slots the way a view reads them (unwrapping WrappedItem) and send requests straight to
 * the current server without the cache, so server state can be set up or checked next to what the
 * app shows. Several tests change server state (timeline, unscrobble, HubSize) and undo it
 * afterwards. Most of them end with GoHome, so the next test in the StandIn collection starts from
 * home.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BraviNor;
using DalriDor;
using DalriDor.Pages;
using DalriDor.Tiles;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// Home hubs, a library section with its long list (sorts, filters, first letters, paging),
	/// channels and tile actions, driven as the views would drive the view models.
	/// </summary>
	[Collection("StandIn")]
	public class BrowseTests
	{
		/// <summary>
		/// Reads AppHost.App each time, so it follows whichever MainViewModel AppHost last started.
		/// </summary>
		static MainViewModel App { get { return AppHost.App; } }

		/// <summary>
		/// The tiles of a list, read slot by slot as the view reads them (a virtualized list's slots
		/// hold them wrapped).
		/// </summary>
		internal static List<ActionContent> Tiles(IList items)
		{
			// A null list gives no tiles; otherwise every slot is read by index, and a slot that
			// is not an ActionContent, wrapped or not, comes out as null so the count still
			// matches the list.
			return items == null ? new List<ActionContent>() : Enumerable.Range(0, items.Count).Select(i => (items[i] is WrappedItem w ? w.Content : items[i]) as ActionContent).ToList();
		}

		static List<string> Titles(LongListPageContent page)
		{
			// Null slots keep a null title, so a check such as Count == 2 counts slots, loaded or
			// not.
			return page.Source == null ? new List<string>() : Tiles(page.Source.Items).Select(t => t == null ? null : t.Title).ToList();
		}

		internal static void Act(ActionContent action)
		{
			// The command runs on the UI thread, and the call returns once it has finished there.
			AppHost.OnUi(() => action.ActionCommand.Execute(null));
		}

		static void Choose(ChoiceItem choice)
		{
			AppHost.OnUi(() => choice.ChoiceCommand.Execute(null));
		}

		internal static T Page<T>(string what) where T : class
		{
			// Fails after 20 s when the content never becomes a T; the what text names the wait in
			// the failure.
			AppHost.WaitFor(() => App.Content is T, 20, what);
			return AppHost.OnUi(() => App.Content as T);
		}

		internal static HomeActionsHubSection HomeActions()
		{
			AppHost.SignedInAtHome();
			// Assumes home's first row holds the actions hub; the casts throw otherwise.
			return AppHost.OnUi(() => (HomeActionsHubSection)((HomePageContent)App.Content).HubSections[0].Content);
		}

		internal static LongListPageContent OpenList(ActionContent action, PageKind kind)
		{
			Act(action);
			// The kind is checked as well as the type, because the page being left may itself be a
			// long list.
			AppHost.WaitFor(() => App.Content is LongListPageContent l && l.Kind == kind, 20, kind + " list");
			return AppHost.OnUi(() => (LongListPageContent)App.Content);
		}

		internal static ActionContent TileTitled(LongListPageContent page, string title)
		{
			AppHost.WaitFor(() => Titles(page).Contains(title), 20, "tile " + title);
			// Runs only once the title has shown up, so First finds a tile.
			return AppHost.OnUi(() => Tiles(page.Source.Items).First(t => t != null && t.Title == title));
		}

		static List<PlexItem> Fetch(string path)
		{
			var client = AppHost.OnUi(() => App.Account.CurrentServer.Client);
			// The no-cache fetch bypasses the client's stored answers; StandIn.Wait blocks until
			// the callback passes the result.
			var result = StandIn.Wait<ValralioMediaServerResult>(done => AppHost.OnUi(() => client.GetContainerAsyncNoCache(path, (r, res) => done(res))));
			// A failed request fails the test, with the path as the message.
			Assert.True(result.IsSuccessful, path);
			return result.Container.Children;
		}

		static void Send(string path)
		{
			var client = AppHost.OnUi(() => App.Account.CurrentServer.Client);
			// Only the callback's arrival matters here: waiting for it means the server has taken
			// the change before the next step reads from it.
			StandIn.Wait<bool>(done => AppHost.OnUi(() => client.GetContainerAsyncNonResult(path, (r, res) => done(true))));
		}

		static bool ContinueRowHolds(string title)
		{
			var home = App.Content as HomePageContent;
			// Expects the home page's rows to be loaded, and is called inside WaitFor, so it runs
			// on the UI thread.
			return home != null && home.HubSections.Any(row => row.Id == "home.continue"
				&& ((HeroTileContent)row.Content).Items.OfType<PlexItemTileContent>().Any(t => t.Item.GetTitle() == title));
		}

		[Fact]
		public void HomeHubRowsHoldLibraryItemsAndActionsOpenTheirPages()
		{
			// Signs in if needed and returns home's actions row, which the later steps reuse after
			// each trip home.
			var actions = HomeActions();
			AppHost.OnUi(() =>
			{
				var home = (HomePageContent)App.Content;
				// Every row on home must have its content set.
				Assert.All(home.HubSections, row => Assert.NotNull(row.Content));
				var movies = home.HubSections.Single(row => row.Id == "home.movies.recent");
				Assert.Equal("RECENTLY ADDED MOVIES", movies.Header);
				// The recently added movies row must hold exactly these two titles in this order.
				Assert.Equal(new[] { "Copper Mountain Run", "The Quiet Harbour" }, ((HeroTileContent)movies.Content).Items.Select(t => t.Title));
			});

			// Back home, the rows are refreshed: an episode left part-way shows in the continue row,
			// and leaves it once it is reset.
			Send("/:/timeline?ratingKey=13&state=stopped&time=60000&duration=1500000");
			// Stopped 60000 ms into a 1500000 ms episode (1 of 25 minutes), rating key 13 is
			// part-way; a trip to Libraries and back makes home reload its rows.
			OpenList(actions.Libraries, PageKind.Libraries);
			AppHost.OnUi(() => App.GoHome());
			AppHost.WaitFor(() => ContinueRowHolds("Rain Check"), 20, "the episode in the continue row");
			// Resetting the episode should take it out of the continue row once home is reloaded
			// after the Channels trip.
			Send("/:/unscrobble?key=13&identifier=com.plexapp.plugins.library");
			OpenList(actions.Channels, PageKind.Channels);
			AppHost.OnUi(() => App.GoHome());
			AppHost.WaitFor(() => !ContinueRowHolds("Rain Check"), 20, "the episode gone from the continue row");
			// Playlists and Search are only opened, each checked by the page it leads to.
			OpenList(actions.Playlists, PageKind.Playlists);
			AppHost.OnUi(() => App.GoHome());
			Act(actions.Search);
			Page<SearchPageContent>("search page");
			AppHost.OnUi(() => App.GoHome());
		}

		static ActionContent MoreOfContinueRow()
		{
			var home = App.Content as HomePageContent;
			var row = home == null ? null : home.HubSections.FirstOrDefault(r => r.Id == "home.continue");
			// The More tile is found by its title, the app's More text; null while the row is
			// absent or untrimmed.
			return row == null ? null : ((HeroTileContent)row.Content).Items.FirstOrDefault(t => t.Title == PlexResources.AppStrings.MoreText);
		}

		[Fact]
		public void HubMoreOpensTheWholeHub()
		{
			var actions = HomeActions();
			try
			{
				// A hub holding more than the server puts in it comes trimmed and marked as having more.
				StandIn.Servers.Media.HubSize = 1;
				// Two movies stopped 70 s in (of 90 and 110 minutes) put two items in the continue
				// hub, one more than the server now puts in it.
				Send("/:/timeline?ratingKey=1&state=stopped&time=70000&duration=5400000");
				Send("/:/timeline?ratingKey=2&state=stopped&time=70000&duration=6600000");
				// The trip to Libraries and back makes home reload with the trimmed row.
				OpenList(actions.Libraries, PageKind.Libraries);
				AppHost.OnUi(() => App.GoHome());
				AppHost.WaitFor(() => MoreOfContinueRow() != null, 20, "the More tile in the continue row");
				// The More tile opens a generic long list titled after the hub.
				var list = OpenList(AppHost.OnUi(MoreOfContinueRow), PageKind.GenericLongList);
				Assert.Equal("Continue Watching", AppHost.OnUi(() => list.Title));
				// The hub fetched straight from the server must hold both movies; this is the full
				// list the app's page is compared against.
				var all = Fetch("/hubs/home/continueWatching").Select(i => i.GetTitle()).ToList();
				Assert.Contains("The Quiet Harbour", all);
				Assert.Contains("Copper Mountain Run", all);
				// The list's tiles must match the server's hub item for item, in the same order.
				AppHost.WaitFor(() => Tiles(list.Source.Items).OfType<PlexItemTileContent>().Select(t => t.Item.GetTitle()).SequenceEqual(all), 20, "every item of the hub");
			}
			finally
			{
				// Runs in finally so the server's hub size and both movies' progress are restored
				// even when an assertion failed.
				StandIn.Servers.Media.HubSize = 10;
				// In a form of their own: the client keeps a GET's answer for a while.
				Send("/:/unscrobble?identifier=com.plexapp.plugins.library&key=1");
				Send("/:/unscrobble?identifier=com.plexapp.plugins.library&key=2");
				AppHost.OnUi(() => App.GoHome());
				// Home must show the continue row without its More tile before the next test runs.
				AppHost.WaitFor(() => App.Content is HomePageContent && MoreOfContinueRow() == null, 20, "the continue row untrimmed");
			}
		}

		[Fact]
		public void SectionListSortsFiltersJumpsAndOpensAMovie()
		{
			var libraries = OpenList(HomeActions().Libraries, PageKind.Libraries);
			// The letter legend is off on the libraries list and expected on the movies list
			// below.
			Assert.False(AppHost.OnUi(() => App.LTLegendVisible));
			Act(TileTitled(libraries, "Movies"));
			var landing = Page<LibraryLandingPageContent>("library landing page");
			// The landing page counts as loaded only once it is ready and its recently added row
			// exists.
			AppHost.WaitFor(() => landing.IsReady && landing.HubSections.Any(row => row.Id == "movie.recentlyadded"), 20, "section hubs");

			// Coming back to the section refreshes its rows, and the view hears of the new content.
			var row = AppHost.OnUi(() => landing.HubSections.Single(r => r.Id == "movie.recentlyadded"));
			bool contentChanged = false;
			// The handler is attached from the test thread and the flag is read inside WaitFor on
			// the UI thread.
			row.PropertyChanged += (s, e) => contentChanged |= e.PropertyName == "Content";
			// The section's first hub holds the actions, among them Browse, which opens the whole
			// section as a list.
			var browse = AppHost.OnUi(() => ((LibraryActionsHubSection)landing.HubSections[0].Content).Browse);
			OpenList(browse, PageKind.Movies);
			AppHost.OnUi(() => App.GoBack());
			// The row object kept from before must report a new Content after the trip to the list
			// and back.
			AppHost.WaitFor(() => contentChanged, 20, "row content change");

			var list = OpenList(browse, PageKind.Movies);
			Assert.True(AppHost.OnUi(() => App.LTLegendVisible));
			// Sort and view choices come with the list; the two slots are the section's two
			// movies.
			AppHost.WaitFor(() => list.SortChoices != null && list.ViewChoices != null && Titles(list).Count == 2, 20, "movies with sorts and filters");
			Assert.Equal(new[] { "Copper Mountain Run", "The Quiet Harbour" }, AppHost.OnUi(() => Titles(list)));

			// Holds the index of the last JumpTo the list raised; -1 until one is raised.
			int jumpedTo = -1;
			list.JumpTo += (s, e) => jumpedTo = e.JumpToIndex;
			AppHost.WaitFor(() =>
			{
				// Each poll clears then sets the text, so the list sees a change and jumps again
				// on every try.
				list.SearchText = null;
				list.SearchText = "Q";
				// Index 1 is The Quiet Harbour's slot in the two-title list above.
				return jumpedTo == 1;
			}, 20, "jump to Q");

			Choose(AppHost.OnUi(() => list.SortChoices.Items.Single(c => c.Text == "Rating")));
			// Sorting by rating swaps the two movies.
			AppHost.WaitFor(() => Titles(list).SequenceEqual(new[] { "The Quiet Harbour", "Copper Mountain Run" }), 20, "list sorted by rating");
			// The list request to section 1 must carry the descending rating sort.
			Assert.Contains(StandIn.Servers.Media.Requests, r => r.StartsWith("GET /library/sections/1/all?") && r.Contains("sort=rating:desc"));

			Choose(AppHost.OnUi(() => list.ViewChoices.Items.Single(c => c.Text == "Genre")));
			// Choosing the Genre view opens a separate list of genres.
			var genres = Page<LongListPageContent>("genre choices");
			Act(TileTitled(genres, "Adventure"));
			// Picking Adventure leads back to the same list object, now holding one movie.
			AppHost.WaitFor(() => App.Content == list && Titles(list).SequenceEqual(new[] { "Copper Mountain Run" }), 20, "list filtered by genre");
			// The filtered request keeps the sort and adds the genre, so both are sent together.
			Assert.Contains(StandIn.Servers.Media.Requests, r => r.StartsWith("GET /library/sections/1/all?") && r.Contains("sort=rating:desc") && r.Contains("genre=102"));

			Act(TileTitled(list, "Copper Mountain Run"));
			// Only that the movie's page opens is checked.
			Page<MovieDetailPageContent>("movie page");
			AppHost.OnUi(() => App.GoHome());
		}

		[Fact]
		public void MusicSectionListsArtistsOrAlbums()
		{
			var libraries = OpenList(HomeActions().Libraries, PageKind.Libraries);
			Act(TileTitled(libraries, "Music"));
			var landing = Page<LibraryLandingPageContent>("library landing page");
			AppHost.WaitFor(() => landing.IsReady, 20, "section hubs");
			// Browse in a music section opens the artists list.
			var list = OpenList(AppHost.OnUi(() => ((LibraryActionsHubSection)landing.HubSections[0].Content).Browse), PageKind.Artists);
			// The artist and album choice must be set as well as the single artist loaded.
			AppHost.WaitFor(() => list.SelectedAlbumArtistChoice != null && Titles(list).SequenceEqual(new[] { "The Paper Boats" }), 20, "artists");

			bool choiceChanged = false;
			list.PropertyChanged += (s, e) => choiceChanged |= e.PropertyName == "SelectedAlbumArtistChoice";
			// The view option's Tag holds the choice dialog; Albums is picked from it.
			Choose(AppHost.OnUi(() => ((ChooseModalContent)list.ViewOptions[0].Tag).Items.Single(c => c.Text == PlexResources.AppStrings.AlbumsText)));
			// Checked straight after Choose returns, so the property change has to be raised while
			// the choice runs.
			Assert.True(choiceChanged);
			// The list then shows the albums instead of the artists.
			AppHost.WaitFor(() => Titles(list).SequenceEqual(new[] { "Low Tide" }), 20, "albums");
			AppHost.OnUi(() => App.GoHome());
		}

		[Fact]
		public void ListsPageAsTheyScroll()
		{
			AppHost.SignedInAtHome();
			var client = AppHost.OnUi(() => App.Account.CurrentServer.Client);

			// The list shows busy while the rows in view are still being fetched.
			VirtualizedPlexListDataSource<PlexItemTileContent> all = null;
			LongListPageContent page = null;
			AppHost.OnUi(() =>
			{
				// Placeholder tiles fill the slots not yet fetched; the list page is built around
				// this source directly, not opened through the app.
				all = new VirtualizedPlexListDataSource<PlexItemTileContent>(client, "library/all", (item, i) => new PlexItemTileContent(item), i => new PlaceholderTileContent(), 2);
				page = new LongListPageContent(all, PageKind.GenericLongList);
			});
			// The first fetch must finish before scrolling is simulated.
			AppHost.WaitFor(() => all.State == ValralioDataSourceState.Updated, 20, "first page");
			AppHost.OnUi(() =>
			{
				all.ItemsInView = 3;
				page.SetCurrentIndex(1);
				// With three rows in view from index 1, some of them are still placeholders, so
				// the page reports busy at once.
				Assert.True(page.IsBusy);
			});
			// Waits until the total is past 2 and no slot holds a placeholder any more.
			AppHost.WaitFor(() => all.TotalCount > 2 && Tiles(all.Items).All(t => t is PlexItemTileContent), 20, "every row loaded");
			AppHost.OnUi(() => page.SetCurrentIndex(1));
			// The same position with every row loaded leaves the page idle.
			Assert.False(AppHost.OnUi(() => page.IsBusy));

			// A page asked for on the way down still lands when the list has moved on past its start.
			ValralioListDataSource<PlexItemTileContent> plain = null;
			AppHost.OnUi(() => plain = new ValralioListDataSource<PlexItemTileContent>(client, "library/all", (item, i) => new PlexItemTileContent(item), 2));
			AppHost.WaitFor(() => plain.State == ValralioDataSourceState.Updated, 20, "first page");
			AppHost.OnUi(() =>
			{
				plain.ItemsInView = 1;
				plain.CurrentIndex = 1;
				// Both index moves happen in one UI step, so the fetch asked for at index 1 is
				// still out when the index moves on to 5.
				plain.CurrentIndex = 5;
			});
			// Every item the server has must end up loaded.
			AppHost.WaitFor(() => plain.Items.Count == plain.TotalCount, 20, "the later page");

			// With a tile ahead of the server's items, later pages fill the slots after it.
			VirtualizedPlexListDataSource<PlexItemTileContent> sections = null;
			AppHost.OnUi(() => sections = new VirtualizedPlexListDataSource<PlexItemTileContent>(client, "library/sections", (item, i) => new PlexItemTileContent(item),
				i => new PlaceholderTileContent(), 2, new ValralioItemActionContent { Title = "Playlists" }));
			AppHost.WaitFor(() => sections.State == ValralioDataSourceState.Updated, 20, "first page");
			AppHost.OnUi(() =>
			{
				sections.ItemsInView = 2;
				sections.CurrentIndex = 1;
			});
			// Waits until the slots after the leading tile are filled by later fetches.
			AppHost.WaitFor(() => !Tiles(sections.Items).Any(t => t is PlaceholderTileContent), 20, "every slot filled");
			// The leading tile stays first, followed by the four sections in server order.
			Assert.Equal(new[] { "Playlists", "Movies", "TV Shows", "Music", "Photos" }, AppHost.OnUi(() => Tiles(sections.Items).Select(t => t.Title)));
		}

		[Fact]
		public void SectionHubsCallBackOnce()
		{
			AppHost.SignedInAtHome();
			int calls = 0;
			// The callback increments the count on the UI thread.
			AppHost.OnUi(() => new HubSectionsSource(App.Account.CurrentServer, "1").Load(s => calls++));
			AppHost.WaitFor(() => calls > 0, 20, "section hubs");
			// One call is expected for one Load.
			Assert.Equal(1, AppHost.OnUi(() => calls));
		}

		[Fact]
		public void ChannelPagesOnAndAFailingChannelSaysWhy()
		{
			var channels = OpenList(HomeActions().Channels, PageKind.Channels);
			Act(TileTitled(channels, "Stand-in Channel"));
			var channel = Page<LongListPageContent>("channel page");
			// A channel opens as a sub-channels list.
			Assert.Equal(PageKind.SubChannels, channel.Kind);
			// The first fetch holds one item.
			AppHost.WaitFor(() => Titles(channel).SequenceEqual(new[] { "Harbour Timelapse" }), 20, "channel's first page");
			AppHost.OnUi(() =>
			{
				channel.Source.ItemsInView = 4;
				// Four rows in view from the top ask for more than the one item loaded, so the
				// next page is fetched.
				channel.SetCurrentIndex(0);
			});
			// The second item is appended after the first.
			AppHost.WaitFor(() => Titles(channel).SequenceEqual(new[] { "Harbour Timelapse", "Pier at Night" }), 20, "channel's next page");

			AppHost.OnUi(() => App.GoBack());
			Act(TileTitled(channels, "Closed Channel"));
			// A channel that fails to open shows a confirmation dialog instead of a page.
			AppHost.WaitFor(() => App.DialogContent is ConfirmationModalContent, 20, "channel failure dialog");
			var dialog = AppHost.OnUi(() => (ConfirmationModalContent)App.DialogContent);
			Assert.Equal("Channel unavailable", dialog.Title);
			Assert.Equal("This channel cannot be reached right now.", dialog.Text);
			AppHost.OnUi(() => dialog.ConfirmCommand.Execute(null));
			// Confirming closes the dialog and leaves the channels list as the current content.
			Assert.Same(channels, AppHost.OnUi(() => App.Content));
			AppHost.OnUi(() => App.GoHome());
		}

		[Fact]
		public void TileActionsOpenThePageTheItemNeeds()
		{
			AppHost.SignedInAtHome();
			// Each metadata path answers with the one item, taken as the first child.
			var movie = Fetch("/library/metadata/1")[0];
			var episode = Fetch("/library/metadata/12")[0];
			var show = Fetch("/library/metadata/10")[0];
			var season = Fetch("/library/metadata/11")[0];
			var album = Fetch("/library/metadata/21")[0];
			var photos = Fetch("/library/metadata/30")[0];

			// Each tile is built by hand, and the page it opens must fit the item's kind.
			Act(AppHost.OnUi(() => new PlexItemTileContent(movie)));
			Page<MovieDetailPageContent>("movie page");
			Act(AppHost.OnUi(() => new PlexItemTileContent(episode)));
			Page<EpisodeDetailPageContent>("episode page");
			Act(AppHost.OnUi(() => new HDItemTileContent(show)));
			// A show opens a TV show list holding its one season.
			AppHost.WaitFor(() => App.Content is LongListPageContent l && l.Kind == PageKind.TVShow && Titles(l).SequenceEqual(new[] { "Season 1" }), 20, "show list");
			Act(AppHost.OnUi(() => new PlexItemTileContent(season)));
			var seasonPage = Page<DynamicHubPageContent>("season page");
			// The season page's title joins show and season as the app builds it, with the two
			// spaces kept.
			Assert.Equal("Night Market -  Season 1", seasonPage.Title);
			Act(AppHost.OnUi(() => new PlexItemTileContent(album)));
			// An album opens a dynamic hub page in its album detail kind.
			AppHost.WaitFor(() => App.Content is DynamicHubPageContent d && d.CurrentGeneralHubPageKind == DynamicHubPageContent.GeneralHubPageKind.AlbumDetail, 20, "album page");
			Act(AppHost.OnUi(() => new PlexItemTileContent(photos)));
			// A photo album opens a photo section list with its two photos.
			AppHost.WaitFor(() => App.Content is LongListPageContent l && l.Kind == PageKind.PhotoSection && Tiles(l.Source.Items).Count(t => t is PhotoItemTileContent) == 2, 20, "photo album");

			// Back from the album page, the show list is one step further back: it was opened once.
			AppHost.OnUi(() => { App.GoBack(); App.GoBack(); App.GoBack(); });
			// Three steps back from the photo album land on the show list.
			AppHost.WaitFor(() => App.Content is LongListPageContent l && l.Kind == PageKind.TVShow, 20, "show list");
			AppHost.OnUi(() => App.GoBack());
			// One more step back reaches the episode's page.
			Assert.IsType<EpisodeDetailPageContent>(AppHost.OnUi(() => App.Content));
			AppHost.OnUi(() => App.GoHome());
		}
	}
}
