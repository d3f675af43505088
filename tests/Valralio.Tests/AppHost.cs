using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using BraviNor;
using DalriDor;
using DalriDor.Dialogs;
using DalriDor.Pages;
using DalriDor.Tiles;
using IdentityMine.Xbox.Presentation;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// The app, started the way example/Program.cs starts it, against the stand-in servers, with
	/// its storage in a temp folder of this test process.
	/// </summary>
	public static class AppHost
	{
		static readonly string _storage = Path.Combine(Path.GetTempPath(), "valralio-tests-" + Environment.ProcessId);

		static AppHost()
		{
			AppDomain.CurrentDomain.ProcessExit += (s, e) =>
			{
				if (Directory.Exists(_storage))
					Directory.Delete(_storage, true);
			};
		}

		static ValralioServerManager _manager;

		public static MainViewModel App { get; private set; }

		/// <summary>
		/// Starts a new MainViewModel; clearStorage starts from empty storage (no saved settings,
		/// profile data or previous server; the account service keeps any link);
		/// launchArguments are the shell's launch arguments (a deep link).
		/// </summary>
		public static MainViewModel Start(bool clearStorage, string launchArguments = null)
		{
			var servers = StandIn.Servers;
			Environment.SetEnvironmentVariable("VALRALIO_STORAGE_DIR", _storage);
			if (clearStorage && Directory.Exists(_storage))
				Directory.Delete(_storage, true);

			OnUi(() =>
			{
				App = new MainViewModel();
				App.Start(new ApplicationStartupInfo { LaunchArguments = launchArguments });
			});
			_manager = OnUi(() => ValralioServerManager.Current);
			return App;
		}

		/// <summary>
		/// Gets the app signed in (linking the PIN the sign-in dialog shows), with the server active
		/// and the home page's hub rows holding items; starts the app if none runs, or if a test
		/// replaced the server manager it listens to. Ends at home.
		/// </summary>
		public static void SignedInAtHome()
		{
			if (App == null || OnUi(() => ValralioServerManager.Current) != _manager)
				Start(false);

			if (OnUi(() => App.Account.Status != ValralioAccountStatusKind.SignedIn))
			{
				string code = null;
				WaitFor(() => App.Account.Status == ValralioAccountStatusKind.SignedIn
					|| (code = PinCode()) != null, 30, "a PIN code in the sign-in dialog, or sign-in");
				if (code != null)
					StandIn.Servers.LinkPin(code);
				WaitFor(() => App.Account.Status == ValralioAccountStatusKind.SignedIn, 30, "Status SignedIn");
			}

			// Started with a stored link, the app may ask which home user: the owner is chosen.
			WaitFor(() => App.Account.CurrentServer != null || OwnerChoice() != null, 30, "CurrentServer or the user choice");
			var owner = OnUi(OwnerChoice);
			if (owner != null)
				OnUi(() => owner.ChoiceCommand.Execute(null));
			WaitFor(() => App.Account.CurrentServer != null, 30, "CurrentServer");
			OnUi(() => App.GoHome());
			WaitFor(() => App.Content is HomePageContent home && home.HubSections != null
				&& home.HubSections.Any(h => h.Content is HeroTileContent c && c.Items.Count > 0), 30, "home hub rows with items");
		}

		/// <summary>
		/// The code shown by the sign-in dialog, if it is up and has one.
		/// </summary>
		static string PinCode()
		{
			var dialog = App.DialogContent as PlexSignInModelContent;
			return dialog != null && dialog.PinData != null && !string.IsNullOrEmpty(dialog.PinData.Code) ? dialog.PinData.Code : null;
		}

		/// <summary>
		/// The account owner's entry in the home-user choice dialog, if it is up.
		/// </summary>
		static UserChoiceItem OwnerChoice()
		{
			var dialog = App.DialogContent as ChooseModalContent;
			return dialog != null ? dialog.Items.OfType<UserChoiceItem>().FirstOrDefault(u => u.IsAdmin) : null;
		}

		/// <summary>
		/// The item with that rating key in a listing fetched fresh from the current server.
		/// </summary>
		public static PlexItem Fetch(string path, string ratingKey)
		{
			return StandIn.Wait<PlexItem>(done => OnUi(() => App.Account.CurrentServer.Client.GetContainerAsyncNoCache(path,
				(request, result) => done(result.Container.Children.First(c => c.Get("ratingKey") == ratingKey)))));
		}

		public static void OnUi(Action action)
		{
			Deployment.Current.Dispatcher.Invoke(action);
		}

		public static T OnUi<T>(Func<T> func)
		{
			T result = default(T);
			Deployment.Current.Dispatcher.Invoke(() => result = func());
			return result;
		}

		/// <summary>
		/// Polls the condition on the UI thread until it holds; fails after the timeout.
		/// </summary>
		public static void WaitFor(Func<bool> cond, int seconds = 30, string what = null)
		{
			var watch = Stopwatch.StartNew();
			while (!OnUi(cond))
			{
				if (watch.Elapsed > TimeSpan.FromSeconds(seconds))
					Assert.Fail("timed out after " + seconds + " s waiting for " + (what ?? "a condition"));
				Thread.Sleep(50);
			}
		}
	}
}
