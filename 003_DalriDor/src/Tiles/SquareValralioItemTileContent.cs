/*
 * Square tiles: the regular one overrides the focused-item legend and sub-legend for smart
 * playlists and defers to the base tile for every other type, while the small one only retitles
 * episodes.
 */
namespace DalriDor.Tiles
{
	using BraviNor;
	using PlexResources;

	public class SquareValralioItemTileContent : PlexItemTileContent
	{
		public SquareValralioItemTileContent(PlexItem item)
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


        protected override string GetFocusedItemLegend()
        {
            if (Item.Type == PlexItemType.SmartPlaylist)
            {
				// The legend joins title and parentTitle with a spaced dash.
				return string.Format("{0} -  {1}", Item.GetTitle(), Item.Get("parentTitle"));
            }
            

            return base.GetFocusedItemLegend();
        }

        protected override string GetFocusedItemSubLegend()
        {
			if (Item.Type == PlexItemType.SmartPlaylist)
            {
				var leafCount = Item.Get("leafCount");
                if (!string.IsNullOrEmpty(leafCount))
                {
                    // The test is a string comparison, so "1" uses the singular track text while
                    // "12", or even "01", is formatted into TracksCountText; a missing or empty
                    // leafCount gives an empty sub-legend.
                    if (!leafCount.Equals("1"))
                    {
                        return string.Format(AppStrings.TracksCountText, leafCount);
                    }

                    return string.Format("1 {0}", AppStrings.TrackText);
                }

                return string.Empty;
            }
            
            return base.GetFocusedItemSubLegend();
        }
	}


	public class SmallSquarePlexItemTileContent : PlexItemTileContent
    {
		public SmallSquarePlexItemTileContent(PlexItem item)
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
    }
}
