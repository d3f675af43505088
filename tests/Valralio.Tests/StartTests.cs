/*
 * Starts the app from empty storage, signs in by linking the PIN the dialog shows, and checks that
 * home lists the server's movie. It then starts again without emptying storage and expects the
 * stored link to sign in with no PIN. StartAndLinkPin brings either starting state to the PIN
 * dialog first. HubTitles reads the titles of the item tiles in the home page's hero rows.
 */
using System.Linq;
using DalriDor;
using DalriDor.Dialogs;
using DalriDor.Pages;
using DalriDor.Tiles;
using Xunit;

namespace Valralio.Tests
{
	[Collection("StandIn")]
	public class StartTests
	{
		/// <summary>
		/// Starts the app on empty storage with the console not linked (a link left by an earlier
		/// test is undone as Settings' sign-out does) and links the code the sign-in dialog shows.
		/// </summary>
		static void StartAndLinkPin()
		{
			AppHost.Start(true);
			// A link left by an earlier test can sign the console in, so both states are accepted.
			AppHost.WaitFor(() => AppHost.App.Account.Status == ValralioAccountStatusKind.SignedIn
				|| AppHost.App.Account.Status == ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode, 30, "a sign-in state");
			AppHost.OnUi(() =>
			{
				if (AppHost.App.Account.Status == ValralioAccountStatusKind.SignedIn)
					AppHost.App.Account.SignOutValralio();
			});
			string code = null;
			// code is assigned inside the condition, so the value seen when the wait ends is kept.
			AppHost.WaitFor(() => (code = (AppHost.App.DialogContent as PlexSignInModelContent)?.PinData?.Code) != null, 30, "the PIN code");
			Assert.True(StandIn.Servers.LinkPin(code));
			AppHost.WaitFor(() => AppHost.App.Account.Status == ValralioAccountStatusKind.SignedIn, 30, "Status SignedIn");
		}

		static string[] HubTitles()
		{
			return AppHost.OnUi(() => ((HomePageContent)AppHost.App.Content).HubSections
				.Select(h => h.Content).OfType<HeroTileContent>().SelectMany(c => c.Items).OfType<PlexItemTileContent>()
				.Select(t => t.Item.GetTitle()).ToArray());
		}

		[Fact]
		public void StartsWithPinThenAgainWithStoredLink()
		{
			StartAndLinkPin();
			AppHost.SignedInAtHome();
			Assert.Equal("Stand-in Media Server", AppHost.OnUi(() => AppHost.App.Account.CurrentServer.Name));
			Assert.Contains("The Quiet Harbour", HubTitles());
			AppHost.WaitFor(() => ((HomePageContent)AppHost.App.Content).HubSections?.FirstOrDefault()?.Content is HomeActionsHubSection, 30, "the actions row first");

			// This start keeps storage, so the link stored by the first sign-in is what signs in.
			AppHost.Start(false);
			AppHost.WaitFor(() => AppHost.App.Account.Status == ValralioAccountStatusKind.SignedIn, 30, "signed in with the stored link");
			AppHost.SignedInAtHome();
			Assert.Contains("The Quiet Harbour", HubTitles());
		}
	}
}
