/*
 * Calls the library's request methods and server manager directly, without the app's pages,
 * against the servers held by StandIn.Servers. StandIn.Wait turns each callback-style request into
 * a blocking call: it returns the first value the callback delivers, or fails after its timeout.
 * Some tests depend on the order of their steps. The login links the console before the status
 * check, and a PIN is created, polled, linked through the servers and polled again. Every test
 * shares one server instance, and tests in the StandIn collection run one at a time.
 */
using System;
using System.Linq;
using BraviNor;
using IdentityMine.Xbox.ServiceAccess;
using Microsoft.Xbox.Security.XAuth;
using StubServer;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// Sign-in, PIN linking, server discovery and browsing through the library's own requests
	/// against the stand-in account service and media server.
	/// </summary>
	[Collection("StandIn")]
	public class ServerTests
	{
		/// <summary>
		/// The first read of StandIn.Servers starts the servers and sets VALRALIO_SERVICE_URL, so
		/// this initializer does both if they are not running yet.
		/// </summary>
		readonly StubServers _servers = StandIn.Servers;

		[Fact]
		public void PasswordSignInReturnsTheAccountAndLinksTheConsole()
		{
			var console = new XAuthToken("console-password");
			// The request object passed to the callback is dropped, and only the result reaches
			// Wait.
			var result = StandIn.Wait<WebXmlResult<AccountData>>(done => ServiceRequests.Login(console, AccountService.Username, AccountService.Password, (r, res) => done(res)));

			Assert.True(result.IsSuccessful);
			Assert.Equal(AccountService.AccountToken, result.Item.AuthToken);
			Assert.Equal(AccountService.Username, result.Item.Username);
			Assert.Equal(AccountService.AccountId, result.Item.Id);

			// The status check of the same console now finds the account without credentials.
			var status = StandIn.Wait<WebXmlResult<AccountData>>(done => ServiceRequests.CheckLoginStatus(console, (r, res) => done(res)));
			Assert.Equal(AccountService.AccountToken, status.Item.AuthToken);
		}

		[Fact]
		public void WrongPasswordIsRefusedWith401()
		{
			var result = StandIn.Wait<WebXmlResult<AccountData>>(done => ServiceRequests.Login(new XAuthToken("console-wrong"), AccountService.Username, "not-the-password", (r, res) => done(res)));

			Assert.False(result.IsSuccessful);
			// A refused login fills Error and leaves Item null rather than throwing.
			Assert.Equal(401, result.Error.StatusCode);
			Assert.Null(result.Item);
		}

		[Fact]
		public void PinCarriesTheTokenOnceLinked()
		{
			var console = new XAuthToken("console-pin");
			// A null id asks for a new PIN, and both polls below send the id it returns.
			var created = StandIn.Wait<WebJsonResult<PinData>>(done => ServiceRequests.Pin(null, console, (r, res) => done(res)));
			Assert.True(created.IsSuccessful);
			Assert.False(string.IsNullOrEmpty(created.Item.Code));

			var before = StandIn.Wait<WebJsonResult<PinData>>(done => ServiceRequests.Pin(created.Item.id, console, (r, res) => done(res)));
			Assert.True(string.IsNullOrEmpty(before.Item.Auth_token));

			// LinkPin reports whether the servers accepted the code, and only after that does the
			// poll carry the token.
			Assert.True(_servers.LinkPin(created.Item.Code));
			var after = StandIn.Wait<WebJsonResult<PinData>>(done => ServiceRequests.Pin(created.Item.id, console, (r, res) => done(res)));
			Assert.Equal(AccountService.AccountToken, after.Item.Auth_token);
		}

		[Fact]
		public void RefreshFindsTheServerTestsItAndMakesItActive()
		{
			ValralioServerManager.Initialize();
			var manager = ValralioServerManager.Current;
			manager.AccessToken = AccountService.AccountToken;

			StandIn.Wait<bool>(done =>
			{
				// The handler is attached before Refresh so the completion cannot pass unobserved.
				manager.ConnectionTestComplete += (s, e) => done(true);
				manager.Refresh(true);
			});

			var server = manager.ActiveServer;
			Assert.NotNull(server);
			Assert.Equal(_servers.Media.MachineIdentifier, server.Id);
			Assert.Equal(new Uri(_servers.MediaUrl), server.ActiveConnection.Address);
			Assert.Equal(ConnectionState.Available, server.ActiveConnection.State);
			Assert.Equal(_servers.Media.FriendlyName, server.Name);
		}

		[Fact]
		public void ConnectionWithAWrongTokenIsUnauthorized()
		{
			var uri = new Uri(_servers.MediaUrl);
			var connection = ValralioConnection.FromAddress(uri.Host, uri.Port, ValralioConnectionType.Local, "not-a-token");

			var tested = StandIn.Wait<ValralioConnection>(done => connection.TryTestConnectionAsync(done));

			Assert.Equal(ConnectionState.Unauthorized, tested.State);
		}

		[Fact]
		public void ContainerPagesFollowStartAndSize()
		{
			var uri = new Uri(_servers.MediaUrl);
			var client = PlexClient.FromConnection(ValralioConnection.FromAddress(uri.Host, uri.Port, ValralioConnectionType.Local, AccountService.AccountToken));

			// The last two arguments set start 1 and size 1, so one child comes back while
			// totalSize still counts both items in the section.
			var page = StandIn.Wait<ValralioMediaServerResult>(done => client.GetContainerAsyncNoCache("/library/sections/1/all", (r, res) => done(res), 1, 1));

			Assert.True(page.IsSuccessful);
			Assert.Equal(2, page.Container.Get<int>("totalSize"));
			var movie = Assert.Single(page.Container.Children);
			Assert.Equal("The Quiet Harbour", movie.GetTitle());
			Assert.Equal(PlexItemType.MovieItem, movie.Type);
			Assert.Equal("/library/metadata/1", movie.Address);
		}
	}
}
