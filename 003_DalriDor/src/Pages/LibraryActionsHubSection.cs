/*
 * Supplies a single Browse action for a library hub, which opens a long-list page for a library
 * section. The data for that page is stored by the constructor, and OnBrowse reads it when the
 * action runs.
 */
using System;

using BraviNor;
using PlexResources;

using IdentityMine.Xbox.Presentation.ViewModel;

namespace DalriDor.Pages
{
    public class LibraryActionsHubSection
    {
        private PageKind _pageKind;
        private string _itemKey;
        private string _requestUrl;
        private string _itemTitle;

        /// <summary>
        /// With this constructor the fields keep their defaults, null strings and the enum's zero
        /// value, and OnBrowse uses them as they are.
        /// </summary>
        public LibraryActionsHubSection()
        {
            Browse = new ActionContent()
            {
                Title = PlexResources.AppLocalization.GetString("BrowseText"),
                Action = OnBrowse
            };
        }

        public LibraryActionsHubSection(PageKind pageKind, string requestUrl, string itemKey, string itemTitle)
        {
            _pageKind = pageKind;
            _itemKey = itemKey;
            _itemTitle = itemTitle;
            _requestUrl = requestUrl;

            Browse = new ActionContent()
            {
                Title = PlexResources.AppLocalization.GetString("BrowseText"),
                Action = OnBrowse
            };
        }

        /// <summary>
        /// Picks the page title and row count from the page kind. Movies and unmatched kinds use
        /// the item title with the default rows, HomeMovies uses the item title with 2 rows,
        /// Artists uses the fixed artists text with 2 rows, and both photo kinds use the fixed
        /// photos text. For example, PageKind.Artists ignores _itemTitle entirely.
        /// </summary>
        private void OnBrowse()
        {
            if (_pageKind == PageKind.Movies)
            {
                MainViewModel.Instance.Navigate(new LongListPageContent(_pageKind, _requestUrl, _itemKey)
                {
                    Title = _itemTitle
                });
            }
            else if (_pageKind == PageKind.HomeMovies)
            {
                MainViewModel.Instance.Navigate(new LongListPageContent(_pageKind, _requestUrl, _itemKey)
                {
                    Title = _itemTitle,
                    Rows = 2
                });
            }
            else if (_pageKind == PageKind.Artists)
            {
                MainViewModel.Instance.Navigate(new LongListPageContent(_pageKind, _requestUrl, _itemKey)
                {
                    Title = AppStrings.ArtistsText,
                    Rows = 2
                });
            }
            else if (_pageKind == PageKind.PhotoSection || _pageKind == PageKind.LibraryPhotoSection)
            {
                MainViewModel.Instance.Navigate(new LongListPageContent(_pageKind, _requestUrl, _itemKey)
                {
                    Title = AppStrings.PhotosText
                });
            }
            else
            {
                MainViewModel.Instance.Navigate(new LongListPageContent(_pageKind, _requestUrl, _itemKey)
                {
                    Title = _itemTitle
                });
            }
        }

        public ActionContent Browse { get; private set; }
    }
}
