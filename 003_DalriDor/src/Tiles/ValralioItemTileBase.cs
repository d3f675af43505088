/*
 * Base for media tiles: stores the item, sets the title, and turns a named image attribute into a
 * transcoded image URI sized for a tile kind. The poster helpers choose which attribute to pass to
 * GetImage.
 */
using System;
using BraviNor;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;


namespace DalriDor.Tiles
{
    /// <summary>
    /// Derived tiles read _valralioItem through GetImage and the poster helpers.
    /// </summary>
    public class ValralioItemTileBase : ValralioItemActionContent
    {
        #region Members

        protected PlexItem _valralioItem;

        #endregion
        #region Constructor

        /// <summary>
        /// Title comes from GetTitle; subclasses can override it after this runs.
        /// </summary>
        public ValralioItemTileBase(PlexItem item)
        {
            _valralioItem = item;

            Title = item.GetTitle();
        }
        #endregion

        #region Methods

        public MediaResolution GetImageResolution(PlexItemTileImageKind kind)
        {
            return GetItemImageResolution(kind);
        }

        /// <summary>
        /// Each kind has a base size that is scaled by 1.5, and the cast to int drops any fraction.
        /// Hero 421x312 becomes 631x468, and Portrait 132x194 becomes 198x291.
        /// </summary>
        public static MediaResolution GetItemImageResolution(
          PlexItemTileImageKind kind)
        {
          int horizontalRes;
          int verticalRes;

          switch (kind)
          {
            case PlexItemTileImageKind.Hero:
              horizontalRes = 421;
              verticalRes = 312;
              break;

            case PlexItemTileImageKind.HeroSquare:
              horizontalRes = 312;
              verticalRes = 312;
              break;

            case PlexItemTileImageKind.Square:  
              horizontalRes = 156;
              verticalRes = 156;
              break;

            case PlexItemTileImageKind.HeroPortrait:
              horizontalRes = 262;
              verticalRes = 404;
              break;

            case PlexItemTileImageKind.DetailedPortrait:
              horizontalRes = 262;
              verticalRes = 404;
              break;

            case PlexItemTileImageKind.Portrait:
              horizontalRes = 132;
              verticalRes = 194;
              break;

            default: // MediumRectangle
              horizontalRes = 226;
              verticalRes = 132;
              break;
          }

          var mult = 1.5;

          var halfHRes = (double) horizontalRes* mult;
          var halfVRes = (double) verticalRes* mult;

          return new MediaResolution
                   {
                     X = (int) halfHRes,
                     Y = (int) halfVRes
                   };
        }

        public string GetImageSourceUrl(
          string propertyName)
        {
          return _valralioItem.ToImageSourceAddress(propertyName);
        }

        /// <summary>
        /// cropTop is passed unchanged to the photo transcode call.
        /// </summary>
        public Uri GetImage(PlexItemTileImageKind kind,
          string propertyName,
        bool cropTop = false)
        {
          var imageAddress = GetImageSourceUrl(propertyName);

            // Any null or empty source address skips the transcode call.
            if (imageAddress != null)
            {
                if (!string.IsNullOrEmpty(imageAddress))
                {
                    return PlexClient.GetPhotoTranscodeUri(_valralioItem.Client,
                        GetImageResolution(kind),
                      imageAddress, cropTop);
                }
            }

          // Fallback placeholder Uri, so callers always get a non-null value.
          return new Uri("http://DummyImage.png");
        }

        /// <summary>
        /// Prefers parentThumb, then grandparentThumb, then thumb. The last name is returned even
        /// if the item lacks it.
        /// </summary>
        public string GetPosterImageAttribute()
        {

            string imageAttribute;

            if (_valralioItem.Has("parentThumb"))
            {
                imageAttribute = "parentThumb".ToString();

            }
            else if (_valralioItem.Has("grandparentThumb"))
            {
                imageAttribute = "grandparentThumb".ToString();

            }
            else
            {
                imageAttribute = "thumb".ToString();

            }
            

            return imageAttribute;
        }

        /// <summary>
        /// Same three attributes in the opposite order of preference, so the item's own thumb wins
        /// when present.
        /// </summary>
        public string GetPosterIThumbmageAttribute()
        {

            string imageAttribute;

            if (_valralioItem.Has("thumb"))
            {
                imageAttribute = "thumb".ToString();

            }
            else if (_valralioItem.Has("parentThumb"))
            {
                imageAttribute = "parentThumb".ToString();

            }
            else
            {
                imageAttribute = "grandparentThumb".ToString();

            }


            return imageAttribute;
        }
        #endregion
    }
}
