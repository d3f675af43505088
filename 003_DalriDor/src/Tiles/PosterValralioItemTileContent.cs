namespace DalriDor.Tiles
{
	using BraviNor;

	public class PosterValralioItemTileContent : ValralioItemTileContent
	{
		public PosterValralioItemTileContent(ValralioItem item)
			: base(item)
		{
			// Episodes show "<show title> <episode number>" as the full title and just the number
			// as the short title.
			if (item.Type == ValralioItemType.Episode)
			{
				var grandParentTitle = item.Get("grandparentTitle");
				var sEpisodeNbr = item.GetEpisodeNumber();
				Title = string.Format("{0} {1}", grandParentTitle, sEpisodeNbr);
				ShortTitle = sEpisodeNbr;
			}
		}
	}


	public class SmallPosterValralioItemTileContent : ValralioItemTileContent
    {
		public SmallPosterValralioItemTileContent(ValralioItem item)
			: base(item)
		{

			if (item.Type == ValralioItemType.Episode)
			{
				var grandParentTitle = item.Get("grandparentTitle");
				var sEpisodeNbr = item.GetEpisodeNumber();
				Title = string.Format("{0} {1}", grandParentTitle, sEpisodeNbr);
				ShortTitle = sEpisodeNbr;
			}
        }
    }
}
