/*
 * Poster tiles in normal and small sizes that differ from the base tile only by retitling
 * episodes, e.g. grandparentTitle "Show" with episode number text "E2" gives Title "Show E2" and
 * ShortTitle "E2".
 */
namespace DalriDor.Tiles
{
	using BraviNor;

	public class PosterPlexItemTileContent : PlexItemTileContent
	{
		public PosterPlexItemTileContent(PlexItem item)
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


	public class SmallPosterPlexItemTileContent : PlexItemTileContent
    {
		public SmallPosterPlexItemTileContent(PlexItem item)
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
