/*
 * Photo tile that computes a hero-sized preview URI at construction and handles activation for
 * photo items itself. RecognizerReference items open the photo library hub, channel items hand the
 * tile to an Action stored in Tag, and photo items start a library photo queue with this tile.
 * Every other type goes through HDItemTileContent.OnAction.
 */
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using BraviNor;
using DalriDor.Helpers;
using DalriDor.Pages;

namespace DalriDor.Tiles
{
    using System;

    public class PhotoItemTileContent:HDItemTileContent
    {
        public Uri PreviewImageUri { get; set; }

        /// <summary>
        /// PreviewImageUri is filled during construction, using the Hero image size.
        /// </summary>
        public PhotoItemTileContent(PlexItem item)
            :base(item)
        {

            GetPreviewImage();
        }

        protected override void OnAction()
        {
            LoggerHelper.Info(string.Format("On Action  {0}", !string.IsNullOrEmpty(VuiText) ? VuiText : Item != null ? Item.GetTitle() : string.Empty));
            if (Item.Type == PlexItemType.RecognizerReference)
            {
                var photoLibraryPageContent = new DynamicHubPageContent(Item, DynamicHubPageContent.GeneralHubPageKind.PhotoLibrary);
                MainViewModel.Instance.Navigate(photoLibraryPageContent);

            }
            else if (this.Item.IsChannelItem)
            {
                // A Tag that is not an Action of this signature makes activation do nothing beyond
                // logging.
                var action = this.Tag as Action<PlexItemTileContent>;
                if (action != null)
                {
                    action(this);
                }
            }
            else if (Item.Type == PlexItemType.PhotoItem)
            {
                PlayQueueHelper.GetPhotoItemTileContent(Item, PlexItemTileImageKind.MediumRectangle, "thumb");
                PlayQueueHelper.CreatePhotoPlayQueue(this, Item, PhotoType.Library, "");

            }
            else
            {
                // Albums and the other types open as any HD tile opens them.
                base.OnAction();
            }

        }

        /// <summary>
        /// Prefers the key of the item's first media part and falls back to the item's own key,
        /// both read through GetAbsolute, then asks the photo transcoder for that resource at the
        /// resolution for kind.
        /// </summary>
        public Uri GetPreviewImage(PlexItemTileImageKind kind)
        {
            string itemResource = string.Empty;
            var part = Item.GetFirstPart();
            if (part == null)
                itemResource = Item.GetAbsolute("key");
            else
                itemResource = part.GetAbsolute("key");

            if (!string.IsNullOrEmpty(itemResource))
                return BraviNor.PlexClient.GetPhotoTranscodeUri(Item.Client, GetImageResolution(kind), itemResource);
            else
            {
                // An empty resource key yields a fixed placeholder URI rather than null.
                return new Uri("http://DummyImage.png");
            }
            

        }

        public void GetPreviewImage()
        {
            PreviewImageUri = GetPreviewImage(PlexItemTileImageKind.Hero);
        }
    }


    public class PhotoItemSquareTileContent : PhotoItemTileContent
    {

        public PhotoItemSquareTileContent(PlexItem item)
            : base(item)
        {

        }
    }
}
