/*
 * Library tile that shows the item's art as a medium rectangle and, when activated, always opens
 * the library landing page.
 */
using BraviNor;
using IdentityMine.Xbox.Presentation.ViewModel;
using DalriDor.Pages;

namespace DalriDor.Tiles
{
    public class ValralioLibraryTileContent : PlexItemTileContent
    {
        public ValralioLibraryTileContent(PlexItem item) : 
            base(item)
        {
            ImageUri = GetImage(PlexItemTileImageKind.MediumRectangle, "art");
        }
        
        /// <summary>
        /// Replaces the type-based routing and skips Navigate, so remote replacement never applies
        /// here.
        /// </summary>
        protected override void OnAction()
        {
                MainViewModel.Instance.Navigate(new LibraryLandingPageContent(_valralioItem));

        }
    }
}
