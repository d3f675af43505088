/*
 * Tile for a playlist that routes activation by the item's playlistType attribute. Video and photo
 * playlists open the media playlist hub, audio playlists open the audio playlist hub, and any
 * other value or non-playlist item only logs. Episodes are retitled like other tiles.
 */
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using BraviNor;
using DalriDor.Pages;

namespace DalriDor.Tiles
{
    public class PlayListHDItemTileContent : PlexItemTileContent
    {
        /// <summary>
        /// Holds the same item passed to the base constructor; OnAction reads this field instead of
        /// the base Item.
        /// </summary>
        private PlexItem _item;

		public PlayListHDItemTileContent(PlexItem item)
			: base(item)
		{
            _item = item;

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
            LoggerHelper.Info(string.Format("On Action  {0}", !string.IsNullOrEmpty(VuiText) ? VuiText : _item != null ? _item.GetTitle() : string.Empty));
            // Both the PlayListDirectory type and the playlistType value must match; a playlist
            // directory without a known playlistType does nothing.
            if (_item.Type == PlexItemType.PlayListDirectory &&
                _item.Get("playlistType") == "video")
            {
                var playListPageContent = new DynamicHubPageContent(_item, DynamicHubPageContent.GeneralHubPageKind.MediaPlaylist);
                MainViewModel.Instance.Navigate(playListPageContent);
            }
            else if (_item.Type == PlexItemType.PlayListDirectory && _item.Get("playlistType") == "audio")
            {
                var title = _item.GetTitle();
                // Audio and photo pages receive the playlist title explicitly; the video page is
                // built without one.
                var playListPageContent = new DynamicHubPageContent(_item, DynamicHubPageContent.GeneralHubPageKind.AudioPlaylist) { Title = title };
                MainViewModel.Instance.Navigate(playListPageContent);
            }
            else if (_item.Type == PlexItemType.PlayListDirectory && _item.Get("playlistType") == "photo")
            {
                var title = _item.GetTitle();
                var playListPageContent = new DynamicHubPageContent(_item, DynamicHubPageContent.GeneralHubPageKind.MediaPlaylist) { Title = title };
                MainViewModel.Instance.Navigate(playListPageContent);
            }
        }
    }
}
