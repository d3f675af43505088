using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Xml.Linq;
using BraviNor;
using DalriDor;
using DalriDor.Dialogs;
using DalriDor.ModelContents;
using DalriDor.Pages;
using DalriDor.Tiles;
using Microsoft.Xbox;
using StubServer;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// Music against the stand-in's artist (20), album (21) with tracks 22, 23 and 24, and the show (10)
	/// with a theme. The view's part: the audio elements handed in through Initialize.
	/// </summary>
	[Collection("StandIn")]
	public class MusicTests
	{
		static MainViewModel App { get { return AppHost.App; } }

		/// <summary>
		/// Puts the shared app into a known state: signed in at home, with nothing left playing by
		/// an earlier test, and both players holding new media elements.
		/// </summary>
		static void SignedInWithPlayer()
		{
			AppHost.SignedInAtHome();
			AppHost.OnUi(() =>
			{
				if (App.NowPlaying.HasNowPlayingItem)
					App.NowPlaying.Stop();
				App.NowPlaying.Initialize(() => new MediaElement());
				App.ThemeMusicPlayback.Initialize(() => new MediaElement());
			});
		}

		/// <summary>
		/// Fetches a path through the signed-in server's client on the UI thread and blocks until
		/// the callback arrives. It gives the listing's first child, or null if the listing is
		/// empty.
		/// </summary>
		internal static PlexItem Item(string path)
		{
			return StandIn.Wait<PlexItem>(done => AppHost.OnUi(() => App.Account.CurrentServer.Client.GetContainerAsync(path,
				(request, result) => done(result.Container.Children.FirstOrDefault()), false, false)));
		}

		/// <summary>
		/// Counts logged requests that contain text anywhere. A full report text still pins one
		/// track: the "&amp;key=" that follows the rating key keeps "ratingKey=22" from matching
		/// track 220.
		/// </summary>
		internal static int Requests(string text)
		{
			return StandIn.Servers.Media.Requests.Count(r => r.Contains(text));
		}

		/// <summary>
		/// Accepts the "clear the queue?" question a new queue asks while another is active.
		/// </summary>
		internal static void ConfirmNewQueue()
		{
			AppHost.OnUi(() =>
			{
				// Acts only if a confirmation dialog is up. With no other queue active, none
				// appears and this does nothing.
				var question = App.DialogContent as IdentityMine.Xbox.Presentation.ViewModel.ModalContents.ConfirmationModalContent;
				if (question != null)
					question.ConfirmCommand.Execute(null);
			});
		}

		/// <summary>
		/// The playing track's ratingKey, null while none plays.
		/// </summary>
		static string Playing()
		{
			// Needs both a current track and an element in the Playing state, so a track that is
			// selected but stopped or paused reads as null.
			return App.NowPlaying.CurrentTrack != null && App.NowPlaying.MediaElement.CurrentState == MediaElementState.Playing ? App.NowPlaying.CurrentTrack.Get("ratingKey") : null;
		}

		static void WaitPlaying(string ratingKey)
		{
			AppHost.WaitFor(() => Playing() == ratingKey, 30, "track " + ratingKey + " playing");
		}

		static string Report(string ratingKey, string state)
		{
			// For example, Report("22", "paused") gives
			// "/:/timeline?ratingKey=22&key=/library/metadata/22&state=paused", which is then
			// matched as a substring of the logged requests.
			return "/:/timeline?ratingKey=" + ratingKey + "&key=/library/metadata/" + ratingKey + "&state=" + state;
		}

		/// <summary>
		/// Opens the album page and presses its Play; gives the album page.
		/// </summary>
		static DynamicHubPageContent PlayAlbum()
		{
			var album = Item("/library/metadata/21");
			AppHost.OnUi(() => App.Navigate(new DynamicHubPageContent(album, DynamicHubPageContent.GeneralHubPageKind.AlbumDetail)));
			// The hub sections load after navigation, and the Play action used next lives in the
			// first of them, so this waits until they exist.
			AppHost.WaitFor(() => App.Content is DynamicHubPageContent page && page.HubSections != null, 30, "album hubs");
			var albumPage = AppHost.OnUi(() => (DynamicHubPageContent)App.Content);
			AppHost.OnUi(() => ((AlbumDetailActionsHubSection)albumPage.HubSections[0].Content).Play.Action());
			// Play may raise the clear-queue question if another queue is still active, so it is
			// answered before waiting. Track 22 is the first track to play.
			ConfirmNewQueue();
			WaitPlaying("22");
			return albumPage;
		}

		/// <summary>
		/// The media server's queue, read over HTTP, and the player's now-playing list: rating keys in order.
		/// </summary>
		static List<string> ServerQueue(string queue)
		{
			// The token goes in the query string because this request bypasses the app's client.
			// Each child element of the reply gives its ratingKey attribute, or null if it has
			// none.
			string xml = new HttpClient().GetStringAsync(StandIn.Servers.MediaUrl + "playQueues/" + queue + "?X-Valralio-Token=" + AccountService.AccountToken).Result;
			return XElement.Parse(xml).Elements().Select(e => (string)e.Attribute("ratingKey")).ToList();
		}

		static List<string> NowPlayingOrder()
		{
			var source = App.NowPlaying.NowPlayingSource;
			// Items that are not wrapped track tiles map to null rather than being dropped, so
			// positions line up with the server's list. A missing source or item list gives an
			// empty list.
			return Enumerable.Range(0, source == null || source.Items == null ? 0 : source.Items.Count).Select(i => (source.Items[i] as WrappedItem)?.Content as PlayerTrackPlexItemTileContent)
				.Select(t => t == null ? null : t.Item.Get("ratingKey")).ToList();
		}

		/// <summary>
		/// Turns shuffle on or off and waits for the player to load the queue again.
		/// </summary>
		static void Shuffle(bool on)
		{
			// The old source is captured first because the wait needs a new source object to have
			// loaded, not just the shuffle flag to change.
			var before = AppHost.OnUi(() => App.NowPlaying.NowPlayingSource);
			AppHost.OnUi(() => App.NowPlaying.ShuffleCommand.Execute(null));
			AppHost.WaitFor(() => App.NowPlaying.IsShuffled == on && App.NowPlaying.NowPlayingSource != before
				&& App.NowPlaying.NowPlayingSource.State == ValralioDataSourceState.Updated && !App.IsAppBusy, 10, "queue loaded after shuffle " + on);
		}

		static void ToEnd()
		{
			// Seeks an hour in, which these tests use to reach a track's end.
			AppHost.OnUi(() => App.NowPlaying.MediaElement.Position = TimeSpan.FromHours(1));
		}

		[Fact]
		public void AlbumPlaysNextPreviousPauseStopWithReports()
		{
			SignedInWithPlayer();
			var albumPage = PlayAlbum();
			Assert.IsType<MusicPlayerPageContent>(AppHost.OnUi(() => App.Content));
			AppHost.WaitFor(() => Requests(Report("22", "playing")) > 0, 10, "playing report of 22");
			// Takes the session from the latest start request for track 22, so the check below can
			// require exactly one transcode stop for that session.
			string session = Regex.Match(StandIn.Servers.Media.Requests.Last(r => r.Contains("start.m3u8?") && r.Contains("metadata/22")), "session=(\\w+)").Groups[1].Value;

			int stopped22 = Requests(Report("22", "stopped")), stopped23 = Requests(Report("23", "stopped"));
			AppHost.OnUi(() => App.NowPlaying.NextTrackCommand.Execute(null));
			WaitPlaying("23");
			AppHost.WaitFor(() => Requests(Report("22", "stopped")) == stopped22 + 1
				&& Requests("/music/:/transcode/universal/stop?session=" + session) == 1, 10, "stopped report and transcode stop of 22");
			// Moving on must not report the new track, 23, as stopped.
			Assert.Equal(stopped23, Requests(Report("23", "stopped")));

			// Remote-style media commands are raised on the root frame. Rewind from track 23 goes
			// back to 22.
			XboxApplication.Current.RootFrame.RaiseMediaCommand(MediaCommand.Pause);
			AppHost.WaitFor(() => !App.NowPlaying.IsPlaying && Requests(Report("23", "paused")) > 0, 10, "paused report of 23");
			XboxApplication.Current.RootFrame.RaiseMediaCommand(MediaCommand.Play);
			WaitPlaying("23");
			XboxApplication.Current.RootFrame.RaiseMediaCommand(MediaCommand.Rewind);
			WaitPlaying("22");

			// The saved queue, restored as a new home page restores it, selects the track but does not play it.
			var source = AppHost.OnUi(() => App.NowPlaying.NowPlayingSource);
			AppHost.OnUi(() => App.InitializeNowPlayingWithStoreData());
			AppHost.WaitFor(() => App.NowPlaying.NowPlayingSource != source && !App.IsAppBusy
				&& App.NowPlaying.MediaElement.CurrentState == MediaElementState.Stopped, 10, "the queue restored, stopped");
			XboxApplication.Current.RootFrame.RaiseMediaCommand(MediaCommand.Play);
			WaitPlaying("22");

			// Leaving the player shows the mini player, which opens the player again.
			AppHost.OnUi(() => App.GoBack());
			// Leaving the player page must show the mini player.
			Assert.False(AppHost.OnUi(() => App.HideMiniPlayer));
			AppHost.OnUi(() => App.NowPlaying.ShowPlayerCommand.Execute(null));
			Assert.True(AppHost.OnUi(() => App.Content is MusicPlayerPageContent && App.HideMiniPlayer));

			// Counted before Stop, so the new stopped report can be told apart from the earlier
			// one.
			int stopped = Requests(Report("22", "stopped"));
			// Stop goes back to the page playback started from.
			AppHost.OnUi(() => App.NowPlaying.StopTrackCommand.Execute(null));
			AppHost.WaitFor(() => !App.NowPlaying.HasNowPlayingItem && !(App.Content is MusicPlayerPageContent), 10, "player closed");
			Assert.Same(albumPage, AppHost.OnUi(() => App.Content));
			AppHost.WaitFor(() => Requests(Report("22", "stopped")) > stopped, 10, "stopped report of 22");
		}

		[Fact]
		public void ShuffleAndRepeatFollowTheServersQueue()
		{
			SignedInWithPlayer();
			PlayAlbum();
			string queue = AppHost.OnUi(() => App.NowPlaying.AudioPlayQueueId);
			var album = AppHost.OnUi(NowPlayingOrder);
			Assert.Equal(ServerQueue(queue), album);

			// The server shuffles at random: shuffled again until its order differs from the album's.
			int shuffles = Requests("PUT /playQueues/" + queue + "/shuffle");
			Shuffle(true);
			// Each Shuffle call waits for the reload, so the server's order is only read once the
			// player holds that queue.
			while (ServerQueue(queue).SequenceEqual(album))
			{
				Shuffle(false);
				Shuffle(true);
			}
			var order = AppHost.OnUi(NowPlayingOrder);
			Assert.Equal(ServerQueue(queue), order);
			Assert.True(Requests("PUT /playQueues/" + queue + "/shuffle") > shuffles);
			// After shuffling, the current index still points at track 22 in the new order.
			Assert.Equal(order.IndexOf("22"), AppHost.OnUi(() => App.NowPlaying.CurrentTrackIndex));

			// Repeat all: the end of a track moves on, and from the last one back to the first.
			AppHost.OnUi(() => App.NowPlaying.RepeatCommand.Execute(null));
			Assert.True(AppHost.OnUi(() => App.NowPlaying.IsRepeatON));
			// Wraps at the end. For example, in a three-track order with 22 last, (2 + 1) % 3 = 0
			// picks the first track.
			string other = order[(order.IndexOf("22") + 1) % order.Count];
			ToEnd();
			WaitPlaying(other);

			// Repeat one: the same track starts again.
			AppHost.OnUi(() => App.NowPlaying.RepeatCommand.Execute(null));
			// Counted first, so that a replay shows up as a new start request for the same track.
			int starts = Requests("start.m3u8?path=/library/metadata/" + other);
			ToEnd();
			AppHost.WaitFor(() => Requests("start.m3u8?path=/library/metadata/" + other) > starts && Playing() == other, 30, "track replayed");

			// Repeat off: the last track's end ends the queue and leaves the player page.
			AppHost.OnUi(() => App.NowPlaying.RepeatCommand.Execute(null));
			// If the repeated track is already the last one, its end closes the queue directly.
			// Otherwise one more track end is needed to reach the last track.
			if (order.Last() != other)
			{
				ToEnd();
				WaitPlaying(order.Last());
			}
			ToEnd();
			AppHost.WaitFor(() => !App.NowPlaying.HasNowPlayingItem && !(App.Content is MusicPlayerPageContent), 10, "queue ended");
		}

		/// <summary>
		/// The album's Add to queue on its own playing queue: the player lists what the server's queue holds.
		/// </summary>
		[Fact]
		public void AddToQueueOnAPlayingQueueListsTheServersQueue()
		{
			SignedInWithPlayer();
			var albumPage = PlayAlbum();
			string queue = AppHost.OnUi(() => App.NowPlaying.AudioPlayQueueId);
			AppHost.OnUi(() => ((AlbumDetailActionsHubSection)albumPage.HubSections[0].Content).AddToQueue.Action());
			// Six is the album's three tracks added again behind the three already queued.
			AppHost.WaitFor(() => ServerQueue(queue).Count == 6, 10, "six tracks in the server's queue");
			AppHost.WaitFor(() => NowPlayingOrder().SequenceEqual(ServerQueue(queue)), 10, "the player listing the server's queue");
			AppHost.OnUi(() => App.NowPlaying.Stop());
		}

		[Fact]
		public void ArtistPagePlaysAllTracksAndRatesOne()
		{
			SignedInWithPlayer();
			var artist = Item("/library/metadata/20");
			var page = AppHost.OnUi(() => new ArtistDetailPageContent(artist));
			AppHost.OnUi(() => App.Navigate(page));
			Assert.Equal("A three-piece from the coast.", page.ArtistSummary);
			Assert.NotNull(page.ArtistImageUri);

			AppHost.OnUi(() => page.Play.Action());
			WaitPlaying("22");
			Assert.IsType<MusicPlayerPageContent>(AppHost.OnUi(() => App.Content));
			AppHost.OnUi(() => App.NowPlaying.NextTrackCommand.Execute(null));
			WaitPlaying("23");

			AppHost.OnUi(() => App.NowPlaying.RateCommand.Execute(null));
			var dialog = AppHost.OnUi(() => (StarRatingModalContent)App.DialogContent);
			// The four-star choice must reach the server as rating 8, and the dialog must read it
			// back as 4.
			AppHost.OnUi(() => dialog.Items.Cast<PlexRatingChoiceItem>().Single(c => c.Rating == 4).ChoiceCommand.Execute(null));
			// On failure, the message lists every rate request the server saw.
			AppHost.WaitFor(() => App.NowPlaying.Rating == 8, 10, "rating 8 " + string.Join("\n", StandIn.Servers.Media.Requests.Where(r => r.Contains("rate"))));
			Assert.Equal(1, Requests("/:/rate?key=23&identifier=com.plexapp.plugins.library&rating=8"));
			AppHost.OnUi(() => App.CloseAnyDialogs());
			AppHost.OnUi(() => App.NowPlaying.RateCommand.Execute(null));
			Assert.Equal(4, AppHost.OnUi(() => ((StarRatingModalContent)App.DialogContent).CurrentRating));
			AppHost.OnUi(() => { App.CloseAnyDialogs(); App.NowPlaying.Stop(); });
		}

		[Fact]
		public void ThemeMusicPlaysOnTheShowPageWhenOnAndStops()
		{
			SignedInWithPlayer();
			var show = Item("/library/metadata/10");
			// Forced off first, so the toggle below always turns theme music on, whatever an
			// earlier test left.
			AppHost.OnUi(() => App.Account.Store.Data.IsThemeMusicEnabled = false);
			AppHost.OnUi(() => new SettingsGeneralModelContent(false).ToggleAction.Action());
			Assert.True(AppHost.OnUi(() => App.Account.Store.Data.IsThemeMusicEnabled));

			// Counted before navigating, so the check below shows that exactly one theme start
			// came from this visit.
			int starts = Requests("/music/:/transcode/universal/start.m3u8?path=/library/metadata/10/theme/");
			AppHost.OnUi(() => App.Navigate(new LongListPageContent(show, PageKind.TVShow, null)));
			AppHost.WaitFor(() => App.ThemeMusicPlayback.MediaElement != null && App.ThemeMusicPlayback.MediaElement.CurrentState == MediaElementState.Playing, 30, "theme playing");
			Assert.Equal(starts + 1, Requests("/music/:/transcode/universal/start.m3u8?path=/library/metadata/10/theme/"));

			AppHost.OnUi(() => App.GoHome());
			AppHost.WaitFor(() => App.ThemeMusicPlayback.MediaElement.CurrentState == MediaElementState.Stopped, 10, "theme stopped");

			// Off in settings: the show page plays nothing.
			AppHost.OnUi(() => new SettingsGeneralModelContent(false).ToggleAction.Action());
			AppHost.OnUi(() => App.Navigate(new LongListPageContent(show, PageKind.TVShow, null)));
			// Leaving at once still gives the page a chance to start the theme. The unchanged
			// count shows that it did not.
			AppHost.OnUi(() => App.GoHome());
			Assert.Equal(starts + 1, Requests("/music/:/transcode/universal/start.m3u8?path=/library/metadata/10/theme/"));
		}
	}
}
