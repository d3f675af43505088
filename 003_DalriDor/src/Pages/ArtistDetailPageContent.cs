/*
 * Presents one artist item on a detail page. The constructor keeps the item and builds two action
 * entries, Play and View Albums, whose lambdas call the private handlers below. The read-only
 * properties work out the image addresses, the title and the summary from the base Item each time
 * they are read. Navigating to the page stops the theme music.
 */
using IdentityMine.Xbox.Presentation.ViewModel;
using BraviNor;
using PlexResources;
using DalriDor.Sections;
using System;

namespace DalriDor.Pages
{
    public class ArtistDetailPageContent : VideoPreplayPageDataSource
    {
        private PlexItem _valralioItem;

        public ArtistDetailPageContent(PlexItem valralioItem)
        {
            // The item is kept privately for the play and albums handlers and is also assigned to
            // the base Item, which the display properties read.
            _valralioItem = valralioItem;

            Item = valralioItem;

            Play = new ActionContent()
            {
                Title = AppStrings.PlayText,
                Action = () => OnPlay()
            };

            Albums = new ActionContent()
            {
                Title = "View Albums",
                Action = () => OnAlbumsSelected()
            };
        }
        
        public ActionContent Albums { get; set; }

        public Uri ImageUri { get; set; }

        public Uri ArtistImageUri
        {
            get
            {
                double width = 339;
                double height = 198;

                // Asks the photo transcoder for the item's thumb image at 339 by 198. Returns null
                // when there is no item or the thumb address is empty.
                if (Item != null && !string.IsNullOrEmpty(Item.ToImageSourceAddress("thumb")))
                {
                    return PlexClient.GetPhotoTranscodeUri(Item.Client,
                        new MediaResolution { X = (int)width, Y = (int)height },
                        Item.ToImageSourceAddress("thumb"),
                        false);
                }

                return null;
            }
        }

        public Uri BackgroundImageUri
        {
            get
            {
                // The background address is used as it is, without transcoding, so it must be
                // absolute or the Uri constructor throws.
                if (Item != null && !string.IsNullOrEmpty(Item.ToImageBackground()))
                {
                    return new Uri(Item.ToImageBackground());
                }

                return null;
            }
        }

        public string ArtistTitle
        {
            get
            {
                if (Item != null)
                {
                    return Item.Get("title");
                }

                return string.Empty;
            }
        }

        public string ArtistSummary
        {
            get
            {
                // Falls back to the no-details text when the summary is missing or empty.
                if (Item != null && !string.IsNullOrEmpty(Item.Get("summary")))
                {
                    return Item.Get("summary");
                }

                return AppStrings.NoArtistDetailsText;
            }
        }

        void OnPlay()
        {
            // For a ratingKey of 42 the key is "/library/metadata/42/allLeaves". The track request
            // is issued before navigating to the now-playing page.
            var key = string.Format("/library/metadata/{0}/allLeaves", _valralioItem.Get("ratingKey"));
            MainViewModel.Instance.NowPlaying.GetNowPlayingTracks(PlexClient.FromItem(_valralioItem), key, string.Empty, true, "", false, false, true);
            MainViewModel.Instance.NavigateToNowPlayingPage();
        }

        void OnAlbumsSelected()
        {
            // The page title is the artist title, then " - ", then the albums text. The list page
            // opens on this same item with two rows.
            var pageTitle = _valralioItem.GetTitle() + " - " + AppStrings.AlbumsText;
            MainViewModel.Instance.Navigate(new LongListPageContent(_valralioItem, PageKind.ArtistAlbums) { Title = pageTitle, Rows = 2 });
        }

        public override void OnNavigateTo()
        {
            base.OnNavigateTo();
            MainViewModel.Instance.ThemeMusicPlayback.Stop();
        }
    }
}
