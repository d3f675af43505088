/*
 * Backs the landing page of one library section. The constructor reads the section's key, title
 * and type, and marks it as home videos when a movie section's agent is "com.plexapp.agents.none".
 * On the first navigation it builds a hub source, seeds it with a Browse action section whose page
 * kind follows the section type, and loads it; later navigations only update that same source. The
 * app-busy flag "LibraryLandingPageUpdate" and IsReady wrap each load so the hub stays hidden
 * until the callback runs. It also passes the focused tile's legend and the visible items on to
 * MainViewModel.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;

using BraviNor;
using PlexResources;
using DalriDor.Tiles.HubSections;

using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.PageContents;

namespace DalriDor.Pages
{
    public class LibraryLandingPageContent : PageContentBase
    {
        HubSectionsSource _hubsSource;

        PlexItem _item;
        string _itemKey;
        bool _isHomeVideos;
        ObservableCollection<HubSectionViewModel> _hubSections;
        bool _isReady;

        int _activeRequests;

        public LibraryLandingPageContent(PlexItem item)
        {
            _item = item;
            _itemKey = _item.Get("key");
            Title = _item.Get("title");

            // Lower-casing the agent makes the match case-insensitive, so
            // "com.plexapp.agents.None" also counts as home videos.
            if (_item.Get("type") == "movie" && _item.Get("agent").ToLower() == "com.plexapp.agents.none")
            {
                _isHomeVideos = true;
            }
        }

        #region Properties

        public ObservableCollection<HubSectionViewModel> HubSections
        {
            get { return _hubSections; }
            private set
            {
                if (_hubSections != value)
                {
                    _hubSections = value;
                    NotifyPropertyChanged("HubSections");
                }
            }
        }

        public bool IsReady
        {
            get
            {
                return _isReady;
            }
            private set
            {
                if (_isReady != value)
                {
                    _isReady = value;
                    // HubVisibility is derived from _isReady, so it is notified here as well.
                    NotifyPropertyChanged("IsReady");
                    NotifyPropertyChanged("HubVisibility");
                }
            }
        }

        public Visibility HubVisibility
        {
            get
            {
                // Hidden rather than Collapsed keeps the hub's layout space reserved while
                // loading.
                return _isReady ? Visibility.Visible : Visibility.Hidden;
            }
        }

        private int ActiveRequests
        {
            get { return _activeRequests; }
            // Setting a new count also sets the busy flag and IsReady: moving from 2 to 0 clears
            // busy and sets IsReady to true, and any count above zero marks the app busy and the
            // page not ready.
            set
            {
                if (_activeRequests != value)
                {
                    _activeRequests = value;
                    MainViewModel.Instance.SetAppBusy("LibraryLandingPageUpdate", _activeRequests > 0);
                    IsReady = value == 0;
                }
            }
        }

        #region Focused Item Legend

        public string FocusedItemLegend
        {
            get;
            private set;
        }

        public string FocusedItemSubLegend
        {
            get;
            private set;
        }

        public decimal FocusedItemLegendWidth
        {
            get
            {
                return MainViewModel.Instance.FocusedItemLegendWidth;
            }
        }

        #endregion

        #endregion

        #region Public Methods

        public override void OnNavigateTo()
        {
            MainViewModel.Instance.ThemeMusicPlayback.Stop();

            LoadLibraryLandingPage();

            base.OnNavigateTo();
        }

        private void LoadLibraryLandingPage()
        {
            PlexServerViewModel server = MainViewModel.Instance.Account.CurrentServer;

            // Reset before the server check, so with no current server the page stays not ready
            // and nothing loads.
            IsReady = false;
            if (server != null)
            {
                MainViewModel.Instance.SetAppBusy("LibraryLandingPageUpdate", true);

                // The source is built only once per page instance; later navigations take the
                // Update branch and keep the existing HubSections collection.
                if (_hubsSource == null)
                {
                    _hubsSource = new HubSectionsSource(server, _itemKey);

                    PageKind pageKind;
                    // Maps the section type to a page kind: "show" to TVShows, "artist" to Artists
                    // and "photo" to LibraryPhotoSection; anything else is a movie section, either
                    // HomeMovies or Movies.
                    switch (_item.Get("type"))
                    {
                        case "show":
                            pageKind = PageKind.TVShows;
                            break;
                        case "artist":
                            pageKind = PageKind.Artists;
                            break;
                        case "photo":
                            pageKind = PageKind.LibraryPhotoSection;
                            break;
                        default:
                            pageKind = _isHomeVideos ? PageKind.HomeMovies : PageKind.Movies;
                            break;
                    }

                    // The Browse section is added to the source before Load is called. Its request
                    // URL is built from the section key, so a key of "3" gives
                    // "library/sections/3/all".
                    _hubsSource.Add(new HubSectionViewModel()
                    {
                        Content = new LibraryActionsHubSection(pageKind, string.Format("library/sections/{0}/all", _itemKey), _itemKey, _item.GetTitle())
                    });

                    // HubSections is assigned only in this first-load callback; the Update path
                    // below only clears busy and sets the page ready.
                    _hubsSource.Load((sections) =>
                    {
                        MainViewModel.Instance.SetAppBusy("LibraryLandingPageUpdate", false);
                        HubSections = sections;
                        IsReady = true;
                    });
                }
                else
                {
                    _hubsSource.Update((sections) =>
                    {
                        MainViewModel.Instance.SetAppBusy("LibraryLandingPageUpdate", false);
                        IsReady = true;
                    });
                }
            }
        }

        public override void OnNavigateFrom()
        {
            base.OnNavigateFrom();
        }

        /// <summary>
        /// A null tile clears both legends. The auto-properties raise no notifications themselves,
        /// so all three names are raised here, including the width that MainViewModel supplies.
        /// </summary>
        public void UpdateFocusedItemLegend(Tiles.PlexItemTileContent focusedItem = null)
        {
            if (focusedItem != null)
            {
                FocusedItemLegend = focusedItem.FocusedItemLegend;
                FocusedItemSubLegend = focusedItem.FocusedItemSubLegend;
            }
            else
            {
                FocusedItemLegend = string.Empty;
                FocusedItemSubLegend = string.Empty;
            }

            NotifyPropertyChanged("FocusedItemLegend");
            NotifyPropertyChanged("FocusedItemSubLegend");
            NotifyPropertyChanged("FocusedItemLegendWidth");
        }

        public void OnItemsInViewChanged(IList items)
        {
            // Passes the visible items to MainViewModel along with the select voice-text string
            // for the items shown.
            MainViewModel.Instance.UpdateVuiText(AppStrings.SelectVuiText_Index, items);
        }

        #endregion
    }
}
