/*
 * Two tiles that start playback from a playlist. PlayListItemHDItemTileContent fetches the
 * playlist container at PlaylistContainerAddress and opens the video player on its children at
 * this tile's Index. PlayAllHDItemTileContent instead builds a playlist play queue from the
 * playlist item held in Tag.
 */
using IdentityMine.Xbox.ServiceAccess.Helpers;
using BraviNor;
using DalriDor.Helpers;

namespace DalriDor.Tiles
{
    public class PlayListItemHDItemTileContent : HDItemTileContent
    {
        public PlayListItemHDItemTileContent(PlexItem item)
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

        /// <summary>
        /// Must be set before activation, since OnAction requests this address.
        /// </summary>
        public string PlaylistContainerAddress
        {
            get; set;
        }

		protected override void OnAction()
		{
			LoggerHelper.Info(string.Format("On Action  {0}", !string.IsNullOrEmpty(VuiText) ? VuiText : Item != null ? Item.GetTitle() : string.Empty));
			// The request is asynchronous; navigation happens in the callback only when the
			// response succeeded and has a container with children, so a failed or empty result
			// leaves the current page in place without notice.
			Item.Client.GetContainerAsync(
				PlaylistContainerAddress,
				(request, response) =>
				{
					if (response.IsSuccessful && response.Container != null && response.Container.Children != null)
					{
						// Index comes from the base tile and selects the starting entry among the
						// returned children.
						MainViewModel.Instance.Navigate(new Pages.PlexVideoPlayerContent(
							response.Container.Children, Index));
					}
				},
				true,
				false);
		}
    }

    public class PlayAllHDItemTileContent : HDItemTileContent 
	{
        public PlayAllHDItemTileContent(PlexItem item)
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

        public string PlaylistContainerAddress
        {
            get;
            set;
        }

        protected override void OnAction()
        {
            // Tag must be the playlist item; when Tag is not one, valralioItem is null and the Get
            // call throws before anything is logged.
            var valralioItem = Tag as PlexItem;
            var playListKey = valralioItem.Get("ratingKey");
            // The queue is keyed by the playlist's ratingKey and starts from this tile's item.
            PlayQueueHelper.CreateVideoPlayQueue(
                    Item,
                    QueueType.Playlist,
                    playListKey);
            LoggerHelper.Info(string.Format("On Action  {0}", !string.IsNullOrEmpty(VuiText) ? VuiText : Item != null ? Item.GetTitle() : string.Empty));
        }
    }
}
