/*
 * Drives the app end to end as a second device would: each test signs in at home, waits for remote
 * polling, and then queues commands on the StandIn media server. CreateQueue posts a play queue
 * over HTTP. Send queues a command carrying the server's address, port and account token, then
 * blocks until the app acknowledges it by command ID. WaitForTimeline looks for a playing state in
 * the timelines the app reports back for that command. Assertions then read the now-playing state,
 * the current page or the handler installed for transport commands, mostly through AppHost.OnUi or
 * AppHost.WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using DalriDor.Helpers;
using DalriDor.Pages;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using StubServer;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// Another device drives the app through the stand-in media server's remote-control queue.
	/// </summary>
	[Collection("StandIn")]
	public class RemoteTests
	{
		/// <summary>
		/// Static, so every test instance posts through the same client.
		/// </summary>
		static readonly HttpClient _http = new HttpClient();

		static StubServers Servers { get { return StandIn.Servers; } }

		/// <summary>
		/// xUnit builds a new instance for each test, so every test starts signed in at home with
		/// remote polling already running.
		/// </summary>
		public RemoteTests()
		{
			AppHost.SignedInAtHome();
			AppHost.WaitFor(() => RemoteHelper.Instance.RemotePollingStarted, 30, "remote polling");
		}

		/// <summary>
		/// Creates a play queue of a library item's leaves, as the controlling device does.
		/// </summary>
		static string CreateQueue(string type, string ratingKey, string section)
		{
			// The item URI is escaped twice: the metadata path once when it is embedded, then the
			// whole URI so it can sit in the query string. The section text is appended directly
			// after the fixed prefix.
			var uri = Uri.EscapeDataString("library://0a1b2c3d-0000-4000-8000-00000000000" + section + "/item/" + Uri.EscapeDataString("library/metadata/" + ratingKey));
			// .Result blocks the test thread until the POST completes; the request has no body,
			// and the account token rides in the query string.
			var reply = _http.PostAsync(Servers.MediaUrl + "playQueues?type=" + type + "&uri=" + uri + "&X-Valralio-Token=" + AccountService.AccountToken, null).Result;
			// Takes the queue ID from the root element's playQueueID attribute; if the attribute
			// is absent, the string cast yields null rather than throwing.
			return (string)XElement.Parse(reply.Content.ReadAsStringAsync().Result).Attribute("playQueueID");
		}

		/// <summary>
		/// Queues a command aimed at the stand-in server's items and waits for its acknowledgement.
		/// </summary>
		static string Send(string path, string type, params string[] pairs)
		{
			// Base fields tell the app which server holds the items and how to reach it: loopback,
			// the media server's port, plain http and the account token.
			var query = new Dictionary<string, string>
			{
				{ "type", type }, { "machineIdentifier", Servers.Media.MachineIdentifier }, { "address", "127.0.0.1" },
				{ "port", new Uri(Servers.MediaUrl).Port.ToString() }, { "protocol", "http" }, { "token", AccountService.AccountToken },
			};
			// pairs is read as name, value, name, value. A later pair overwrites a base field of
			// the same name, and an odd count throws IndexOutOfRangeException on the last name.
			for (int i = 0; i < pairs.Length; i += 2)
				query[pairs[i]] = pairs[i + 1];
			// The returned ID is what the app echoes back, so it ties this command to its
			// acknowledgement and to later timelines.
			string id = Servers.QueueRemoteCommand(path, query);
			// Returning only after commandID=<id> shows up in Responses means the next step sees
			// the command's effect, not a race with it.
			AppHost.WaitFor(() => Servers.Media.Responses.Contains("commandID=" + id), 30, "acknowledgement of " + path);
			return id;
		}

		/// <summary>
		/// Hands the music player its element, as the now-playing view does.
		/// </summary>
		static DalriDor.Core.NowPlaying MusicPlayer()
		{
			// The control is created on the UI thread because UI elements belong to the thread
			// that made them.
			var element = AppHost.OnUi(() => new System.Windows.Controls.MediaElement());
			// Initialize takes a factory; this closure hands back the same element on every call.
			AppHost.OnUi(() => AppHost.App.NowPlaying.Initialize(() => element));
			return AppHost.App.NowPlaying;
		}

		/// <summary>
		/// Each recorded timeline is a command ID line, a newline, then an XML body. Including the
		/// newline in the prefix keeps ID 1 from matching 12. The body is then searched for a
		/// Timeline of the given type whose state is playing.
		/// </summary>
		static void WaitForTimeline(string id, string type)
		{
			AppHost.WaitFor(() => Servers.Media.Timelines.Where(t => t.StartsWith("commandID=" + id + "\n"))
				.SelectMany(t => XElement.Parse(t.Substring(t.IndexOf('\n') + 1)).Elements("Timeline"))
				.Any(t => (string)t.Attribute("type") == type && (string)t.Attribute("state") == "playing"), 30, type + " timeline of command " + id);
		}

		[Fact]
		public void PlaysMusicFromQueueAndTakesTransport()
		{
			var nowPlaying = MusicPlayer();
			string queue = CreateQueue("audio", "21", "3");
			// Playback starts at item 23 inside the queue built from 21. The wait requires the
			// queue's ID as AudioPlayQueueId, showing the container was used and not the key
			// alone.
			string id = Send(RemoteHelper.PlayMedia, "music", "containerKey", "/playQueues/" + queue, "key", "/library/metadata/23");
			AppHost.WaitFor(() => nowPlaying.AudioPlayQueueId == queue && nowPlaying.CurrentTrack != null && nowPlaying.CurrentTrack.Get("ratingKey") == "23", 30, "track 23 from the queue");
			WaitForTimeline(id, "music");

			// From 23, SkipPrevious must land on 22, the item before it in that queue.
			Send(RemoteHelper.SkipPrevious, "music");
			AppHost.WaitFor(() => nowPlaying.CurrentTrack != null && nowPlaying.CurrentTrack.Get("ratingKey") == "22", 30, "previous track");
		}

		[Fact]
		public void SetParametersSetsShuffleAndRepeat()
		{
			var nowPlaying = MusicPlayer();
			string queue = CreateQueue("audio", "21", "3");
			Send(RemoteHelper.PlayMedia, "music", "containerKey", "/playQueues/" + queue, "key", "/library/metadata/22");
			AppHost.WaitFor(() => nowPlaying.AudioPlayQueueId == queue && nowPlaying.CurrentTrack != null, 30, "the queue playing");

			// Per the wait label, repeat 2 means repeat all and must set IsRepeatON.
			Send(RemoteHelper.SetParameters, "music", "shuffle", "1", "repeat", "2");
			AppHost.WaitFor(() => nowPlaying.IsShuffled && nowPlaying.IsRepeatON, 30, "shuffle on and repeat all");
			// Resending shuffle 1 without repeat must leave shuffle on. Send has already waited
			// for the acknowledgement, so a plain assert is enough.
			Send(RemoteHelper.SetParameters, "music", "shuffle", "1");
			Assert.True(AppHost.OnUi(() => nowPlaying.IsShuffled));
			// Zeros must clear shuffle and both repeat flags.
			Send(RemoteHelper.SetParameters, "music", "shuffle", "0", "repeat", "0");
			AppHost.WaitFor(() => !nowPlaying.IsShuffled && !nowPlaying.IsRepeatON && !nowPlaying.IsRepeatOnce, 30, "shuffle and repeat off");
		}

		[Fact]
		public void PlaysMusicFromKeyWithoutContainer()
		{
			var nowPlaying = MusicPlayer();
			// With no containerKey, the single key alone has to start track 22.
			Send(RemoteHelper.PlayMedia, "music", "key", "/library/metadata/22");
			AppHost.WaitFor(() => nowPlaying.CurrentTrack != null && nowPlaying.CurrentTrack.Get("ratingKey") == "22", 30, "track 22");
		}

		[Fact]
		public void PlaysPhotosFromQueueAndSkips()
		{
			string queue = CreateQueue("photo", "30", "4");
			string id = Send(RemoteHelper.PlayMedia, "photo", "containerKey", "/playQueues/" + queue, "key", "/library/metadata/32");
			AppHost.WaitFor(() => AppHost.App.Content is PhotoPreviewContent p && p.Photos[p.SelectedIndex].Item.Get("ratingKey") == "32", 30, "photo 32 shown");
			// The view's swiper shows the photo at SelectedIndex.
			AppHost.OnUi(() => { var p = (PhotoPreviewContent)AppHost.App.Content; p.SelectedItem = p.Photos[p.SelectedIndex]; });
			WaitForTimeline(id, "photo");
			// Besides the command's timeline, the app must also call the server's /:/timeline
			// endpoint for photo 32 in state playing.
			AppHost.WaitFor(() => Servers.Media.Requests.Any(r => r.StartsWith("GET /:/timeline?") && r.Contains("ratingKey=32") && r.Contains("state=playing")), 30, "the photo's playing state");

			// From 32, previous must move to index 0, so 32 sits second in the queue built from
			// 30.
			Send(RemoteHelper.SkipPrevious, "photo");
			AppHost.WaitFor(() => AppHost.App.Content is PhotoPreviewContent p && p.SelectedIndex == 0, 30, "previous photo");
			// GoHome carries no media type, hence the empty string.
			Send(RemoteHelper.GoHome, "");
			AppHost.WaitFor(() => AppHost.App.Content is HomePageContent, 30, "home");
		}

		[Fact]
		public void PlaysVideoFromQueueAtItsKeyAndHandsOverTransport()
		{
			string queue = CreateQueue("video", "11", "2");
			// An offset of 5000 milliseconds must show up below as a LastPosition of five seconds.
			string id = Send(RemoteHelper.PlayMedia, "video", "containerKey", "/playQueues/" + queue, "key", "/library/metadata/13", "offset", "5000");
			AppHost.WaitFor(() => AppHost.App.Content is PlexVideoPlayerContent v && v.MediaPlayList != null && v.MediaPlayList[v.CurrentPlayListIndex].Get("ratingKey") == "13", 30, "episode 13 in the player");
			var player = AppHost.OnUi(() => (PlexVideoPlayerContent)AppHost.App.Content);
			Assert.Equal(TimeSpan.FromSeconds(5), player.LastPosition);
			// The player's view reports its element's state.
			AppHost.OnUi(() => player.MediaStateChanged(MediaPluginState.Playing));
			WaitForTimeline(id, "video");

			var handed = new List<string>();
			// While a RemoteCommandAction is set, seek and stream commands go to it instead of the
			// player, and this handler records each one as path and value.
			AppHost.OnUi(() => RemoteHelper.Instance.RemoteCommandAction = (path, value) => handed.Add(path + " " + value));
			try
			{
				Send(RemoteHelper.SeekTo, "video", "offset", "60000");
				Send(RemoteHelper.SetStreams, "video", "subtitleStreamID", "3");
				// The stream command reaches the handler as the path plus ?querySubtitleStreamID,
				// with the value 3.
				Assert.Equal(new[] { RemoteHelper.SeekTo + " 60000", RemoteHelper.SetStreams + "?querySubtitleStreamID 3" }, AppHost.OnUi(() => handed.ToArray()));
			}
			finally
			{
				// Reset in finally so a failed assert doesn't leave the recording handler in place
				// for later tests.
				AppHost.OnUi(() => RemoteHelper.Instance.RemoteCommandAction = null);
			}
			Send(RemoteHelper.GoBack, "");
			// GoBack must leave the player page.
			AppHost.WaitFor(() => !(AppHost.App.Content is PlexVideoPlayerContent), 30, "back from the player");
			// The view tells the player it is gone when it unloads.
			AppHost.OnUi(() => { if (AppHost.App.NowPlaying.IsVideoPlaybackActive) player.NavigateFrom(); });
		}

		[Fact]
		public void MirrorOpensItemPageAndNavigationWithoutViewIsHarmless()
		{
			// MirrorDetails must open the item's own page, here movie 1.
			Send(RemoteHelper.MirrorDetails, "", "key", "/library/metadata/1");
			AppHost.WaitFor(() => AppHost.App.Content is MovieDetailPageContent m && m.Item != null && m.Item.Get("ratingKey") == "1", 30, "the movie's page");
			// These moves and Select have nothing to act on here. Each is still acknowledged, and
			// the movie's page must remain showing.
			foreach (var move in new[] { RemoteHelper.MoveUp, RemoteHelper.MoveDown, RemoteHelper.MoveLeft, RemoteHelper.MoveRight, RemoteHelper.Select })
				Send(move, "");
			Assert.IsType<MovieDetailPageContent>(AppHost.OnUi(() => AppHost.App.Content));
			Send(RemoteHelper.GoHome, "");
			AppHost.WaitFor(() => AppHost.App.Content is HomePageContent, 30, "home");
		}
	}
}
