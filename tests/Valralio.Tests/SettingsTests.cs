using System;
using System.Collections.Generic;
using System.Linq;
using BraviNor;
using DalriDor;
using DalriDor.Dialogs;
using DalriDor.Pages;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.Presentation.ViewModel.Tile;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using StubServer;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// Settings, logging, deep links and the network-error prompt, against the stand-in servers.
	/// </summary>
	[Collection("StandIn")]
	public class SettingsTests
	{
		/// <summary>
		/// The server and settings dialog (the X button on the home page).
		/// </summary>
		static PlexServerChooseModalContent OpenServerAndSettings()
		{
			AppHost.SignedInAtHome();
			return AppHost.OnUi(() =>
			{
				var chooser = new PlexServerChooseModalContent();
				AppHost.App.ShowDialog(chooser);
				return chooser;
			});
		}

		static SettingsGeneralModelContent OpenSettings()
		{
			var chooser = OpenServerAndSettings();
			AppHost.OnUi(() => chooser.General.ActionCommand.Execute(null));
			return AppHost.OnUi(() => (SettingsGeneralModelContent)AppHost.App.DialogContent);
		}

		/// <summary>
		/// A new launch with these arguments, until done holds; the account owner is chosen if the
		/// home-user picker comes up (the deep link may close it first).
		/// </summary>
		static void Relaunch(string launchArguments, Func<bool> done, string what)
		{
			DeepLinkSupport.ResetDeeplinking();
			AppHost.Start(false, launchArguments);
			AppHost.WaitFor(() =>
			{
				var picker = AppHost.App.DialogContent as ChooseModalContent;
				if (picker != null && picker.Title == PlexResources.AppStrings.SelectUserText)
					picker.Items.First(u => u.Text == AccountService.Username).ChoiceCommand.Execute(null);
				return done();
			}, 60, what);
		}

		static LocalProfileData Profile { get { return AppHost.OnUi(() => AppHost.App.Account.Store.Data); } }

		[Fact]
		public void ThemeMusicAndSubtitleSizeSurviveRestartAndDeepLinkPlaysWithThatSize()
		{
			var chooser = OpenServerAndSettings();
			AppHost.OnUi(() => chooser.SubtitleAction.ActionCommand.Execute(null));
			AppHost.OnUi(() => ((ChooseModalContent)AppHost.App.DialogContent).Items.First(i => i.Text == PlexResources.AppStrings.LargeText).ChoiceCommand.Execute(null));
			AppHost.OnUi(() => AppHost.App.CloseAnyDialogs());

			var settings = OpenSettings();
			AppHost.WaitFor(() => settings.UserName == AccountService.Username && settings.ValralioUserEmail == AccountService.Email, 30, "account name and email");
			bool themeMusic = Profile.IsThemeMusicEnabled, notified = Profile.HasReceivedPresenceNotification;
			AppHost.OnUi(() => settings.ToggleAction.ActionCommand.Execute(null));
			// Saving the toggle leaves the video-sharing notice's flag alone.
			Assert.Equal(notified, Profile.HasReceivedPresenceNotification);
			AppHost.OnUi(() => AppHost.App.CloseAnyDialogs());

			// A new launch with a deep link to the hevc movie, which is transcoded.
			Relaunch("serverid=" + StandIn.Servers.Media.MachineIdentifier + "&item=2",
				() => AppHost.App.Content is PlexVideoPlayerContent p && p.Title == "Copper Mountain Run", "the deep link's movie in the player");
			Assert.Equal(!themeMusic, Profile.IsThemeMusicEnabled);
			Assert.Equal(160, Profile.SubtitleSize);

			var player = AppHost.OnUi(() => (PlexVideoPlayerContent)AppHost.App.Content);
			var actions = StandIn.Wait<List<VideoPlayActionContent>>(done => AppHost.OnUi(() => player.GetPlayActions(done)));
			Assert.Contains("subtitleSize=160", actions[0].PlayUrl.OriginalString);
			// The player is the launch's first page; the next test starts from the home page.
			AppHost.OnUi(() => { AppHost.App.ResetNavigation(); AppHost.App.GoHome(); });
		}

		[Fact]
		public void DeepLinkToUnknownServerShowsTheFailureDialog()
		{
			AppHost.SignedInAtHome();
			Relaunch("serverid=0000&item=1",
				() => AppHost.App.DialogContent is ConfirmationModalContent c && c.Title == PlexResources.AppStrings.ItemNotFound, "the deep-link failure dialog");
			AppHost.OnUi(() => ((ConfirmationModalContent)AppHost.App.DialogContent).CancelCommand.Execute(null));
			AppHost.WaitFor(() => AppHost.App.DialogContent == null && AppHost.App.Content is HomePageContent, 30, "home");
		}

		[Fact]
		public void LoggingSendsLinesAtTheServersLevelsUntilTurnedOff()
		{
			var settings = OpenSettings();
			AppHost.OnUi(() => settings.EnableLoggingAction.ActionCommand.Execute(null));
			AppHost.WaitFor(() => StandIn.Servers.Media.Requests.Any(r => r == "POST /log/networked?minutes=10") && ((DalriDor.Core.ValralioTrace)LoggerHelper.Current).IsLogging, 30, "networked logging");
			LoggerHelper.Error("settings test User line");
			LoggerHelper.Error("settings test error line");
			AppHost.WaitFor(() => StandIn.Servers.Media.Requests.Any(r => r.StartsWith("GET /log?level=0&message=settings test error line")), 30, "the error line at level 0");
			Assert.DoesNotContain(StandIn.Servers.Media.Requests, r => r.Contains("User line"));

			AppHost.OnUi(() => settings.EnableLoggingAction.ActionCommand.Execute(null));
			Assert.False(AppHost.OnUi(() => ((DalriDor.Core.ValralioTrace)LoggerHelper.Current).IsLogging));
			AppHost.OnUi(() => AppHost.App.CloseAnyDialogs());
		}

		[Fact]
		public void FailedRequestPromptsRetryThenCancelDeliversFailure()
		{
			AppHost.SignedInAtHome();
			// A server that is down: a stand-in started and stopped again, so its port is free.
			var down = StubServers.Start();
			var address = new Uri(down.MediaUrl);
			down.Stop();
			var client = PlexClient.FromConnection(new ValralioConnection(address) { AccessToken = AccountService.AccountToken });

			ValralioMediaServerResult result = null;
			AppHost.OnUi(() => client.GetContainerAsync("/library/sections", (req, res) => result = res));
			AppHost.WaitFor(() => AppHost.App.DialogContent is NetworkErrorRetryModalContent, 30, "the retry prompt");

			// Retry once the server is back: the request is sent again and succeeds.
			using (StubServers.Start(address.Port))
			{
				AppHost.OnUi(() => ((NetworkErrorRetryModalContent)AppHost.App.DialogContent).RetryCommand.Execute(null));
				AppHost.WaitFor(() => result != null, 30, "the retried request's result");
				Assert.True(result.IsSuccessful);
			}

			result = null;
			AppHost.OnUi(() => client.GetContainerAsync("/library/sections?again", (req, res) => result = res));
			AppHost.WaitFor(() => AppHost.App.DialogContent is NetworkErrorRetryModalContent, 30, "the retry prompt again");
			AppHost.OnUi(() => ((NetworkErrorRetryModalContent)AppHost.App.DialogContent).CancelCommand.Execute(null));
			AppHost.WaitFor(() => result != null, 30, "the failure");
			Assert.False(result.IsSuccessful);
			Assert.Null(AppHost.OnUi(() => AppHost.App.DialogContent));
		}
	}
}
