/*
 * Models one part of a media item: an attribute bag read from a Part XML element, holding its
 * Stream children. It is linked to the PlexMedia that owns it and, through that media's Parent
 * item, to the addresses it resolves against. Helpers derive direct-play addresses, the part's
 * position and the selected video, audio and subtitle streams. Transcode helpers add settings,
 * client headers and protocol options to a query string and append it to the server's start, stop
 * and ping paths. Binary serialization writes the attributes and streams but not Parent, which the
 * static Read assigns. ProfileDirectiveBuilder joins values with plus signs.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;

namespace BraviNor
{
	/// <summary>
	/// Members that walk Parent.Parent need both links set; the parameterless constructor leaves
	/// Parent and Streams null until Read or a caller fills them.
	/// </summary>
	public class ValralioPart : ValralioObject
	{
		#region Public Properties

		public PlexMedia Parent { get; internal set; }
		public List<ValralioStream> Streams { get; internal set; }

		#endregion

		#region Constructors

		/// <summary>
		/// Expects the reader on a Part start element. On return the reader sits just past the
		/// matching end tag, or past the element itself when it is empty.
		/// </summary>
		internal ValralioPart(PlexMedia media, XmlReader reader)
		{
			this.Parent = media;
			this.Streams = new List<ValralioStream>();
			CopyAttributes(reader);
			// Read to end
			var empty = reader.IsEmptyElement;
			reader.ReadStartElement("Part");
			if (!empty)
			{
				// Only Stream children are kept; any other child element is skipped.
				while (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Stream":
							this.Streams.Add(new ValralioStream(reader));
							break;
						default:
							reader.Skip();
							break;
					}
				}

				reader.ReadEndElement();
			}
		}

		public ValralioPart(PlexMedia media)
		{
			this.Parent = media;
			this.Streams = new List<ValralioStream>();
		}

		public ValralioPart()
		{
		}

		#endregion

		#region Plex Attributes

		public int Id
		{
			get { return Get<int>("id"); }
		}

		public bool IsOptimizedForStreaming
		{
			get { return (Get("optimizedForStreaming") == "1"); }
		}

		/// <summary>
		/// The media kind comes from the owning item two levels up, so Parent and its Parent must
		/// both be non-null.
		/// </summary>
		public bool IsVideo
		{
			get { return Parent.Parent.IsVideoItem; }
		}

		public bool IsMusic
		{
			get { return Parent.Parent.IsMusicItem; }
		}

		public bool IsPhoto
		{
			get { return Parent.Parent.IsPhotoItem; }
		}

		public bool IsWebkit
		{
			get { return GetAbsolute("key").ToLower().StartsWith("plex://"); }
		}

		/// <summary>
		/// Tells whether accessible is present at all, which IsAccessible cannot show because it
		/// only compares the parsed value with zero.
		/// </summary>
		public bool IsAccessibilityKnown
		{
			get { return Has("accessible"); }
		}

		public bool IsAccessible
		{
			get { return (Get<int>("accessible") != 0); }
		}

		public TimeSpan Duration
		{
			get { return Get("duration").ToDuration(); }
		}

		/// <summary>
		/// A missing or empty key is returned unchanged; otherwise the key is joined to the owning
		/// item's container address.
		/// </summary>
		public string Address
		{
			get
			{
				string ret = Get("key");
				if (!String.IsNullOrEmpty(ret))
				{
					ret = PlexClient.CombinePaths(Parent.Parent.ContainerAddress, ret);
				}
				return ret;
			}
		}

		/// <summary>
		/// Finds this part by reference, not by equality, in the parent's Parts list. It returns -1
		/// when there is no parent or the part is not in the list.
		/// </summary>
		public int PartIndex
		{
			get
			{
				if (Parent == null)
				{
					return -1;
				}

				var videoParts = Parent.Parts;
				var count = videoParts.Count;
				for (var x = 0; x < count; x++)
				{
					if (ReferenceEquals(this, videoParts[x]))
					{
						return x;
					}
				}
				return -1;
			}
		}

		#endregion

		#region Computed Attributes

		/// <summary>
		/// Resolves Address to an absolute URL through the owning item; the Uri constructor throws
		/// if the result is null or relative.
		/// </summary>
		public Uri DirectPlayUrl
		{
			get {
				return new Uri(Parent.Parent.MakeAbsoluteUrl(Address));
			}
		}

		#endregion

		#region Methods

		public string GetFullPath(string name)
		{
			string value = Get(name);
			if (!String.IsNullOrEmpty(value))
			{
				value = Parent.Parent.MakeFullPath(value);
			}
			return value;
		}

		/// <summary>
		/// Only the first whitespace-separated token is tested as an absolute URI, so an absolute
		/// address followed by extra text is returned unchanged. Relative values are resolved
		/// against the owning item.
		/// </summary>
		public string GetAbsolute(string name)
		{
			string value = Get(name);
			if (!String.IsNullOrEmpty(value) && !Uri.IsWellFormedUriString(value.Split()[0], UriKind.Absolute))
			{
				// XBOX: It's VERY important that the protocol, host, and port NOT be translated to the 127.0.0.1 address
				// due to the Xbox JHTTP stack.  We MUST get the data stream from the server, or the Xbox will close the 
				// DirectShow stream!
				value = Parent.Parent.MakeAbsoluteUrl(value);
			}
			return value;
		}

		private string LocalizeUrl(string url)
		{
			var originalUri = new Uri(url);
			if (originalUri.Host == PlexClient.FromItem(Parent.Parent).Connection.Address.Host)
			{
				var builder = new UriBuilder(originalUri);
				builder.Host = "127.0.0.1";
				builder.Port = PlexClient.DefaultPort;
				url = builder.Uri.AbsoluteUri;
			}

			return url;
		}

		/// <summary>
		/// Get a URL for the source video.
		/// </summary>
		public string GetVideoTranscodeAddress(string session, TimeSpan offset, MediaSettings settings, bool useAbsolutePath, bool skipSubtitles)
		{
			// Compute full address
			PlexItem item = Parent.Parent;
			// The path sent is the item's key, not this part's key; when the media has more than
			// one part, the part is identified only by partIndex.
			var query = new QueryStringBuilder();
			var key = item.Get("key");
			query["path"] = useAbsolutePath ? item.MakeAbsoluteUrl(key) : item.MakeFullPath(key);
			query["session"] = session;

			query["directPlay"] = "0";
			query["directStream"] = settings.DirectStream ? "1" : "0";

			// Each optional setting is added only when it has a value.
			if (settings.VideoQuality != null)
			{
				query["videoQuality"] = settings.VideoQuality.Value.ToStringInvariant();
			}

			if (settings.MaxVideoBitrate != null)
			{
				query["maxVideoBitrate"] = settings.MaxVideoBitrate.Value.ToStringInvariant();
			}

			if (settings.SubtitleSize != null)
			{
				query["subtitleSize"] = settings.SubtitleSize.Value.ToStringInvariant();
			}

			if (settings.AudioBoost != null)
			{
				query["audioBoost"] = settings.AudioBoost.Value.ToStringInvariant();
			}

			if (Parent.Parts.Count > 1)
			{
				var currentPartIndex = Parent.Parts.IndexOf(this);
				if (currentPartIndex >= 0)
				{
					query["partIndex"] = currentPartIndex.ToStringInvariant();
				}
			}

			SetPlexHeadersForTranscode(query);

			// Select protocol
			query["protocol"] = "hls";
			query["fastSeek"] = "1";

			query["disableResolutionRotation"] = "1";

			if (skipSubtitles)
			{
				query["skipSubtitles"] = "1";
			}

			// Adds videoResolution as the last option before the query is turned into text.
			HackHlsResolutionFix(settings, query);

			var resourceAddress = query.ToString();
			var retVal = "/video/:/transcode/universal/start.m3u8" + resourceAddress;
			return retVal;
		}

		/// <summary>
		/// Sends the selected video stream's resolution, or the first video stream's if none is
		/// selected, capped at settings.VideoResolution, as videoResolution. Nothing is added when
		/// the part has no video stream.
		/// </summary>
		private void HackHlsResolutionFix(MediaSettings settings, QueryStringBuilder query)
		{
			ValralioStream video, audio, subtitle;
			GetSelectedStreams (out video, out audio, out subtitle);
			if (video != null)
			{
				var videoCurrent = video.GetResolution();
				if (videoCurrent > settings.VideoResolution)
				{
					videoCurrent = settings.VideoResolution;
				}
					
				query["videoResolution"] = videoCurrent.ToString();
			}
		}

		/// <summary>
		/// The old smooth and old segmented protocols have their own stop paths;
		/// SmoothStreaming_New and any other value use the universal path.
		/// </summary>
		public static string GetVideoStopTranscodeAddress(string session, PlexProtocol protocol)
		{
			var query = new QueryStringBuilder();
			query["session"] = session;

			switch (protocol)
			{
				case PlexProtocol.SmoothStreaming_Old:
					return "/video/:/transcode/smooth/stop" + query;
				case PlexProtocol.HttpLiveStreaming_Old:
					return "/video/:/transcode/segmented/stop" + query;

				case PlexProtocol.SmoothStreaming_New:
				default:
					return "/video/:/transcode/universal/stop" + query;
			}
		}

		/// <summary>
		/// Only the old segmented protocol has its own ping path; every other protocol value pings
		/// the universal path.
		/// </summary>
		public static string GetVideoPingTranscodeAddress(string session, PlexProtocol protocol)
		{
			var query = new QueryStringBuilder();
			query["session"] = session;

			switch (protocol)
			{
				case PlexProtocol.HttpLiveStreaming_Old:
					return "/video/:/transcode/segmented/ping" + query;

				default:
					return "/video/:/transcode/universal/ping" + query;
			}
		}

		/// <summary>
		/// Follows the video transcode builder, but musicBitrate is its only optional setting and
		/// it uses the music start path.
		/// </summary>
		public string GetMusicTranscodeAddress(string session, MediaSettings settings, bool useAbsolutePath)
		{
			// Compute full address
			PlexItem item = Parent.Parent;
			var query = new QueryStringBuilder();
			var key = item.Get("key");
			query["path"] = useAbsolutePath ? item.MakeAbsoluteUrl(key) : item.MakeFullPath(key);
			query["session"] = session;

			query["directPlay"] = "0";
			query["directStream"] = settings.DirectStream ? "1" : "0";

			if (settings.MusicBitrate != null)
			{
				query["musicBitrate"] = settings.MusicBitrate.Value.ToString(CultureInfo.InvariantCulture);
			}

			SetPlexHeadersForTranscode(query);

			// Select protocol
			query["protocol"] = "hls";
			query["fastSeek"] = "1";

			var resourceAddress = query.ToString();
			var retVal = "/music/:/transcode/universal/start.m3u8" + resourceAddress;
			return retVal;
		}

		/// <summary>
		/// Returns null when the part has no key. Otherwise the key is turned into a full path
		/// through the owning item and passed to PlexClient to build the photo transcode URI.
		/// </summary>
		public Uri GetPhotoTranscodeUri(MediaResolution resolution)
		{
			var plexClient = PlexClient.FromItem(Parent.Parent);

			// Compute full address
			var key = Get("key");
			if (String.IsNullOrEmpty(key))
			{
				return null;
			}
			var relativeUrl = Parent.Parent.MakeFullPath(key);

			return PlexClient.GetPhotoTranscodeUri(plexClient, resolution, relativeUrl, false);
		}

		/// <summary>
		/// Takes any string dictionary, which is how QueryStringBuilder instances are passed in.
		/// Each client header value is copied only when it is non-empty, and capabilities are added
		/// only when requested.
		/// </summary>
		public static void SetPlexHeadersForTranscode(Dictionary<string, string> query, bool capabilities = false)
		{
			// Required to enable DirectPlay for Xbox 360, WP7, Android, and iOS (Direct Stream works without it)
			if (capabilities)
			{
				query["X-Plex-Client-Capabilities"] = PlexDefaultHttpHeaders.XPlexClientCapabilities;
			}

			// This is required for Plex to remember the H264 Level limitations.
			if (!String.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexClientIdentifier))
			{
				query["X-Plex-Client-Identifier"] = PlexDefaultHttpHeaders.XPlexClientIdentifier;
			}
			if (!String.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexPlatform))
			{
				query["X-Plex-Platform"] = PlexDefaultHttpHeaders.XPlexPlatform;
			}
			if (!String.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexClientPlatform))
			{
				query["X-Plex-Client-Platform"] = PlexDefaultHttpHeaders.XPlexClientPlatform;
			}
			if (!String.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexPlatformVersion))
			{
				query["X-Plex-Platform-Version"] = PlexDefaultHttpHeaders.XPlexPlatformVersion;
			}
			if (!String.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexDevice))
			{
				query["X-Plex-Device"] = PlexDefaultHttpHeaders.XPlexDevice;
			}
			if (!String.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexDeviceName))
			{
				query["X-Plex-Device-Name"] = PlexDefaultHttpHeaders.XPlexDeviceName;
			}
			if (!String.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexProduct))
			{
				query["X-Plex-Product"] = PlexDefaultHttpHeaders.XPlexProduct;
			}
			if (!String.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexVersion))
			{
				query["X-Plex-Version"] = PlexDefaultHttpHeaders.XPlexVersion;
			}
		}

		/// <summary>
		/// Maps the chosen video resolution, capped at settings.VideoResolution, and the
		/// VideoQuality value to a numeric level. It returns 7 when there is no video stream or no
		/// resolution. Width picks the band and quality picks the level within it. Example: width
		/// 1920 with quality 60 fails the 24 and 49 checks and passes 74, giving 11; width 1280
		/// with quality 80 gives 8; width 200 with no quality gives 0.
		/// </summary>
		public int ToTraditionalVideoQuality (MediaSettings settings)
		{
			ValralioStream video, audio, subtitle;
			GetSelectedStreams (out video, out audio, out subtitle);
			if (video == null)
			{
				return 7; // Native
			}

			var videoCurrent = video.GetResolution();
			if (videoCurrent > settings.VideoResolution)
			{
				videoCurrent = settings.VideoResolution;
			}

			if (!videoCurrent.HasValue)
			{
				return 7; // Native
			}

			// A quality above 99 passes none of these checks and falls through to the 1280 band,
			// giving 8.
			if (videoCurrent.X >= 1920 && videoCurrent.X != null)
			{
				if (settings.VideoQuality == null)
					return 10;
				if (settings.VideoQuality.Value <= 24)
					return 9;
				if (settings.VideoQuality.Value <= 49)
					return 10;
				if (settings.VideoQuality.Value <= 74)
					return 11;
				if (settings.VideoQuality.Value <= 99)
					return 12;
			}
			if (videoCurrent.X >= 1280 && videoCurrent.X != null)
			{
				return (settings.VideoQuality == null || settings.VideoQuality.Value <= 49) ? 7 : 8;
			}
			if (videoCurrent.X >= 640 && videoCurrent.X != null)
			{
				return (settings.VideoQuality == null || settings.VideoQuality.Value <= 49) ? 5 : 6;
			}
			if (videoCurrent.X >= 480 && videoCurrent.X != null)
			{
				return 4;
			}
			if (videoCurrent.X >= 320 && videoCurrent.X != null)
			{
				return 3;
			}
			if (videoCurrent.X >= 240 && videoCurrent.X != null)
			{
				return 2;
			}

			return (settings.VideoQuality == null || settings.VideoQuality.Value <= 49) ? 0 : 1;
		}

		/// <summary>
		/// Makes one pass over Streams, keeping the latest selected stream of each type and the
		/// first video and audio streams. It stops early once all three selections are found. Video
		/// and audio fall back to the first stream of their type; subtitle stays null when none is
		/// selected.
		/// </summary>
		public void GetSelectedStreams(out ValralioStream video, out ValralioStream audio, out ValralioStream subtitle)
		{
			// There can only be one each selected per part.
			subtitle = null;
			audio = null; video = null;

			// Save a "default" video and audio
			ValralioStream defaultVideo = null, defaultAudio = null;

			foreach (var stream in Streams)
			{
				switch (stream.Type)
				{
					case PlexStreamType.Video:
						if (defaultVideo == null)
							defaultVideo = stream;
						if (stream.IsSelected)
							video = stream;
						break;
					case PlexStreamType.Audio:
						if (defaultAudio == null)
							defaultAudio = stream;
						if (stream.IsSelected)
							audio = stream;
						break;
					case PlexStreamType.Subtitle:
						if (stream.IsSelected)
							subtitle = stream;
						break;
				}

				if (video != null && audio != null && subtitle != null)
					break;
			}

			// Apply defaults
			if (video == null)
				video = defaultVideo;
			if (audio == null)
				audio = defaultAudio;
		}

		/// <summary>
		/// Any type other than video, audio or subtitle returns null; video and audio include the
		/// first-stream fallback.
		/// </summary>
		public ValralioStream GetSelectedStream(PlexStreamType type)
		{
			ValralioStream video, audio, subtitle;
			GetSelectedStreams(out video, out audio, out subtitle);
			switch (type)
			{
				case PlexStreamType.Video:
					return video;
				case PlexStreamType.Audio:
					return audio;
				case PlexStreamType.Subtitle:
					return subtitle;
			}

			return null;
		}

		public int GetStreamCount(PlexStreamType type)
		{
			var count = 0;
			foreach (var stream in Streams)
			{
				if (stream.Type == type)
				{
					count++;
				}
			}

			return count;
		}

		/// <summary>
		/// Returns a default MediaResolution when the part has no video stream; otherwise builds
		/// one from the chosen stream.
		/// </summary>
		public MediaResolution GetResolution()
		{
			var stream = GetSelectedStream(PlexStreamType.Video);
			if (stream == null)
			{
				return new MediaResolution();
			}

			return MediaResolution.FromWidthAndHeight(stream);
		}

		#endregion

		#region Serialization

		/// <summary>
		/// Writes the base attributes first and then the stream list; Read must consume them in the
		/// same order.
		/// </summary>
		public override void Write(BinaryWriter writer)
		{
			// NOTE: DO NOT STORE A REFERENCE TO THE PARENT MediaItem, YOU'LL CREATE A MEMORY LEAK!
			base.Write(writer);
			writer.WriteList(Streams);
		}

		public override void Read(BinaryReader reader)
		{
			// NOTE: parent is not serialized; it is assigned by the static Read below.
			base.Read(reader);
			Streams = reader.ReadList<ValralioStream>();
		}

		internal static ValralioPart Read(BinaryReader reader, PlexMedia parent)
		{
			// Parent is assigned before Read, so the restored part is already linked to its media.
			var ret = new ValralioPart { Parent = parent };
			ret.Read(reader);
			return ret;
		}

		#endregion
	}

	/// <summary>
	/// Joins appended values with plus signs and adds no leading separator to an empty builder; for
	/// example, appending a and then b gives a+b.
	/// </summary>
	public class ProfileDirectiveBuilder
	{
		private readonly System.Text.StringBuilder _builder = new System.Text.StringBuilder();

		public void Append(string param)
		{
			// Add a separator as needed
			if (this._builder.Length > 0)
			{
				this._builder.Append("+");
			}

			// Append the new value
			this._builder.Append(param);
		}

		public int Length
		{
			get { return this._builder.Length; }
		}

		public override string ToString()
		{
			return this._builder.ToString();
		}
	}
}
