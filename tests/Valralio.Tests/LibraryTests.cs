using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BraviNor;
using IdentityMine.Xbox.ServiceAccess;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// The client library's own jobs: reading a media-server listing, choosing direct play or
	/// transcode, and keeping preferences. Direct play is on while each test runs (the preference
	/// is process-wide, so these run one at a time with the app's tests).
	/// </summary>
	[Collection("StandIn")]
	public class LibraryTests : IDisposable
	{
		public LibraryTests()
		{
			Preferences.Current.EnableDirectPlay = true;
		}

		public void Dispose()
		{
			Preferences.Current.EnableDirectPlay = false;
		}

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

		/// <summary>
		/// A movie in two versions, all mkv (transcoded): parts at 720p and 480p, or one part at
		/// 576p; and a movie that fits direct play but whose video size is not given.
		/// </summary>
		static readonly string Versions =
			"<MediaContainer size=\"2\">" +
			"<Video ratingKey=\"3\" key=\"/library/metadata/3\" type=\"movie\" title=\"Two versions\">" +
			Media(31, "mkv", "width=\"1280\" height=\"720\"", "width=\"720\" height=\"480\"") +
			Media(32, "mkv", "width=\"720\" height=\"576\"") + "</Video>" +
			"<Video ratingKey=\"4\" key=\"/library/metadata/4\" type=\"movie\" title=\"No size\">" +
			Media(41, "mp4", "") + "</Video>" +
			"</MediaContainer>";

		/// <summary>
		/// A media with one part per video size given, each with h264 video and aac audio.
		/// </summary>
		static string Media(int id, string container, params string[] sizes)
		{
			return string.Format("<Media id=\"{0}\" container=\"{1}\" optimizedForStreaming=\"1\">", id, container) +
				string.Concat(sizes.Select((size, i) => string.Format(
					"<Part id=\"{0}{1}\" key=\"/library/parts/{0}{1}/file\" container=\"{2}\" optimizedForStreaming=\"1\">" +
					"<Stream id=\"{0}{1}1\" streamType=\"1\" codec=\"h264\" bitDepth=\"8\" {3} selected=\"1\" />" +
					"<Stream id=\"{0}{1}2\" streamType=\"2\" codec=\"aac\" channels=\"2\" selected=\"1\" /></Part>",
					id, i, container, size))) + "</Media>";
		}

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

			PartDecision fits = Choose(container.Children[0]).Parts.Single();
			Assert.True(fits.DirectPlay);
			Assert.Equal(ValralioProtocol.http, fits.DirectPlayProtocol);

			PartDecision other = Choose(container.Children[1]).Parts.Single();
			Assert.False(other.DirectPlay);
			Assert.Equal(ValralioProtocol.http, other.TranscodeProtocol);
			Assert.Equal("The MKV video container cannot be Direct Played", other.TranscodeInfo.TranscodeReason);
			Assert.Equal(720, other.Resolution.Y);
		}

		/// <summary>
		/// Versions are ranked by their worst part: 720p+480p ranks below one 576p part (against
		/// the 720p preset).
		/// </summary>
		[Fact]
		public void DecisionEngineRanksAVersionByItsWorstPart()
		{
			MediaChoice choice = Choose(FetchListing(Versions).Children[0]);
			Assert.Equal(1, choice.MediaIndex);
		}

		[Fact]
		public void DecisionEngineTranscodesAVideoOfUnknownSize()
		{
			PartDecision part = Choose(FetchListing(Versions).Children[1]).Parts.Single();
			Assert.False(part.DirectPlay);
			Assert.StartsWith("The video's resolution (unknown) is higher", part.TranscodeInfo.TranscodeReason);
			Assert.False(part.TranscodeInfo.RemuxVideoGuess);
			Assert.StartsWith("The video's resolution (unknown) is higher", part.TranscodeInfo.TranscodeVideoReason);
		}

		[Fact]
		public void AValralioLinkGivesItsUrlWhereverItStandsInTheQuery()
		{
			var client = new PlexClient(new ValralioServerInfo { Id = "library-test", Name = "Test" },
				ValralioConnection.FromAddress("127.0.0.1", 32400));
			string url = "http://127.0.0.1:8080/clip.mp4";
			Assert.Equal(url, client.MakeAbsoluteUrl("valralio://play/?url=" + Uri.EscapeDataString(url)));
			Assert.Equal(url, client.MakeAbsoluteUrl("valralio://play/?key=1&url=" + Uri.EscapeDataString(url)));
		}

		/// <summary>
		/// A shared server's connection has no token: the transcoder ping and a stream choice are
		/// still sent, without one.
		/// </summary>
		[Fact]
		public void PingAndStreamChoiceAreSentWithoutAToken()
		{
			ValralioPart part = FetchListing().Children[1].Media[0].Parts[0];
			string request;
			Assert.True(Serve<EmptyWebResult>("", (client, done) => client.PingTranscode("/video/:/transcode/universal/ping?session=s", (r, result) => done(result)), out request).IsSuccessful);
			Assert.Equal("GET /video/:/transcode/universal/ping?session=s", request);
			Assert.True(Serve<EmptyWebResult>("", (client, done) => client.SelectedStreams(part, "2222", null, (r, result) => done(result)), out request).IsSuccessful);
			Assert.Equal("PUT /library/parts/222?audioStreamID=2222", request);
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

		static MediaChoice Choose(PlexItem item)
		{
			var engine = new MediaDecisionEngine(item, false, false, "test-session");
			MediaChoice choice = null;
			engine.ChooseMediaAsync(c => choice = c);
			Assert.NotNull(choice);
			return choice;
		}

		/// <summary>
		/// Serves the listing once on a free loopback port and reads it through the library's
		/// client.
		/// </summary>
		static ValralioContainer FetchListing(string listing = Listing)
		{
			string request;
			ValralioMediaServerResult result = Serve<ValralioMediaServerResult>(listing, (client, done) =>
				client.GetContainerAsyncNoCache("/library/sections/1/all", (r, res) => done(res), false), out request);
			Assert.True(result.IsSuccessful);
			return result.Container;
		}

		/// <summary>
		/// Answers one request with body on a free loopback port; send asks it through a client
		/// of that port (no token, like a shared server's connection). Gives the result and the
		/// request line seen (null if none came).
		/// </summary>
		static T Serve<T>(string body, Action<PlexClient, Action<T>> send, out string request)
		{
			var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			using (var listener = new HttpListener())
			{
				listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
				listener.Start();
				string seen = null;
				Task serve = listener.GetContextAsync().ContinueWith(t =>
				{
					seen = t.Result.Request.HttpMethod + " " + t.Result.Request.RawUrl;
					byte[] bytes = Encoding.UTF8.GetBytes(body);
					t.Result.Response.ContentType = "text/xml";
					t.Result.Response.OutputStream.Write(bytes, 0, bytes.Length);
					t.Result.Response.Close();
				});

				var client = new PlexClient(new ValralioServerInfo { Id = "library-test", Name = "Test" },
					ValralioConnection.FromAddress("127.0.0.1", port));
				T result = StandIn.Wait<T>(done => send(client, done));
				serve.Wait(TimeSpan.FromSeconds(5));
				request = seen;
				return result;
			}
		}
	}
}
