using System;
using System.Linq;
using System.Windows.Controls;
using BraviNor;
using DalriDor;
using DalriDor.Dialogs;
using DalriDor.Helpers;
using DalriDor.Pages;
using DalriDor.Tiles;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using PlexResources;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// Play queues against the stand-in: video from movies (1, 2) and the season (11), audio from
	/// the album (21), photos from the album (30); the queue page's actions, playlists and the
	/// queue kept in the profile.
	/// </summary>
	[Collection("StandIn")]
	public class QueueTests
	{
		static MainViewModel App { get { return AppHost.App; } }

		/// <summary>
		/// xUnit builds a new instance for each test, so this marks where the log stood when that
		/// test began. If 120 requests were logged before, Requests skips those 120.
		/// </summary>
		readonly int _mark = StandIn.Servers.Media.Requests.Count;

		/// <summary>
		/// Requests the media server received since this test began.
		/// </summary>
		int Requests(string text)
		{
			// This is a substring match, so a fragment such as "title=Night #1" counts any request
			// that contains it anywhere.
			return StandIn.Servers.Media.Requests.Skip(_mark).Count(r => r.Contains(text));
		}

		/// <summary>
		/// Runs an action that creates a queue, confirming the "clear the current queue" question
		/// when it is asked.
		/// </summary>
		static void Create(Action action)
		{
			// Everything runs in one UI call. ShowQueueDeleteConfirmation is set before the
			// action, and then whatever ConfirmationModalContent is showing is confirmed. When no
			// such dialog is up, the null-conditional skips the confirm.
			AppHost.OnUi(() => { App.ShowQueueDeleteConfirmation = true; action(); (App.DialogContent as ConfirmationModalContent)?.ConfirmCommand.Execute(null); });
		}

		static T Hub<T>(DynamicHubPageContent page)
		{
			// Sections can arrive after navigation, so this waits until one of type T exists. If
			// several match, the first in page order is returned.
			AppHost.WaitFor(() => page.HubSections != null && page.HubSections.Any(h => h.Content is T), 20, typeof(T).Name);
			return AppHost.OnUi(() => page.HubSections.Select(h => h.Content).OfType<T>().First());
		}

		static DynamicHubPageContent OpenHub(PlexItem item, DynamicHubPageContent.GeneralHubPageKind kind)
		{
			// The page is built and navigated to on the UI thread.
			var page = AppHost.OnUi(() => new DynamicHubPageContent(item, kind, ""));
			AppHost.OnUi(() => App.Navigate(page));
			return page;
		}

		/// <summary>
		/// The video queue page, opened by the app or, with open, as the mini player's button does.
		/// </summary>
		static DynamicHubPageContent VideoQueuePage(bool open = true)
		{
			// Pass open as false when the app already shows the queue page on its own, as it does
			// after Add to queue and Play Next.
			if (open)
				AppHost.OnUi(() => App.NowPlayingVideo.ShowQueueCommand.Execute(null));
			// The wait also requires the app not to be busy before the page is read.
			AppHost.WaitFor(() => App.Content is DynamicHubPageContent d && d.CurrentGeneralHubPageKind == DynamicHubPageContent.GeneralHubPageKind.VideoQueue && !App.IsAppBusy, 20, "video queue page");
			return AppHost.OnUi(() => (DynamicHubPageContent)App.Content);
		}

		static string[] QueueKeys(DynamicHubPageContent queue)
		{
			// Keys are flattened across every hero tile in page order, and duplicates are kept.
			// That is why the same movie queued twice shows up as "2", "2".
			return AppHost.OnUi(() => queue.HubSections.Select(h => h.Content).OfType<HeroTileContent>().SelectMany(h => h.Items).OfType<PlexItemTileContent>()
				.Select(t => t.Item.Get("ratingKey")).ToArray());
		}

		[Fact]
		public void QueuesOfEachKindAreCreatedFromASeasonAnAlbumAndAPhotoAlbum()
		{
			AppHost.SignedInAtHome();
			var season = OpenHub(AppHost.Fetch("/library/metadata/10/children", "11"), DynamicHubPageContent.GeneralHubPageKind.TVEpisodes);
			Create(Hub<SeasonDetailActionsHubSection>(season).Shuffle.Action);
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent, 20, "player");
			// This is the exact request line, with shuffle=1 and the season's children path
			// URL-escaped inside the uri, and it must have been sent exactly once.
			Assert.Equal(1, Requests("POST /playQueues?type=video&shuffle=1&uri=library://0a1b2c3d-0000-4000-8000-000000000002/directory/%2Flibrary%2Fmetadata%2F11%2Fchildren"));
			var player = AppHost.OnUi(() => (PlexVideoPlayerContent)App.Content);
			// The keys are sorted before comparing, because a shuffled queue can play 12 and 13 in
			// either order.
			Assert.Equal(new[] { "12", "13" }, player.MediaPlayList.Select(i => i.Get("ratingKey")).OrderBy(k => k));
			// The app's video queue id matches the playQueueID the server gave the player's list.
			Assert.Equal(player.MediaPlayList[0].ContainerProperties.Get("playQueueID"), AppHost.OnUi(() => App.VideoPlayQueueId));

			// The now-playing audio player is given a MediaElement factory before an audio queue
			// is played.
			AppHost.OnUi(() => App.NowPlaying.Initialize(() => new MediaElement()));
			var album = OpenHub(AppHost.Fetch("/library/metadata/20/children", "21"), DynamicHubPageContent.GeneralHubPageKind.AlbumDetail);
			Create(Hub<AlbumDetailActionsHubSection>(album).Play.Action);
			AppHost.WaitFor(() => App.Content is MusicPlayerPageContent && App.NowPlaying.CurrentTrack != null, 20, "now playing");
			Assert.Equal(1, Requests("POST /playQueues?uri=library://0a1b2c3d-0000-4000-8000-000000000003/item/library/metadata/21&type=audio&shuffle=0"));
			// Starting the audio queue leaves no video queue id. In the same way, the photo queue
			// below leaves no audio queue id.
			Assert.Null(AppHost.OnUi(() => App.VideoPlayQueueId));
			Assert.Equal(AppHost.OnUi(() => App.NowPlaying.CurrentTrack.ContainerProperties.Get("playQueueID")), AppHost.OnUi(() => App.NowPlaying.AudioPlayQueueId));

			var photos = OpenHub(AppHost.Fetch("/library/sections/4/all", "30"), DynamicHubPageContent.GeneralHubPageKind.PhotoLibrary);
			Create(Hub<PhotoDetailActionsHubSection>(photos).Play.Action);
			AppHost.WaitFor(() => App.Content is PhotoPreviewContent, 20, "photo preview");
			Assert.Equal(new[] { "31", "32" }, AppHost.OnUi(() => ((PhotoPreviewContent)App.Content).Photos.Select(p => p.Item.Get("ratingKey")).ToArray()));
			Assert.NotNull(AppHost.OnUi(() => App.PhotoPlayQueueId));
			Assert.Null(AppHost.OnUi(() => App.NowPlaying.AudioPlayQueueId));
		}

		/// <summary>
		/// The movie's page, opened from its tile, once its queue menu is built.
		/// </summary>
		static MovieDetailPageContent MoviePage(string ratingKey)
		{
			var movie = AppHost.Fetch("/library/sections/1/all", ratingKey);
			AppHost.OnUi(() => new HDItemTileContent(movie).ActionCommand.Execute(null));
			// The page only counts as ready when its queue menu has its two choices, which
			// QueueMenu then finds by their text.
			AppHost.WaitFor(() => App.Content is MovieDetailPageContent p && p.Item != null && p.QueueChoices.Items.Count == 2 && !App.IsAppBusy, 20, "movie page");
			return AppHost.OnUi(() => (MovieDetailPageContent)App.Content);
		}

		static void QueueMenu(MovieDetailPageContent page, string text)
		{
			AppHost.OnUi(() => page.QueueChoices.Items.First(c => c.Text == text).ChoiceCommand.Execute(null));
		}

		[Fact]
		public void AddToQueueAndPlayNextKeepTheOrderAndTheQueuePagePlaysAndClears()
		{
			AppHost.SignedInAtHome();
			var movie2 = MoviePage("2");
			Create(() => PlayQueueHelper.CreateVideoPlayQueue(movie2.Item, QueueType.Movies));
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent, 20, "player");
			var queueId = AppHost.OnUi(() => App.VideoPlayQueueId);

			// The same movie twice, then another one next after the playing one.
			AppHost.OnUi(() => App.GoBack());
			// The movie 2 page object kept from before is used again, so adding it puts a second
			// "2" in the queue.
			QueueMenu(movie2, AppStrings.AddToQueueText);
			Assert.Equal(new[] { "2", "2" }, QueueKeys(VideoQueuePage(false)));
			var movie1 = MoviePage("1");
			QueueMenu(movie1, AppStrings.PlayNextText);
			// Play Next goes to the same queue with next=1, which places movie 1 right after the
			// playing item.
			AppHost.WaitFor(() => Requests("PUT /playQueues/" + queueId + "?uri=library://0a1b2c3d-0000-4000-8000-000000000001/item/library/metadata/1&type=video&next=1") == 1, 20, "play next");
			var queue = VideoQueuePage(false);
			Assert.Equal(new[] { "2", "1", "2" }, QueueKeys(queue));
			Assert.Equal(queueId, AppHost.OnUi(() => App.VideoPlayQueueId));

			// A tile plays the queue from that item.
			AppHost.OnUi(() => queue.HubSections.Select(h => h.Content).OfType<HeroTileContent>().SelectMany(h => h.Items).OfType<PlexItemTileContent>()
				.First(t => t.Item.Get("ratingKey") == "1").ActionCommand.Execute(null));
			// Opening movie 1's tile plays the whole three-item queue, starting at index 1.
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent p && p.IsMediaPlayList && p.CurrentPlayListIndex == 1 && p.MediaPlayList.Count == 3, 20, "player at the second item");

			queue = VideoQueuePage();
			var actions = Hub<QueueDetailActionsHubSection>(queue);
			AppHost.OnUi(() => actions.Resume.Action());
			// Resume may ask a question. The first choice is taken, and the null-conditional skips
			// this when no ChooseModalContent is shown.
			AppHost.OnUi(() => (App.DialogContent as ChooseModalContent)?.Items[0].ChoiceCommand.Execute(null));
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent p && p.CurrentPlayListIndex == 1 && p.MediaPlayList.Count == 3, 20, "player resumed at the second item");

			queue = VideoQueuePage();
			actions = Hub<QueueDetailActionsHubSection>(queue);
			AppHost.OnUi(() => actions.Play.Action());
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent p && p.CurrentPlayListIndex == 0 && p.MediaPlayList.Count == 3, 20, "player from the start");

			queue = VideoQueuePage();
			actions = Hub<QueueDetailActionsHubSection>(queue);
			AppHost.OnUi(() => actions.Clear.Action());
			AppHost.OnUi(() => ((ConfirmationModalContent)App.DialogContent).ConfirmCommand.Execute(null));
			AppHost.WaitFor(() => App.Content is HomePageContent, 20, "home");
			Assert.Equal(1, Requests("DELETE /playQueues/" + queueId + "/items"));
			Assert.Null(AppHost.OnUi(() => App.VideoPlayQueueId));
			// Clearing removes the queue's items on the server and empties the stored queue id as
			// well as the app's.
			Assert.Equal("", AppHost.OnUi(() => App.Account.Store.Data.CurrentPlayQueueId));

			// Playing the movie again makes a new queue; the cleared one is not used again.
			Create(() => PlayQueueHelper.CreateVideoPlayQueue(movie2.Item, QueueType.Movies));
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent && App.VideoPlayQueueId != null, 20, "player on a new queue");
			// The cleared queue's id is not used again: playing the movie makes a new queue.
			Assert.NotEqual(queueId, AppHost.OnUi(() => App.VideoPlayQueueId));
		}

		[Fact]
		public void QueueIsSavedAsAPlaylistUnderACheckedNameAndPlaysFromIt()
		{
			AppHost.SignedInAtHome();
			var season = OpenHub(AppHost.Fetch("/library/metadata/10/children", "11"), DynamicHubPageContent.GeneralHubPageKind.TVEpisodes);
			Create(Hub<SeasonDetailActionsHubSection>(season).Play.Action);
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent, 20, "player");
			var queueId = AppHost.OnUi(() => App.VideoPlayQueueId);

			var actions = Hub<QueueDetailActionsHubSection>(VideoQueuePage());
			Assert.True(actions.IsAddToPlaylistEnabled);
			AppHost.OnUi(() => actions.AddToPlayList.Action());
			var dialog = AppHost.OnUi(() => (TextEntryDialogContent)App.DialogContent);
			AppHost.OnUi(() => { dialog.PlaylistName = "Night #1"; dialog.Done.Action(); });
			Assert.True(dialog.ShowError);
			Assert.Equal(AppStrings.PlaylistErrorText, dialog.PlayListErrorText);

			AppHost.OnUi(() => { dialog.PlaylistName = "Night Market 1"; dialog.Done.Action(); });
			AppHost.WaitFor(() => App.Content is HomePageContent && App.Toaster.Text == string.Format(AppStrings.PlaylistCreatedMessage, "Night Market 1"), 20, "home and toast");
			// The request line is compared with the title unescaped and with the current queue's
			// id.
			Assert.Equal(1, Requests("POST /playlists?title=Night Market 1&smart=0&type=video&playQueueID=" + queueId));
			Assert.Equal(0, Requests("title=Night #1"));

			// The playlist is fetched through the app's server client. Last is used in case
			// earlier runs left playlists with the same title.
			var playlist = StandIn.Wait<PlexItem>(done => AppHost.OnUi(() => App.Account.CurrentServer.Client.GetContainerAsyncNoCache("/playlists/all",
				(request, result) => done(result.Container.Children.Last(c => c.Get("title") == "Night Market 1")))));
			Create(new PlaylistActionsHubSection(playlist).Play.Action);
			// Playing the playlist builds a new two-item queue, not the one it was saved from.
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent p && p.MediaPlayList.Count == 2 && App.VideoPlayQueueId != queueId, 20, "player on the playlist's queue");
			Assert.Equal(1, Requests("playlistID=" + playlist.Get("ratingKey")));
		}

		[Fact]
		public void PlaylistWithoutAQueueIsNotSentAndLeavesTheAppIdle()
		{
			AppHost.SignedInAtHome();
			// With all three queue ids cleared, Done has no queue to save from.
			AppHost.OnUi(() => { App.VideoPlayQueueId = null; App.PhotoPlayQueueId = null; App.NowPlaying.AudioPlayQueueId = null; });
			AppHost.OnUi(() => new TextEntryDialogContent { PlaylistName = "Nothing queued" }.Done.Action());
			// The wait is only until the app is idle; no request for the title may have been sent.
			AppHost.WaitFor(() => !App.IsAppBusy, 5, "idle");
			Assert.Equal(0, Requests("title=Nothing queued"));
		}

		[Fact]
		public void AudioQueueShufflesOnTheServerAndIsRestoredAtTheNextStart()
		{
			AppHost.SignedInAtHome();
			AppHost.OnUi(() => App.NowPlaying.Initialize(() => new MediaElement()));
			var album = OpenHub(AppHost.Fetch("/library/metadata/20/children", "21"), DynamicHubPageContent.GeneralHubPageKind.AlbumDetail);
			Create(Hub<AlbumDetailActionsHubSection>(album).Play.Action);
			// The wait ends once the store records an audio queue, which is what is restored
			// later.
			AppHost.WaitFor(() => App.NowPlaying.CurrentTrack != null && App.Account.Store.Data.CurrentPlayQueueType == "audio", 20, "queue saved");
			var queueId = AppHost.OnUi(() => App.NowPlaying.AudioPlayQueueId);
			Assert.Equal(queueId, AppHost.OnUi(() => App.Account.Store.Data.CurrentPlayQueueId));

			AppHost.OnUi(() => App.NowPlaying.ShuffleCommand.Execute(null));
			// ShuffleCommand is run twice, and the server gets one shuffle and then one unshuffle
			// for the same queue.
			AppHost.WaitFor(() => Requests("PUT /playQueues/" + queueId + "/shuffle") == 1 && !App.IsAppBusy, 20, "shuffle");
			AppHost.OnUi(() => App.NowPlaying.ShuffleCommand.Execute(null));
			AppHost.WaitFor(() => Requests("PUT /playQueues/" + queueId + "/unshuffle") == 1 && !App.IsAppBusy, 20, "unshuffle");
			// The stored item id is read after unshuffling, then expected back as the current
			// track after the app is started again.
			var itemId = AppHost.OnUi(() => App.Account.Store.Data.CurrentPlayQueueItemId);

			AppHost.Start(false);
			AppHost.OnUi(() => App.NowPlaying.Initialize(() => new MediaElement()));
			AppHost.SignedInAtHome();
			AppHost.WaitFor(() => App.NowPlaying.AudioPlayQueueId == queueId && App.NowPlaying.CurrentTrack != null && !App.HideMiniPlayer, 20, "restored queue with its mini player");
			Assert.Equal(itemId, AppHost.OnUi(() => App.NowPlaying.CurrentTrack.Get("playQueueItemID")));
		}

		[Fact]
		public void PlayingAnItemNoLongerInTheQueueStartsAtItsFirstItem()
		{
			AppHost.SignedInAtHome();
			var movie = AppHost.Fetch("/library/sections/1/all", "2");
			Create(() => PlayQueueHelper.CreateVideoPlayQueue(movie, QueueType.Movies));
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent && !App.IsAppBusy, 20, "player");
			var first = AppHost.OnUi(() => App.Content);

			// The id "0" is not in the queue, so a new player replaces the first one and starts at
			// index 0.
			AppHost.OnUi(() => PlayQueueHelper.GetVideoItems("0"));
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent p && p != first && p.CurrentPlayListIndex == 0, 20, "player at the first item");
		}
	}
}
