/*
 * Drives the app through its detail pages the way a user would: each test gets it signed in at
 * home through AppHost, fetches an item fresh from the current server, runs the tile's command on
 * the UI thread, then polls with WaitFor until the page or list has settled. Assertions check both
 * what the page shows and what reached the media server. All reads of view models and all commands
 * go through AppHost.OnUi, so they run on the dispatcher thread. Every test shares one app and one
 * server request log, so request counts are taken relative to the log's length when the test
 * began.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BraviNor;
using DalriDor;
using DalriDor.Pages;
using DalriDor.Tiles;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using PlexResources;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// Movie, show, season and episode pages and their actions against the stand-in's movies (1 with
	/// a trailer, 2), the show "Night Market" (10), its season (11) and episodes (12, 13).
	/// </summary>
	[Collection("StandIn")]
	public class DetailTests
	{
		static MainViewModel App { get { return AppHost.App; } }

		/// <summary>
		/// xUnit builds a new instance for each test, so this is the length of the shared request
		/// log at the start of this test.
		/// </summary>
		readonly int _mark = StandIn.Servers.Media.Requests.Count;

		/// <summary>
		/// Requests the media server received since this test began.
		/// </summary>
		int Requests(string text)
		{
			// Counts substring matches after the mark; if the log held 40 entries when the test
			// began, only entries from index 40 onward are checked.
			return StandIn.Servers.Media.Requests.Skip(_mark).Count(r => r.Contains(text));
		}

		/// <summary>
		/// Opens the item's page from its tile, as a tile press would.
		/// </summary>
		static T Open<T>(string path, string ratingKey) where T : VideoPreplayPageDataSource
		{
			AppHost.SignedInAtHome();
			var item = AppHost.Fetch(path, ratingKey);
			// A fresh HDItemTileContent for the fetched item, with its ActionCommand run on the UI
			// thread, follows the same path as pressing a tile that shows that item.
			AppHost.OnUi(() => new HDItemTileContent(item).ActionCommand.Execute(null));
			return WaitForPage<T>();
		}

		static T WaitForPage<T>() where T : VideoPreplayPageDataSource
		{
			// The page counts as ready only when its Item is set, CanPlay holds and the app is
			// idle; checking the type alone could return a page that is still loading.
			AppHost.WaitFor(() => App.Content is T p && p.Item != null && p.CanPlay && !App.IsAppBusy, 20, typeof(T).Name);
			return AppHost.OnUi(() => (T)App.Content);
		}

		static void Choose(ChooseModalContent menu, string text)
		{
			AppHost.OnUi(() => menu.Items.First(c => c.Text == text).ChoiceCommand.Execute(null));
		}

		static IEnumerable<PlexItemTileContent> ListTiles(IList items)
		{
			// The list is a non-generic IList, so it is walked by index; WrappedItem entries are
			// unwrapped, and OfType drops anything that is not a PlexItemTileContent.
			return Enumerable.Range(0, items.Count).Select(i => items[i]).Select(o => o is WrappedItem w ? w.Content : o).OfType<PlexItemTileContent>();
		}

		static IEnumerable<PlexItem> ListItems(IList items)
		{
			return ListTiles(items).Select(t => t.Item);
		}

		static LongListPageContent WaitForList(string what)
		{
			// Waits for the HaveItems state, so Source.Items has been filled before callers read
			// it.
			AppHost.WaitFor(() => App.Content is LongListPageContent l && l.State == SearchInfoState.HaveItems, 20, what);
			return AppHost.OnUi(() => (LongListPageContent)App.Content);
		}

		[Fact]
		public void MovieDetailShowsTheMovieWithGenreCastRelatedAndExtras()
		{
			AppHost.SignedInAtHome();
			var movie = AppHost.Fetch("/library/sections/1/all", "1");
			var raised = new List<string>();
			AppHost.OnUi(() =>
			{
				new HDItemTileContent(movie).ActionCommand.Execute(null);
				var page = (MovieDetailPageContent)App.Content;
				// Attaching the handler in the same UI call that opens the page means no
				// PropertyChanged raised after the page appears can be missed.
				page.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
			});
			var p = WaitForPage<MovieDetailPageContent>();
			// The related menu is filled after the page is ready, so the test waits for its four
			// choices before asserting.
			AppHost.WaitFor(() => p.RelatedViewChoices.Items.Count == 4, 20, "related menu");

			Assert.Equal("The Quiet Harbour", p.Title);
			Assert.Equal("A lighthouse keeper and a ferry pilot wait out a long winter.", p.Summary);
			Assert.False(string.IsNullOrEmpty(p.Runtime));
			Assert.Equal("Ivo Brandt, Selma Okafor", p.CastText);
			Assert.Equal("English AAC Stereo", p.Audio);
			Assert.Equal("English", p.AudioSubtitles);
			Assert.Equal(3, p.MediaFlags.Count);
			Assert.True(p.RelatedStatus);
			Assert.Equal(new[] { "More Drama movies", "More with Ivo Brandt", "More with Selma Okafor", "Similar" }, p.RelatedViewChoices.Items.Select(c => c.Text));
			// A bound view learns of each rebuilt menu.
			Assert.Subset(new HashSet<string>(raised), new HashSet<string> { "RelatedViewChoices", "MoreDetailsChoices", "RateViewChoices", "QueueChoices", "PlayResumeViewChoices" });

			Choose(p.RelatedViewChoices, "More Drama movies");
			Assert.Contains("2", ListItems(WaitForList("genre list").Source.Items).Select(i => i.Get("ratingKey")));
			// Going back returns to the movie page, so p's other menus can be used again.
			AppHost.OnUi(() => App.GoBack());

			Choose(p.MoreDetailsChoices, AppStrings.ExtrasText);
			// Movie 1 has a trailer, so the extras list must hold exactly one item.
			AppHost.WaitFor(() => App.Content is LongListPageContent l && l.Source != null && l.Source.Items != null && l.Source.Items.Count == 1, 20, "extras list");
		}

		[Fact]
		public void ShowSeasonAndEpisodePagesLeadToPlayback()
		{
			AppHost.SignedInAtHome();
			var show = AppHost.Fetch("/library/sections/2/all", "10");
			AppHost.OnUi(() => new PlexItemTileContent(show).ActionCommand.Execute(null));
			var seasons = WaitForList("seasons");
			// Single fails the test unless the show lists exactly one season.
			var season = AppHost.OnUi(() => ListTiles(seasons.Source.Items).Single());
			Assert.Equal("11", season.Item.Get("ratingKey"));

			AppHost.OnUi(() => season.ActionCommand.Execute(null));
			AppHost.WaitFor(() => App.Content is DynamicHubPageContent d && d.HubSections != null && d.HubSections.Any(h => h.Content is HeroTileContent), 20, "episodes");
			// The episode tile is captured now, because the next step navigates away from this hub
			// page.
			var episode = AppHost.OnUi(() => ((DynamicHubPageContent)App.Content).HubSections.Select(h => h.Content).OfType<HeroTileContent>()
				.SelectMany(h => h.Items).OfType<PlexItemTileContent>().First(t => t.Item.Get("ratingKey") == "13"));
			// Go to Show on the season's actions row opens the show, and the app is idle again.
			AppHost.OnUi(() => ((DynamicHubPageContent)App.Content).HubSections.Select(h => h.Content).OfType<SeasonDetailActionsHubSection>().Single().GoToShow.Action());
			// l != seasons requires a new list page, so the earlier seasons page does not count as
			// the show.
			AppHost.WaitFor(() => App.Content is LongListPageContent l && l != seasons && !App.IsAppBusy, 20, "the show, not busy");
			AppHost.OnUi(() => App.GoBack());

			AppHost.OnUi(() => episode.ActionCommand.Execute(null));
			var p = WaitForPage<EpisodeDetailPageContent>();
			AppHost.WaitFor(() => p.SeriesTitle == "Night Market" && p.PlayerSubTitle != "" && p.RelatedViewChoices.Items.Count == 3, 20, "show, season and related");
			Assert.Equal("Rain Check", p.EpisodeTitle);
			Assert.Contains("Night Market", p.GrandParentTitle);
			Assert.NotNull(p.SeriesImageUri);
			Assert.NotNull(p.SeasonImageUri);
			Assert.NotNull(p.EpisodeImageUri);

			Choose(p.RelatedViewChoices, "More Comedy shows");
			Assert.Equal(new[] { "10" }, ListItems(WaitForList("related shows").Source.Items).Select(i => i.Get("ratingKey")));
			AppHost.OnUi(() => App.GoBack());

			AppHost.OnUi(() => p.Play.ActionCommand.Execute(null));
			// The player may open at once, or a confirmation dialog may come first; the next line
			// confirms it when present and does nothing otherwise.
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent || App.DialogContent is ConfirmationModalContent, 20, "player");
			AppHost.OnUi(() => (App.DialogContent as ConfirmationModalContent)?.ConfirmCommand.Execute(null));
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent pl && pl.MediaPlayList.Single().Get("ratingKey") == "13", 20, "player with the episode");
		}

		[Fact]
		public void EpisodeFromAHubPlaysFromItsLibrarySection()
		{
			var p = Open<EpisodeDetailPageContent>("/library/recentlyAdded", "12");
			AppHost.OnUi(() => p.Play.ActionCommand.Execute(null));
			// The item was opened from the recently added hub, yet the queue URI must name the TV
			// section's library, so the app has to resolve the item's own section.
			AppHost.WaitFor(() => Requests("/playQueues?type=video&shuffle=0&uri=library://0a1b2c3d-0000-4000-8000-000000000002/item/library/metadata/12") > 0, 20, "queue from the TV section");
		}

		[Fact]
		public void MarkWatchedAndUnwatchedFlipsTheLabelAndTheServer()
		{
			var p = Open<EpisodeDetailPageContent>("/library/metadata/11/children", "12");
			// viewCount is read from a fresh fetch; an empty or missing value means unwatched.
			Func<string> watched = () => AppHost.Fetch("/library/metadata/12", "12").Get("viewCount");
			// Other tests may have left episode 12 watched, so it is first brought to the
			// unwatched state.
			if (AppHost.OnUi(() => p.SetWatched.Text) == AppStrings.SetUnWatchedText)
			{
				Choose(p.MoreDetailsChoices, AppStrings.SetUnWatchedText);
				AppHost.WaitFor(() => p.SetWatched.Text == AppStrings.SetWatchedText, 20, "unwatched");
			}

			// Twice: the same requests are sent again, not answered from a cache.
			for (int i = 0; i < 2; i++)
			{
				Choose(p.MoreDetailsChoices, AppStrings.SetWatchedText);
				AppHost.WaitFor(() => p.SetWatched.Text == AppStrings.SetUnWatchedText, 20, "label flips");
				Assert.False(string.IsNullOrEmpty(watched()));

				Choose(p.MoreDetailsChoices, AppStrings.SetUnWatchedText);
				AppHost.WaitFor(() => p.SetWatched.Text == AppStrings.SetWatchedText, 20, "label flips back");
				Assert.True(string.IsNullOrEmpty(watched()));
			}
		}

		[Fact]
		public void RatingSendsTwiceTheStarsAndUpdatesTheItem()
		{
			var p = Open<MovieDetailPageContent>("/library/sections/1/all", "2");
			Choose(p.MoreDetailsChoices, AppStrings.RateText);
			// Choosing Rate must show the rating menu itself as the dialog.
			Assert.Same(AppHost.OnUi(() => p.RateViewChoices), AppHost.OnUi(() => App.DialogContent));

			// The choice at index 4 must send rating 8; as the rating is twice the stars, that is
			// four stars.
			AppHost.OnUi(() => p.RateViewChoices.Items[4].ChoiceCommand.Execute(null));
			AppHost.WaitFor(() => p.Rating == 8, 20, "rating 8");
			// Exactly one matching request since the mark: the choice must not send the rating
			// twice.
			Assert.Equal(1, Requests("/:/rate?key=2&identifier=com.plexapp.plugins.library&rating=8"));
			Assert.Equal("8", AppHost.Fetch("/library/metadata/2", "2").Get("userRating"));
		}

		[Fact]
		public void DeleteIsOfferedOnlyWhenTheServerAllowsMediaDeletion()
		{
			var p = Open<MovieDetailPageContent>("/library/sections/1/all", "2");
			// This connection object belongs to the current server, which every later test also
			// uses, so the finally block restores its capabilities.
			var connection = AppHost.OnUi(() => p.Item.Client.Connection);
			var allowed = AppHost.OnUi(() => connection.Capabilities);
			Assert.Contains("Delete", AppHost.OnUi(() => p.MoreDetailsChoices.Items.Select(c => c.Text).ToList()));
			try
			{
				// The server's answer without allowMediaDeletion.
				AppHost.OnUi(() => connection.Capabilities = allowed & ~ConnectionCapabilities.AllowMediaDeletion);
				// More rebuilds the menu from the connection's current capabilities and opens it
				// as the dialog.
				AppHost.OnUi(() => p.More.ActionCommand.Execute(null));
				Assert.Same(AppHost.OnUi(() => p.MoreDetailsChoices), AppHost.OnUi(() => App.DialogContent));
				Assert.DoesNotContain("Delete", AppHost.OnUi(() => p.MoreDetailsChoices.Items.Select(c => c.Text).ToList()));
			}
			finally
			{
				// Restores the capabilities and closes the menu, so the next test does not start
				// with a dialog open.
				AppHost.OnUi(() => { connection.Capabilities = allowed; App.CloseAnyDialogs(); });
			}
		}
	}
}
