// Stand-in for the online account service: one account, PIN linking, sign-in, Home users, the server list, Watch Later, Recommended, friends and playlists, requirements, relay and purchase state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace StubServer
{
	/// <summary>
	/// A plain account service. Consoles are known by their Authorization header; a console is
	/// linked to the account by a password sign-in or a linked PIN, and unlinked by sign-out.
	/// The users' Watch Later and Recommended lists and the friends come from account.xml; their
	/// items, watched state, playlists and what the player sends are the media server's.
	/// </summary>
	public class AccountService
	{
		public const string Username = "demo";
		public const string Password = "demo-password";
		public const string Email = "demo@example.invalid";
		public const string AccountToken = "demo-account-token";
		public const string AccountId = "1";
		public const string ProtectedUserId = "2";
		public const string ProtectedUserPin = "1234";
		const string Identifier = "com.plexapp.plugins.myplex";
		static readonly TimeSpan RelayHold = TimeSpan.FromSeconds(15);

		readonly Func<MediaServer> _media;
		readonly Func<int> _mediaPort;
		readonly Func<string> _baseUrl;
		readonly HashSet<string> _linkedConsoles = new HashSet<string>();
		readonly Dictionary<string, Pin> _pins = new Dictionary<string, Pin>();
		readonly Dictionary<string, bool> _relayRequested = new Dictionary<string, bool>();
		readonly List<XElement> _extraServers = new List<XElement>();
		readonly Random _random = new Random();
		readonly XElement _lists;
		int _nextPinId = 1000, _nextEntryId;
		bool _purchased, _stopped;

		class Pin
		{
			public string Id, Code, Console, Token;
			public DateTime Expires;
		}

		class User
		{
			public string Id, Title, Token, Pin;
		}

		readonly List<User> _users = new List<User>
		{
			new User { Id = AccountId, Title = Username, Token = AccountToken },
			new User { Id = ProtectedUserId, Title = "Robin", Token = "robin-home-token", Pin = ProtectedUserPin }
		};

		public AccountService(Func<MediaServer> media, Func<int> mediaPort, Func<string> baseUrl, XElement lists)
		{
			_media = media;
			_mediaPort = mediaPort;
			_baseUrl = baseUrl;
			_lists = lists;
			_nextEntryId = _lists.Descendants("Item").Select(e => (int)e.Attribute("id")).DefaultIfEmpty(0).Max() + 1;
		}

		public bool IsValidToken(string token)
		{
			return token != null && _users.Any(u => u.Token == token);
		}

		/// <summary>
		/// Links a PIN as the person would on the website: the PIN then carries the account token
		/// and its console is linked. False when no live PIN has that code.
		/// </summary>
		public bool LinkPin(string code)
		{
			lock (_pins)
			{
				var pin = _pins.Values.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase) && p.Expires > DateTime.UtcNow);
				if (pin == null)
				{
					return false;
				}
				pin.Token = AccountToken;
				if (!string.IsNullOrEmpty(pin.Console))
				{
					_linkedConsoles.Add(pin.Console);
				}
				return true;
			}
		}

		public void SetPurchased(bool purchased)
		{
			_purchased = purchased;
		}

		/// <summary>
		/// Lists one more owned server in resources.xml (for tests): one local connection to
		/// 127.0.0.1:port, no relay. The media server's own entry stays as it is.
		/// </summary>
		public void AddServer(string name, string clientIdentifier, string productVersion, int port)
		{
			lock (_extraServers)
			{
				_extraServers.Add(new XElement("Device",
					new XAttribute("name", name),
					new XAttribute("product", "Valralio Media Server"),
					new XAttribute("productVersion", productVersion),
					new XAttribute("clientIdentifier", clientIdentifier),
					new XAttribute("provides", "server"),
					new XAttribute("owned", "1"),
					new XAttribute("synced", "0"),
					new XAttribute("presence", "0"),
					new XAttribute("updatedAt", DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
					new XElement("Connection", new XAttribute("protocol", "http"), new XAttribute("address", "127.0.0.1"), new XAttribute("port", port),
						new XAttribute("uri", "http://127.0.0.1:" + port), new XAttribute("local", "1"))));
			}
		}

		/// <summary>
		/// Drops the servers AddServer listed.
		/// </summary>
		public void RemoveAddedServers()
		{
			lock (_extraServers)
			{
				_extraServers.Clear();
			}
		}

		public void Stop()
		{
			lock (_relayRequested)
			{
				_stopped = true;
				Monitor.PulseAll(_relayRequested);
			}
		}

		public Response Handle(Request r)
		{
			string path = r.Path.TrimEnd('/');
			string console = r.Headers["Authorization"];
			Match m;
			switch (path)
			{
				case "/users/sign_in.xml":
					return SignIn(r, console);
				case "/users/sign_out":
				case "/users/sign_out.xml":
					lock (_pins)
					{
						_linkedConsoles.Remove(console ?? "");
					}
					return Response.Empty(200);
				case "/pins.json":
					return CreatePin(console);
				case "/pins/link.json":
					if (!IsValidToken(r.Token))
					{
						return Response.Empty(401);
					}
					return LinkPin(r["code"]) ? Response.Text("{}", "application/json") : Response.Empty(404);
				case "/requirements/xbox_360.json":
					return Response.Text("{\"minimumServerVersion\":\"0.9.12.5\"}", "application/json");
				case "/api/purchaseState":
					return Response.Empty(_purchased ? 200 : 404);
				case "/api/orderToken":
					return Response.Text("stand-in-order-token-" + Guid.NewGuid().ToString("N"), "text/plain");
				case "/api/receiptToken":
					return Response.Empty(string.IsNullOrEmpty(r.Body) ? 400 : 200);
			}
			if ((m = Regex.Match(path, "^/pins/(\\d+)\\.json$")).Success)
			{
				return PollPin(m.Groups[1].Value);
			}
			if ((m = Regex.Match(path, "^/users/(\\d+)/avatar\\.png$")).Success)
			{
				return _media().Handle(new Request { Method = "GET", Path = "/photo/:/transcode", Query = { { "width", "32" }, { "height", "32" }, { "url", path }, { "X-Token", AccountToken } }, Headers = r.Headers });
			}
			// What the player and the item's page send here for an account item is the media
			// server's to answer; it checks the token itself (a transcode's playlists are fetched
			// without one).
			if (path == "" || Regex.IsMatch(path, "^/(playQueues|library/|hubs/metadata/|video/:/transcode/universal/|:/rate$|playlists/\\d+/composite$)"))
			{
				return Forward(r, r.Path);
			}
			var user = _users.FirstOrDefault(u => u.Token == r.Token);
			if (user == null)
			{
				return Response.Empty(401);
			}
			if ((m = Regex.Match(path, "^/sub/longpolling/(\\w+)/")).Success)
			{
				return WaitForRelay(m.Groups[1].Value);
			}
			if ((m = Regex.Match(path, "^/devices/(\\w+)/(\\w+)/relay$")).Success)
			{
				if (m.Groups[2].Value != _media().MachineIdentifier)
				{
					return Response.Empty(404);
				}
				lock (_relayRequested)
				{
					_relayRequested[r["user_id"] ?? user.Id] = true;
					Monitor.PulseAll(_relayRequested);
				}
				return Response.Empty(200);
			}
			if (Regex.IsMatch(path, "^/devices/[\\w-]+$") && r.Method == "PUT")
			{
				return Response.Empty(200);
			}
			if ((m = Regex.Match(path, "^/api/home/users/(\\w+)/switch$")).Success)
			{
				var target = _users.FirstOrDefault(u => u.Id == m.Groups[1].Value);
				if (target == null)
				{
					return Response.Empty(404);
				}
				return target.Pin == null || target.Pin == r["pin"] ? Response.Xml(UserXml(target), 201) : Response.Empty(401);
			}
			switch (path)
			{
				case "/api/home/users":
					return Response.Xml(new XElement("MediaContainer", new XAttribute("friendlyName", "Stand-in Account Service"), new XAttribute("identifier", "com.plexapp.plugins.myplex"), new XAttribute("size", _users.Count),
						_users.Select(u => new XElement("User", new XAttribute("id", u.Id), new XAttribute("title", u.Title), new XAttribute("username", u.Pin == null ? Username : ""),
							new XAttribute("thumb", _baseUrl() + "users/" + u.Id + "/avatar.png"), new XAttribute("protected", u.Pin == null ? "0" : "1"),
							new XAttribute("admin", u.Id == AccountId ? "1" : "0"), new XAttribute("restricted", u.Id == AccountId ? "0" : "1"), new XAttribute("home", "1")))));
				case "/pms/resources.xml":
					return Response.Xml(Resources(user));
				case "/pms/friends/all":
					var friends = _lists.Elements("Friend").Select(f => new XElement("User", f.Attributes(), new XAttribute("thumb", _baseUrl() + "users/" + f.Attribute("id").Value + "/avatar.png"))).ToList();
					return Response.Xml(MediaServer.Container(friends, r, new XAttribute("friendlyName", "Stand-in Account Service"), new XAttribute("identifier", Identifier)));
				case "/pms/playlists":
					return Forward(r, "/playlists/all");
			}
			if (Regex.IsMatch(path, "^/pms/(:/(scrobble|unscrobble|progress)|photo/:/transcode)$"))
			{
				return Forward(r, path.Substring("/pms".Length));
			}
			if ((m = Regex.Match(path, "^/pms/playlists/(queue|recommendations)/(?:all|items/(\\d+))$")).Success)
			{
				return ListRequest(r, user, m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : null);
			}
			if ((m = Regex.Match(path, "^/pms/playlists/(\\d+)/items$")).Success && r.Method == "POST")
			{
				return Recommend(r, user, m.Groups[1].Value);
			}
			return Response.Empty(404);
		}

		/// <summary>
		/// Hands a request on to the media server under the given path.
		/// </summary>
		Response Forward(Request r, string path)
		{
			return _media().Handle(new Request { Method = r.Method, Path = path, Query = r.Query, Form = r.Form, Headers = r.Headers, Body = r.Body });
		}

		#region Watch Later and Recommended

		/// <summary>
		/// The user's Watch Later (queue) or Recommended list: all lists its entries; an entry's key
		/// details the entry's item, and DELETE of it removes the entry.
		/// </summary>
		Response ListRequest(Request r, User user, string kind, string id)
		{
			lock (_lists)
			{
				var entries = _lists.Elements("Playlist").Where(p => (string)p.Attribute("user") == user.Id && (string)p.Attribute("type") == kind).Elements("Item");
				if (id == null)
				{
					var items = entries.Select(e => RenderEntry(e, kind)).Where(i => i != null).ToList();
					return Response.Xml(MediaServer.Container(items, r, new XAttribute("identifier", Identifier), new XAttribute("title1", kind == "queue" ? "Watch Later" : "Recommended")));
				}
				var entry = entries.FirstOrDefault(e => (string)e.Attribute("id") == id);
				if (entry == null)
				{
					return Response.Empty(404);
				}
				if (r.Method == "DELETE")
				{
					entry.Remove();
					return Response.Empty(200);
				}
				var item = RenderEntry(entry, kind);
				if (item == null)
				{
					return Response.Empty(404);
				}
				return Response.Xml(new XElement("MediaContainer", new XAttribute("size", 1), new XAttribute("identifier", Identifier),
					new XAttribute("librarySectionUUID", (string)item.Attribute("librarySectionUUID") ?? ""), item));
			}
		}

		/// <summary>
		/// An entry as the lists show it: the media server's item as it is now, under the entry's id
		/// and key, with its address as url, its watched state and offset (0 when none) and, on a
		/// recommendation, who sent it. Null when the library no longer has the item.
		/// </summary>
		XElement RenderEntry(XElement entry, string kind)
		{
			string ratingKey = entry.Attribute("ratingKey").Value;
			var item = _media().RenderItem(ratingKey);
			if (item == null)
			{
				return null;
			}
			item.SetAttributeValue("id", entry.Attribute("id").Value);
			item.SetAttributeValue("key", "/pms/playlists/" + kind + "/items/" + entry.Attribute("id").Value);
			item.SetAttributeValue("url", "http://127.0.0.1:" + _mediaPort() + "/library/metadata/" + ratingKey);
			item.SetAttributeValue("viewCount", (string)item.Attribute("viewCount") ?? "0");
			item.SetAttributeValue("viewOffset", (string)item.Attribute("viewOffset") ?? "0");
			item.SetAttributeValue("recommender", (string)entry.Attribute("recommender"));
			return item;
		}

		/// <summary>
		/// Adds the item that url names (a rating key, or an address ending in one) to a friend's
		/// recommendations playlist, with the sender as recommender.
		/// </summary>
		Response Recommend(Request r, User user, string playlistId)
		{
			string ratingKey = Regex.Match(r["url"] ?? "", "(\\w+)$").Groups[1].Value;
			lock (_lists)
			{
				var playlist = _lists.Elements("Playlist").FirstOrDefault(p => (string)p.Attribute("id") == playlistId && (string)p.Attribute("type") == "recommendations");
				if (playlist == null || _media().RenderItem(ratingKey) == null)
				{
					return Response.Empty(404);
				}
				playlist.Add(new XElement("Item", new XAttribute("id", _nextEntryId++), new XAttribute("ratingKey", ratingKey), new XAttribute("recommender", user.Title)));
				return Response.Empty(201);
			}
		}

		#endregion

		Response SignIn(Request r, string console)
		{
			User user = null;
			string login = r.Form.ContainsKey("user[login]") ? r.Form["user[login]"] : null;
			if (login != null)
			{
				if (login == Username && r.Form.ContainsKey("user[password]") && r.Form["user[password]"] == Password)
				{
					user = _users[0];
				}
			}
			else if (r.Token != null)
			{
				user = _users.FirstOrDefault(u => u.Token == r.Token);
			}
			else
			{
				lock (_pins)
				{
					user = console != null && _linkedConsoles.Contains(console) ? _users[0] : null;
				}
			}
			if (user == null)
			{
				return Response.Text("<errors><error>Invalid email, username, or password.</error></errors>", "text/xml", 401);
			}
			if (login != null && !string.IsNullOrEmpty(console))
			{
				lock (_pins)
				{
					_linkedConsoles.Add(console);
				}
			}
			return Response.Xml(UserXml(user), 201);
		}

		static XElement UserXml(User user)
		{
			return new XElement("user",
				new XAttribute("id", user.Id),
				new XAttribute("title", user.Title),
				new XAttribute("email", user.Pin == null ? Email : ""),
				new XElement("email", user.Pin == null ? Email : ""),
				new XElement("username", user.Pin == null ? Username : ""),
				new XElement("authentication-token", user.Token),
				new XElement("subscription", new XAttribute("active", "0"), new XAttribute("status", "Inactive"), new XAttribute("plan", "")),
				new XElement("entitlements", new XAttribute("all", "0")));
		}

		Response CreatePin(string console)
		{
			lock (_pins)
			{
				const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
				var pin = new Pin
				{
					Id = (_nextPinId++).ToString(),
					Code = new string(Enumerable.Range(0, 4).Select(i => letters[_random.Next(letters.Length)]).ToArray()),
					Console = console,
					Expires = DateTime.UtcNow.AddMinutes(15)
				};
				_pins[pin.Id] = pin;
				// The person links the code as on the website; here with this request.
				Console.WriteLine("PIN " + pin.Code + " created; link it: curl \"" + _baseUrl() + "pins/link.json?code=" + pin.Code + "&X-Valralio-Token=" + AccountToken + "\"");
				return Response.Text(PinJson(pin), "application/json", 201);
			}
		}

		Response PollPin(string id)
		{
			lock (_pins)
			{
				Pin pin;
				if (!_pins.TryGetValue(id, out pin) || pin.Expires < DateTime.UtcNow)
				{
					return Response.Text("{\"errors\":[{\"code\":1020,\"message\":\"Code not found or expired\"}]}", "application/json", 404);
				}
				return Response.Text(PinJson(pin), "application/json");
			}
		}

		static string PinJson(Pin pin)
		{
			return "{\"pin\":{\"id\":\"" + pin.Id + "\",\"code\":\"" + pin.Code + "\",\"expires_at\":\"" + pin.Expires.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\",\"auth_token\":"
				+ (pin.Token == null ? "null" : "\"" + pin.Token + "\"") + "}}";
		}

		/// <summary>
		/// Any servers AddServer listed, then the media server, owned, reachable at its loopback address.
		/// </summary>
		XElement Resources(User user)
		{
			var media = _media();
			int port = _mediaPort();
			List<XElement> extra;
			lock (_extraServers)
			{
				extra = _extraServers.Select(d => new XElement(d)).ToList();
			}
			extra.ForEach(d => d.Add(new XAttribute("accessToken", user.Token)));
			return new XElement("MediaContainer", new XAttribute("size", 1 + extra.Count), extra,
				new XElement("Device",
					new XAttribute("name", media.FriendlyName),
					new XAttribute("product", "Valralio Media Server"),
					new XAttribute("productVersion", media.Version),
					new XAttribute("platform", "Linux"),
					new XAttribute("clientIdentifier", media.MachineIdentifier),
					new XAttribute("provides", "server"),
					new XAttribute("owned", "1"),
					new XAttribute("accessToken", user.Token),
					new XAttribute("synced", "0"),
					new XAttribute("presence", "1"),
					new XAttribute("sourceTitle", ""),
					new XAttribute("ownerId", ""),
					new XAttribute("updatedAt", DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
					new XElement("Connection", new XAttribute("protocol", "http"), new XAttribute("address", "127.0.0.1"), new XAttribute("port", port),
						new XAttribute("uri", "http://127.0.0.1:" + port), new XAttribute("local", "1"))));
		}

		/// <summary>
		/// Holds the pub-sub poll until a relay is requested for the user (then names the relay
		/// endpoint: the media server's loopback address), or answers with nothing after a while.
		/// </summary>
		Response WaitForRelay(string userId)
		{
			lock (_relayRequested)
			{
				var deadline = DateTime.UtcNow + RelayHold;
				while (!_relayRequested.ContainsKey(userId) && !_stopped && DateTime.UtcNow < deadline)
				{
					Monitor.Wait(_relayRequested, deadline - DateTime.UtcNow);
				}
				if (!_relayRequested.Remove(userId))
				{
					return Response.Xml(new XElement("MediaContainer", new XAttribute("size", 0)));
				}
			}
			return Response.Xml(new XElement("Relay", new XAttribute("host", "127.0.0.1"), new XAttribute("port", _mediaPort())));
		}
	}
}
