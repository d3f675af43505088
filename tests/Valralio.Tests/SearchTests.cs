/*
 * Exercises the search page by setting SearchText on the UI thread, waiting until the page is idle
 * in the expected state, and reading its result headers as "Title Count" strings. One test runs
 * through queries that match, match nothing or are too short, then opens a result. The other sets
 * two texts back to back to check that a pending search gives way to a short or null text.
 */
using System.Linq;
using DalriDor;
using DalriDor.Pages;
using DalriDor.Tiles;
using IdentityMine.Xbox.Presentation.ViewModel.PageContents;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// The search page, typed into as its search box would.
	/// </summary>
	[Collection("StandIn")]
	public class SearchTests
	{
		static MainViewModel App { get { return AppHost.App; } }

		/// <summary>
		/// Signs in at home first, so each test opens search from the home page.
		/// </summary>
		static SearchPageContent OpenSearch()
		{
			AppHost.SignedInAtHome();
			AppHost.OnUi(() => App.SearchCommand.Execute(null));
			AppHost.WaitFor(() => App.Content is SearchPageContent, 20, "search page");
			return AppHost.OnUi(() => (SearchPageContent)App.Content);
		}

		static void Type(SearchPageContent search, string text, SearchPageState state)
		{
			AppHost.OnUi(() => search.SearchText = text);
			// Waiting on IsBusy as well as State keeps a state left over from the previous query
			// from ending the wait early.
			AppHost.WaitFor(() => !search.IsBusy && search.State == state, 20, state + " for '" + text + "'");
		}

		static string[] Headers(SearchPageContent search)
		{
			return AppHost.OnUi(() => search.HeaderItems.Select(h => h.Title + " " + h.Count).ToArray());
		}

		[Fact]
		public void QueriesFillResultsAndAResultOpensItsPage()
		{
			var search = OpenSearch();
			Type(search, "Harbour", SearchPageState.searchResults);
			Assert.Equal(new[] { "Movies 1", "Tracks 1" }, Headers(search));

			Type(search, "Night", SearchPageState.searchResults);
			Assert.Equal(new[] { "Episodes 1", "Shows 1" }, Headers(search));
			var episode = AppHost.OnUi(() => (PlexItemTileContent)search.Source.Items[0]);
			Assert.Equal("Opening Night", episode.Item.GetTitle());

			Type(search, "Canción", SearchPageState.searchResults);
			Assert.Equal(new[] { "Tracks 1" }, Headers(search));

			// A query with no matches clears the headers instead of keeping the last results.
			Type(search, "Nothing like this", SearchPageState.noResultsFound);
			Assert.Empty(Headers(search));
			// A two-letter text counts as no query.
			Type(search, "ab", SearchPageState.noQuery);

			Type(search, "Quiet", SearchPageState.searchResults);
			// Running the tile's ActionCommand is how a chosen result opens its page, here a
			// movie's.
			AppHost.OnUi(() => ((PlexItemTileContent)search.Source.Items[0]).ActionCommand.Execute(null));
			AppHost.WaitFor(() => App.Content is MovieDetailPageContent, 20, "movie page");
			AppHost.OnUi(() => App.GoHome());
		}

		[Fact]
		public void AShorterQueryDropsThePendingSearch()
		{
			var search = OpenSearch();
			// Both assignments run in one UI callback, so the first search can't finish before the
			// second text replaces it.
			AppHost.OnUi(() =>
			{
				search.SearchText = "Quiet";
				search.SearchText = "ab";
			});
			AppHost.WaitFor(() => !search.IsBusy, 20, "the search to end");
			Assert.Equal(SearchPageState.noQuery, AppHost.OnUi(() => search.State));
			Assert.Empty(Headers(search));

			AppHost.OnUi(() =>
			{
				search.SearchText = "Quiet";
				// Null is handled like a too-short text and ends in noQuery.
				search.SearchText = null;
			});
			AppHost.WaitFor(() => !search.IsBusy, 20, "the search to end");
			Assert.Equal(SearchPageState.noQuery, AppHost.OnUi(() => search.State));
			AppHost.OnUi(() => App.GoHome());
		}
	}
}
