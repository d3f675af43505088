/*
 * Adapts a ValralioItemTileBase to the tile grid contract, passing its title, voice text and
 * command straight through and fetching its "art" image for the kind set in ImageKind.
 */
namespace DalriDor.Tiles
{
    using System;
    using System.Windows.Input;

    using IdentityMine.Xbox.Presentation.ViewModel;

    public class MediaTileContent : ITileGridItemContent 
    {
        ValralioItemTileBase _actionContent;

        public MediaTileContent(ValralioItemTileBase actionContent)
        {
            _actionContent = actionContent;
        }

        public PlexItemTileImageKind ImageKind { get; set; }

        public string Title
        {
            get { return _actionContent.Title; }
        }

        public string VuiText
        {
            get { return _actionContent.VuiText;}
        }

        /// <summary>
        /// Calls GetImage on every read, so a change to ImageKind affects the next Uri returned.
        /// </summary>
        public Uri ImageUri
        {
            get
            {
                return _actionContent.GetImage(ImageKind, "art", false);
			}
		}

        public ICommand ActionCommand
        {
            get
            {
                return _actionContent.ActionCommand;
            }
        }

        public string GroupName
        {
            get;
		    set;
		}
    }
}
