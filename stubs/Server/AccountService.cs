// Stand-in for the online account service: one account, PIN linking, sign-in, Home users, the server list, requirements, relay and purchase state.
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
		static readonly TimeSpan RelayHold = TimeSpan.FromSeconds(15);

		readonly Func<MediaServer> _media;
		readonly Func<int> _mediaPort;
		readonly Func<string> _baseUrl;
		readonly HashSet<string> _linkedConsoles = new HashSet<string>();
		readonly Dictionary<string, Pin> _pins = new Dictionary<string, Pin>();
		readonly Dictionary<string, bool> _relayRequested = new Dictionary<string, bool>();
		readonly List<XElement> _extraServers = new List<XElement>();
		readonly Random _random = new Random();
		int _nextPinId = 1000;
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

		public AccountService(Func<MediaServer> media, Func<int> mediaPort, Func<string> baseUrl)
		{
			_media = media;
			_mediaPort = mediaPort;
			_baseUrl = baseUrl;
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
					return Response.Xml(new XElement("MediaContainer", new XAttribute("friendlyName", "Stand-in Account Service"), new XAttribute("identifier", "com.plexapp.plugins.myplex"), new XAttribute("size", 1),
						new XElement("User", new XAttribute("id", "3"), new XAttribute("title", "Sam"), new XAttribute("username", "sam"), new XAttribute("thumb", _baseUrl() + "users/3/avatar.png"),
							new XAttribute("recommendationsPlaylistId", "sam-recommendations"))));
				case "/pms/playlists/queue/all":
				case "/pms/playlists/recommendations/all":
					return Response.Xml(new XElement("MediaContainer", new XAttribute("identifier", "com.plexapp.plugins.myplex"), new XAttribute("size", 0),
						new XAttribute("title1", path.Contains("queue") ? "Watch Later" : "Recommended")));
				case "/pms/photo/:/transcode":
					return _media().Handle(new Request { Method = "GET", Path = "/photo/:/transcode", Query = new Dictionary<string, string>(r.Query, StringComparer.OrdinalIgnoreCase), Headers = r.Headers });
			}
			if (path.StartsWith("/pms/"))
			{
				return Response.Empty(200);
			}
			return Response.Empty(404);
		}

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
