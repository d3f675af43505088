using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows.Controls;
using BraviNor;
using DalriDor;
using DalriDor.Dialogs;
using DalriDor.Pages;
using DalriDor.Tiles;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.Presentation.ViewModel.Tile;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using PlexResources;
using Silverlight.Samples.HttpLiveStreaming;
using StubServer;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// The account's Watch Later and Recommended rows, an account item's page (play, watched,
	/// Recommend, remove) and the account's playlists, against the stand-in account service's lists
	/// (Watch Later: movie 1 and episode 12; Recommended: movie 2; friends Robin and Sam).
	/// </summary>
	[Collection("StandIn")]
	public class AccountTests
	{
		/// <summary>
		/// Hub section ids of the two account rows on the home page, matched against HubSection.Id
		/// by RowTiles.
		/// </summary>
		public const string QueueRow = "plextv.queue.items", RecommendedRow = "plextv.recommended.items";

		/// <summary>
		/// Reads AppHost.App each time, so it follows whichever MainViewModel AppHost last started.
		/// </summary>
		static MainViewModel App { get { return AppHost.App; } }

		/// <summary>
		/// The item tiles of a home row; none when the row is not there.
		/// </summary>
		public static List<PlexItemTileContent> RowTiles(string id)
		{
			// Any content other than a home page, or a home page whose rows have not arrived,
			// gives a null row and so an empty list, which lets WaitFor poll this safely.
			var row = App.Content is HomePageContent home && home.HubSections != null ? home.HubSections.FirstOrDefault(h => h.Id == id) : null;
			// The row's content is cast to HeroTileContent, so a row of another kind throws; tiles
			// of other types in the row are dropped by OfType.
			return row == null ? new List<PlexItemTileContent>() : ((HeroTileContent)row.Content).Items.OfType<PlexItemTileContent>().ToList();
		}

		/// <summary>
		/// A user's list as the account service holds it now.
		/// </summary>
		static List<PlexItem> AccountList(string token, string kind)
		{
			// The client is built from the given user's token, not from the app's session, so
			// another user's list (Robin's) can be read too.
			var client = PlexClient.FromMyPlexAccessToken(token);
			// The no-cache fetch is started on the UI thread, and StandIn.Wait blocks until its
			// callback hands over the children; for kind "queue" the path is
			// /pms/playlists/queue/all.
			return StandIn.Wait<List<PlexItem>>(done => AppHost.OnUi(() => client.GetContainerAsyncNoCache("/pms/playlists/" + kind + "/all", (r, res) => done(res.Container.Children))));
		}

		static void Choose(ChooseModalContent menu, string text)
		{
			// First throws when no choice has that text, which fails the test at that step.
			AppHost.OnUi(() => menu.Items.First(c => c.Text == text).ChoiceCommand.Execute(null));
		}

		static ActionContent ListTile(string title)
		{
			// Waits up to 20 s for a long list to become the app's content, then for a tile with
			// that title in it.
			return BrowseTests.TileTitled(BrowseTests.Page<LongListPageContent>("a list"), title);
		}

		[Fact]
		public void WatchLaterItemPlaysIsWatchedRecommendedAndRemovedAndPlaylistsOpen()
		{
			AppHost.SignedInAtHome();
			// The two rows load on their own, so both are waited for before either is used.
			AppHost.WaitFor(() => RowTiles(QueueRow).Any(t => t.Title == "The Quiet Harbour") && RowTiles(RecommendedRow).Any(t => t.Title == "Copper Mountain Run"), 20, "the account rows");
			var tile = AppHost.OnUi(() => RowTiles(QueueRow).First(t => t.Title == "The Quiet Harbour"));
			// The entry's id is read now, while the tile still holds it, so the queue can be
			// checked for it after removal.
			string entry = AppHost.OnUi(() => tile.Item.Get("id"));

			AppHost.OnUi(() => tile.ActionCommand.Execute(null));
			// CanPlay and the busy flag are both awaited, so the Play command below is not run
			// while the page is still loading.
			AppHost.WaitFor(() => App.Content is MovieDetailPageContent p && p.Item != null && p.CanPlay && !App.IsAppBusy, 20, "the item's page");
			var page = AppHost.OnUi(() => (MovieDetailPageContent)App.Content);

			// Played through the account service: the transcode's playlist answers and the progress reaches the media server.
			AppHost.OnUi(() => page.Play.ActionCommand.Execute(null));
			// When the app offers a resume choice, a dialog comes up instead of the player, so
			// either outcome ends the wait.
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent || App.DialogContent is ChooseModalContent, 20, "player or resume choice");
			// With no choice dialog up, the null-conditional makes this a no-op; otherwise the
			// first choice is taken.
			AppHost.OnUi(() => (App.DialogContent as ChooseModalContent)?.Items.First().ChoiceCommand.Execute(null));
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent, 20, "player");
			var player = AppHost.OnUi(() => (PlexVideoPlayerContent)App.Content);
			// GetPlayActions answers through a callback, so StandIn.Wait turns it into a blocking
			// call.
			var actions = StandIn.Wait<List<VideoPlayActionContent>>(done => AppHost.OnUi(() => player.GetPlayActions(done)));
			// The first play URL must point at the account service's universal transcode playlist,
			// not straight at the media server.
			Assert.StartsWith(StandIn.Servers.AccountUrl + "video/:/transcode/universal/start.m3u8?", actions[0].PlayUrl.OriginalString);
			var element = new MediaElement();
			// The play URL is opened by an HLS stream source in a MediaElement, showing that the
			// playlist it names answers.
			AppHost.OnUi(() => element.SetSource(new HLSMediaStreamSource(new HLSMediaStreamSourceOpenParam { uri = actions[0].PlayUrl })));
			AppHost.WaitFor(() => element.CurrentState == MediaElementState.Playing, 20, "playing");
			// These are the calls the player's view would make, in that order: choose the part,
			// initialize it, report the media open, then the Playing state.
			AppHost.OnUi(() => { player.CurrentVideoIndex = 0; player.InitializeCurrentPart(); player.MediaOpen(); player.MediaStateChanged(MediaPluginState.Playing); });
			// The media server's request log must show a progress report for rating key 1 in the
			// playing state.
			AppHost.WaitFor(() => StandIn.Servers.Media.Requests.Any(r => r.StartsWith("GET /:/progress?ratingKey=1&") && r.Contains("state=playing")), 20, "progress report");
			// Playback is torn down the way the view would do it before going back to the item's
			// page.
			AppHost.OnUi(() => { element.Source = null; player.OnPlaybackCleared(); player.NavigateFrom(); App.GoBack(); });
			AppHost.WaitFor(() => App.Content == page && !App.IsAppBusy, 20, "back on the page");

			// Marked watched: the media server holds it.
			if (AppHost.OnUi(() => page.SetWatched.Text) == AppStrings.SetUnWatchedText)
				Choose(page.MoreDetailsChoices, AppStrings.SetUnWatchedText);
			// Whatever state the item starts in, it is made unwatched first, so the single mark
			// below must raise viewCount by exactly one: a count of 3 read next must read 4 after.
			AppHost.WaitFor(() => page.SetWatched.Text == AppStrings.SetWatchedText, 20, "unwatched");
			int views = AppHost.Fetch("/library/metadata/1", "1").Get<int>("viewCount");
			Choose(page.MoreDetailsChoices, AppStrings.SetWatchedText);
			AppHost.WaitFor(() => page.SetWatched.Text == AppStrings.SetUnWatchedText, 20, "watched");
			Assert.Equal(views + 1, AppHost.Fetch("/library/metadata/1", "1").Get<int>("viewCount"));

			// Recommended to Robin: Robin's list holds it, from the account.
			Choose(page.MoreDetailsChoices, AppStrings.RecommendText);
			// Choosing Recommend opens a list of friends; picking Robin and running its send
			// action returns to the item's page.
			var robin = ListTile("Robin");
			AppHost.OnUi(() => robin.ActionCommand.Execute(null));
			AppHost.OnUi(() => ((LongListPageContent)App.Content).SendAction.Action());
			AppHost.WaitFor(() => App.Content == page && !App.IsAppBusy, 20, "back on the page");
			// Robin's recommendations, read with Robin's token, must hold rating key 1 with the
			// account's username as recommender.
			Assert.Contains(AccountList("robin-home-token", "recommendations"), i => i.Get("ratingKey") == "1" && i.Get("recommender") == AccountService.Username);

			// Removed: the app goes home, and the list no longer holds it.
			Choose(page.MoreDetailsChoices, AppStrings.DeleteText);
			// Removal asks for confirmation, which is given at once.
			AppHost.OnUi(() => ((ConfirmationModalContent)App.DialogContent).ConfirmCommand.Execute(null));
			AppHost.WaitFor(() => App.Content is HomePageContent && App.Toaster.Text == string.Format(AppStrings.DeleteToastText, "The Quiet Harbour"), 20, "home and toast");
			// The account's queue, read fresh, must no longer hold the entry id saved earlier.
			Assert.DoesNotContain(AccountList(AccountService.AccountToken, "queue"), i => i.Get("id") == entry);

			// The queue played is kept as a playlist; Playlists lists it with its composite image and opens it.
			AppHost.OnUi(() => new TextEntryDialogContent { PlaylistName = "Account picks" }.Done.Action());
			AppHost.WaitFor(() => App.Toaster.Text == string.Format(AppStrings.PlaylistCreatedMessage, "Account picks"), 20, "the playlist");
			// Brings the app back to a loaded home page before the home actions row is used.
			AppHost.SignedInAtHome();
			// The first home row holds the actions hub; its Playlists action opens the playlists
			// list.
			AppHost.OnUi(() => ((HomeActionsHubSection)((HomePageContent)App.Content).HubSections[0].Content).Playlists.Action());
			var playlist = ListTile("Account picks");
			using (var http = new HttpClient())
				Assert.Equal("image/png", http.Send(new HttpRequestMessage(HttpMethod.Get, ((PlayListHDItemTileContent)playlist).ImageUri)).Content.Headers.ContentType.MediaType);
			AppHost.OnUi(() => playlist.ActionCommand.Execute(null));
			// The playlist opens as a dynamic hub page; any of its hero rows holding The Quiet
			// Harbour passes.
			AppHost.WaitFor(() => App.Content is DynamicHubPageContent d && d.HubSections != null && d.HubSections.Select(h => h.Content).OfType<HeroTileContent>()
				.SelectMany(h => h.Items).Any(t => t.Title == "The Quiet Harbour"), 20, "the playlist's page with its item");
			// The scenario ends at home, where the next test expects to start.
			AppHost.OnUi(() => App.GoHome());
		}
	}
}
