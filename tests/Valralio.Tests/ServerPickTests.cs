/*
 * Tests the server choice dialog and relay connection by adding extra servers to the StandIn
 * account's list, each with a version and a port that answers, refuses or never replies. Tests
 * open the dialog through SelectServerCommand and wait until its list has the expected count with
 * ValralioServerManager back in state None. They then act on items and check toasts, the current
 * server and the reloaded home page. Dispose runs after every test and restores the single media
 * server as current, direct and available, so the next test starts from it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BraviNor;
using DalriDor;
using DalriDor.Dialogs;
using DalriDor.Helpers;
using DalriDor.Pages;
using PlexResources;
using StubServer;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// The server &amp; settings dialog with more servers in the account's list, and relay.
	/// </summary>
	[Collection("StandIn")]
	public class ServerPickTests : IDisposable
	{
		static MainViewModel App { get { return AppHost.App; } }

		static string MediaId { get { return StandIn.Servers.Media.MachineIdentifier; } }

		static int MediaPort { get { return new Uri(StandIn.Servers.MediaUrl).Port; } }

		/// <summary>
		/// A loopback port nothing listens on.
		/// </summary>
		static int ClosedPort()
		{
			// Binding port 0 lets the system pick a free port. Stopping the listener frees it, so
			// connections to it are refused unless something else claims it in the meantime.
			var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Opens the dialog (X on home) and waits for its list to hold this many servers with the
		/// server manager settled.
		/// </summary>
		static PlexServerChooseModalContent OpenChooser(int servers)
		{
			AppHost.OnUi(() => App.SelectServerCommand.Execute(null));
			var chooser = AppHost.OnUi(() => (PlexServerChooseModalContent)App.DialogContent);
			// Also waiting for state None keeps the test from reading items while the manager is
			// still testing servers.
			AppHost.WaitFor(() => chooser.ServersList.Items.Count == servers && ValralioServerManager.Current.State == ValralioServersState.None, 30, servers + " servers listed");
			return chooser;
		}

		static PlexServerChoiceItem Item(PlexServerChooseModalContent chooser, string id)
		{
			// Single throws if the ID is missing or appears twice.
			return AppHost.OnUi(() => chooser.ServersList.Items.Cast<PlexServerChoiceItem>().Single(i => i.Server.Id == id));
		}

		/// <summary>
		/// Back to the media server alone, active and available.
		/// </summary>
		public void Dispose()
		{
			// Cleared before any early return, so a forced relay never carries into the next test.
			ValralioServerManager.ForceRelayConnection = false;
			StandIn.Servers.RemoveAddedServers();
			// If the app never started or the test left it signed out, there is nothing more to
			// restore.
			if (App == null || AppHost.OnUi(() => App.Account.Status != ValralioAccountStatusKind.SignedIn))
				return;
			AppHost.OnUi(() => App.CloseAnyDialogs());
			AppHost.WaitFor(() => ValralioServerManager.Current.State == ValralioServersState.None, 30, "the manager settled");
			// Refresh(true) reloads the list after the added servers are removed. The wait then
			// needs exactly one server, the media one, available and not relayed.
			AppHost.OnUi(() => App.Account.Refresh(true));
			AppHost.WaitFor(() => ValralioServerManager.Current.State == ValralioServersState.None && ValralioServerManager.Current.Servers.Count == 1
				&& App.Account.CurrentServer != null && App.Account.CurrentServer.Id == MediaId && App.Account.CurrentServer.IsAvailable
				&& !App.Account.CurrentServer.IsRelayConnected, 30, "the media server alone");
		}

		[Fact]
		public void ListsServersSwitchesToReachableOneAndRefusesUnavailableAndOld()
		{
			AppHost.SignedInAtHome();
			// Attic is version 1.2 on a closed port, Basement 1.2 on the media server's port, and
			// Cellar 0.9 on that same port, below the minimum version.
			StandIn.Servers.AddServer("Attic", "attic", "1.2.0.0", ClosedPort());
			StandIn.Servers.AddServer("Basement", "basement", "1.2.0.0", MediaPort);
			StandIn.Servers.AddServer("Cellar", "cellar", "0.9.0.0", MediaPort);

			var chooser = OpenChooser(4);
			AppHost.OnUi(() =>
			{
				var items = chooser.ServersList.Items.Cast<PlexServerChoiceItem>().ToList();
				// Expected order: the current server, then the reachable one, the unreachable one
				// and the outdated one.
				Assert.Equal(new[] { MediaId, "basement", "attic", "cellar" }, items.Select(i => i.Server.Id));
				Assert.True(items[0].IsCurrentServer);
				Assert.Equal(PlexServerViewModel.ServerAvailable, items[1].Server.Status);
				Assert.Equal(AppStrings.UnavailableText, items[2].Server.StatusText);
				Assert.Equal(string.Format(AppStrings.HigherMediaServerVersionRequired, ValralioServerManager.MinimumServerVersion), items[3].Server.AdditionalStatusText);
				Assert.False(chooser.IsBusy);
				Assert.False(chooser.HasNoServers);
			});

			// Choosing an unavailable or outdated server only shows a toast; the dialog and the
			// current server stay as they were.
			AppHost.OnUi(() => Item(chooser, "attic").Action());
			Assert.Equal(AppStrings.SelectedServerUnavailableToast, AppHost.OnUi(() => App.Toaster.Text));
			AppHost.OnUi(() => Item(chooser, "cellar").Action());
			Assert.Equal(AppStrings.SelectedServerOldToast, AppHost.OnUi(() => App.Toaster.Text));
			AppHost.OnUi(() => Assert.Same(chooser, App.DialogContent));
			AppHost.OnUi(() => Assert.Equal(MediaId, App.Account.CurrentServer.Id));

			// Captured so the wait can recognize a reload by a new HubSections instance.
			var oldHubs = AppHost.OnUi(() => ((HomePageContent)App.Content).HubSections);
			AppHost.OnUi(() => Item(chooser, "basement").Action());
			AppHost.WaitFor(() => App.DialogContent == null && App.Account.CurrentServer.Id == "basement" && App.Content is HomePageContent home
				&& home.HubSections != null && home.HubSections != oldHubs && home.IsReady, 30, "home reloaded from the chosen server");

			// The chosen server leaves the account's list while the dialog is open: the dialog drops
			// that server, not another.
			chooser = OpenChooser(4);
			Assert.Equal("basement", AppHost.OnUi(() => chooser.ServersList.Items.Cast<PlexServerChoiceItem>().First().Server.Id));
			// Drops every added server, then re-adds only Attic, so Basement, the current server,
			// leaves the list.
			StandIn.Servers.RemoveAddedServers();
			StandIn.Servers.AddServer("Attic", "attic", "1.2.0.0", ClosedPort());
			AppHost.OnUi(() => App.Account.Refresh(false));
			AppHost.WaitFor(() => chooser.ServersList.Items.Count == 2 && ValralioServerManager.Current.State == ValralioServersState.None, 30, "two servers listed");
			AppHost.OnUi(() => Assert.Equal(new[] { MediaId, "attic" }, chooser.ServersList.Items.Cast<PlexServerChoiceItem>().Select(i => i.Server.Id)));
			AppHost.OnUi(() => Assert.Equal(MediaId, App.Account.CurrentServer.Id));
		}

		[Fact]
		public void SignInMakesTheReachableServerActiveWhenAnUnreachableOneIsTestedFirst()
		{
			AppHost.SignedInAtHome();
			StandIn.Servers.AddServer("Attic", "attic", "1.2.0.0", ClosedPort());
			// Attic is added before signing out so the sign-in below sees it alongside the media
			// server.
			AppHost.OnUi(() => App.Account.SignOutValralio());
			AppHost.WaitFor(() => App.DialogContent is PlexSignInModelContent && App.Account.Status == ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode, 30, "signed out");
			AppHost.OnUi(() => App.Account.SignIntoValralio(AccountService.Username, AccountService.Password, () => { }));
			AppHost.WaitFor(() => App.Account.CurrentServer != null && ValralioServerManager.Current.State == ValralioServersState.None, 30, "a current server");
			AppHost.OnUi(() => Assert.Equal(MediaId, App.Account.CurrentServer.Id));
		}

		[Fact]
		public void ClosingTheDialogMidTestStillLetsTheNextRefreshTestAgain()
		{
			AppHost.SignedInAtHome();
			// A server that takes connections and never answers: its test runs until cancelled.
			var silent = new TcpListener(System.Net.IPAddress.Loopback, 0);
			silent.Start();
			int accepted = 0;
			// A background thread can't keep the test process alive. Stopping the listener makes
			// AcceptSocket throw, ending the loop, and the catches swallow that.
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						silent.AcceptSocket();
						// Each accepted connection counts one test of the silent server.
						Interlocked.Increment(ref accepted);
					}
				}
				catch (SocketException) { }
				catch (ObjectDisposedException) { }
			}) { IsBackground = true }.Start();
			try
			{
				StandIn.Servers.AddServer("Attic", "attic", "1.2.0.0", ((IPEndPoint)silent.LocalEndpoint).Port);
				AppHost.OnUi(() => App.SelectServerCommand.Execute(null));
				AppHost.WaitFor(() => Volatile.Read(ref accepted) == 1, 30, "the silent server's test");
				// Closes the dialog while that first test is still waiting.
				AppHost.OnUi(() => App.CloseAnyDialogs());
				AppHost.WaitFor(() => ValralioServerManager.Current.State == ValralioServersState.None, 30, "the manager settled");

				AppHost.OnUi(() => App.Account.Refresh(false));
				// A second connection shows the refresh tested the server again instead of staying
				// stuck on the cancelled test.
				AppHost.WaitFor(() => Volatile.Read(ref accepted) == 2, 30, "a new test of the silent server");
			}
			finally
			{
				silent.Stop();
			}
		}

		[Fact]
		public void ChoosingTheActiveServerWhoseDirectConnectionFailsConnectsThroughRelay()
		{
			AppHost.SignedInAtHome();
			// Direct connections count as failed; only a relay connection can come up.
			ValralioServerManager.ForceRelayConnection = true;
			var chooser = OpenChooser(1);
			var media = Item(chooser, MediaId);
			// With direct connections failing, the item must show the server as unavailable but
			// offer relay.
			AppHost.WaitFor(() => !media.Server.IsAvailable && media.Server.Status == PlexServerViewModel.ServerRelay, 30, "the server shown unavailable, relay allowed");

			AppHost.OnUi(() => media.Action());
			// Relay setup is given a 40 limit instead of the 30 used elsewhere.
			AppHost.WaitFor(() => RelayHelper.Instance.State == RelayState.RelayConnected, 40, "RelayConnected");
			AppHost.OnUi(() =>
			{
				Assert.Null(App.DialogContent);
				Assert.Equal(MediaId, App.Account.CurrentServer.Id);
				Assert.True(App.Account.CurrentServer.IsRelayConnected);
				Assert.Equal(ValralioConnectionType.Relay, ValralioServerManager.Current.ActiveServer.ActiveConnection.Type);
				Assert.True(ValralioServerManager.Current.ActiveServer.ActiveConnection.IsAvailable);
			});
		}
	}
}
