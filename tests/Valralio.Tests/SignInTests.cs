/*
 * Drives sign-in, sign-out and user switching through the app's own dialogs and home page. Each
 * step runs on the UI thread through AppHost.OnUi. Each asynchronous outcome is awaited with
 * AppHost.WaitFor, which takes a condition, a limit in seconds and a description. Every test
 * begins from AppHost.SignedInAtHome. SignOutFromHome is shared by the test that needs the PIN
 * dialog open before typing a password.
 */
using System.Linq;
using BraviNor;
using DalriDor;
using DalriDor.Dialogs;
using DalriDor.Pages;
using DalriDor.Tiles;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using Microsoft.Xna.Framework.GamerServices;
using PlexResources;
using StubServer;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// Password sign-in, sign-out, Home-user switching and the parental gate, driven through the
	/// app's dialogs and home page.
	/// </summary>
	[Collection("StandIn")]
	public class SignInTests
	{
		static MainViewModel App { get { return AppHost.App; } }

		/// <summary>
		/// Signs out from the home actions row and waits for the PIN dialog.
		/// </summary>
		static PlexSignInModelContent SignOutFromHome()
		{
			// Single fails unless the home page has exactly one actions row; its Settings action
			// is what signs out here, as the wait below confirms.
			AppHost.OnUi(() => ((HomePageContent)App.Content).HubSections.Select(h => h.Content).OfType<HomeActionsHubSection>().Single().Settings.Action());
			// The status alone is not enough, because the dialog must also be showing before it is
			// read and returned.
			AppHost.WaitFor(() => App.Account.Status == ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode
				&& App.DialogContent is PlexSignInModelContent, 30, "the PIN sign-in dialog");
			return AppHost.OnUi(() => (PlexSignInModelContent)App.DialogContent);
		}

		[Fact]
		public void SignOutFromSettingsClearsAccountAndShowsPinDialog()
		{
			AppHost.SignedInAtHome();
			AppHost.OnUi(() => App.SelectServerCommand.Execute(null));
			// The manager goes back to None once the dialog's server refresh is over, and the
			// steps below start only then.
			AppHost.WaitFor(() => ValralioServerManager.Current.State == ValralioServersState.None, 30, "the dialog's server refresh");
			AppHost.OnUi(() => ((PlexServerChooseModalContent)App.DialogContent).General.Action());
			// In this flow the settings page's BackAction is the sign-out, as the wait below
			// shows.
			AppHost.OnUi(() => ((SettingsGeneralModelContent)App.DialogContent).BackAction.Action());

			// A non-empty code shows the dialog has already fetched its PIN and has not just
			// opened.
			AppHost.WaitFor(() => App.Account.Status == ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode
				&& App.DialogContent is PlexSignInModelContent s && !string.IsNullOrEmpty(s.PinData.Code), 30, "the PIN sign-in dialog with a code");
			AppHost.OnUi(() =>
			{
				// Sign-out clears the token, the current server, the stored active server and the
				// manager's server list alike.
				Assert.Null(App.Account.PlexAuthToken);
				Assert.Null(App.Account.CurrentServer);
				Assert.Null(App.Account.Store.Data.ActiveServer);
				Assert.Empty(ValralioServerManager.Current.Servers);
			});
		}

		[Fact]
		public void PasswordSignInRefusesWrongPasswordThenSignsIn()
		{
			AppHost.SignedInAtHome();
			var dialog = SignOutFromHome();
			AppHost.OnUi(() => dialog.SignInWithPasswordCommand.Execute(null));
			// State is compared as a string, so renaming that state breaks this check.
			Assert.Equal("NotSignedIntoValralio_WithPassword", AppHost.OnUi(() => dialog.State));

			AppHost.OnUi(() =>
			{
				dialog.Username = AccountService.Username;
				dialog.Password = "wrong";
				dialog.SignIntoPlexCommand.Execute(null);
			});
			// IsBusy must also be false, so ErrorText is read only after the request has finished.
			AppHost.WaitFor(() => App.Account.Status == ValralioAccountStatusKind.ErrorSigningIntoValralio && !dialog.IsBusy, 30, "the bad-login error");
			Assert.Equal(AppStrings.ErrorBadLogin, AppHost.OnUi(() => dialog.ErrorText));
			// A failed sign-in keeps the same dialog instance open for another try.
			Assert.Same(dialog, AppHost.OnUi(() => App.DialogContent));

			AppHost.OnUi(() =>
			{
				// An empty field is refused at once, without asking the service.
				dialog.Password = string.Empty;
				dialog.SignIntoPlexCommand.Execute(null);
				Assert.Equal(ValralioAccountStatusKind.ErrorSigningIntoValralio, App.Account.Status);
				// An empty password gives the same BadLogin kind as a wrong one, set before
				// Execute returns, hence no wait here.
				Assert.Equal(SignInErrorKind.BadLogin, App.Account.ErrorStatus);

				dialog.Password = AccountService.Password;
				dialog.SignIntoPlexCommand.Execute(null);
			});
			AppHost.WaitFor(() => App.Account.Status == ValralioAccountStatusKind.SignedIn && App.DialogContent == null
				&& App.Content is HomePageContent && App.Account.CurrentServer != null, 30, "signed in at home with a server");
			Assert.Equal(AccountService.Username, AppHost.OnUi(() => App.Account.ValralioUsername));
		}

		[Fact]
		public void SwitchesToProtectedUserWithPinAndBack()
		{
			AppHost.SignedInAtHome();
			AppHost.OnUi(() => App.SelectServerCommand.Execute(null));
			AppHost.OnUi(() => ((PlexServerChooseModalContent)App.DialogContent).SwitchUserAction.Action());
			// The picker holds two user items: the account's own user and the protected one.
			AppHost.WaitFor(() => App.DialogContent is ChooseModalContent c && c.Items.Count == 2 && c.Items.All(i => i is UserChoiceItem), 30, "the user picker");

			var robin = AppHost.OnUi(() => ((ChooseModalContent)App.DialogContent).Items.Cast<UserChoiceItem>().Single(u => u.IsProtected));
			AppHost.OnUi(() => robin.ChoiceCommand.Execute(null));
			var pin = AppHost.OnUi(() => (PinModalContent)App.DialogContent);
			int shown = -1;
			// shown keeps the last value the dialog reports through KeyPress, and after the wrong
			// PIN that value must be back at 0.
			pin.KeyPress = n => shown = n;

			AppHost.OnUi(() =>
			{
				pin.ButtonNineAction.Action();
				pin.ButtonNineAction.Action();
				pin.ButtonNineAction.Action();
				pin.ButtonNineAction.Action();
				// TextChanged is called by hand after the four presses, as the view would on a
				// text change.
				pin.TextChanged();
			});
			AppHost.WaitFor(() => App.Toaster.Text == AppStrings.WrongPinText, 30, "the wrong-PIN toast");
			AppHost.OnUi(() =>
			{
				Assert.Equal(0, shown);
				Assert.False(pin.IsBusy);
				// A refused PIN leaves the account's own user active.
				Assert.Equal(AccountService.AccountId, App.Account.PlexuserId);
			});

			// The old hub list is kept so the reload after the switch can be seen as a new list by
			// reference.
			var oldHubs = AppHost.OnUi(() => ((HomePageContent)App.Content).HubSections);
			AppHost.OnUi(() =>
			{
				foreach (char c in AccountService.ProtectedUserPin)
					new[] { pin.ButtonZeroAction, pin.ButtonOneAction, pin.ButtonTwoAction, pin.ButtonThreeAction, pin.ButtonFourAction }[c - '0'].Action();
				pin.TextChanged();
			});
			// A new hub list together with IsReady means the home page was rebuilt for the new
			// user.
			AppHost.WaitFor(() => App.Account.PlexuserId == AccountService.ProtectedUserId && App.DialogContent == null
				&& App.Content is HomePageContent home && home.HubSections != oldHubs && home.IsReady && !App.IsAppBusy, 30, "Robin at home, reloaded");
			// The protected user is signed in with a token of its own, not the account's.
			Assert.NotEqual(AccountService.AccountToken, AppHost.OnUi(() => App.Account.PlexAuthToken));

			// Back to the account's own, unprotected user: no PIN asked.
			AppHost.OnUi(() => App.SelectServerCommand.Execute(null));
			AppHost.OnUi(() => ((PlexServerChooseModalContent)App.DialogContent).SwitchUserAction.Action());
			AppHost.WaitFor(() => App.DialogContent is ChooseModalContent c && c.Items.Count == 2 && c.Items.All(i => i is UserChoiceItem), 30, "the user picker");
			// The unprotected choice goes straight home without a PIN dialog, as the wait below
			// checks.
			AppHost.OnUi(() => ((ChooseModalContent)App.DialogContent).Items.Cast<UserChoiceItem>().Single(u => !u.IsProtected).ChoiceCommand.Execute(null));
			AppHost.WaitFor(() => App.Account.PlexuserId == AccountService.AccountId && App.DialogContent == null
				&& App.Content is HomePageContent && !App.IsAppBusy, 30, "the account's user at home");
		}

		/// <summary>
		/// A profile change (the shell refreshes the signed-in gamers) under a family setting that
		/// blocks unrated content hides channels and the account's Watch Later and Recommended rows;
		/// lifting it shows them again. Each change signs the account back in and returns home.
		/// </summary>
		[Fact]
		public void ParentalGateFollowsProfileChanges()
		{
			AppHost.SignedInAtHome();
			try
			{
				// The block is set inside try so the finally lifts it even if an assertion fails,
				// and Refresh then stands for the profile change.
				ContentRating.UnratedBlocked = true;
				AppHost.OnUi(() => App.SignedInGamers.Refresh());
				AppHost.SignedInAtHome();
				AppHost.WaitFor(() => !App.IsAppBusy, 20, "home loaded");
				AppHost.OnUi(() =>
				{
					Assert.False(App.AllowUnratedContent);
					Assert.False(App.CanShowChannels);
					Assert.Empty(AccountTests.RowTiles(AccountTests.QueueRow));
					Assert.Empty(AccountTests.RowTiles(AccountTests.RecommendedRow));
				});
			}
			finally
			{
				ContentRating.UnratedBlocked = false;
			}
			// Lifting the block needs a second profile refresh before the app sees it.
			AppHost.OnUi(() => App.SignedInGamers.Refresh());
			AppHost.SignedInAtHome();
			AppHost.OnUi(() =>
			{
				Assert.True(App.AllowUnratedContent);
				Assert.True(App.CanShowChannels);
			});
			// The flags hold at once, but the rows refill asynchronously, so they are waited for.
			AppHost.WaitFor(() => AccountTests.RowTiles(AccountTests.QueueRow).Count > 0 && AccountTests.RowTiles(AccountTests.RecommendedRow).Count > 0, 20, "the account rows back");
		}
	}
}
