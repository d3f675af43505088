using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using BraviNor;
using DalriDor;
using DalriDor.Pages;
using DalriDor.Tiles;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.Presentation.ViewModel.Tile;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Silverlight.Samples.HttpLiveStreaming;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// Video playback against the stand-in's movies "The Quiet Harbour" (1: mp4, h264/aac, an SRT
	/// subtitle) and "Copper Mountain Run" (2: mkv, hevc 10-bit, dca and ac3 audio, an ASS
	/// subtitle; a second media with no parts), started with Play on the movie's detail page.
	/// </summary>
	[Collection("StandIn")]
	public class VideoTests
	{
		static MainViewModel App { get { return AppHost.App; } }

		/// <summary>
		/// What the player page's view did: play the part URL on a media element by its
		/// stream kind, seek to LastPosition once open, pass states and position on, and at the end
		/// move to the next part or queue item, or go back.
		/// </summary>
		class View
		{
			public readonly PlexVideoPlayerContent P;
			public readonly MediaElement E = new MediaElement();
			public bool Ended;
			public bool PlayingShown;
			public int Opened;

			public View(PlexVideoPlayerContent player)
			{
				P = player;
				P.SkipButtonsVisibility = P.IsMediaPlayList;
				P.PropertyChanged += (s, e) => { if (e.PropertyName == "IsPlayingVideo") PlayingShown = P.IsPlayingVideo; };
				E.MediaOpened += (s, e) => { Opened++; P.MediaOpen(); if (P.LastPosition > TimeSpan.Zero) E.Position = P.LastPosition; };
				E.CurrentStateChanged += (s, e) =>
				{
					if (E.CurrentState != MediaElementState.Closed)
						P.UpdatePlaybackPosition(E.Position);
					P.IsPlayingVideo = E.CurrentState == MediaElementState.Playing;
					P.MediaStateChanged(E.CurrentState == MediaElementState.Playing ? MediaPluginState.Playing : E.CurrentState == MediaElementState.Paused ? MediaPluginState.Paused
						: E.CurrentState == MediaElementState.Stopped ? MediaPluginState.Stopped : E.CurrentState == MediaElementState.Opening ? MediaPluginState.Buffering : MediaPluginState.Closed);
				};
				E.MediaEnded += (s, e) => End();
				P.VideoQualityChanged += (s, e) => Reopen();
				P.AudioStreamChanged += (s, e) => { if (P.NeedsRestart()) Reopen(); };
				P.OnCaptionChanged += (s, e) => { if (P.NeedsRestart()) Reopen(); };
			}

			public void Start()
			{
				P.GetPlayActions(actions =>
				{
					Assert.NotEmpty(actions);
					P.CurrentVideoIndex = 0;
					P.InitializeCurrentPart();
					Open();
				});
			}

			void Open()
			{
				var url = new Uri(P.VideoItem.PlayUrl.OriginalString);
				if (P.VideoItem.StreamKind == StreamKind.HLS)
					E.SetSource(new HLSMediaStreamSource(new HLSMediaStreamSourceOpenParam { uri = url }));
				else
					E.Source = url;
			}

			void Reopen()
			{
				P.LastPosition = E.Position;
				P.OnPlaybackCleared();
				P.GetPlayActions(actions => Open());
			}

			/// <summary>
			/// The view's position timer; a plain URL source has no duration on the stand-in element,
			/// so its end is taken from the part's duration.
			/// </summary>
			public void Tick()
			{
				P.UpdatePlaybackPosition(E.Position);
				if (!Ended && P.VideoItem.StreamKind == StreamKind.MP4 && E.Position.TotalSeconds >= P.VideoItem.DurationInSeconds)
					End();
			}

			void End()
			{
				Ended = true;
				P.UpdateViewOffset(E.Position.TotalMilliseconds);
				P.MediaEnded(false);
				if (P.CurrentVideoIndex < P.VideoPlayActions.Count - 1)
				{
					P.CurrentVideoIndex++;
					P.InitializeCurrentPart();
					Open();
				}
				else if (P.CanEnableSkipForward)
				{
					P.MoveNext();
					Start();
				}
				else
					Back();
			}

			/// <summary>
			/// The back button while playing.
			/// </summary>
			public void Leave()
			{
				P.OnPlaybackCleared();
				Back();
			}

			void Back()
			{
				E.Source = null;
				P.NavigateFrom();
				App.GoBack();
			}
		}

		/// <summary>
		/// Picks a choice in the open dialog the way its view did: closes it and runs the choice.
		/// </summary>
		static void Choose(Func<ChoiceItem, bool> which)
		{
			AppHost.OnUi(() =>
			{
				var item = ((ChooseModalContent)App.DialogContent).Items.First(which);
				App.CloseAnyDialogs();
				item.ChoiceCommand.Execute(null);
			});
		}

		static int Requests(string text)
		{
			return StandIn.Servers.Media.Requests.Count(r => r.Contains(text));
		}

		/// <summary>
		/// Opens the movie's detail page from its tile, presses Play (choosing the first
		/// resume/restart choice if offered) and starts the player page's view.
		/// </summary>
		static View Play(string ratingKey, bool resume)
		{
			AppHost.SignedInAtHome();
			var movie = StandIn.Wait<PlexItem>(done => AppHost.OnUi(() => App.Account.CurrentServer.Client.GetContainerAsync("/library/sections/1/all",
				(request, result) => done(result.Container.Children.First(c => c.Get("ratingKey") == ratingKey)), true, false)));
			AppHost.OnUi(() => new HDItemTileContent(movie).ActionCommand.Execute(null));
			AppHost.WaitFor(() => App.Content is MovieDetailPageContent p && p.Item != null && !App.IsAppBusy, 20, "movie page");
			return OpenPlayer(resume);
		}

		static View OpenPlayer(bool resume)
		{
			AppHost.OnUi(() => ((MovieDetailPageContent)App.Content).Play.ActionCommand.Execute(null));
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent || App.DialogContent is ChooseModalContent, 20, "player or resume choice");
			if (AppHost.OnUi(() => App.DialogContent is ChooseModalContent))
				Choose(c => c.Text.StartsWith("Resume") == resume);
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent, 20, "player page");
			return StartView();
		}

		static View StartView()
		{
			var view = AppHost.OnUi(() => new View((PlexVideoPlayerContent)App.Content));
			AppHost.OnUi(view.Start);
			AppHost.WaitFor(() => view.E.CurrentState == MediaElementState.Playing && view.PlayingShown, 20, "playing");
			return view;
		}

		/// <summary>
		/// The time of the last timeline report of this item in this state, or -1.
		/// </summary>
		static int ReportedTime(string ratingKey, string state)
		{
			var report = StandIn.Servers.Media.Requests.LastOrDefault(r => r.StartsWith("GET /:/timeline?ratingKey=" + ratingKey + "&") && r.Contains("&state=" + state + "&"));
			return report == null ? -1 : int.Parse(Regex.Match(report, "&time=(\\d+)").Groups[1].Value);
		}

		[Fact]
		public void DirectPlayMovieResumesReportsAndPlaysToTheEnd()
		{
			// Direct play is off by default; the person turns it on in the settings.
			Preferences.Current.EnableDirectPlay = true;
			try
			{
				var view = Play("1", false);
				var decision = AppHost.OnUi(() => ((PartPlaybackQuality)view.P.VideoItem.Tag).Decision);
				Assert.True(decision.DirectPlay, decision.TranscodeInfo?.TranscodeReason);
				Assert.Equal(StreamKind.MP4, view.P.VideoItem.StreamKind);
				Assert.Contains("/library/parts/1/", view.P.VideoItem.PlayUrl.OriginalString);
				AppHost.WaitFor(() => ReportedTime("1", "playing") >= 0, 10, "playing report");

				// Paused at ten minutes, then back: the position is reported and offered for resume.
				AppHost.OnUi(() => { view.E.Position = TimeSpan.FromMinutes(10); view.E.Pause(); });
				AppHost.WaitFor(() => ReportedTime("1", "paused") >= 600000, 10, "paused report");
				AppHost.OnUi(view.Leave);
				AppHost.WaitFor(() => ReportedTime("1", "stopped") >= 600000, 10, "stopped report");
				AppHost.WaitFor(() => App.Content is MovieDetailPageContent p && p.ViewOffset >= 600000, 20, "detail page with the offset");

				view = OpenPlayer(true);
				AppHost.WaitFor(() => view.E.Position >= TimeSpan.FromMinutes(10), 10, "resumed position");

				// The SRT subtitle is downloaded for the view to draw; playback reopens at the position.
				AppHost.OnUi(() => view.P.CaptionChangedCommand.Execute(null));
				Choose(c => c.Text == "English");
				AppHost.WaitFor(() => view.P.SelectedCaption.Content != null && view.P.SelectedCaption.Content.Contains("Stand-in subtitle"), 10, "caption text");
				AppHost.WaitFor(() => view.Opened == 2 && view.E.CurrentState == MediaElementState.Playing && view.E.Position >= TimeSpan.FromMinutes(10), 10, "reopened");

				AppHost.OnUi(() => view.E.Position = TimeSpan.FromSeconds(view.P.VideoItem.DurationInSeconds - 1));
				AppHost.WaitFor(() => { view.Tick(); return view.Ended; }, 10, "end");
				AppHost.WaitFor(() => App.Content is MovieDetailPageContent, 10, "back on the detail page");
				AppHost.WaitFor(() => ReportedTime("1", "stopped") >= 5399000, 10, "stopped report at the end");
			}
			finally
			{
				Preferences.Current.EnableDirectPlay = false;
			}
		}

		[Fact]
		public void TranscodedMovieChangesQualityAndStreamsAndPlaysToTheEnd()
		{
			var view = Play("2", false);
			var decision = AppHost.OnUi(() => ((PartPlaybackQuality)view.P.VideoItem.Tag).Decision);
			Assert.False(decision.DirectPlay);
			Assert.Contains("not optimized for streaming", decision.TranscodeInfo.TranscodeReason);
			Assert.Equal(StreamKind.HLS, view.P.VideoItem.StreamKind);
			var url = view.P.VideoItem.PlayUrl.OriginalString;
			Assert.Contains("/video/:/transcode/universal/start.m3u8?", url);
			Assert.Contains("path=" + Uri.EscapeDataString("/library/metadata/2"), url);
			Assert.True(url.Contains("subtitleSize=100"), url);
			Assert.Contains("protocol=hls", url);
			AppHost.WaitFor(() => ReportedTime("2", "playing") >= 0, 10, "playing report");

			// Another quality reopens the transcode at the current position.
			AppHost.OnUi(() => view.P.SwitchVideoQualityCommand.Execute(null));
			Choose(c => c.Text == "720 Kbps, 480p");
			AppHost.WaitFor(() => Requests("start.m3u8?") > 1 && StandIn.Servers.Media.Requests.Last(r => r.Contains("start.m3u8?")).Contains("maxVideoBitrate=720"), 10, "new transcode");

			// The German audio and the ASS subtitle are sent to the server.
			AppHost.OnUi(() => view.P.AudioChangedCommand.Execute(null));
			Choose(c => (int)c.Tag == 6);
			AppHost.WaitFor(() => Requests("PUT /library/parts/2?audioStreamID=6") > 0, 10, "audio stream PUT");
			AppHost.OnUi(() => view.P.CaptionChangedCommand.Execute(null));
			Choose(c => (int)c.Tag == 7);
			AppHost.WaitFor(() => Requests("subtitleStreamID=7") > 0, 10, "subtitle stream PUT");

			AppHost.OnUi(() => view.E.Position = TimeSpan.FromSeconds(view.P.VideoItem.DurationInSeconds - 1));
			AppHost.WaitFor(() => view.Ended && App.Content is MovieDetailPageContent, 10, "end and back");
			AppHost.WaitFor(() => Requests("/video/:/transcode/universal/stop?") > 0, 10, "transcode stop");
		}
	
		/// <summary>
		/// Play on the season: a video queue of both episodes; at the end of the first the next one
		/// plays with its own streams, and the end of the last goes back.
		/// </summary>
		[Fact]
		public void SeasonQueuePlaysTheNextEpisodeWithItsOwnStreams()
		{
			AppHost.SignedInAtHome();
			var season = StandIn.Wait<PlexItem>(done => AppHost.OnUi(() => App.Account.CurrentServer.Client.GetContainerAsync("/library/metadata/11",
				(request, result) => done(result.Container.Children.First()), true, false)));
			AppHost.OnUi(() => new SeasonDetailActionsHubSection(season).Play.Action());
			AppHost.WaitFor(() => App.Content is PlexVideoPlayerContent, 20, "player page");
			// The audio button before the part is known shows nothing.
			AppHost.OnUi(() => ((PlexVideoPlayerContent)App.Content).AudioChangedCommand.Execute(null));
			Assert.Null(AppHost.OnUi(() => App.DialogContent));

			var view = StartView();
			var decision = AppHost.OnUi(() => ((PartPlaybackQuality)view.P.VideoItem.Tag).Decision);
			Assert.Equal("12", decision.Part.Parent.Parent.Get("ratingKey"));
			AppHost.OnUi(() => view.E.Position = TimeSpan.FromSeconds(view.P.VideoItem.DurationInSeconds - 1));

			AppHost.WaitFor(() => view.P.VideoItem != null && ((PartPlaybackQuality)view.P.VideoItem.Tag).Decision.Part.Id == 13 && view.E.CurrentState == MediaElementState.Playing, 20, "second episode playing");
			Assert.Equal(1, Requests("PUT /library/parts/13?audioStreamID=15"));
			Assert.Equal(0, Requests("PUT /library/parts/13?audioStreamID=13"));
			Assert.True(ReportedTime("12", "stopped") >= 1499000);

			AppHost.OnUi(() => view.E.Position = TimeSpan.FromSeconds(view.P.VideoItem.DurationInSeconds - 1));
			AppHost.WaitFor(() => App.Content is not PlexVideoPlayerContent, 20, "back from the player");
			AppHost.WaitFor(() => ReportedTime("13", "stopped") >= 1499000, 10, "stopped report of the last episode");
		}
	}
}
