/*
 * Action content with plain settable index, selection, view-offset and tile-flag switches; derived
 * tiles read WatchedUnwatchedFlagEnabledonTiles to decide whether watched flags may show.
 */
using PlexResources;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;

namespace DalriDor.Tiles
{
  public class ValralioItemActionContent : ActionContent, IPlexSourceItem
    {
        public int Index
        {
            get;
            set;
        }
        
        public bool IsSelected
        {
            get;
            set;
        }

        public bool IsEnabledViewOffset
        {
            get;
            set;
        }

        public bool WatchedUnwatchedFlagEnabledonTiles
        {
            get;
            set;
        }
    }
}
