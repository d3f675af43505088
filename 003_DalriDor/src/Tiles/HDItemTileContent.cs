/*
 * Default tile for library items: it retitles episodes and, on activation, picks a destination
 * from the item type and from the Tag set by whoever created the tile. The Tag strings PhotoQueue,
 * VideoQueue and MoviesExtras hand control to PlayQueueHelper. A PlexItem Tag of type playlist
 * builds a playlist queue keyed by its ratingKey. Otherwise videos open a detail page, while
 * directories and photos open list, hub or slideshow content through MainViewModel.
 * GetHDItemTileContent creates a tile and sets its image.
 */
namespace DalriDor.Tiles
{
	using System.Linq;
	using IdentityMine.Xbox.Presentation.ViewModel;
	using IdentityMine.Xbox.ServiceAccess.Helpers;
	using BraviNor;
	using DalriDor.Helpers;
	using DalriDor.Pages;
	using PlexResources;
	using System;

	public class HDItemTileContent : PlexItemTileContent 
    {
		public HDItemTileContent(PlexItem item)
			: base(item)
		{

			if (item.Type == PlexItemType.EpisodeItem)
			{
				var grandParentTitle = item.Get("grandparentTitle");
				var sEpisodeNbr = item.GetEpisodeNumber();
				Title = string.Format("{0} {1}", grandParentTitle, sEpisodeNbr);
				ShortTitle = sEpisodeNbr;
			}

		}

		protected override void OnAction()
		{
			LoggerHelper.Info(string.Format("On Action  {0}", !string.IsNullOrEmpty(VuiText) ? VuiText : Item != null ? Item.GetTitle() : string.Empty));

			if (Tag != null)
			{
				// The PhotoQueue check runs before the video check, so a tile tagged this way is
				// treated as a photo whatever its item type.
				if (Tag.ToString() == "PhotoQueue")
				{
					var photos = PlayQueueHelper.Photos;
					// The tile's photo is found by matching playQueueItemID; any index that is not
					// positive becomes 0, so a missed match returning -1 starts the preview at the
					// first photo.
					var index = photos.IndexOf(PlayQueueHelper.Photos.FirstOrDefault(a => a.Item.Get("playQueueItemID") == Item.Get("playQueueItemID")));
					MainViewModel.Instance.Navigate(new PhotoPreviewContent(index > 0 ? index : 0, PlayQueueHelper.Photos));

					return;
				}
			}


			if (Item.IsVideoItem)
			{
				if (Tag != null)
				{
					if (Tag.ToString() == "VideoQueue")
					{
						// Playback resumes from the item's ViewOffset within the existing queue.
						PlayQueueHelper.GetVideoItems(Item.Get("playQueueItemID"), resumePosition: Item.ViewOffset);
						return;
					}
					else if (Tag.ToString() == "MoviesExtras")
					{
						PlayQueueHelper.CreateVideoPlayQueue(Item,QueueType.Movies);
						return;
					}
				}

				// Only a Tag that is a PlexItem whose type attribute is playlist counts; any other
				// Tag, including null, falls through to the detail pages.
				var valralioItemTag = Tag as PlexItem;
				var isPlayList = valralioItemTag != null && valralioItemTag.Get("type") == "playlist";
				if (isPlayList)
				{
					var playListKey = valralioItemTag.Get("ratingKey");
					PlayQueueHelper.CreateVideoPlayQueue(Item, QueueType.Playlist, playListKey);
				}
				else
				{

					// Episodes get the episode detail page and every other video gets the movie
					// page, both using the detailed portrait poster.
					if (Item.Type == PlexItemType.EpisodeItem)
						MainViewModel.Instance.Navigate(new EpisodeDetailPageContent(Item)
						{
							ImageUri = GetImage(PlexItemTileImageKind.DetailedPortrait, GetPosterImageAttribute())
						});
					else
						MainViewModel.Instance.Navigate(new MovieDetailPageContent(Item)
						{
							ImageUri = GetImage(PlexItemTileImageKind.DetailedPortrait, GetPosterImageAttribute())
						});
				}
			}
			else
			{
				var valralioItemTag = Tag as PlexItem;
				var isPlayList = valralioItemTag != null && valralioItemTag.Get("type") == "playlist";

				if (isPlayList)
				{
					var playListKey = valralioItemTag.Get("ratingKey");
					PlayQueueHelper.CreatePhotoPlayQueue(null, Item, PhotoType.Playlist, playListKey);

				}
				else
				{
					if (Item.Type == PlexItemType.ShowDirectory)
					{
						var shows = new LongListPageContent(Item, PageKind.TVShow)
						{
							ParentImageUri= GetImage(PlexItemTileImageKind.Portrait, "thumb")
						};

						MainViewModel.Instance.Navigate(shows);
					}

					else if (Item.Type == PlexItemType.RecognizerReference)
					{
						var photoLibraryPageContent = new DynamicHubPageContent(Item, DynamicHubPageContent.GeneralHubPageKind.PhotoLibrary);
						MainViewModel.Instance.Navigate(photoLibraryPageContent);
					}
					else if (Item.Type == PlexItemType.PhotoItem)
					{

						// On a plain HD tile the cast yields null, so only a PhotoItemTileContent
						// subclass passes itself to the queue.
						PlayQueueHelper.CreatePhotoPlayQueue(this as PhotoItemTileContent, Item, PhotoType.Image, "");

					}
					else if (Item.Type == PlexItemType.SeasonDirectory)
					{
						var title = string.Format("{0} -  {1}", Item.Get("parentTitle"), Item.Get("title"));
						// The page title joins show and season, e.g. parentTitle "Show" and title
						// "Season 2" give "Show -  Season 2", keeping the two spaces from the
						// format.
						var show = new LongListPageContent(Item, PageKind.TVEpisodes){ Title=title, Rows = 2};
						MainViewModel.Instance.Navigate(show);
					}
					else if (Item.Type == PlexItemType.PlayListDirectory)
					{
						var playList = new LongListPageContent(Item, PageKind.Playlist){Rows= 2};
						MainViewModel.Instance.Navigate(playList);
					}
					else if (Item.Type == PlexItemType.PhotoDirectory)
					{
						// A photo album opens its photos as any item tile opens it.
						base.OnAction();
					}
					else 
					{
						// Any remaining type opens a generic list page.
						var show = new LongListPageContent(Item);

						MainViewModel.Instance.Navigate(show);
					}


				}
			}
		}


        public static HDItemTileContent GetHDItemTileContent(PlexItem listItem, PlexItemTileImageKind imageKind, string imageAttribute = null, bool isVideoQueue = false)
        {
            HDItemTileContent item = new HDItemTileContent(listItem);
            // Video-queue tiles turn off the watched/unwatched flag.
            item.WatchedUnwatchedFlagEnabledonTiles = !isVideoQueue;
            // A null or empty imageAttribute falls back to the tile's poster attribute.
            item.ImageUri = item.GetImage(imageKind, !string.IsNullOrEmpty(imageAttribute) ? imageAttribute : item.GetPosterImageAttribute());

            return item;
        }
    }

    public class SmallHDItemTileContent:HDItemTileContent
    {
        
        public SmallHDItemTileContent(PlexItem item)
            : base(item)
		{

        }

    }
}
