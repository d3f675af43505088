using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using DalriDor;
using DalriDor.Helpers;
using DalriDor.Pages;
using DalriDor.Tiles;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// Photos against the stand-in's album (30) with photos 31 and 32. The view's part: the swipe
	/// control's binding that copies SelectedIndex into SelectedItem.
	/// </summary>
	[Collection("StandIn")]
	public class PhotoTests
	{
		/// <summary>
		/// Reads AppHost.App on each use instead of caching it, so every call sees whatever
		/// instance AppHost holds at that moment.
		/// </summary>
		static MainViewModel App { get { return AppHost.App; } }

		static string Report(string ratingKey, string state)
		{
			// For example, Report("31", "playing") gives
			// "/:/timeline?ratingKey=31&key=/library/metadata/31&state=playing", which is then
			// counted against the media server's request log.
			return "/:/timeline?ratingKey=" + ratingKey + "&key=/library/metadata/" + ratingKey + "&state=" + state;
		}

		/// <summary>
		/// Waits for the preview page and binds it as the view did.
		/// </summary>
		static PhotoPreviewContent Preview()
		{
			// The page is only touched after the app has shown it; before that, App.Content is
			// still the previous page and the cast below would fail.
			AppHost.WaitFor(() => App.Content is PhotoPreviewContent, 30, "photo preview");
			return AppHost.OnUi(() =>
			{
				var page = (PhotoPreviewContent)App.Content;
				// Next and Previous move SelectedIndex, and WaitShown reads SelectedItem, so this
				// handler is what lets WaitShown follow each step.
				page.PropertyChanged += (s, e) =>
				{
					if (e.PropertyName == "SelectedIndex")
						page.SelectedItem = page.Photos[page.SelectedIndex];
				};
				// The handler only fires on later changes, so the photo open at the start is
				// copied here. A viewer opened at photo 32 has index 1, so SelectedItem becomes
				// that photo.
				page.SelectedItem = page.Photos[page.SelectedIndex];
				return page;
			});
		}

		static void WaitShown(PhotoPreviewContent page, string ratingKey, int reports)
		{
			// A report count must rise above the count given by the caller, so an earlier report
			// for the same photo does not satisfy the wait. After Previous, played31 + 1 asks for
			// a second "playing" report for photo 31.
			AppHost.WaitFor(() => page.SelectedItem.Item.Get("ratingKey") == ratingKey
				&& App.NowPlayingPhoto.NowPlayingMediaItem.Get("ratingKey") == ratingKey
				&& MusicTests.Requests(Report(ratingKey, "playing")) > reports, 10, "photo " + ratingKey + " shown and reported");
		}

		static DynamicHubPageContent AlbumPage()
		{
			var album = MusicTests.Item("/library/metadata/30");
			AppHost.OnUi(() => App.Navigate(new DynamicHubPageContent(album, DynamicHubPageContent.GeneralHubPageKind.PhotoLibrary)));
			// Callers index HubSections[0], so the album page is only returned once its sections
			// exist.
			AppHost.WaitFor(() => App.Content is DynamicHubPageContent page && page.HubSections != null, 30, "album hubs");
			return AppHost.OnUi(() => (DynamicHubPageContent)App.Content);
		}

		/// <summary>
		/// Clears the photo queue from its queue page, as the user would, so later tests start clean.
		/// </summary>
		static void ClearQueue()
		{
			AppHost.OnUi(() => App.NowPlayingPhoto.ShowQueueCommand.Execute(null));
			AppHost.WaitFor(() => App.Content is DynamicHubPageContent queue && queue.CurrentGeneralHubPageKind == DynamicHubPageContent.GeneralHubPageKind.PhotoPlayQueue
				&& queue.HubSections != null && queue.HubSections.Count > 1, 10, "photo queue page");
			// On the photo queue page, the first hub section holds the queue actions, and its
			// Clear asks for confirmation.
			AppHost.OnUi(() => ((QueueDetailActionsHubSection)((DynamicHubPageContent)App.Content).HubSections[0].Content).Clear.Action());
			MusicTests.ConfirmNewQueue();
			// Both conditions are needed: the queue id emptied and the app sent back home.
			AppHost.WaitFor(() => string.IsNullOrEmpty(App.PhotoPlayQueueId) && App.Content is HomePageContent, 10, "photo queue cleared");
		}

		[Fact]
		public void AlbumPlayStepsBySlideshowAndHandWithReports()
		{
			AppHost.SignedInAtHome();
			var album = AlbumPage();
			int played31 = MusicTests.Requests(Report("31", "playing")), played32 = MusicTests.Requests(Report("32", "playing"));
			var raised = new System.Collections.Generic.List<string>();
			// The handler is subscribed before Play so that changes raised while the queue is
			// built are recorded. The list is added to on the UI thread, and is copied there at
			// the check below.
			AppHost.OnUi(() => App.NowPlayingPhoto.PropertyChanged += (s, e) => raised.Add(e.PropertyName));
			AppHost.OnUi(() => ((PhotoDetailActionsHubSection)album.HubSections[0].Content).Play.Action());
			MusicTests.ConfirmNewQueue();
			var page = Preview();
			Assert.Equal(2, page.Photos.Count);
			WaitShown(page, "31", played31);
			Assert.Contains("HasNowPlayingPhotoItem", AppHost.OnUi(() => raised.ToList()));

			int stopped31 = MusicTests.Requests(Report("31", "stopped"));
			AppHost.OnUi(() => page.NextCommand.Execute(null));
			WaitShown(page, "32", played32);
			// Moving from 31 to 32 sends exactly one "stopped" report for 31.
			Assert.Equal(stopped31 + 1, MusicTests.Requests(Report("31", "stopped")));
			AppHost.OnUi(() => page.PreviousCommand.Execute(null));
			// The first showing already made one "playing" report for 31, so going back must make
			// a second one.
			WaitShown(page, "31", played31 + 1);

			// The slideshow moves on after 6 seconds.
			var watch = Stopwatch.StartNew();
			AppHost.OnUi(() => page.PlayPausetCommand.Execute(null));
			Assert.True(AppHost.OnUi(() => page.IsPlayIng));
			WaitShown(page, "32", played32 + 1);
			// The check allows one second less than the six-second interval.
			Assert.True(watch.Elapsed.TotalSeconds >= 5, "moved after " + watch.Elapsed);
			// The command is run a second time so the slideshow does not go on while the test
			// moves away.
			AppHost.OnUi(() => page.PlayPausetCommand.Execute(null));

			// Back: the photo mini player and its queue page.
			AppHost.OnUi(() => App.GoBack());
			Assert.False(AppHost.OnUi(() => App.HidePhotoMiniPlayer));
			AppHost.OnUi(() => App.NowPlayingPhoto.ShowQueueCommand.Execute(null));
			AppHost.WaitFor(() => App.Content is DynamicHubPageContent queue && queue.CurrentGeneralHubPageKind == DynamicHubPageContent.GeneralHubPageKind.PhotoPlayQueue
				&& queue.HubSections != null && queue.HubSections.Count > 1, 10, "photo queue page");
			// The queue still holds just the album's two photos.
			Assert.Equal(2, PlayQueueHelper.Photos.Count);

			// The album's Add to queue and Play Next add its photos to the queue and show it.
			album = AlbumPage();
			string queueId = AppHost.OnUi(() => App.PhotoPlayQueueId);
			AppHost.OnUi(() => ((PhotoDetailActionsHubSection)album.HubSections[0].Content).AddToQueue.Action());
			AppHost.WaitFor(() => PlayQueueHelper.Photos.Count == 4 && App.Content is DynamicHubPageContent queue
				&& queue.CurrentGeneralHubPageKind == DynamicHubPageContent.GeneralHubPageKind.PhotoPlayQueue, 10, "four photos queued");
			// Add to queue extends the existing queue rather than making a new one, so its id
			// stays the same while the count goes from 2 to 4; Play Next then brings it to 6.
			Assert.Equal(queueId, AppHost.OnUi(() => App.PhotoPlayQueueId));
			album = AlbumPage();
			AppHost.OnUi(() => ((PhotoDetailActionsHubSection)album.HubSections[0].Content).PlayNext.Action());
			AppHost.WaitFor(() => PlayQueueHelper.Photos.Count == 6 && App.Content is DynamicHubPageContent queue
				&& queue.CurrentGeneralHubPageKind == DynamicHubPageContent.GeneralHubPageKind.PhotoPlayQueue, 10, "six photos queued");
			ClearQueue();
		}

		/// <summary>
		/// Libraries, the photo section, Browse: the album's tile in the section's list opens its
		/// photos, and a photo's tile there opens the viewer at that photo.
		/// </summary>
		[Fact]
		public void SectionAlbumTileOpensItsPhotosAndAPhotoTheViewerAtIt()
		{
			var libraries = BrowseTests.OpenList(BrowseTests.HomeActions().Libraries, PageKind.Libraries);
			BrowseTests.Act(BrowseTests.TileTitled(libraries, "Photos"));
			var landing = BrowseTests.Page<LibraryLandingPageContent>("library landing page");
			AppHost.WaitFor(() => landing.IsReady, 20, "section hubs");
			var section = BrowseTests.OpenList(AppHost.OnUi(() => ((LibraryActionsHubSection)landing.HubSections[0].Content).Browse), PageKind.LibraryPhotoSection);
			BrowseTests.Act(BrowseTests.TileTitled(section, "Summer Trip"));
			// The album's list must show both of its photo tiles before one of them is picked.
			AppHost.WaitFor(() => App.Content is LongListPageContent l && l.Kind == PageKind.PhotoSection
				&& BrowseTests.Tiles(l.Source.Items).OfType<PhotoItemTileContent>().Count() == 2, 20, "the album's photos");
			var photo = AppHost.OnUi(() => BrowseTests.Tiles(((LongListPageContent)App.Content).Source.Items).OfType<PhotoItemTileContent>().Single(t => t.Item.Get("ratingKey") == "32"));

			int played = MusicTests.Requests(Report("32", "playing"));
			BrowseTests.Act(photo);
			MusicTests.ConfirmNewQueue();
			var page = Preview();
			// Photo 32 is the album's second photo, so the viewer opens at index 1, not at the
			// start.
			Assert.Equal(1, page.SelectedIndex);
			WaitShown(page, "32", played);
			// The page's own Play action starts the slideshow, the same as the play/pause command
			// above.
			AppHost.OnUi(() => page.Play.Action());
			Assert.True(AppHost.OnUi(() => page.IsPlayIng));
			AppHost.OnUi(() => App.GoBack());
			ClearQueue();
		}
	}
}
