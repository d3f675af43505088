/*
 * Tile for a filter option that holds a key and type and, when activated, runs the inherited
 * _action delegate instead of the base tile behaviour; episode items are retitled with their show
 * name and episode number.
 */
using System;

namespace DalriDor.Tiles
{
    using BraviNor;

    public class FilterOptionItemTileContent : PlexItemTileContent
    {
        public FilterOptionItemTileContent(PlexItem item) : base(item)
        {
            if (item.Type == PlexItemType.EpisodeItem)
            {
                var grandParentTitle = item.Get("grandparentTitle");
                var sEpisodeNbr = item.GetEpisodeNumber();
                Title = string.Format("{0} {1}", grandParentTitle, sEpisodeNbr);
                ShortTitle = sEpisodeNbr;
            }
        }

        public string Key { get; set; }
        
		public string Type { get; set; }

        protected override void OnAction()
        {
            if (_action != null)
                _action();
        }
    }
}
