/*
 * Acts as the application's root view model: it sets up services and event subscriptions at
 * startup, chooses pages for the home, search and X-button actions, and rebuilds the controller
 * legend and voice commands whenever the current page changes. It maps the signed-in owner's or
 * the console's locale to a resource culture and turns voice control on or off to match. It saves
 * and restores the active play queue through the account store, keeping video, then photo, then
 * audio in that order of priority. Media remote commands go to music playback. It also exposes
 * lazily created playback objects and bindable flags that pages share through the static Instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IdentityMine.Xbox.Controls;
using IdentityMine.Xbox.Presentation;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.ServiceAccess;
using BraviNor;
using DalriDor.Core;
using DalriDor.Dialogs;
using DalriDor.Helpers;
using DalriDor.Pages;
using Valralio;
using PlexResources;
using Microsoft.Xbox;
using Microsoft.Xbox.Controls;

namespace DalriDor
{
	public class MainViewModel : MainViewModelBase
	{
		/// <summary>
		/// Measured in minutes: QueryIsAppIdle compares it with IdleTime.TotalMinutes, so 29.9
		/// minutes is not idle and 30.0 is.
		/// </summary>
		const int APP_IDLE_TIMEOUT = 30;

		/// <summary>
		/// Created once in OnInitialize and reused by OnHome, so going home returns to the same
		/// page instance instead of a new one.
		/// </summary>
		DalriDor.Pages.HomePageContent homePageContent;
        /// <summary>
        /// Created on the first NavigateToNowPlayingPage call and reused after that.
        /// </summary>
        DalriDor.Pages.MusicPlayerPageContent musicPlayerPageContent;

		bool isLoggingEnabled;
		bool ltLegendVisible;
		/// <summary>
		/// The hide flags start true, so the mini players stay hidden until something sets them to
		/// false.
		/// </summary>
		bool hideMiniPlayer = true;
		bool hideVideoPlayer = true;
		bool hidePhotoPlayer = true;
		/// <summary>
		/// Backing fields for the playback objects; each getter below creates its object on first
		/// access.
		/// </summary>
		NowPlaying _nowPlaying;
		NowPlayingMedia  _nowPlayingVideo;
		NowPlayingMedia  _nowPlayingPhoto;
        ThemeMusicPlayback  _themeMusicPlayback;
        bool allowUnRatedContent;
		/// <summary>
		/// Holds the subscribers of OnSetCustomFocus; SetCustomFocus invokes them.
		/// </summary>
		EventHandler setCustomFocusHandlers;
		bool channelVisibilityForActiveServer;
		/// <summary>
		/// A non-empty id means a queue of that kind is active; the save, clear and
		/// hasActivePlayQueue logic reads these ids.
		/// </summary>
		string videoPlayQueueId;
		string photoPlayQueueId;
		string remoteHost;
		bool showQueueDeleteConfirmation;
		string remoteMachineId;

		EventHandler allowUnratedContentChangedHandlers;

		public AccountStatus Account { get; private set; }

		/// <summary>
		/// The setter starts or stops tracing on every assignment, even when the value does not
		/// change, so setting true twice calls StartValralioTrace twice.
		/// </summary>
		public bool IsLoggingEnabled {
			get { return this.isLoggingEnabled; }
			set {
				this.isLoggingEnabled = value;
				RaisePropertyChanged("IsLoggingEnabled");

				if (this.isLoggingEnabled)
				{
					ValralioTrace.StartValralioTrace();
				} else {
					ValralioTrace.StopValralioTrace();
				}
			}
		}

		public bool IsHomePageLoaded { get; set; }

		public bool HomeNeedsWebContent { get; set; }

		public override string GetLocalizedString (string p)
		{
			return PlexResources.AppLocalization.GetString(p);
		}

		/// <summary>
		/// The relay flag is set before ValralioServerManager.Initialize, so it is already in place
		/// while the manager initializes, and the home page is created only after that call.
		/// </summary>
		protected override void OnInitialize(ApplicationStartupInfo info)
		{
			CacheManager.IsEnabled = true;

			HomeNeedsWebContent = false;

			//This sets the A button legend
			this.Legend.AButtonText = PlexResources.AppStrings.Select;

			//This sets the B button legend
			this.Legend.BButtonText = PlexResources.AppStrings.ExitText;

			//Subscribe to the item added event of retry queue
			RetryPromptQueue.ItemAdded += RetryQueue_ItemAdded;

			AllGamersCanAccessPlexContent = true;

			info.RequireGold = false;

			ValralioServerManager.ForceRelayConnection = AppRunConfig.ForceRelayConnection;
			ValralioServerManager.Initialize();
			this.homePageContent = new DalriDor.Pages.HomePageContent();

			Account = new AccountStatus();
			// The handler is subscribed before Account.Initialize, so a gamer change raised during
			// initialization still reaches SignedInGamers_GamersChanged.
			SignedInGamers.GamersChanged += SignedInGamers_GamersChanged;
			Account.Initialize();

			// Remote media buttons reach RootFrame_MediaCommand, which acts on them only for audio
			// playback.
			XboxApplication.Current.RootFrame.MediaCommand += new MediaCommandEventHandler(RootFrame_MediaCommand);

			//Add Search Vui Command
			MainViewModel.Instance.Vui.AddVuiCommand (MainViewModel.Instance.SearchVuiCommand, VuiCommandKind.ShowInWelcomeScreen);

			DeepLinkSupport = new DeepLinkSupport();
		}

		public static MainViewModel Instance {
			get {
				// The as cast returns null if the base singleton is not a MainViewModel or has not
				// been set yet.
				return MainViewModelBase.Instance as MainViewModel;
			}
		}

		protected override void OnSearch()
		{
			// A new search page is built on each call, unlike OnHome, which reuses its page.
			Navigate(new DalriDor.Pages.SearchPageContent());
		}

		protected override void OnHome()
		{
			this.Navigate(this.homePageContent);
		}

		protected override void OnSafeToRequestData()
		{
		}

		/// <summary>
		/// Matches the X legend set in OnUpdateLegend: on the home page X opens the server chooser,
		/// and on any other page it goes home.
		/// </summary>
		protected override void OnXButton()
		{
			if (Content is HomePageContent)
			{
				this.ShowDialog(new PlexServerChooseModalContent());
			} else {
				this.GoHome();
			}
		}

		/// <summary>
		/// Maps a lowercase language tag to the resource culture and returns the tag with an
		/// uppercase region. For example, "en-gb" selects "en-us" resources and returns "en-GB",
		/// and "de-at" selects "de-de" and returns "de-AT". Any other tag, such as "fr-fr", is used
		/// for both unchanged. The cases match only lowercase input, so "en-GB" would fall to the
		/// default.
		/// </summary>
		protected override string OnLanguageSet(string newLanguage)
		{
			AppLocalization.CultureName = newLanguage;

			switch (newLanguage)
			{
			case "en-us":
				AppLocalization.CultureName = "en-us";
				return "en-US";
			case "en-ie":
				AppLocalization.CultureName = "en-us";
				return "en-IE";
			case "en-ca":
				AppLocalization.CultureName = "en-us";
				return "en-CA";
			case "en-au":
				AppLocalization.CultureName = "en-us";
				return "en-AU";
			case "en-gb":
				AppLocalization.CultureName = "en-us";
				return "en-GB";
			case "en-nz":
				AppLocalization.CultureName = "en-us";
				return "en-NZ";
			case "de-de":
				AppLocalization.CultureName = "de-de";
				return "de-DE";
			case "de-at":
				AppLocalization.CultureName = "de-de";
				return "de-AT";
			default:
				AppLocalization.CultureName = newLanguage;
				return newLanguage;
			}
		}

		//Handle new entry in retry queue when any entry is added
		private void RetryQueue_ItemAdded(object sender, EventArgs e) {
			// noMediaRequestErrors is true when every queued item is a media-server request. That
			// includes an empty queue, because Any returns false: items [media, "x"] give false,
			// while [media] or [] give true.
			var items = RetryPromptQueue.GetRetryItems ();
			bool noMediaRequestErrors = items.Any(name => name != ValralioMediaServerRequest.MediaServerFriendlyName) == false;

			// If account status has changed, cancel retry prompt queue and return.
			if (Instance.Account.Status == ValralioAccountStatusKind.NoGamerSignedIn || (Instance.Account.Status != ValralioAccountStatusKind.SignedIn && noMediaRequestErrors != false)) {
				// The queue is cancelled when no gamer is signed in, or when the status is not
				// SignedIn and every failure is a media-server one; general service failures while
				// not signed in still reach the dialog.
				RetryPromptQueue.Cancel();
				return;
			}

			// Removing a handler that is not attached does nothing, so this detach is valid
			// whether or not Relay_StateChanged was subscribed.
			RelayHelper.Instance.StateChanged -= Relay_StateChanged;

			// Only one retry dialog is shown at a time; items added while it is open wait in the
			// queue without opening a second dialog.
			if (!(Instance.DialogContent is NetworkErrorRetryModalContent))
			{
				// Uses the media-server error text when all failures are media-server requests,
				// and the general service text otherwise.
				Instance.ShowDialog(new NetworkErrorRetryModalContent()
				{
					ErrorText = (noMediaRequestErrors ? PlexResources.AppStrings.MediaServerConnectionError : PlexResources.AppStrings.ServiceFailedText),
					RetryButtonText = PlexResources.AppStrings.RetryText,
					CancelButtonText = PlexResources.AppStrings.ReturnText
				});
			}
		}

		/// <summary>
		/// Detaches itself first, so it handles a single state change. When signed in,
		/// RelayConnected retries the queue, NoRelay shows the retry dialog unless one is already
		/// open, and any other state leaves the queue pending. When not signed in, the queue is
		/// cancelled.
		/// </summary>
		private void Relay_StateChanged(object sender, EventArgs e){

			RelayHelper.Instance.StateChanged -= Relay_StateChanged;

			// Do not process if user is signed out.
			if (Instance.Account.Status == ValralioAccountStatusKind.SignedIn) {
				if (RelayHelper.Instance.State == RelayState.RelayConnected) {
					RetryPromptQueue.Retry ();
					return;
				} else if (RelayHelper.Instance.State == RelayState.NoRelay) {
					if (!(Instance.DialogContent is NetworkErrorRetryModalContent)) {
						var items = RetryPromptQueue.GetRetryItems ();
						bool noMediaRequestErrors = items.Any(name => name != ValralioMediaServerRequest.MediaServerFriendlyName) == false;
						Instance.ShowDialog (
							new NetworkErrorRetryModalContent () {
								ErrorText = (noMediaRequestErrors ? PlexResources.AppStrings.MediaServerConnectionError : PlexResources.AppStrings.ServiceFailedText),
								RetryButtonText = PlexResources.AppStrings.RetryText,
								CancelButtonText = PlexResources.AppStrings.ReturnText
							});
						return;
					}	
				}
				} else {
					RetryPromptQueue.Cancel ();
				}
			}

		protected override bool QueryIsAppIdle()
		{
			// Idle once IdleTime reaches APP_IDLE_TIMEOUT minutes.
			return IdleTime.TotalMinutes >= APP_IDLE_TIMEOUT;
		}

		/// <summary>
		/// Rebuilds the legend and voice commands for the current page: X and its voice command
		/// first, then B, and Y only when Back does not exit.
		/// </summary>
		protected override void OnUpdateLegend() {
			this.Legend.AButtonText = PlexResources.AppStrings.Select;

			// On the home page X selects a server and the server voice command is registered; on
			// other pages X goes home, and the server command is swapped for the home command.
			if (Content is HomePageContent) {
				this.Legend.XButtonText = PlexResources.AppStrings.SelectServerText;
				Instance.SelectServerVuiCommand.DisplayText = PlexResources.AppStrings.SelectServerText;
				Instance.Vui.AddVuiCommand (Instance.SelectServerVuiCommand, VuiCommandKind.ShowInWelcomeScreen);
			} else {
				this.Legend.XButtonText = PlexResources.AppStrings.Home;
				Instance.Vui.RemoveVuiCommand (Instance.SelectServerVuiCommand);
				Instance.Vui.AddVuiCommand (Instance.OnHomeVuiCommand, VuiCommandKind.ShowInWelcomeScreen);
			}

			// When Back exits, B shows exit and the home voice command just added is removed
			// again, so exit-on-back pages never offer it.
			if (Instance.BackButtonExits) {
				this.Legend.BButtonText = PlexResources.AppStrings.ExitText;
				Instance.Vui.RemoveVuiCommand (Instance.OnHomeVuiCommand);
			} else //Display Return to PMS for registered Plex Users
			{
				ValralioServer activeServer = (ValralioServerManager.Current != null) ? ValralioServerManager.Current.ActiveServer : null;

				// Y shows search only when the active server exists, is not obsolete and is
				// available, the legend is not B-only, and the page is not the video or music
				// player. If the server is usable but those page conditions fail, Y keeps its
				// previous text.
				if (activeServer != null && !activeServer.IsObsolete && activeServer.IsAvailable)
				{
					bool isVideoPlayer = this.Content is PlexVideoPlayerContent || this.Content is DalriDor.Pages.MusicPlayerPageContent;

					//if not A Legend mode, Show Search
					if (!Legend.IsOnlyShowingB && !isVideoPlayer)
					{
						this.Legend.YButtonText = PlexResources.AppStrings.SearchText;
					}
				} else {
					// An unusable or missing server clears Y.
					this.Legend.YButtonText = null;
				}
			this.Legend.BButtonText = PlexResources.AppStrings.Back;
			}
		}

		//Launch Exit dialog on Xbox
		protected override void ConfirmExit() {
			//When the exit is hit on Xbox, show the confirm dialog
			this.ShowDialog(new IdentityMine.Xbox.Presentation.ViewModel.ModalContents.ConfirmationModalContent ()
				{
					Title = PlexResources.AppStrings.ExitDialogTitle,
					Text = PlexResources.AppStrings.ExitConfirm,
					CancelActionText = PlexResources.AppStrings.ReturnTo,
					CancelActionVuiText = PlexResources.AppStrings.ReturnText,
					ConfirmActionText = PlexResources.AppStrings.ExitText,
					ConfirmActionVuiText = PlexResources.AppStrings.ExitText,
					ConfirmAction = () => Application.Current.Shutdown(),
					IsCancelButtonLeftmost = true,
					KeepDialogOnHomeNavigation = true
				});
		}

		/// <summary>
		/// Persists one queue only, checking video, then photo, then audio, and reads the current
		/// item's "playQueueItemID". If no queue is active, the stored id, type and item id keep
		/// their previous values, but the host is still written and the store saved.
		/// </summary>
		public void SavePlayQueueDetails() {
			if (!string.IsNullOrEmpty (Instance.VideoPlayQueueId)) {
				Instance.Account.Store.Data.CurrentPlayQueueId = Instance.VideoPlayQueueId;
				Instance.Account.Store.Data.CurrentPlayQueueType = "video";
				Instance.Account.Store.Data.CurrentPlayQueueItemId = Instance.NowPlayingVideo.NowPlayingMediaItem.Get ("playQueueItemID");
			} else if (!string.IsNullOrEmpty (Instance.PhotoPlayQueueId)) {
				Instance.Account.Store.Data.CurrentPlayQueueId = Instance.PhotoPlayQueueId;
				Instance.Account.Store.Data.CurrentPlayQueueType = "photo";
				Instance.Account.Store.Data.CurrentPlayQueueItemId = Instance.NowPlayingPhoto.NowPlayingMediaItem.Get ("playQueueItemID");
			} else if (!string.IsNullOrEmpty (Instance.NowPlaying.AudioPlayQueueId)) {
				Instance.Account.Store.Data.CurrentPlayQueueId = Instance.NowPlaying.AudioPlayQueueId;
				Instance.Account.Store.Data.CurrentPlayQueueType = "audio";
				Instance.Account.Store.Data.CurrentPlayQueueItemId = Instance.NowPlaying.CurrentTrack.Get ("playQueueItemID");
			}

			// A null or empty host is stored as "".
			Instance.Account.Store.Data.CurrentPlayQueueHost = string.IsNullOrEmpty (Instance.RemoteHost) ? "" : Instance.RemoteHost;
			Instance.Account.Store.Save();
		}

		/// <summary>
		/// Clears the now-playing object of the first active queue, using the same priority as
		/// SavePlayQueueDetails. It then blanks the stored id, item id and host.
		/// CurrentPlayQueueType is left unchanged, but the blank ids alone stop
		/// InitializeNowPlayingWithStoreData from restoring a queue.
		/// </summary>
		public void ClearPlayQueueDetails() {
			if (!string.IsNullOrEmpty (Instance.VideoPlayQueueId)) {
				if (NowPlayingVideo != null) {
					NowPlayingVideo.ClearNowPlaying (true);
				}
			} else if (!string.IsNullOrEmpty (Instance.PhotoPlayQueueId)) {
				if (NowPlayingPhoto != null) {
					NowPlayingPhoto.ClearNowPlaying (false);
				}
			} else if (!string.IsNullOrEmpty (Instance.NowPlaying.AudioPlayQueueId)) {
				if (NowPlaying != null) {
					NowPlaying.ClearNowPlaying ();
				}
			}

			Instance.Account.Store.Data.CurrentPlayQueueId = string.Empty;
			Instance.Account.Store.Data.CurrentPlayQueueItemId = string.Empty;
			Instance.Account.Store.Data.CurrentPlayQueueHost = string.Empty;
			Instance.Account.Store.Save();
		}

		/// <summary>
		/// With no usable server, the home page is told to show its no-server content, and other
		/// pages are left alone. With a usable server, remote long polling starts instead.
		/// </summary>
		public void CheckNoServerContent() {
			ValralioServer activeServer = ValralioServerManager.Current.ActiveServer;
			if (activeServer == null || activeServer.IsUnavailable || activeServer.IsObsolete)
			{
				// While a relay connection is being attempted, the home page is left as it is.
				if (RelayHelper.Instance.State == RelayState.AttemptingRelay)
					return;

				if (Content is HomePageContent)
				{
					HomePageContent home = (Content as HomePageContent);
					home.OnNoServerContent();
				}
			}
			else
			{
				RemoteHelper.Instance.StartRemoteLongPolling();
			}
		}

		/// <summary>
		/// Requests web content for the home page after the server check, whatever that check
		/// found.
		/// </summary>
		public void SetHomePageAfterSwitch() {
			CheckNoServerContent ();

			if (Content is HomePageContent) {
				HomePageContent home = (Content as HomePageContent);
				home.RequestWebContent ();
			}
		}

		/// <summary>
		/// Resets the home page's unavailable flag; it does nothing when another page is showing.
		/// </summary>
		public void SigningOutPlex() {
			if (Content is HomePageContent) {
				HomePageContent home = (Content as HomePageContent);
				home.IsServerUnAvailable = false;
			}
		}

		/// <summary>
		/// Without an owner locale, the console language and locale codes choose the culture, and
		/// voice is enabled only for the codes listed below; that path returns early and leaves
		/// AppLocalization.CultureName untouched. With an owner locale, OnLanguageSet normalizes
		/// it, and the culture starts as en-us. The eight supported tags then replace it with their
		/// own culture and enable voice. For example, "en-GB" becomes "en-gb" and voice is enabled;
		/// "fr-FR" keeps en-us and voice is disabled.
		/// </summary>
		public void UpdateVuiForAppOwnerLocale() {
			var locale = SignedInGamers.AppOwner != null ? SignedInGamers.AppOwner.LiveLocale : null;
			if (string.IsNullOrEmpty (locale)) {
				var defaultLocale = "en-us";
				var consoleLanguage = Localization.GetConsoleLanguage ();
				var consoleLocale = Localization.GetConsoleLocale ();

				// de-de is chosen only for the pairs the list below labels as German; every other
				// console setting keeps en-us.
				if ((consoleLanguage == 3 && consoleLocale == 2) || consoleLocale == 13) {
					defaultLocale = "de-de";
				}

				var cultureInfo = RuntimeHelpers.CreateCustomCultureInfoForResources (defaultLocale);
				Localization.Culture = cultureInfo;

				// List of EN
				// 36 New Zealand Beta
				// 35 New Zealand
				// 1 US English
				// 24 Australian
				// 18 Ireland
				// 5 Canadian
				// Lang = 3 , Loc = 2 Germany
				// DE
				// 13  Austria

				if ((consoleLanguage == 1 && consoleLocale == 36) ||
					consoleLocale == 35 || consoleLocale == 1 || consoleLocale == 24 || consoleLocale == 18 || consoleLocale == 5 ||
					(consoleLanguage == 3 && consoleLocale == 2) || consoleLocale == 13) {
					Vui.IsEnabled = true;
				} else {
					Vui.IsEnabled = false;
				}

				return;
			} else {
				// OnLanguageSet returns a mixed-case tag, so the switch below lowercases it again
				// before matching.
				locale = OnLanguageSet (locale.ToLowerInvariant ());
			}
				
			var defaultCultureInfo = RuntimeHelpers.CreateCustomCultureInfoForResources ("en-us");
			Localization.Culture = defaultCultureInfo;

			switch (locale.ToLowerInvariant ()) {
			case "en-us":
			case "en-gb":
			case "en-ca":
			case "en-ie":
			case "en-nz":
			case "en-au":
			case "de-de":
			case "de-at":
				var cultureInfo = RuntimeHelpers.CreateCustomCultureInfoForResources (locale.ToLowerInvariant ());
				Localization.Culture = cultureInfo;
				Vui.IsEnabled = true;
				break;
			default:
				Vui.IsEnabled = false;
				break;
			}
		}

		void SignedInGamers_GamersChanged (object sender, EventArgs e)
		{
			// Voice is turned off first, so it stays off unless UpdateVuiForAppOwnerLocale finds a
			// supported locale.
			Vui.IsEnabled = false;
			UpdateVuiForAppOwnerLocale ();
			UpdateVuiValueForAppOwnerLocale ();

			// Calling this with no arguments binds to the parameterless private overload, not the
			// one with optional parameters.
			UpdateGamersPresence ();

			//Remove And Add Search Vui
			if (Instance.SearchVuiCommand != null)
				if (Instance.Vui.HasGrammarItem (Instance.SearchVuiCommand.SemanticValue)) {
					Instance.Vui.RemoveVuiCommand (Instance.SearchVuiCommand);
					// Clearing the field makes the SearchVuiCommand getter build a new command
					// with the new language's text; this happens only if the old command was
					// registered.
					_searchVuiCommand = null;
					Instance.Vui.AddVuiCommand (Instance.SearchVuiCommand, VuiCommandKind.ShowInWelcomeScreen);
				}

			if (Valralio.VideoQuality.Qualities != null && Valralio.VideoQuality.Qualities[VideoQualitySetting.Maximum] != null) {
				// The maximum quality entry gets its name again from resource text, so it follows
				// the new language.
				Valralio.VideoQuality.Qualities[VideoQualitySetting.Maximum].Name = PlexResources.AppStrings.MaximumText;
			}
		}

		/// <summary>
		/// Replaces the "Go_Back" grammar item with the localized phrase while keeping the
		/// command's semantic value, then clears the now-playing voice state.
		/// </summary>
		void UpdateVuiValueForAppOwnerLocale () {
			GoBackVuiCommand.DisplayText = PlexResources.AppStrings.GoBackText;
			Vui.RemoveGrammarItem ("Go_Back");
			Vui.AddGrammarItem (PlexResources.AppStrings.GoBackText, GoBackVuiCommand.SemanticValue);

			Instance.NowPlaying.ClearVui ();
		}

		/// <summary>
		/// Numbers only enabled ActionContent items, counting from 1. With format "Item {0}" and
		/// [enabled, disabled, enabled], the results are "Item 1", unchanged and "Item 2".
		/// </summary>
		public void UpdateVuiText (string formatstring, IList items)
		{
			var i = 1;
			foreach (object item in items) {
				ActionContent actionItem = item as ActionContent;
				if (actionItem != null && actionItem.IsEnabled) {
					actionItem.VuiText = string.Format (formatstring, i);
					i++;
				}
			}
		}

		void UpdateGamersPresence()
		{
			// A video player page takes priority over music: a playing video reports its title as
			// non-music, and a paused one reports not playing.
			if (Instance.Content is PlexVideoPlayerContent) {
				PlexVideoPlayerContent pVideoPlayer = (PlexVideoPlayerContent) Instance.Content;
				if (pVideoPlayer.IsPlayingVideo) {
					Account.UpdateAppOwnersPresence (true, pVideoPlayer.Title, false);
				} else {
					Account.UpdateAppOwnersPresence (false);
				}
			} else if (Instance.NowPlaying != null && Instance.NowPlaying.HasNowPlayingItem) {
				// Music reports its track title only while playing; otherwise, and when there is
				// nothing to play, the default presence is used.
				if(Instance.NowPlaying.IsPlaying)
				{
					Account.UpdateAppOwnersPresence(true, Instance.NowPlaying.CurrentTrack.GetTitle(), true);
				}
				else
				{
					Account.UpdateAppOwnersPresence ();
				}
			} else {
				Account.UpdateAppOwnersPresence ();
			}
		}

		public void UpdateGamersPresence(bool isPlaying = false, string title = "", bool isMusic = false, bool fromPlayer = false){
			// Reports the given values directly, without looking at the current page.
			Account.UpdateAppOwnersPresence(isPlaying, title, isMusic);
		}

		public void NavigateToNowPlayingPage(bool isFromRemote = false) {
			if (musicPlayerPageContent == null) {
				musicPlayerPageContent = new DalriDor.Pages.MusicPlayerPageContent ();
			}

			var replaceNeeded = false;
			if (isFromRemote) {
				musicPlayerPageContent.Context = "FromRemote";
				// A remote-started open replaces the current page if that page also came from a
				// remote, so repeated remote requests do not stack pages. Context is not reset for
				// later local calls.
				replaceNeeded = Instance.Content != null && Instance.Content.Context == "FromRemote";
			}

			if (replaceNeeded) {
				Instance.NavigateButReplace (musicPlayerPageContent);
			} else {
				Instance.Navigate (musicPlayerPageContent);
			}
		}

		/// <summary>
		/// Waits until the store has loaded, and restores only when the id, item id and type are
		/// all non-empty. RemoteHost is restored before the queue request is made.
		/// </summary>
		public void InitializeNowPlayingWithStoreData() {
			if (Instance.Account.Store != null) {
				Instance.Account.Store.WhenLoaded(() =>
					{
						if (Instance.Account.Store != null && Instance.Account.Store.Data != null &&
							!string.IsNullOrEmpty (Instance.Account.Store.Data.CurrentPlayQueueId) && !string.IsNullOrEmpty (Instance.Account.Store.Data.CurrentPlayQueueItemId) &&
							!string.IsNullOrEmpty (Instance.Account.Store.Data.CurrentPlayQueueType)) {

							Instance.RemoteHost = Instance.Account.Store.Data.CurrentPlayQueueHost;

							PlayQueueHelper.GetplayQueueOnAppLaunch (Instance.Account.Store.Data.CurrentPlayQueueId, Instance.Account.Store.Data.CurrentPlayQueueType, Instance.Account.Store.Data.CurrentPlayQueueItemId);

							// The int cast converts between the stored enum and
							// NowPlaying.LoopStates, so their numeric values must match.
							int repeateValue = (int)Instance.Account.Store.Data.NowPlayingLoopingSate;
							Instance.NowPlaying.CurrentLoopingState = (NowPlaying.LoopStates)repeateValue;
							Instance.NowPlaying.IsShuffled = Instance.Account.Store.Data.NowPlayingIsShuffled;
						}
					});
			}
		}

		void RootFrame_MediaCommand (object sender, MediaCommandEventArgs e)
		{
			// Acts only when there is an audio item and no video is playing. FastForward and
			// Rewind skip tracks, and other commands are ignored.
			if (NowPlaying != null && NowPlaying.HasNowPlayingItem && !NowPlaying.IsVideoPlaybackActive) {
				switch (e.MediaCommand) {
				case MediaCommand.Play:
					NowPlaying.Play ();
					break;
				case MediaCommand.Pause:
					NowPlaying.Pause ();
					break;
				case MediaCommand.PlayPause:
					NowPlaying.PlayPause ();
					break;
				case MediaCommand.Stop:
					NowPlaying.Stop ();
					break;
				case MediaCommand.FastForward:
					NowPlaying.GoToNextTrack (true);
					break;
				case MediaCommand.Rewind:
					NowPlaying.GoToPreviousTrack (true);
					break;
				default:
					break;
				}
			}
		}

		/// <summary>
		/// The explicit accessors store subscribers in the field that SetCustomFocus invokes with
		/// null event args.
		/// </summary>
		public event EventHandler OnSetCustomFocus
		{
			add { setCustomFocusHandlers += value; }
			remove { setCustomFocusHandlers -= value; }
		}

		public void SetCustomFocus ()
		{
			if (setCustomFocusHandlers != null)
				setCustomFocusHandlers(this, null);
		}

		public event EventHandler OnAllowUnratedContentChanged
		{
			// Subscribers are invoked by the AllowUnratedContent setter after a real change.
			add { allowUnratedContentChangedHandlers += value; }

			remove { allowUnratedContentChangedHandlers -= value; }
		}

		public string NextText
		{
			get { return PlexResources.AppStrings.NextText; }
		}

		public string PreviousText
		{
			get { return PlexResources.AppStrings.PreviousText; }
		}

		public string SelectServerText
		{
			get { return PlexResources.AppStrings.SelectServerText; }
		}

		public string JumpToLetterText
		{
			get { return PlexResources.AppStrings.JumpToLetterText; }
		}

		public bool LTLegendVisible
		{
			get { return this.ltLegendVisible; }
			set
			{
				this.ltLegendVisible = value;
				// Raises a change on every set, even when the value is the same.
				RaisePropertyChanged("LTLegendVisible");
			}
		}

		public bool AllGamersCanAccessPlexContent { get; set; }

		public bool ParentalPasscodeEntered { get; set; }

		public NowPlaying NowPlaying
		{
			get
			{
				// Lazy creation means NowPlaying never returns null here; the other playback
				// getters below follow the same pattern.
				if (_nowPlaying == null)
				{
					_nowPlaying = new NowPlaying();
				}
				return _nowPlaying;
			}
		}

		public NowPlayingMedia NowPlayingVideo
		{
			get
			{
				if (_nowPlayingVideo == null)
				{
					_nowPlayingVideo = new NowPlayingMedia();
				}
				return _nowPlayingVideo;
			}
		}

		public NowPlayingMedia NowPlayingPhoto
		{
			get
			{
				if (_nowPlayingPhoto == null)
				{
					_nowPlayingPhoto = new NowPlayingMedia();
				}
				return _nowPlayingPhoto;
			}
		}

		public ThemeMusicPlayback ThemeMusicPlayback
		{
			get
			{
				if (_themeMusicPlayback == null)
				{
					_themeMusicPlayback = new ThemeMusicPlayback();
				}
				return _themeMusicPlayback;
			}
		}
		public bool HideMiniPlayer
		{
			get { return this.hideMiniPlayer; }
			set 
			{
				this.hideMiniPlayer = value;
				this.RaisePropertyChanged("HideMiniPlayer");
			}
		}

		public bool HideVideoMiniPlayer
		{
			get { return this.hideVideoPlayer; }
			set 
			{
				this.hideVideoPlayer = value;
				this.RaisePropertyChanged("HideVideoMiniPlayer");
			}
		}

		public bool HidePhotoMiniPlayer
		{
			get { return this.hidePhotoPlayer; }
			set 
			{
				this.hidePhotoPlayer = value;
				this.RaisePropertyChanged("HidePhotoMiniPlayer");
			}
		}

		public bool AllowUnratedContent
		{
			get
			{
				return this.allowUnRatedContent;
			}
			set
			{
				// Acts only on a real change. It also raises CanShowChannels, which depends on
				// this value, and then notifies event subscribers.
				if (this.allowUnRatedContent != value)
				{
					this.allowUnRatedContent = value;
					RaisePropertyChanged("AllowUnratedContent");
					RaisePropertyChanged("CanShowChannels");

					if (this.allowUnratedContentChangedHandlers != null)
					{
						this.allowUnratedContentChangedHandlers(this, null);
					}

				}
			}
		}

		public decimal FocusedItemLegendWidth
		{
			get 
			{
				//if we need to show the play queue
				if (NowPlaying.HasNowPlayingItem || NowPlayingPhoto.HasNowPlayingPhotoItem || NowPlayingVideo.HasNowPlayingVideoItem)
				{
					// Any active queue narrows the width: a render height of 480 or less gives
					// 260, and taller gives 360, so 720 with music playing gives 360. No change
					// notification is raised for this value.
					return (Application.Current.RootVisual.RenderSize.Height <= 480) ? 260 : 360;
				}

				return 720;
			}
		}

		/// <summary>
		/// This property is used as an escape hatch to stop the exceedingly eager
		/// VisibilityConverter from firing.  This happens all the time, and that's 
		/// not a good thing.  The main view model is the only place where the server
		/// visibility is properly evaluated, so the main view just sets this property
		/// and the application uses this rather than directly from ValralioServer
		/// </summary>
		public bool ChannelVisibilityForActiveServer
		{
			get
			{
				return this.channelVisibilityForActiveServer;
			}
			set
			{
				// A change also notifies CanShowChannels, because that value is derived from this
				// one.
				if (this.channelVisibilityForActiveServer != value)
				{
					this.channelVisibilityForActiveServer = value;
					NotifyPropertyChanged("ChannelVisibilityForActiveServer");
					NotifyPropertyChanged("CanShowChannels");
				}
			}
		}

		/// <summary>
		/// This is the hook for all visibility bindings for channels, as they need to be
		/// visible based on 2 different states.
		/// 
		///   * The active server has to be online and have channels connected
		///   * The content can't be rated (or they are setup to show rated content)
		/// </summary>
		public bool CanShowChannels
		{
			get
			{
				// True only when both are true; for example, with channels visible but unrated
				// content disallowed, it is false.
				return this.ChannelVisibilityForActiveServer &&
					this.AllowUnratedContent;
			}
		}


		public string VideoPlayQueueVersion { get; set; }

		public string VideoPlayQueueId {
			get { 
				return videoPlayQueueId;
			}
			set 
			{
				// Every set raises HideVideoMiniPlayer, although hideVideoPlayer itself does not
				// change here. A null or empty id hides the video mini player.
				videoPlayQueueId = value;
				RaisePropertyChanged ("VideoPlayQueueId");
				RaisePropertyChanged ("HideVideoMiniPlayer");

				if (string.IsNullOrEmpty(value))
				{
					Instance.NowPlayingVideo.HideVideoMiniPlayer();
				}
			}
		}

		public string PhotoPlayQueueVersion { get; set; }

		public string PhotoPlayQueueId {
			get { 
				return photoPlayQueueId;
			}
			set 
			{
				// Empty clears the photo voice commands and a non-empty id registers them, on
				// every assignment, so repeating an id registers them again.
				photoPlayQueueId = value;
				RaisePropertyChanged ("PhotoPlayQueueId");
				RaisePropertyChanged ("HidePhotoMiniPlayer");

				if (string.IsNullOrEmpty(value))
				{
					Instance.NowPlayingPhoto.HidePhotoMiniPlayer();
					NowPlayingPhoto.UnRegisterVuiCommands();
				} else {
					NowPlayingPhoto.RegisterVuiCommands();
				}
			}
		}

		public string RemoteHost {
			get { 
				return remoteHost;
			}
			set {
				remoteHost = value;
				RaisePropertyChanged ("RemoteHost");
			}
		}

		public bool hasActivePlayQueue {
			get {
				// The NowPlaying getter creates the object on demand, so its null check always
				// passes.
				return !string.IsNullOrEmpty (Instance.VideoPlayQueueId) || !string.IsNullOrEmpty (Instance.PhotoPlayQueueId) || (Instance.NowPlaying != null && !string.IsNullOrEmpty (Instance.NowPlaying.AudioPlayQueueId));
			}
		}

		public bool ShowQueueDeleteConfirmation {
			get {
				return showQueueDeleteConfirmation;
			}

			set {
				showQueueDeleteConfirmation = value;
				RaisePropertyChanged ("ShowQueueDeleteConfirmation");
			}
		}

		public string RemoteMachineId {
			get {
				return remoteMachineId;
			}

			set {
				remoteMachineId = value;
				RaisePropertyChanged ("RemoteMachineId");
			}
		}

		ICommand _selectServerCommand;
		public ICommand SelectServerCommand
		{
			// Created once; it opens the same server chooser as the X button on the home page.
			get { return this._selectServerCommand ?? (this._selectServerCommand = new RelayCommand(() => this.ShowDialog(new PlexServerChooseModalContent()))); }
		}

		//This is a hook to the ViewContent.Legend
		VuiCommand _selectServerVuiCommand;
		/// <summary>
		/// Both the display and semantic text come from the server-and-settings text on first
		/// access. OnUpdateLegend later changes only DisplayText, and this command is never rebuilt
		/// when the language changes.
		/// </summary>
		public VuiCommand SelectServerVuiCommand
		{
			get {
				if (_selectServerVuiCommand == null) {
					_selectServerVuiCommand = new VuiCommand ();
					_selectServerVuiCommand.DisplayText = PlexResources.AppStrings.ServerAndSettingsText;
					_selectServerVuiCommand.SemanticValue = PlexResources.AppStrings.ServerAndSettingsText;
					_selectServerVuiCommand.Persistence = VuiPersistence.PersistOnScreenChange;
					_selectServerVuiCommand.TargetCommand = SelectServerCommand;
				}
				return _selectServerVuiCommand;
			}
		}


		//This is a hook to the ViewContent.Legend
		VuiCommand _onHomeVuiCommand;
		public VuiCommand OnHomeVuiCommand
		{
			get {
				if (_onHomeVuiCommand == null) {
					_onHomeVuiCommand = new VuiCommand ();
					_onHomeVuiCommand.DisplayText = PlexResources.AppStrings.Home;
					_onHomeVuiCommand.SemanticValue = PlexResources.AppStrings.Home;
					_onHomeVuiCommand.Persistence = VuiPersistence.PersistOnScreenChange;
					// Points at the base GoHomeCommand; OnUpdateLegend adds it on non-home pages
					// and removes it when Back exits.
					_onHomeVuiCommand.TargetCommand = base.GoHomeCommand;
				}
				return _onHomeVuiCommand;
			}
		}


		//This is a hook to the ViewContent.Legend
		VuiCommand _searchVuiCommand;
		public VuiCommand SearchVuiCommand
		{
			get {
				// Rebuilt after a gamer change by clearing this field, so its text matches the
				// current language.
				if (_searchVuiCommand == null) {
					_searchVuiCommand = new VuiCommand ();
					_searchVuiCommand.DisplayText = PlexResources.AppStrings.SearchVuiText;
					_searchVuiCommand.SemanticValue = PlexResources.AppStrings.SearchVuiText;
					_searchVuiCommand.Persistence = VuiPersistence.PersistOnScreenChange;
					_searchVuiCommand.TargetCommand = base.SearchCommand;
				}
				return _searchVuiCommand;
			}
		}	
	}
}
