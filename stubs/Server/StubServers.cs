// Stand-in for the servers the program talks to: starts the media server and the account service on loopback ports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace StubServer
{
	/// <summary>
	/// The stand-in media server and account service, each on its own 127.0.0.1 port. Tests start
	/// it in-process; Program runs it from the command line.
	/// </summary>
	public sealed class StubServers : IDisposable
	{
		readonly HttpHost _mediaHost;
		readonly HttpHost _accountHost;

		StubServers(int mediaPort, int accountPort)
		{
			string folder = Path.GetDirectoryName(typeof(StubServers).Assembly.Location);
			Account = new AccountService(() => Media, () => _mediaHost.Port, () => AccountUrl, XDocument.Load(Path.Combine(folder, "account.xml")).Root);
			Media = new MediaServer(new MediaLibrary(XDocument.Load(Path.Combine(folder, "library.xml")).Root), token => Account.IsValidToken(token));
			_mediaHost = new HttpHost(mediaPort, Media.Handle);
			try
			{
				_accountHost = new HttpHost(accountPort, Account.Handle);
			}
			catch
			{
				_mediaHost.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Starts both servers; a port of 0 picks a free one.
		/// </summary>
		public static StubServers Start(int mediaPort = 0, int accountPort = 0)
		{
			return new StubServers(mediaPort, accountPort);
		}

		public MediaServer Media { get; private set; }

		public AccountService Account { get; private set; }

		/// <summary>
		/// The media server's base URL, e.g. http://127.0.0.1:32400/.
		/// </summary>
		public string MediaUrl { get { return _mediaHost.BaseUrl; } }

		/// <summary>
		/// The account service's base URL: the value for VALRALIO_SERVICE_URL.
		/// </summary>
		public string AccountUrl { get { return _accountHost.BaseUrl; } }

		/// <summary>
		/// Links the PIN with this code to the account, as the person would on the website.
		/// </summary>
		public bool LinkPin(string code)
		{
			return Account.LinkPin(code);
		}

		/// <summary>
		/// Purchase state: not purchased (404) until set.
		/// </summary>
		public void SetPurchased(bool purchased)
		{
			Account.SetPurchased(purchased);
		}

		/// <summary>
		/// Lists one more owned server in the account's resources.xml, reached at 127.0.0.1:port
		/// (e.g. a closed port for an unreachable server, or an old productVersion).
		/// </summary>
		public void AddServer(string name, string clientIdentifier, string productVersion, int port)
		{
			Account.AddServer(name, clientIdentifier, productVersion, port);
		}

		/// <summary>
		/// Back to the default resources.xml: the media server only.
		/// </summary>
		public void RemoveAddedServers()
		{
			Account.RemoveAddedServers();
		}

		/// <summary>
		/// Queues a remote-control command (e.g. "/player/playback/pause" with {"type":"video"})
		/// for the device polling the media server; returns its command id.
		/// </summary>
		public string QueueRemoteCommand(string path, IDictionary<string, string> query = null, string clientIdentifier = null)
		{
			return Media.QueueCommand(path, query, clientIdentifier);
		}

		public void Stop()
		{
			Media.Stop();
			Account.Stop();
			_mediaHost.Dispose();
			_accountHost.Dispose();
		}

		public void Dispose()
		{
			Stop();
		}
	}
}
