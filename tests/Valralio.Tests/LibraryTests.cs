using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BraviNor;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// The client library's own jobs: reading a media-server listing, choosing direct play or
	/// transcode, and keeping preferences.
	/// </summary>
	public class LibraryTests
	{
		/// <summary>
		/// A movie that fits the mp4/h264/aac direct-play profile, and one in an mkv container
		/// with DTS audio that does not.
		/// </summary>
		const string Listing =
			"<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
			"<MediaContainer size=\"2\" title1=\"Movies\">" +
			"<Video ratingKey=\"1\" key=\"/library/metadata/1\" type=\"movie\" title=\"Fits\" duration=\"60000\">" +
			"<Media id=\"11\" duration=\"60000\" width=\"1280\" height=\"720\" container=\"mp4\" videoCodec=\"h264\" audioCodec=\"aac\" optimizedForStreaming=\"1\">" +
			"<Part id=\"111\" key=\"/library/parts/111/file.mp4\" duration=\"60000\" container=\"mp4\" optimizedForStreaming=\"1\">" +
			"<Stream id=\"1111\" streamType=\"1\" codec=\"h264\" bitDepth=\"8\" width=\"1280\" height=\"720\" selected=\"1\" />" +
			"<Stream id=\"1112\" streamType=\"2\" codec=\"aac\" channels=\"2\" selected=\"1\" />" +
			"</Part></Media><Genre tag=\"Drama\" /></Video>" +
			"<Video ratingKey=\"2\" key=\"/library/metadata/2\" type=\"movie\" title=\"Needs transcode\" duration=\"60000\">" +
			"<Media id=\"22\" duration=\"60000\" width=\"1280\" height=\"720\" container=\"mkv\" videoCodec=\"h264\" audioCodec=\"dca\" optimizedForStreaming=\"1\">" +
			"<Part id=\"222\" key=\"/library/parts/222/file.mkv\" duration=\"60000\" container=\"mkv\" optimizedForStreaming=\"1\">" +
			"<Stream id=\"2221\" streamType=\"1\" codec=\"h264\" bitDepth=\"8\" width=\"1280\" height=\"720\" selected=\"1\" />" +
			"<Stream id=\"2222\" streamType=\"2\" codec=\"dca\" channels=\"6\" selected=\"1\" />" +
			"<Stream id=\"2223\" streamType=\"3\" codec=\"srt\" key=\"/library/streams/2223\" />" +
			"</Part></Media></Video>" +
			"</MediaContainer>";

		[Fact]
		public void MediaServerListingIsReadIntoItemsWithMediaPartsAndStreams()
		{
			ValralioContainer container = FetchListing();

			Assert.Equal("Movies", container.Get("title1"));
			Assert.Equal(new[] { "Fits", "Needs transcode" }, container.Children.Select(c => c.Get("title")));

			PlexItem movie = container.Children[1];
			Assert.True(movie.IsVideoItem);
			ValralioPart part = movie.Media.Single().Parts.Single();
			Assert.Equal(222, part.Id);
			Assert.Equal("mkv", part.Get("container"));
			Assert.Equal(new[] { PlexStreamType.Video, PlexStreamType.Audio, PlexStreamType.Subtitle }, part.Streams.Select(s => s.Type));
			Assert.Equal("dca", part.GetSelectedStream(PlexStreamType.Audio).Get("codec"));
			Assert.Same(movie, part.Parent.Parent);
		}

		[Fact]
		public void DecisionEngineDirectPlaysAFittingPartAndTranscodesTheOther()
		{
			ValralioContainer container = FetchListing();
			Preferences.Current.EnableDirectPlay = true;

			PartDecision fits = Choose(container.Children[0]);
			Assert.True(fits.DirectPlay);
			Assert.Equal(ValralioProtocol.http, fits.DirectPlayProtocol);

			PartDecision other = Choose(container.Children[1]);
			Assert.False(other.DirectPlay);
			Assert.Equal(ValralioProtocol.http, other.TranscodeProtocol);
			Assert.Equal("The MKV video container cannot be Direct Played", other.TranscodeInfo.TranscodeReason);
			Assert.Equal(720, other.Resolution.Y);
		}

		[Fact]
		public void PreferencesWrittenAreReadBack()
		{
			var written = new Preferences();
			written.VideoQuality = VideoQualitySetting.Q10Mbps1080p;
			written.EnableDirectPlay = true;
			written.EnableThemeMusic = false;
			written.SetDeviceName("Living room");
			string uuid = written.DeviceUuid;

			var stream = new MemoryStream();
			written.Write(new BinaryWriter(stream));
			stream.Position = 0;
			var read = new Preferences();
			read.Read(new BinaryReader(stream));

			Assert.Equal(VideoQualitySetting.Q10Mbps1080p, read.VideoQuality);
			Assert.Equal(10000, read.GetVideoQuality().Bitrate);
			Assert.True(read.EnableDirectPlay);
			Assert.False(read.EnableThemeMusic);
			Assert.Equal("Living room", read.GetDeviceName());
			Assert.Equal(uuid, read.DeviceUuid);
		}

		static PartDecision Choose(PlexItem item)
		{
			var engine = new MediaDecisionEngine(item, false, false, "test-session");
			MediaChoice choice = null;
			engine.ChooseMediaAsync(c => choice = c);
			Assert.NotNull(choice);
			return choice.Parts.Single();
		}

		/// <summary>
		/// Serves the listing once on a free loopback port and reads it through the library's
		/// client.
		/// </summary>
		static ValralioContainer FetchListing()
		{
			var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			using (var listener = new HttpListener())
			{
				listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
				listener.Start();
				Task serve = listener.GetContextAsync().ContinueWith(t =>
				{
					byte[] body = Encoding.UTF8.GetBytes(Listing);
					t.Result.Response.ContentType = "text/xml";
					t.Result.Response.OutputStream.Write(body, 0, body.Length);
					t.Result.Response.Close();
				});

				var client = new PlexClient(new ValralioServerInfo { Id = "library-test", Name = "Test" },
					ValralioConnection.FromAddress("127.0.0.1", port));
				var done = new TaskCompletionSource<ValralioMediaServerResult>(TaskCreationOptions.RunContinuationsAsynchronously);
				client.GetContainerAsyncNoCache("/library/sections/1/all", (request, result) => done.SetResult(result), false);

				Assert.True(done.Task.Wait(TimeSpan.FromSeconds(20)), "no reply within 20 s");
				Assert.True(done.Task.Result.IsSuccessful);
				serve.Wait(TimeSpan.FromSeconds(5));
				return done.Task.Result.Container;
			}
		}
	}
}
