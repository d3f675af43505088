// Stand-in for the media server: every answer computed from the library, play queues, playlists, transcode sessions and remote-control queue held in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace StubServer
{
	/// <summary>
	/// Answers the media server's requests in the XML the client parses.
	/// </summary>
	public class MediaServer
	{
		const string FlagsPrefix = "/system/bundle/media/flags/";
		static readonly TimeSpan PollHold = TimeSpan.FromSeconds(60);

		readonly MediaLibrary _library;
		readonly Func<string, bool> _isValidToken;
		readonly Dictionary<int, PlayQueue> _queues = new Dictionary<int, PlayQueue>();
		readonly Dictionary<int, Playlist> _playlists = new Dictionary<int, Playlist>();
		readonly HashSet<string> _sessions = new HashSet<string>();
		readonly List<XElement> _commands = new List<XElement>();
		readonly List<string> _responses = new List<string>();
		readonly List<string> _timelines = new List<string>();
		readonly List<string> _requests = new List<string>();
		/// <summary>
		/// The fixed seed makes shuffled play queues come out in the same order on every run, where
		/// a real server shuffles differently each time.
		/// </summary>
		readonly Random _random = new Random(7);
		int _nextQueueId = 1, _nextQueueItemId = 1, _nextPlaylistId = 100, _nextCommandId = 1;
		bool _stopped;
		readonly Dictionary<string, int> _polls = new Dictionary<string, int>();
		int _lastPoll;

		class PlayQueue
		{
			public int Id, Version = 1, SelectedItemId, LastAddedItemId;
			public string Type, SourceUri;
			public bool Shuffled;
			public List<KeyValuePair<int, XElement>> Items = new List<KeyValuePair<int, XElement>>();
			public List<KeyValuePair<int, XElement>> Unshuffled;
		}

		class Playlist
		{
			public int Id;
			public string Title, Type;
			public List<XElement> Items;
		}

		/// <summary>
		/// The stored elements a path lists, and the container attributes that go with them.
		/// </summary>
		class Listing
		{
			public List<XElement> Items;
			public List<XAttribute> Attributes = new List<XAttribute>();
			public bool Rendered, Extras;
		}

		public MediaServer(MediaLibrary library, Func<string, bool> isValidToken)
		{
			_library = library;
			_isValidToken = isValidToken;
		}

		public string MachineIdentifier { get { return _library.MachineIdentifier; } }

		public string FriendlyName { get { return (string)_library.Root.Attribute("friendlyName"); } }

		public string Version { get { return (string)_library.Root.Attribute("version"); } }

		/// <summary>
		/// The item with that rating key as the server lists it now (watched state and view offset
		/// included); null when the library has no such item.
		/// </summary>
		public XElement RenderItem(string ratingKey)
		{
			lock (_library)
			{
				var item = _library.Find(ratingKey);
				return item == null ? null : MediaLibrary.Render(item);
			}
		}

		public Response Handle(Request r)
		{
			string path = r.Path.Length > 1 ? r.Path.TrimEnd('/') : r.Path;
			lock (_requests)
			{
				_requests.Add(r.Method + " " + path + "?" + string.Join("&", r.Query.Where(p => !p.Key.StartsWith("X-", StringComparison.OrdinalIgnoreCase)).Select(p => p.Key + "=" + p.Value)));
			}
			if (!path.Contains("/transcode/universal/session/") && !_isValidToken(r.Token))
			{
				return Response.Text("<html><head><title>Unauthorized</title></head><body><h1>401 Unauthorized</h1></body></html>", "text/html", 401);
			}
			if (path.StartsWith("/player/"))
			{
				return Remote(r, path);
			}
			lock (_library)
			{
				return Route(r, path) ?? Response.Empty(404);
			}
		}

		Response Route(Request r, string path)
		{
			Match m;
			if (path == "/")
			{
				return Response.Xml(Identity());
			}
			if (path == "/library/sections")
			{
				var sections = _library.Sections.Select(MediaLibrary.RenderSection).ToList();
				return Response.Xml(Container(sections, r, new XAttribute("title1", "Libraries"), new XAttribute("identifier", MediaLibrary.LibraryIdentifier)));
			}
			if ((m = Regex.Match(path, "^/library/sections/(\\w+)(?:/(.+))?$")).Success && _library.Section(m.Groups[1].Value) != null)
			{
				return SectionRequest(r, _library.Section(m.Groups[1].Value), m.Groups[2].Value);
			}
			if (path.StartsWith(FlagsPrefix) || Regex.IsMatch(path, "^/library/metadata/\\w+/(thumb|art|banner)") || path.EndsWith("/composite") || Regex.IsMatch(path, "/(thumb|art)(/\\d+)?$"))
			{
				// Every artwork, thumbnail, media flag and composite path gets a generated 64×64
				// PNG of one colour taken from the path's hash in this stub, where a real media
				// server sends the stored or generated image for that item.
				return Response.Bytes(Png(64, 64, path.GetHashCode()), "image/png");
			}
			if (path == "/photo/:/transcode")
			{
				int width, height;
				int.TryParse(r["width"], out width);
				int.TryParse(r["height"], out height);
				// The photo transcoder here never reads the image named by url; it returns a flat
				// PNG of the requested size (clamped to 1..2048), unlike a real server, which
				// returns a scaled copy of the source picture.
				return Response.Bytes(Png(Math.Max(1, Math.Min(width, 2048)), Math.Max(1, Math.Min(height, 2048)), (r["url"] ?? "").GetHashCode()), "image/png");
			}
			if ((m = Regex.Match(path, "^/library/metadata/(\\w+)/theme")).Success)
			{
				// A theme request gets 1024 bytes that hold only a short header, not the item's
				// theme audio.
				return Response.Bytes(FakeMedia("mp3"), "audio/mpeg");
			}
			if ((m = Regex.Match(path, "^/library/metadata/(\\w+)$")).Success && r.Method == "DELETE")
			{
				var item = _library.Find(m.Groups[1].Value);
				if (item == null)
				{
					return Response.Empty(404);
				}
				// Deleting only detaches the element from the in-memory library; no media file is
				// removed, unlike a real server that allows media deletion.
				item.Remove();
				return Response.Empty(200);
			}
			if ((m = Regex.Match(path, "^/library/parts/(\\d+)(/.*)?$")).Success)
			{
				return PartRequest(r, m.Groups[1].Value, m.Groups[2].Success && m.Groups[2].Length > 0);
			}
			if ((m = Regex.Match(path, "^/library/streams/(\\d+)$")).Success)
			{
				// Every stream id gets the same fixed two-cue subtitle text in this stub, where a
				// real server sends that stream's own subtitle file.
				return Response.Text("1\n00:00:01,000 --> 00:00:04,000\nStand-in subtitle, line one.\n\n2\n00:00:05,000 --> 00:00:08,000\nStand-in subtitle, line two.\n", "text/srt;charset=utf-8");
			}
			if (path == "/hubs" || (m = Regex.Match(path, "^/hubs/sections/(\\w+)$")).Success || (m = Regex.Match(path, "^/hubs/metadata/(\\w+)/related$")).Success)
			{
				return HubsRequest(r, path);
			}
			if (path == "/channels/all")
			{
				var channels = _library.Channels.Select(c => new XElement("Directory", new XAttribute("type", "channel"), c.Attributes(),
					new XAttribute("thumb", c.Attribute("key").Value + "/thumb"))).ToList();
				return Response.Xml(Container(channels, r, new XAttribute("title1", "Channels"), new XAttribute("identifier", "com.plexapp.system")));
			}
			if (path == "/playlists" && r.Method == "POST")
			{
				return CreatePlaylist(r);
			}
			if ((m = Regex.Match(path, "^/playlists/(\\d+)$")).Success && _playlists.ContainsKey(int.Parse(m.Groups[1].Value)))
			{
				var playlist = _playlists[int.Parse(m.Groups[1].Value)];
				if (r.Method == "DELETE")
				{
					_playlists.Remove(playlist.Id);
					return Response.Empty(200);
				}
				return Response.Xml(Container(new List<XElement> { RenderPlaylist(playlist) }, r));
			}
			if (path.StartsWith("/playQueues"))
			{
				return PlayQueueRequest(r, path);
			}
			if (path == "/:/scrobble" || path == "/:/unscrobble" || path == "/:/rate" || path == "/:/timeline" || path == "/:/progress")
			{
				return WatchStateRequest(r, path);
			}
			if ((m = Regex.Match(path, "^/(video|music)/:/transcode/universal/(start\\.m3u8|ping|stop|session/(\\w+)/base/(index\\.m3u8|\\d+\\.ts))$")).Success)
			{
				return TranscodeRequest(r, m);
			}
			if (Regex.IsMatch(path, "^/video/:/transcode/(segmented|smooth)/(ping|stop)$"))
			{
				return Response.Empty(200);
			}
			if (path == "/log" || path == "/log/networked")
			{
				// Client log requests are only printed to the console and not stored.
				Console.WriteLine("client log" + (path == "/log" ? " (level " + r["level"] + "): " + r["message"] : ": networked logging for " + r["minutes"] + " minutes"));
				return Response.Empty(200);
			}
			var listing = Items(path, r.Query);
			if (listing == null)
			{
				return null;
			}
			var rendered = listing.Rendered ? listing.Items : listing.Items.Select(i => MediaLibrary.Render(i, listing.Extras)).ToList();
			if (r["includeRelated"] == "1")
			{
				foreach (var item in rendered.Where(i => i.Name == "Track" || (string)i.Attribute("type") == "album"))
				{
					AddMix(item);
				}
			}
			return Response.Xml(Container(rendered, r, listing.Attributes.ToArray()));
		}

		XElement Identity()
		{
			return new XElement("MediaContainer",
				new XAttribute("size", 3),
				new XAttribute("allowMediaDeletion", "1"),
				new XAttribute("friendlyName", FriendlyName),
				new XAttribute("machineIdentifier", MachineIdentifier),
				new XAttribute("multiuser", "1"),
				new XAttribute("platform", (string)_library.Root.Attribute("platform")),
				new XAttribute("platformVersion", (string)_library.Root.Attribute("platformVersion")),
				new XAttribute("transcoderActiveVideoSessions", _sessions.Count),
				new XAttribute("transcoderAudio", "1"),
				new XAttribute("transcoderVideo", "1"),
				new XAttribute("transcoderVideoBitrates", "64,96,208,320,720,1500,2000,3000,4000,8000,10000,12000,20000"),
				new XAttribute("transcoderVideoQualities", "0,16,26,30,36,42,46,50,56,66,76,86,90"),
				new XAttribute("transcoderVideoResolutions", "128,128,160,240,320,480,768,720,720,1080,1080,1080,1080"),
				new XAttribute("version", Version),
				new XElement("Directory", new XAttribute("count", 1), new XAttribute("key", "channels"), new XAttribute("title", "channels")),
				new XElement("Directory", new XAttribute("count", 1), new XAttribute("key", "library"), new XAttribute("title", "library")),
				new XElement("Directory", new XAttribute("count", 1), new XAttribute("key", "playlists"), new XAttribute("title", "playlists")));
		}

		/// <summary>
		/// MediaContainer around a page of children: X-…-Container-Start/Size from query or headers.
		/// </summary>
		internal static XElement Container(List<XElement> children, Request r, params XAttribute[] attributes)
		{
			int start = Math.Max(0, r.Paging("Start") ?? 0);
			int? size = r.Paging("Size");
			var page = children.Skip(start).Take(size ?? int.MaxValue).ToList();
			var container = new XElement("MediaContainer", new XAttribute("size", page.Count));
			foreach (var attribute in attributes)
			{
				container.SetAttributeValue(attribute.Name, attribute.Value);
			}
			if (size.HasValue || start > 0)
			{
				container.SetAttributeValue("offset", start);
				container.SetAttributeValue("totalSize", children.Count);
			}
			container.Add(page);
			return container;
		}

		static XAttribute[] LibraryAttributes(XElement section, string title2)
		{
			var attributes = new List<XAttribute>
			{
				new XAttribute("identifier", MediaLibrary.LibraryIdentifier),
				new XAttribute("mediaTagPrefix", FlagsPrefix),
				new XAttribute("mediaTagVersion", "1500000000"),
				new XAttribute("allowSync", "0")
			};
			if (section != null)
			{
				attributes.Add(new XAttribute("librarySectionID", section.Attribute("key").Value));
				attributes.Add(new XAttribute("librarySectionTitle", section.Attribute("title").Value));
				attributes.Add(new XAttribute("librarySectionUUID", section.Attribute("uuid").Value));
				attributes.Add(new XAttribute("title1", section.Attribute("title").Value));
				attributes.Add(new XAttribute("art", "/library/sections/" + section.Attribute("key").Value + "/art"));
			}
			if (title2 != null)
			{
				attributes.Add(new XAttribute("title2", title2));
			}
			return attributes.ToArray();
		}

		#region Library listings

		/// <summary>
		/// The listings that play queues can also be built from; null for a path that lists nothing.
		/// </summary>
		Listing Items(string path, IDictionary<string, string> query)
		{
			Match m;
			string sort = query.ContainsKey("sort") ? query["sort"] : null;
			var filters = query.Where(p => p.Key != "sort" && !p.Key.StartsWith("X-", StringComparison.OrdinalIgnoreCase) && p.Key != "includeAll" && p.Key != "agent"
				&& p.Key != "includeRelated" && p.Key != "includeExtras" && p.Key != "checkFiles").ToDictionary(p => p.Key, p => p.Value);
			if ((m = Regex.Match(path, "^/library/sections/(\\w+)/all$")).Success && _library.Section(m.Groups[1].Value) != null)
			{
				var section = _library.Section(m.Groups[1].Value);
				var items = filters.ContainsKey("type") ? _library.AllItems(section) : MediaLibrary.Children(section);
				var listing = MediaLibrary.Sort(MediaLibrary.Filter(items, filters), sort ?? "titleSort").ToList();
				return new Listing { Items = listing, Attributes = LibraryAttributes(section, "All").ToList() };
			}
			if (path == "/library/all")
			{
				var listing = MediaLibrary.Sort(MediaLibrary.Filter(_library.AllItems(), filters), sort ?? "titleSort").ToList();
				return new Listing { Items = listing, Attributes = LibraryAttributes(null, null).ToList() };
			}
			if (path == "/library/onDeck" || path == "/hubs/home/onDeck")
			{
				return new Listing { Items = OnDeck(null), Attributes = LibraryAttributes(null, "On Deck").ToList() };
			}
			if (path == "/hubs/home/continueWatching")
			{
				return new Listing { Items = InProgress(null), Attributes = LibraryAttributes(null, "Continue Watching").ToList() };
			}
			if (path == "/library/recentlyAdded" || path == "/hubs/home/recentlyAdded")
			{
				var items = MediaLibrary.Filter(_library.AllItems(), filters);
				return new Listing { Items = MediaLibrary.Sort(items, "addedAt:desc").ToList(), Attributes = LibraryAttributes(null, "Recently Added").ToList() };
			}
			if ((m = Regex.Match(path, "^/hubs/sections/(\\w+)/(recentlyAdded|inProgress)$")).Success && _library.Section(m.Groups[1].Value) != null)
			{
				var section = _library.Section(m.Groups[1].Value);
				var items = m.Groups[2].Value == "inProgress" ? InProgress(section) : RecentlyAdded(section);
				return new Listing { Items = items, Attributes = LibraryAttributes(section, null).ToList() };
			}
			if ((m = Regex.Match(path, "^/hubs/metadata/(\\w+)/similar$")).Success && _library.Find(m.Groups[1].Value) != null)
			{
				return new Listing { Items = Similar(_library.Find(m.Groups[1].Value)), Attributes = LibraryAttributes(null, null).ToList() };
			}
			// A list page asks for an item's children at the children address plus "/all".
			if ((m = Regex.Match(path, "^/library/metadata/(\\w+)(/children|/allLeaves)?(?:/all)?$")).Success && _library.Find(m.Groups[1].Value) != null)
			{
				var item = _library.Find(m.Groups[1].Value);
				var section = MediaLibrary.SectionOf(item);
				string kind = m.Groups[2].Value;
				var items = kind == "" ? new List<XElement> { item } : kind == "/children" ? MediaLibrary.Children(item).ToList() : MediaLibrary.Leaves(item).ToList();
				var attributes = LibraryAttributes(section, kind == "" ? null : (string)item.Attribute("title")).ToList();
				if (kind != "")
				{
					attributes.Add(new XAttribute("key", item.Attribute("ratingKey").Value));
					if (item.Attribute("index") != null)
					{
						attributes.Add(new XAttribute("parentIndex", item.Attribute("index").Value));
					}
					attributes.Add(new XAttribute("parentTitle", (string)item.Attribute("title")));
					attributes.Add(new XAttribute("thumb", (string)item.Attribute("thumb")));
					attributes.Add(new XAttribute("viewGroup", kind == "/children" && items.Count > 0 ? (string)items[0].Attribute("type") : "item"));
				}
				if (item.Attribute("grandparentTitle") == null && item.Attribute("parentTitle") != null && kind != "")
				{
					attributes.Add(new XAttribute("grandparentTitle", (string)item.Attribute("parentTitle")));
				}
				return new Listing { Items = items, Attributes = attributes, Extras = query.ContainsKey("includeExtras") };
			}
			if (path == "/search")
			{
				return Search(query);
			}
			if (path == "/playlists/all")
			{
				var playlists = _playlists.Values.Where(p => !filters.ContainsKey("playlistType") || p.Type == filters["playlistType"]).Select(RenderPlaylist).ToList();
				return new Listing { Items = playlists, Rendered = true, Attributes = { new XAttribute("title1", "Playlists") } };
			}
			if ((m = Regex.Match(path, "^/playlists/(\\d+)/items$")).Success && _playlists.ContainsKey(int.Parse(m.Groups[1].Value)))
			{
				var playlist = _playlists[int.Parse(m.Groups[1].Value)];
				var items = playlist.Items.Where(i => i.Document != null).Select((i, index) => { var x = MediaLibrary.Render(i); x.SetAttributeValue("playlistItemID", index + 1); return x; }).ToList();
				var attributes = LibraryAttributes(null, null).ToList();
				attributes.Add(new XAttribute("title", playlist.Title));
				attributes.Add(new XAttribute("playlistType", playlist.Type));
				attributes.Add(new XAttribute("ratingKey", playlist.Id));
				return new Listing { Items = items, Rendered = true, Attributes = attributes };
			}
			foreach (var channel in _library.Channels)
			{
				string channelKey = channel.Attribute("key").Value;
				if (path == channelKey || path.StartsWith(channelKey + "/"))
				{
					// Below the channel: a clip is listed alone, a directory (e.g. a paging one) by its children.
					var items = path == channelKey ? MediaLibrary.Children(channel).ToList() : channel.Descendants().Where(i => MediaLibrary.IsItem(i) && (string)i.Attribute("key") == path)
						.SelectMany(i => MediaLibrary.IsLeaf(i) ? new[] { i } : MediaLibrary.Children(i)).ToList();
					if (path != channelKey && items.Count == 0)
					{
						return null;
					}
					var listing = new Listing
					{
						Items = items,
						Attributes = { new XAttribute("identifier", channel.Attribute("identifier").Value), new XAttribute("title1", channel.Attribute("title").Value), new XAttribute("art", channelKey + "/art") }
					};
					// A channel that cannot list its content answers with a header and a message.
					listing.Attributes.AddRange(channel.Attributes().Where(a => a.Name == "header" || a.Name == "message"));
					return listing;
				}
			}
			return null;
		}

		Response SectionRequest(Request r, XElement section, string rest)
		{
			string key = section.Attribute("key").Value;
			string type = section.Attribute("type").Value;
			var attributes = LibraryAttributes(section, null);
			if (rest == "")
			{
				var directories = new[] { "all|All " + section.Attribute("title").Value, "recentlyAdded|Recently Added", "firstCharacter|By Starting Letter", "genre|By Genre", "search?type=" + TypeOf(type) + "|Search..." }
					.Select(d => new XElement("Directory", new XAttribute("key", d.Split('|')[0]), new XAttribute("title", d.Split('|')[1]))).ToList();
				return Response.Xml(Container(directories, r, attributes));
			}
			if (rest == "sorts")
			{
				var sorts = new[] { "titleSort|Title|asc", "addedAt|Date Added|desc", "originallyAvailableAt|Release Date|desc", "rating|Rating|desc" }
					.Select(s => new XElement("Directory", new XAttribute("key", s.Split('|')[0]), new XAttribute("title", s.Split('|')[1]), new XAttribute("defaultDirection", s.Split('|')[2]),
						s.StartsWith("titleSort") ? new XAttribute("default", "asc") : null, new XAttribute("descKey", s.Split('|')[0] + ":desc"))).ToList();
				return Response.Xml(Container(sorts, r, attributes));
			}
			if (rest == "filters")
			{
				var filters = new[] { "genre|Genre|string", "year|Year|integer", "contentRating|Content Rating|string", type == "show" ? "unwatchedLeaves|Unwatched|boolean" : "unwatched|Unwatched|boolean" }
					.Select(f => new XElement("Directory", new XAttribute("filter", f.Split('|')[0]), new XAttribute("filterType", f.Split('|')[2]),
						new XAttribute("key", "/library/sections/" + key + "/" + f.Split('|')[0]), new XAttribute("title", f.Split('|')[1]), new XAttribute("type", "filter"))).ToList();
				return Response.Xml(Container(filters, r, attributes));
			}
			if (rest == "firstCharacter")
			{
				var items = r["type"] != null ? MediaLibrary.Filter(_library.AllItems(section), r.Query) : MediaLibrary.Children(section);
				var letters = MediaLibrary.Sort(items, "titleSort").GroupBy(i => FirstCharacter(i))
					.Select(g => new XElement("Directory", new XAttribute("key", g.Key), new XAttribute("title", g.Key), new XAttribute("size", g.Count()))).ToList();
				return Response.Xml(Container(letters, r, attributes));
			}
			if (rest.StartsWith("firstCharacter/"))
			{
				string letter = rest.Substring("firstCharacter/".Length);
				var items = MediaLibrary.Sort(MediaLibrary.Children(section).Where(i => FirstCharacter(i) == letter), "titleSort").Select(i => MediaLibrary.Render(i)).ToList();
				return Response.Xml(Container(items, r, attributes));
			}
			if (rest == "genre" || rest == "year" || rest == "contentRating")
			{
				var all = MediaLibrary.Children(section).ToList();
				var values = rest == "genre"
					? all.SelectMany(i => i.Elements("Genre")).GroupBy(g => (string)g.Attribute("id")).Select(g => new { Key = g.Key, Title = (string)g.First().Attribute("tag") })
					: all.Where(i => i.Attribute(rest) != null).GroupBy(i => (string)i.Attribute(rest)).Select(g => new { Key = g.Key, Title = g.Key });
				var directories = values.OrderBy(v => v.Title).Select(v => new XElement("Directory", new XAttribute("fastKey", "/library/sections/" + key + "/all?" + rest + "=" + v.Key),
					new XAttribute("key", v.Key), new XAttribute("title", v.Title))).ToList();
				return Response.Xml(Container(directories, r, attributes));
			}
			if (rest == "thumb" || rest == "art")
			{
				return Response.Bytes(Png(64, 64, key.GetHashCode()), "image/png");
			}
			if (rest == "recentlyAdded")
			{
				return Response.Xml(Container(RecentlyAdded(section).Select(i => MediaLibrary.Render(i)).ToList(), r, attributes));
			}
			var listing = Items("/library/sections/" + key + "/" + rest, r.Query);
			return listing == null ? null : Response.Xml(Container(listing.Items.Select(i => MediaLibrary.Render(i)).ToList(), r, listing.Attributes.ToArray()));
		}

		static int TypeOf(string sectionType)
		{
			return sectionType == "movie" ? 1 : sectionType == "show" ? 2 : sectionType == "artist" ? 8 : 14;
		}

		static string FirstCharacter(XElement item)
		{
			string title = (string)item.Attribute("titleSort") ?? (string)item.Attribute("title") ?? "#";
			char first = char.ToUpperInvariant(title.FirstOrDefault());
			return char.IsLetter(first) ? first.ToString() : "#";
		}

		static int ViewOffset(XElement item)
		{
			return (int?)item.Attribute("viewOffset") ?? 0;
		}

		List<XElement> InProgress(XElement section)
		{
			return MediaLibrary.Sort(_library.AllItems(section).Where(i => MediaLibrary.IsLeaf(i) && ViewOffset(i) > 0 && i.Name == "Video"), "lastViewedAt:desc").ToList();
		}

		/// <summary>
		/// Videos in progress, then for each show watched in part its first unwatched episode.
		/// </summary>
		List<XElement> OnDeck(XElement section)
		{
			var result = InProgress(section);
			foreach (var show in _library.AllItems(section).Where(i => (string)i.Attribute("type") == "show"))
			{
				var leaves = MediaLibrary.Leaves(show).ToList();
				var next = leaves.FirstOrDefault(l => !MediaLibrary.IsWatched(l));
				if (next != null && leaves.Any(MediaLibrary.IsWatched) && !result.Contains(next))
				{
					result.Add(next);
				}
			}
			return result;
		}

		List<XElement> RecentlyAdded(XElement section)
		{
			var types = new[] { 1, 4, 9, 13 };
			return MediaLibrary.Sort(_library.AllItems(section).Where(i => types.Contains(MediaLibrary.TypeNumber(i))), "addedAt:desc").ToList();
		}

		/// <summary>
		/// Items of the same kind in the same section sharing a genre.
		/// </summary>
		List<XElement> Similar(XElement item)
		{
			var genres = item.Elements("Genre").Select(g => (string)g.Attribute("id")).ToList();
			return _library.AllItems(MediaLibrary.SectionOf(item))
				.Where(i => i != item && MediaLibrary.TypeNumber(i) == MediaLibrary.TypeNumber(item) && i.Elements("Genre").Any(g => genres.Contains((string)g.Attribute("id")))).ToList();
		}

		Listing Search(IDictionary<string, string> query)
		{
			string text = query.ContainsKey("query") ? query["query"] : "";
			var matches = _library.AllItems().Where(i => ((string)i.Attribute("title") ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
			var attributes = LibraryAttributes(null, "Search for '" + text + "'").ToList();
			if (query.ContainsKey("type"))
			{
				var type = int.Parse(query["type"]);
				return new Listing { Items = matches.Where(i => MediaLibrary.TypeNumber(i) == type).ToList(), Attributes = attributes };
			}
			var items = matches.Where(i => new[] { 1, 2, 4, 8, 9 }.Contains(MediaLibrary.TypeNumber(i))).Select(i => MediaLibrary.Render(i)).ToList();
			if (matches.Any(i => MediaLibrary.TypeNumber(i) == 10))
			{
				items.Add(new XElement("Directory", new XAttribute("key", "/search?type=10"), new XAttribute("title", "Tracks")));
			}
			return new Listing { Items = items, Rendered = true, Attributes = attributes };
		}

		/// <summary>
		/// A mix of the artist's tracks, as the related directory of a track or album.
		/// </summary>
		void AddMix(XElement rendered)
		{
			var artist = _library.Find((string)rendered.Attribute(rendered.Name == "Track" ? "grandparentRatingKey" : "parentRatingKey"));
			if (artist != null)
			{
				rendered.Add(new XElement("Related", new XElement("Directory", new XAttribute("type", "mix"), new XAttribute("key", "/library/metadata/" + artist.Attribute("ratingKey").Value + "/allLeaves"),
					new XAttribute("title", "Mix for " + artist.Attribute("title").Value))));
			}
		}

		#endregion

		#region Hubs

		Response HubsRequest(Request r, string path)
		{
			var hubs = new List<XElement>();
			Match m;
			if (path == "/hubs")
			{
				hubs.Add(Hub("home.continue", "Continue Watching", "mixed", "/hubs/home/continueWatching", InProgress(null)));
				hubs.Add(Hub("home.ondeck", "On Deck", "mixed", "/hubs/home/onDeck", OnDeck(null)));
				if (r["onlyTransient"] != "1")
				{
					foreach (var section in _library.Sections)
					{
						string type = section.Attribute("type").Value;
						string kind = type == "movie" ? "movies" : type == "show" ? "television" : type == "artist" ? "music" : "photos";
						string hubType = type == "show" ? "episode" : type == "artist" ? "album" : type;
						hubs.Add(Hub("home." + kind + ".recent", "Recently Added " + section.Attribute("title").Value, hubType,
							"/hubs/sections/" + section.Attribute("key").Value + "/recentlyAdded", RecentlyAdded(section)));
					}
				}
			}
			else if ((m = Regex.Match(path, "^/hubs/sections/(\\w+)$")).Success)
			{
				var section = _library.Section(m.Groups[1].Value);
				if (section == null)
				{
					return null;
				}
				string type = section.Attribute("type").Value;
				string hubType = type == "show" ? "episode" : type == "artist" ? "album" : type;
				string key = "/hubs/sections/" + section.Attribute("key").Value;
				if (type == "movie" || type == "show")
				{
					hubs.Add(Hub(type + ".inprogress", "In Progress", hubType, key + "/inProgress", InProgress(section)));
				}
				hubs.Add(Hub(type + ".recentlyadded", "Recently Added", hubType, key + "/recentlyAdded", RecentlyAdded(section)));
			}
			else
			{
				var item = _library.Find(Regex.Match(path, "^/hubs/metadata/(\\w+)/related$").Groups[1].Value);
				if (item == null)
				{
					return null;
				}
				hubs.Add(Hub((string)item.Attribute("type") + ".similar", "Similar", (string)item.Attribute("type"), "/hubs/metadata/" + item.Attribute("ratingKey").Value + "/similar", Similar(item)));
			}
			return Response.Xml(Container(hubs, r, new XAttribute("identifier", MediaLibrary.LibraryIdentifier)));
		}

		/// <summary>
		/// How many items a hub carries before it is trimmed and marked as having more.
		/// </summary>
		public int HubSize { get; set; } = 10;

		XElement Hub(string identifier, string title, string type, string key, List<XElement> items)
		{
			int count = HubSize;
			return new XElement("Hub",
				new XAttribute("hubIdentifier", identifier),
				new XAttribute("key", key),
				new XAttribute("title", title),
				new XAttribute("type", type),
				new XAttribute("size", Math.Min(count, items.Count)),
				new XAttribute("more", items.Count > count ? "1" : "0"),
				items.Take(count).Select(i => MediaLibrary.Render(i)));
		}

		#endregion

		#region Parts

		Response PartRequest(Request r, string id, bool isFile)
		{
			var part = _library.Root.Descendants("Part").FirstOrDefault(p => (string)p.Attribute("id") == id);
			if (part == null)
			{
				return null;
			}
			if (r.Method == "PUT")
			{
				SelectStream(part, "2", r["audioStreamID"]);
				SelectStream(part, "3", r["subtitleStreamID"]);
				return Response.Empty(200);
			}
			if (!isFile)
			{
				return null;
			}
			string container = (string)part.Attribute("container");
			// A part file request gets 1024 placeholder bytes instead of the file's content, and a
			// jpeg part comes back as a PNG.
			return container == "jpeg" ? Response.Bytes(Png(64, 48, id.GetHashCode()), "image/png") : Response.Bytes(FakeMedia(container), container == "mp3" ? "audio/mpeg" : "video/" + container);
		}

		static void SelectStream(XElement part, string streamType, string id)
		{
			if (id == null)
			{
				return;
			}
			foreach (var stream in part.Elements("Stream").Where(s => (string)s.Attribute("streamType") == streamType))
			{
				stream.SetAttributeValue("selected", (string)stream.Attribute("id") == id ? "1" : null);
			}
		}

		/// <summary>
		/// A few bytes that start the way such a file starts.
		/// </summary>
		static byte[] FakeMedia(string container)
		{
			var header = container == "mp3" ? new byte[] { 0x49, 0x44, 0x33, 3, 0, 0, 0, 0, 0, 0 }
				: container == "ts" ? new byte[] { 0x47, 0x1F, 0xFF, 0x10 }
				: new byte[] { 0, 0, 0, 0x18, 0x66, 0x74, 0x79, 0x70, 0x69, 0x73, 0x6F, 0x6D };
			var bytes = new byte[1024];
			header.CopyTo(bytes, 0);
			return bytes;
		}

		#endregion

		#region Watch state

		Response WatchStateRequest(Request r, string path)
		{
			string key = r["ratingKey"] ?? r["key"];
			var item = key == null ? null : _library.Find(Regex.Match(key, "(\\w+)$").Groups[1].Value);
			if (item == null)
			{
				return Response.Empty(path == "/:/timeline" ? 200 : 404);
			}
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			switch (path)
			{
				case "/:/scrobble":
					MediaLibrary.SetWatched(item, true, now);
					break;
				case "/:/unscrobble":
					MediaLibrary.SetWatched(item, false, now);
					break;
				case "/:/rate":
					item.SetAttributeValue("userRating", r["rating"]);
					break;
				default:
					int time, duration;
					int.TryParse(r["time"], out time);
					if (!int.TryParse(r["duration"], out duration))
					{
						duration = (int?)item.Attribute("duration") ?? 0;
					}
					if (duration > 0 && time >= duration * 9 / 10)
					{
						if (!MediaLibrary.IsWatched(item) || ViewOffset(item) > 0)
						{
							MediaLibrary.SetWatched(item, true, now);
						}
					}
					else if (time > 0)
					{
						item.SetAttributeValue("viewOffset", time);
						item.SetAttributeValue("lastViewedAt", now);
					}
					break;
			}
			return Response.Empty(200);
		}

		#endregion

		#region Transcoder

		Response TranscodeRequest(Request r, Match m)
		{
			string kind = m.Groups[1].Value;
			string action = m.Groups[2].Value;
			if (action == "start.m3u8")
			{
				var item = _library.Find(Regex.Match(r["path"] ?? "", "/library/metadata/(\\w+)").Groups[1].Value);
				string session = r["session"];
				if (item == null || string.IsNullOrEmpty(session))
				{
					return Response.Empty(400);
				}
				_sessions.Add(session + "|" + ((string)item.Attribute("duration") ?? "0"));
				// Nothing is transcoded in this stub: starting only records the session id with
				// the item's duration and answers with a master playlist.
				string stream = kind == "video" ? "BANDWIDTH=2000000,RESOLUTION=" + (r["videoResolution"] ?? "1280x720") : "BANDWIDTH=" + ((int.Parse(r["musicBitrate"] ?? "192")) * 1000) + ",CODECS=\"mp4a.40.2\"";
				return Response.Text("#EXTM3U\n#EXT-X-STREAM-INF:PROGRAM-ID=1," + stream + "\nsession/" + session + "/base/index.m3u8\n", "application/vnd.apple.mpegurl");
			}
			if (action == "ping" || action == "stop")
			{
				var entry = _sessions.FirstOrDefault(s => s.StartsWith(r["session"] + "|"));
				if (entry == null)
				{
					return Response.Empty(404);
				}
				if (action == "stop")
				{
					_sessions.Remove(entry);
				}
				return Response.Empty(200);
			}
			var known = _sessions.FirstOrDefault(s => s.StartsWith(m.Groups[3].Value + "|"));
			if (known == null)
			{
				return Response.Empty(404);
			}
			if (m.Groups[4].Value != "index.m3u8")
			{
				// Every segment request gets the same placeholder bytes, whatever the segment
				// number or the source item.
				return Response.Bytes(FakeMedia("ts"), "video/MP2T");
			}
			int segments = Math.Max(1, (int)Math.Ceiling(long.Parse(known.Split('|')[1]) / 10000.0));
			var playlist = new StringBuilder("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:10\n#EXT-X-MEDIA-SEQUENCE:0\n");
			for (int i = 0; i < segments; i++)
			{
				playlist.Append("#EXTINF:10,\n").Append(i).Append(".ts\n");
			}
			playlist.Append("#EXT-X-ENDLIST\n");
			return Response.Text(playlist.ToString(), "application/vnd.apple.mpegurl");
		}

		/// <summary>
		/// A PNG of one colour, width by height.
		/// </summary>
		static byte[] Png(int width, int height, int seed)
		{
			var rows = new MemoryStream();
			using (var zlib = new ZLibStream(rows, CompressionLevel.Fastest, true))
			{
				var row = new byte[1 + width * 3];
				for (int x = 0; x < width; x++)
				{
					row[1 + x * 3] = (byte)(seed >> 16);
					row[2 + x * 3] = (byte)(seed >> 8);
					row[3 + x * 3] = (byte)seed;
				}
				for (int y = 0; y < height; y++)
				{
					zlib.Write(row, 0, row.Length);
				}
			}
			var png = new MemoryStream();
			png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
			var header = new byte[13];
			BigEndian(header, 0, width);
			BigEndian(header, 4, height);
			header[8] = 8;
			header[9] = 2;
			Chunk(png, "IHDR", header);
			Chunk(png, "IDAT", rows.ToArray());
			Chunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		static void Chunk(Stream png, string type, byte[] data)
		{
			var length = new byte[4];
			BigEndian(length, 0, data.Length);
			png.Write(length, 0, 4);
			var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
			png.Write(body, 0, body.Length);
			uint crc = 0xFFFFFFFF;
			foreach (byte b in body)
			{
				crc ^= b;
				for (int k = 0; k < 8; k++)
				{
					crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
				}
			}
			var sum = new byte[4];
			BigEndian(sum, 0, (int)~crc);
			png.Write(sum, 0, 4);
		}

		static void BigEndian(byte[] target, int offset, int value)
		{
			target[offset] = (byte)(value >> 24);
			target[offset + 1] = (byte)(value >> 16);
			target[offset + 2] = (byte)(value >> 8);
			target[offset + 3] = (byte)value;
		}

		#endregion

		#region Play queues and playlists

		Response PlayQueueRequest(Request r, string path)
		{
			Match m = Regex.Match(path, "^/playQueues(?:/(\\d+))?(?:/(shuffle|unshuffle|items)(?:/(\\d+))?)?$");
			if (!m.Success)
			{
				return null;
			}
			if (!m.Groups[1].Success)
			{
				return r.Method == "GET" && r.Form.Count == 0 && r["uri"] == null && r["playlistID"] == null ? null : CreatePlayQueue(r);
			}
			PlayQueue queue;
			if (!_queues.TryGetValue(int.Parse(m.Groups[1].Value), out queue))
			{
				return null;
			}
			string action = m.Groups[2].Value;
			if (action == "shuffle" || action == "unshuffle")
			{
				Shuffle(queue, action == "shuffle");
			}
			else if (action == "items" && r.Method == "DELETE")
			{
				queue.Items.RemoveAll(i => !m.Groups[3].Success || i.Key.ToString() == m.Groups[3].Value);
				queue.Unshuffled = null;
				queue.Shuffled = false;
				queue.Version++;
			}
			else if (action == "" && r.Method == "PUT")
			{
				var added = Resolve(r["uri"], r["playlistID"], queue.Type).Select(i => new KeyValuePair<int, XElement>(_nextQueueItemId++, i)).ToList();
				if (added.Count == 0)
				{
					return Response.Empty(400);
				}
				int selected = queue.Items.FindIndex(i => i.Key == queue.SelectedItemId);
				queue.Items.InsertRange(r["next"] == "1" && selected >= 0 ? selected + 1 : queue.Items.Count, added);
				if (queue.Unshuffled != null)
				{
					queue.Unshuffled.AddRange(added);
				}
				queue.LastAddedItemId = added[0].Key;
				queue.Version++;
			}
			else if (action != "" || r.Method == "DELETE")
			{
				return null;
			}
			return Response.Xml(RenderQueue(queue, r));
		}

		Response CreatePlayQueue(Request r)
		{
			string type = r["type"] ?? "video";
			var items = Resolve(r["uri"], r["playlistID"], type);
			if (items.Count == 0)
			{
				return Response.Empty(400);
			}
			var queue = new PlayQueue { Id = _nextQueueId++, Type = type, SourceUri = r["uri"] ?? ("playlist:" + r["playlistID"]) };
			queue.Items = items.Select(i => new KeyValuePair<int, XElement>(_nextQueueItemId++, i)).ToList();
			string selectedKey = r["key"] == null ? null : Regex.Match(r["key"], "/library/metadata/(\\w+)").Groups[1].Value;
			var selected = queue.Items.FirstOrDefault(i => (string)i.Value.Attribute("ratingKey") == selectedKey);
			queue.SelectedItemId = selected.Value != null ? selected.Key : queue.Items[0].Key;
			if (r["shuffle"] == "1")
			{
				Shuffle(queue, true);
				if (selected.Value != null)
				{
					queue.Items.Remove(selected);
					queue.Items.Insert(0, selected);
				}
				queue.SelectedItemId = queue.Items[0].Key;
			}
			_queues[queue.Id] = queue;
			return Response.Xml(RenderQueue(queue, r));
		}

		void Shuffle(PlayQueue queue, bool shuffle)
		{
			if (shuffle)
			{
				queue.Unshuffled = queue.Unshuffled ?? queue.Items.ToList();
				queue.Items = queue.Items.OrderBy(i => _random.Next()).ToList();
			}
			else if (queue.Unshuffled != null)
			{
				queue.Items = queue.Unshuffled.Where(queue.Items.Contains).ToList();
				queue.Unshuffled = null;
			}
			queue.Shuffled = shuffle;
			queue.Version++;
		}

		/// <summary>
		/// The leaves a library:// uri or a playlist names, of the queue's kind.
		/// </summary>
		List<XElement> Resolve(string uri, string playlistId, string type)
		{
			IEnumerable<XElement> items = new List<XElement>();
			int id;
			if (!string.IsNullOrEmpty(playlistId) && int.TryParse(playlistId, out id) && _playlists.ContainsKey(id))
			{
				items = _playlists[id].Items;
			}
			else if (uri != null && uri.StartsWith("library://"))
			{
				string rest = uri.Substring("library://".Length);
				rest = rest.Substring(rest.IndexOf('/') + 1);
				string path = rest.StartsWith("item/") ? "/" + Uri.UnescapeDataString(rest.Substring(5)) : rest.StartsWith("directory/") ? Uri.UnescapeDataString(rest.Substring(10)) : null;
				var listing = path == null ? null : ListPath(path);
				if (listing == null && path != null && path.EndsWith("/all"))
				{
					listing = ListPath(path.Substring(0, path.Length - 4));
				}
				if (listing != null)
				{
					items = listing.Items.Where(MediaLibrary.IsItem).SelectMany(MediaLibrary.Leaves);
				}
			}
			string element = type == "audio" ? "Track" : type == "photo" ? "Photo" : "Video";
			return items.Where(i => i.Name == element && i.Document != null).ToList();
		}

		Listing ListPath(string pathAndQuery)
		{
			int question = pathAndQuery.IndexOf('?');
			string path = question < 0 ? pathAndQuery : pathAndQuery.Substring(0, question);
			var query = Request.ParseQuery(question < 0 ? null : pathAndQuery.Substring(question + 1), new Dictionary<string, string>());
			var listing = Items(path.Length > 1 ? path.TrimEnd('/') : path, query);
			return listing == null || listing.Rendered ? null : listing;
		}

		XElement RenderQueue(PlayQueue queue, Request r)
		{
			var selected = queue.Items.FirstOrDefault(i => i.Key == queue.SelectedItemId);
			var first = queue.Items.Select(i => i.Value).FirstOrDefault();
			var section = first == null ? null : MediaLibrary.SectionOf(first);
			var attributes = LibraryAttributes(section, null).ToList();
			attributes.AddRange(new[]
			{
				new XAttribute("playQueueID", queue.Id),
				new XAttribute("playQueueVersion", queue.Version),
				new XAttribute("playQueueShuffled", queue.Shuffled ? "1" : "0"),
				new XAttribute("playQueueSourceURI", queue.SourceUri),
				new XAttribute("playQueueTotalCount", queue.Items.Count),
				new XAttribute("playQueueSelectedItemID", selected.Value != null ? selected.Key : 0),
				new XAttribute("playQueueSelectedItemOffset", Math.Max(0, queue.Items.IndexOf(selected))),
				new XAttribute("playQueueSelectedMetadataItemID", selected.Value != null ? (string)selected.Value.Attribute("ratingKey") : "")
			});
			if (queue.LastAddedItemId != 0)
			{
				attributes.Add(new XAttribute("playQueueLastAddedItemID", queue.LastAddedItemId));
			}
			var children = queue.Items.Where(i => i.Value.Document != null).Select(i =>
			{
				var x = MediaLibrary.Render(i.Value);
				x.SetAttributeValue("playQueueItemID", i.Key);
				return x;
			}).ToList();
			var container = Container(children, r, attributes.ToArray());
			container.SetAttributeValue("totalSize", children.Count);
			return container;
		}

		Response CreatePlaylist(Request r)
		{
			PlayQueue queue;
			int queueId;
			if (!int.TryParse(r["playQueueID"], out queueId) || !_queues.TryGetValue(queueId, out queue))
			{
				return Response.Empty(400);
			}
			var playlist = new Playlist { Id = _nextPlaylistId++, Title = r["title"] ?? "Playlist", Type = r["type"] ?? queue.Type, Items = queue.Items.Select(i => i.Value).ToList() };
			_playlists[playlist.Id] = playlist;
			return Response.Xml(Container(new List<XElement> { RenderPlaylist(playlist) }, r));
		}

		static XElement RenderPlaylist(Playlist playlist)
		{
			var items = playlist.Items.Where(i => i.Document != null).ToList();
			return new XElement("Playlist",
				new XAttribute("ratingKey", playlist.Id),
				new XAttribute("key", "/playlists/" + playlist.Id + "/items"),
				new XAttribute("type", "playlist"),
				new XAttribute("title", playlist.Title),
				new XAttribute("playlistType", playlist.Type),
				new XAttribute("smart", "0"),
				new XAttribute("composite", "/playlists/" + playlist.Id + "/composite"),
				new XAttribute("leafCount", items.Count),
				new XAttribute("duration", items.Sum(i => (long?)i.Attribute("duration") ?? 0)));
		}

		#endregion

		#region Remote control

		/// <summary>
		/// Queues a command for the device polling /player/proxy/poll; query names become
		/// "query"+Name attributes as the poller reads them. Returns the command id.
		/// </summary>
		public string QueueCommand(string path, IDictionary<string, string> query, string clientIdentifier)
		{
			lock (_commands)
			{
				string commandId = query != null && query.ContainsKey("commandID") ? query["commandID"] : (_nextCommandId++).ToString(CultureInfo.InvariantCulture);
				var command = new XElement("Command", new XAttribute("path", path), new XAttribute("commandID", commandId), new XAttribute("clientIdentifier", clientIdentifier ?? "stand-in-controller"));
				foreach (var pair in query ?? new Dictionary<string, string>())
				{
					if (pair.Key != "commandID" && !pair.Key.StartsWith("X-", StringComparison.OrdinalIgnoreCase) && pair.Key.Length > 0)
					{
						command.SetAttributeValue("query" + char.ToUpperInvariant(pair.Key[0]) + pair.Key.Substring(1), pair.Value);
					}
				}
				_commands.Add(command);
				Monitor.PulseAll(_commands);
				return commandId;
			}
		}

		public List<string> Responses { get { lock (_commands) { return _responses.ToList(); } } }

		public List<string> Timelines { get { lock (_commands) { return _timelines.ToList(); } } }

		/// <summary>
		/// Every request received, as "METHOD path?name=value&…" (query names starting "X-" left out).
		/// </summary>
		public List<string> Requests { get { lock (_requests) { return _requests.ToList(); } } }

		Response Remote(Request r, string path)
		{
			if (path == "/player/proxy/poll")
			{
				var commands = new List<XElement>();
				lock (_commands)
				{
					// A device has one poll waiting: a newer poll from it (after a cancelled one) releases the older, empty.
					string device = ClientIdentifier(r) ?? "";
					int poll = _polls[device] = ++_lastPoll;
					Monitor.PulseAll(_commands);
					var deadline = DateTime.UtcNow + PollHold;
					while (_commands.Count == 0 && !_stopped && DateTime.UtcNow < deadline && _polls[device] == poll)
					{
						Monitor.Wait(_commands, deadline - DateTime.UtcNow);
					}
					if (_polls[device] == poll)
					{
						commands.AddRange(_commands);
						_commands.Clear();
					}
				}
				return Response.Xml(new XElement("MediaContainer", new XAttribute("size", commands.Count), commands));
			}
			if (path == "/player/proxy/response" || path == "/player/proxy/timeline")
			{
				lock (_commands)
				{
					(path.EndsWith("response") ? _responses : _timelines).Add("commandID=" + r["commandID"] + (path.EndsWith("response") ? "" : "\n" + r.Body));
				}
				return Response.Empty(200);
			}
			QueueCommand(path, r.Query, ClientIdentifier(r));
			return Response.Xml(new XElement("Response", new XAttribute("code", 200), new XAttribute("status", "OK")));
		}

		static string ClientIdentifier(Request r)
		{
			return r.Headers.AllKeys.Where(k => k != null && k.EndsWith("-Client-Identifier", StringComparison.OrdinalIgnoreCase) && !k.Contains("Target")).Select(k => r.Headers[k]).FirstOrDefault();
		}

		public void Stop()
		{
			lock (_commands)
			{
				_stopped = true;
				Monitor.PulseAll(_commands);
			}
		}

		#endregion
	}
}
