/*
 * Tile for a friend entry that keeps its item in Friend and marks itself IsHome. On activation it
 * logs, flips its selection state, raises the property change for IsSelected, then calls the
 * FriendSelected callback if one is set.
 */
namespace DalriDor.Tiles
{
	using System;
	using IdentityMine.Xbox.ServiceAccess.Helpers;
	using BraviNor;

	public class FriendItemTileContent : PlexItemTileContent
	{
        public Action FriendSelected { get; set; }

		public FriendItemTileContent(PlexItem item)
			: base(item)
		{
			IsHome = true;
			Friend = item;
			if (item.Type == PlexItemType.EpisodeItem)
			{
				var grandParentTitle = item.Get("grandparentTitle");
				var sEpisodeNbr = item.GetEpisodeNumber();
				Title = string.Format("{0} {1}", grandParentTitle, sEpisodeNbr);
				ShortTitle = sEpisodeNbr;
			}
        }

        public PlexItem Friend { get; set; }
        
        public bool IsHome { get; set; }

		protected override void OnAction()
		{
			LoggerHelper.Info(string.Format("On Action  {0}", !string.IsNullOrEmpty(VuiText) ? VuiText : Item != null ? Item.GetTitle() : string.Empty));
			// Selection toggles on each activation, so two presses return the tile to its first
			// state.
			this.IsSelected = !this.IsSelected;
			this.NotifyPropertyChanged("IsSelected");

            if (FriendSelected != null)
            {
                FriendSelected();
            }
		}
	}
}
