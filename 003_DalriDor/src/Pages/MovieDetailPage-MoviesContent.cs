/*
 * Builds the view model behind a movie detail page around one PlexItem. On the first navigation it
 * fetches the detailed item and fills genre, year, cast, extras key, media flags and a
 * watched/unwatched choice. It then calls the base class's Ensure methods for the More, Queue,
 * Related, Rate and Play/Resume dialogs. Later navigations call UpdateDetails, which refreshes
 * only the item, the play/resume choices and the watched label. The buttons built in the
 * constructor show those dialogs or start playback, and the overridden hooks add this page's
 * entries to the Related, More and Play/Resume choice lists.
 */
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.ServiceAccess;
using BraviNor;
using DalriDor.Dialogs;
using DalriDor.Helpers;
using DalriDor.ModelContents;
using PlexResources;
using Microsoft.Xbox.Tv.Interfaces.Media;
using Microsoft.Xbox.Tv.Interfaces.Media.Decoding;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using IdentityMine.Xbox.Presentation.ViewModel;
using Valralio;

namespace DalriDor.Pages
{
    /// <summary>
    /// The page keeps two item references: _plexItem is the item it was created with, and the
    /// inherited Item is replaced by the detailed item once it loads. Playback, extras and the
    /// detail requests use _plexItem, while the display properties and dialog entries read Item.
    /// </summary>
    public class MovieDetailPageContent : VideoPreplayPageDataSource
    {
        private PlexItem _plexItem;

        /// <summary>
        /// Empty until the detail load copies primaryExtraKey into it, and OnExtras overwrites it.
        /// HasExtras and the Extras entry in the More dialog appear only while it is non-empty.
        /// </summary>
        private string _extrasKey;
        /// <summary>
        /// Null until GetVideoDetail creates it, so the More dialog and UpdateDetails check for
        /// null before using it.
        /// </summary>
        public ChoiceItem SetWatched;

        /// <summary>
        /// True when there are related items or extras, but channel items and clips never get the
        /// related action.
        /// </summary>
        public bool RelatedStatus
        {
            get
            {
              return (CanRelated || HasExtras) 
              && (!Item.IsChannelItem && Item.Get("type") != "clip");
            }
        }

        /// <summary>
        /// Cleared in OnNavigateTo before the asynchronous load starts, so any later navigation
        /// takes the UpdateDetails path even if the first load has not returned yet.
        /// </summary>
        private bool _freshNavigation = true;  /// prevent refetching on already loaded item
        /// <summary>
        /// Cast starts as an empty collection, so CastText and the related-choices hook can
        /// enumerate it before any details arrive.
        /// </summary>
        public MovieDetailPageContent(PlexItem plexItem)
        {
            _plexItem = plexItem;
            Cast = new ObservableCollection<CastDataSource>();
            _extrasKey = string.Empty;
            
            Play = new ActionContent
            {
                Title = AppStrings.PlayText,
                Action = OnPlay,
            };
            Related = new ActionContent
            {
                Title = PlexResources.AppStrings.RelatedMoviesText,
                VuiText = PlexResources.AppStrings.RelatedVuiText,
                Action = OnRelated,
            };
            Queue = new ActionContent
            {
                Title = PlexResources.AppStrings.QueueButtonText,
                VuiText = PlexResources.AppStrings.QueueButtonText,
                Action = OnQueue,
            };
            More = new ActionContent
            {
                Title = PlexResources.AppStrings.MoreText,
                VuiText = PlexResources.AppStrings.MoreText,
                Action = OnMore,
            };

            NowPlaying = new ActionContent
            {
                Title = PlexResources.AppStrings.NowPlayingText,
                VuiText = PlexResources.AppStrings.NowPlayingVuiText,
                Action = OnNowPlaying,
            };

            MoreViewChoicesTitle = PlexResources.AppStrings.MoreText;
            // The rate dialog title is fixed here from the title of the item passed in, not from
            // the detailed item loaded later.
            RateViewChoicesTitle = string.Format(PlexResources.AppStrings.RateTitleText, plexItem.GetTitle());
        }

        #region Properties

        public ObservableCollection<CastDataSource> Cast
        {
            get; set;
        }

        /// <summary>
        /// Gives the first Genre tag only, and an empty string until Item is set.
        /// </summary>
        public string Genre
        {
            get
            {
                if (Item != null)
                    return Item.GetFirstTag("Genre");

                return string.Empty;
            }
        }

        /// <summary>
        /// Gives the raw "year" attribute of the item as text, and an empty string while Item is
        /// null.
        /// </summary>
        public string Year
        {
            get
            {
                if (Item != null)
                    return Item.Get("year");

                return string.Empty;
            }
        }

        /// <summary>
        /// Joins the cast names, at most three of them, with comma and space: for example "A, B,
        /// C". It is empty while Cast is empty.
        /// </summary>
        public string CastText
        {
            get
            {
                return string.Join(", ", Cast.Select(c => c.Name));
            }
        }

        public bool CanRecommend
        {
            get
            {
                return Item != null && Item.CanRecommend;
            }
        }

        /// <summary>
        /// Rating requires a loaded item that is not a channel item, clip or photo, that reports
        /// CanRate, and whose client is not a secondary server.
        /// </summary>
        public bool CanRate
        {
            get
            {
                return Item != null && !Item.IsChannelItem && Item.Get("type") != "clip" && Item.Type != PlexItemType.PhotoItem && Item.CanRate && !PlexClient.FromItem(Item).IsSecondaryServer;
            }
        }

        /// <summary>
        /// Only true after a non-empty extras key has been stored.
        /// </summary>
        public bool HasExtras
        {
            get
            {
                return !string.IsNullOrEmpty(_extrasKey);
            }
        }

        #endregion

        #region Overrides
        public Uri ImageUri { get;set;}

        /// <summary>
        /// Null when there is no item or its background string is empty, so bindings show no
        /// background image. Otherwise a new Uri is built from that string.
        /// </summary>
        public Uri BackgroundImageUri
        {
            get
            {
                if (Item != null && !string.IsNullOrEmpty(Item.ToImageBackground()))
                {
                    return new Uri(Item.ToImageBackground());
                }
                return null;
            }
        }
        #endregion

        #region ActionContent Delegates

        /// <summary>
        /// Sets the orientation each time, just before the queue dialog is shown.
        /// </summary>
        private void OnQueue()
        {
            QueueChoices.Orientation = Orientation.Vertical;

            MainViewModel.Instance.ShowDialog(QueueChoices);
        }
        /// <summary>
        /// A positive ViewOffset means the movie was partly watched, so the user picks Resume or
        /// Play from beginning instead of starting playback straight away.
        /// </summary>
        private void OnPlay()
        {
            if (ViewOffset > 0)
            {
                PlayResumeViewChoices.Orientation = Orientation.Vertical;
                MainViewModel.Instance.ShowDialog(PlayResumeViewChoices);
            }
            else
            {
                if (Item == null)
                    return;

                // Channel items and photos open the player page directly. Everything else goes
                // through a movie play queue that carries the display metadata.
                if (_plexItem.IsChannelItem || _plexItem.Type == PlexItemType.PhotoItem)
                {
                    MainViewModel.Instance.Navigate(new PlexVideoPlayerContent(_plexItem)
                    {
                        Title = Item.GetTitle(),
                        LongTitle = Title,
                        BackgroundImageUri = BackgroundImageUri
                    });
                }
                else
                {
                    // Title comes from the item, and LongTitle from the page's own Title.
                    var md = new VideoMetaData()
                    {
                        BackgroundImageUri = BackgroundImageUri,
                        Title = Item.GetTitle(),
                        LongTitle = Title,
                    };
                    PlayQueueHelper.CreateVideoPlayQueue(_plexItem, QueueType.Movies, videoMetaData: md);
                }
            }
        }

        /// <summary>
        /// Resets the dialog title to the related movies text before each showing.
        /// </summary>
        private void OnRelated()
        {
            RelatedViewChoices.Title = PlexResources.AppStrings.RelatedMoviesText;
            MainViewModel.Instance.ShowDialog(RelatedViewChoices);
        }

        private void OnRate()
        {
            RateViewChoices.CurrentRating = Convert.ToInt32(Rating);
            MainViewModel.Instance.ShowDialog(RateViewChoices);
        }

        /// <summary>
        /// Returns without action before the item exists. Otherwise the extras key becomes the item
        /// key with includeExtras=1 appended: for example, key K becomes "K?includeExtras=1".
        /// </summary>
        private void OnExtras()
        {
            if (_plexItem == null)
                return;

            _extrasKey = _plexItem.Get("key") + "?includeExtras=1";
            // Closes the open choose dialog, normally the More dialog holding the Extras entry,
            // before opening the extras list page.
            MainViewModel.Instance.CloseDialog<ChooseModalContent>();
            if (!String.IsNullOrEmpty(_extrasKey))
                MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.ArtistHub_Extras, _extrasKey, null, string.Format(PlexResources.AppStrings.ExtrasTitleText, _plexItem.GetTitle())));
        }

        private void OnMore()
        {
            // Makes sure the More choices exist before their orientation is set and the dialog is
            // shown.
            EnsureMoreDetailInitialized();
            MoreDetailsChoices.Orientation = Orientation.Vertical;
            MainViewModel.Instance.ShowDialog(MoreDetailsChoices);
        }

        /// <summary>
        /// Flips the watched state on the server. If the item can be marked watched, a scrobble
        /// request is sent; otherwise an unscrobble request is sent.
        /// </summary>
        private void OnSetWatched()
        {
            // The identifier depends on whether the item's client is MyPlex; the key is the item's
            // ratingKey.
            QueryStringBuilder builder = new QueryStringBuilder
            {
                {"key", Item.Get("ratingKey")}, 
                {"identifier", Item.Client.IsMyPlex ? "com.plexapp.plugins.myplex" : "com.plexapp.plugins.library"},
            };

            // MyPlex clients get a "pms/" prefix on the path, and the builder's string form is
            // appended directly after the path.
            string setKey = Item.Client.IsMyPlex ? string.Format("pms/:/scrobble{0}", builder) : string.Format(":/scrobble{0}", builder);
            string setUnKey = Item.Client.IsMyPlex ? string.Format("pms/:/unscrobble{0}", builder) : string.Format(":/unscrobble{0}", builder);
            if (Item.CanMarkAsWatched)
            {
                Item.Client.SendRequestAsync(setKey, (request, result) =>
                {
                    // On a failed request nothing changes locally. On success, the resume point is
                    // cleared, ViewCount becomes 1, and the label is recomputed from the updated
                    // item.
                    if (result.IsSuccessful)
                    {
                        Item.ViewOffset = TimeSpan.Zero;
                        Item.ViewCount = 1;
                        SetWatched.Text = Item.CanMarkAsWatched ? PlexResources.AppStrings.SetWatchedText : PlexResources.AppStrings.SetUnWatchedText;
                        // These notifications make bindings re-read the choice label, watched
                        // state, resume offset and played duration.
                        RaisePropertyChanged("SetWatched");
                        RaisePropertyChanged("WatchedState");
                        RaisePropertyChanged("ViewOffset");
                        RaisePropertyChanged("PlayedDuration");
                    }
                });
            }
            else
            {
                Item.Client.SendRequestAsync(setUnKey, (request, result) =>
                {
                    // Unwatched case: ViewCount goes back to 0 and the resume point is also
                    // cleared.
                    if (result.IsSuccessful)
                    {
                        Item.ViewOffset = TimeSpan.Zero;
                        Item.ViewCount = 0;
                        SetWatched.Text = Item.CanMarkAsWatched ? PlexResources.AppStrings.SetWatchedText : PlexResources.AppStrings.SetUnWatchedText;
                        RaisePropertyChanged("WatchedState");
                        RaisePropertyChanged("SetWatched");                          
                        RaisePropertyChanged("ViewOffset");
                        RaisePropertyChanged("PlayedDuration");
                    }
                });
            }
        }

        /// <summary>
        /// An active video queue takes priority over an audio queue. If neither exists, the button
        /// does nothing.
        /// </summary>
        private void OnNowPlaying()
        {
            if (MainViewModel.Instance.VideoPlayQueueId != null)
            {
                PlayQueueHelper.GetVideoItems("", false, null);
            }
            else if (MainViewModel.Instance.NowPlaying.AudioPlayQueueId != null)
            {
                MainViewModel.Instance.NavigateToNowPlayingPage(false);
            }
        }

        /// <summary>
        /// Adds up to three genre links and then up to three actor links. indexVUI is not reset
        /// between the two loops, so voice labels are numbered in one sequence: two genres and
        /// three actors get 1, 2, then 3, 4, 5.
        /// </summary>
        protected override void OnAddRelatedViewChoices(List<ChoiceItem> viewChoices)
        {
            var genreTags  = Item.GetTagsOfClass("Genre");
            int index = 0;
            int indexVUI = 0;

            // Add Related Genres
            if (genreTags != null)
            {
                // url and listTitle are declared inside the loop, so each choice's lambda captures
                // its own values.
                foreach (BraviNor.PlexTag tag in genreTags)
                {
                    index++;
                    indexVUI++;
                    // The genre list is filtered within the item's library section, using the
                    // tag's id.
                    string url = String.Format("library/sections/{0}/all?genre={1}", Item.ContainerProperties.Get("librarySectionID"), tag.Get("id"));
                    string listTitle = tag.Value.ToUpper();
                    ChoiceItem item = new ChoiceItem
                    {
                        Text = string.Format(AppLocalization.GetString("MoreMoviesText_Title"), tag.Value),
                        VuiText = string.Format(AppStrings.ItemVuiText_Index, indexVUI),
                        ChoiceAction = (choiceItem) => MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.MovieHub_TopGenre, url, listTitle, listTitle)),
                    };
                    viewChoices.Add(item);
                    // index is increased before this check, so the loop stops right after adding
                    // the third genre.
                    if (index == 3)
                        break;
                }
            }
            
            // Add Top Actors
            index = 0;
            // Cast holds at most three entries from GetVideoDetail, so this loop adds at most
            // three actors.
            foreach (CastDataSource data in this.Cast)
            {
                index++;
                indexVUI++;
                string url = String.Format("library/sections/{0}/all?actor={1}", Item.ContainerProperties.Get("librarySectionID"), data.Id);
                // The list title uses the actor's name in upper case, while the menu text keeps
                // the original case.
                string listTitle = string.Format(AppLocalization.GetString("WithText_Title"), data.Name.ToUpper());
                ChoiceItem item = new ChoiceItem
                {
                    Text = string.Format(AppLocalization.GetString("MoreWithText_Title"), data.Name),
                    VuiText = string.Format(AppStrings.ItemVuiText_Index, indexVUI),
                    ChoiceAction = (choiceItem) => MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.MovieHub_TopActor, url, listTitle, listTitle)),
                };
                viewChoices.Add(item);
                if (index == 3)
                    break;
            }
        }

        /// <summary>
        /// The related menu holds the genre and cast entries first, then the server's related hubs.
        /// </summary>
        protected override void OnAddRelatedViewChoices(List<ChoiceItem> viewChoices, List<PlexItem> relatedHubs)
        {
            OnAddRelatedViewChoices(viewChoices);
            base.OnAddRelatedViewChoices(viewChoices, relatedHubs);
        }

        /// <summary>
        /// Left empty so no separate set-watched list is built. The SetWatched choice goes into the
        /// More dialog instead.
        /// </summary>
        protected override void OnAddSetWatchedViewChoices(List<ChoiceItem> viewChoices)
        {
        }

        /// <summary>
        /// Entries are added in a fixed order: Extras, Rate, Set watched, Recommend and Delete,
        /// followed by whatever the base class adds.
        /// </summary>
        protected override void OnAddMoreDetailChoices(List<ChoiceItem> viewChoices)
        {

            ChoiceItem item;
            {
                // An auth token is only taken for recommended items and clips; it is passed on to
                // DeleteItem.
                string _authtoken = null;
                if (Item.IsRecommendedItem || Item.Get("type") == "clip")
                    _authtoken = MainViewModel.Instance.Account.PlexAuthToken;

                // Extras
                if (!String.IsNullOrEmpty(_extrasKey))
                {
                    item = new ChoiceItem()
                    {
                        Text = PlexResources.AppStrings.ExtrasText,
                        VuiText = PlexResources.AppStrings.ExtrasText,
                        ChoiceAction = (choiceItem) => OnExtras(),
                    };
                    viewChoices.Add(item);
                }

                // Rate
                if (!Item.IsChannelItem && Item.Get("type") != "clip")
                {
                    // Rate uses a MoreChoiceItem so the entry carries the current rating. Its
                    // action closes any open dialog before showing the rate dialog, with the
                    // current rating set.
                    MoreChoiceItem moreItem = new MoreChoiceItem()
                    {
                        Text = PlexResources.AppStrings.RateText,
                        VuiText = PlexResources.AppStrings.RateText,
                        Rating = Convert.ToInt32(Rating),
                        ChoiceAction = (choiceItem) =>
                        {
                            MainViewModel.Instance.CloseAnyDialogs();
                            RateViewChoices.CurrentRating = Convert.ToInt32(Rating);
                            MainViewModel.Instance.ShowDialog(RateViewChoices);
                        }
                    };
                    viewChoices.Add(moreItem);
                }

                // Set watched / Unwatched.
                if (CanSetStatus && SetWatched != null)
                {
                    // The same SetWatched instance is added each time, so label changes made
                    // elsewhere show up in this menu.
                    viewChoices.Add(SetWatched);
                }

                // Recommend
                if (CanRecommend)
                {
                    // Recommend opens the friends list for the original item in two rows, titled
                    // with the page title.
                    item = new ChoiceItem()
                    {
                        Text = PlexResources.AppStrings.RecommendText,
                        VuiText = PlexResources.AppStrings.RecommendText,
                        ChoiceAction = (choiceItem) => MainViewModel.Instance.Navigate(new LongListPageContent(_plexItem, PageKind.Friends, null) { Rows = 2, Title = string.Format(AppLocalization.GetString("RecommendText_Title"), Title), SubTitle = AppLocalization.GetString("SelectFriendsText"), }),
                    };
                    viewChoices.Add(item);
                }

                // Delete stuff
                if (Item.CanDelete && (!Item.IsLibraryItem || ConnectionCapabilitiesExtensions.HasFlag(Item.Client.Connection.Capabilities, ConnectionCapabilities.AllowMediaDeletion)))
                {
                    // Delete is offered for deletable items that are not library items, or library
                    // items whose connection allows media deletion. The confirmation text differs
                    // for channel items and clips.
                    FilterChoiceItem deleteItem = new FilterChoiceItem()
                    {
                        Text = AppStrings.DeleteText,
                        VuiText = AppStrings.DeleteText,
                        ChoiceAction = (choiceItem) =>
                        {
                            ConfirmationModalContent con = new ConfirmationModalContent()
                            {
                                Text = Item.IsChannelItem || Item.Get("type") == "clip" ? PlexResources.AppStrings.DeleteConfirmationText : PlexResources.AppStrings.DeleteFileConfirmationText,
                                ConfirmAction = () =>
                                {
                                    // DeleteItem reports success as a boolean. Either way the user
                                    // gets a toast and is sent home.
                                    Item.DeleteItem((status) =>
                                    {
                                        if (status)
                                        {
                                            MainViewModel.Instance.Toaster.Toast(String.Format(PlexResources.AppStrings.DeleteToastText, Item.GetTitle()));

                                            // delete now playing queue if needed
                                            if ((MainViewModel.Instance.NowPlayingVideo != null)
                                                && (MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem != null)
                                                && (!String.IsNullOrEmpty(MainViewModel.Instance.VideoPlayQueueId))
                                                && (MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem.Get("key") == Item.Get("key")))
                                                {
                                                    // Deleting the video that is currently loaded in an
                                                    // active video play queue also removes that queue.
                                                    PlayQueueHelper.DeletePlayQueue();
                                                }
                                        } else {
                                            MainViewModel.Instance.Toaster.Toast(String.Format(PlexResources.AppStrings.DeleteToastFailText, Item.GetTitle()));
                                        }

                                        // Runs after both success and failure. It marks the home
                                        // page as not loaded and flags web content for channel
                                        // items and clips, so the home page is rebuilt when GoHome
                                        // runs.
                                        MainViewModel.Instance.CloseAnyDialogs();

                                        // clear home cache
                                        MainViewModel.Instance.IsHomePageLoaded = false;
                                        if (Item.IsChannelItem || Item.Get("type") == "clip")
                                           MainViewModel.Instance.HomeNeedsWebContent = true;
                                        MainViewModel.Instance.GoHome();
                                    },
                                     _authtoken);
                                },
                                ConfirmActionText = AppStrings.DeleteText,
                                CancelActionText = AppStrings.ReturnText,
                            };
                            // The More dialog is closed first so the confirmation replaces it
                            // rather than stacking on it.
                            MainViewModel.Instance.CloseAnyDialogs();
                            MainViewModel.Instance.ShowDialog(con);
                        }
                    };
                    viewChoices.Add(deleteItem);
                }
            }

            base.OnAddMoreDetailChoices(viewChoices);
        }

        protected override void OnAddPlayResumeViewChoices(List<ChoiceItem> viewChoices)
        {
            string resumeTime = "";
            // ViewOffset is in milliseconds. For example, 5,025,000 gives 01:23:45 in the Resume
            // label.
            TimeSpan resumeSpan = System.TimeSpan.FromMilliseconds(ViewOffset);
            resumeTime = resumeSpan.ToString(@"hh\:mm\:ss");

            // One metadata object is shared by both the Resume and Play from beginning choices.
            DalriDor.Helpers.VideoMetaData md = new DalriDor.Helpers.VideoMetaData()
            {
                BackgroundImageUri = BackgroundImageUri,
                Title = Item.GetTitle(),
                LongTitle = Title
            };
            // Resume 
            ChoiceItem item = new ChoiceItem
            {
                Text = string.Format(AppStrings.ResumeatText_Time, resumeTime),
                VuiText = AppStrings.ResumeVuiText,
                ChoiceAction = (item1) => 
                {
                    // The resume position is stored on the metadata for queued playback and given
                    // directly to the player page for channel items and photos.
                    md.LastPosition = resumeSpan;
                    if (_plexItem.IsChannelItem || _plexItem.Type == PlexItemType.PhotoItem)
                    {
                        MainViewModel.Instance.Navigate(new PlexVideoPlayerContent(_plexItem) { Title = Item.GetTitle(), LongTitle = Title, BackgroundImageUri = BackgroundImageUri, LastPosition = resumeSpan});
                    }
                    else
                    {
                        PlayQueueHelper.CreateVideoPlayQueue(_plexItem, QueueType.Movies, videoMetaData: md);
                    }
                },
            };
            viewChoices.Add(item);

            // Play from beginning
            item = new ChoiceItem
            {
                Text = AppStrings.PlayFromBeginningText,
                VuiText = AppStrings.PlayFromBeginningText,
                ChoiceAction = (item2) => 
                {
                    // Play from beginning builds the player page without LastPosition.
                    if (_plexItem.IsChannelItem || _plexItem.Type == PlexItemType.PhotoItem)
                    {
                        MainViewModel.Instance.Navigate(new PlexVideoPlayerContent(_plexItem) { Title = Item.GetTitle(), LongTitle = Title, BackgroundImageUri = BackgroundImageUri });
                    }
                    else
                    {
                        PlayQueueHelper.CreateVideoPlayQueue(_plexItem, QueueType.Movies, videoMetaData: md);
                    }
                },
            };
            viewChoices.Add(item);
        }
        #endregion

        #region Override Methods
        /// <summary>
        /// Theme music is stopped before the base navigation runs.
        /// </summary>
        public override void OnNavigateTo()
        {
            MainViewModel.Instance.ThemeMusicPlayback.Stop();
            base.OnNavigateTo();

            // Only the first visit does the full load of cast, extras, media choice and dialogs.
            // Later visits only refresh the item.
            if (_freshNavigation)
            {
                _freshNavigation = false;
                // cannot use EnsureInitialized, because it is run from non-UI thread
                GetVideoDetail();
            }
            else
            {
            UpdateDetails();
            }
        }

        /// <summary>
        /// Sets the app-busy flag under the key "MovieDetailPageContent", and both exits of the
        /// callback clear it. The detailed item is requested with file checking on.
        /// </summary>
        private void GetVideoDetail()
        {
            MainViewModel.Instance.SetAppBusy("MovieDetailPageContent",true);
            _plexItem.GetDetailedItem(_plexItem.IsLibraryItem, true /* checkfiles */, (detailed) =>
            {
                if(detailed == null)
                {
                    MainViewModel.Instance.SetAppBusy("MovieDetailPageContent",false);
                    // On a failed load the page goes back, except when a sign-in dialog is showing
                    // and the sign-in state is SignedInNoProfile; in that case the page stays.
                    if(!(MainViewModel.Instance.DialogContent is PlexSignInModelContent) 
                        || MainViewModel.Instance.SignedInGamers.State != SignInState.SignedInNoProfile)
                        MainViewModel.Instance.GoBack();

                    return;
                }
                // The section UUID of the detailed item is copied onto the original item's
                // container properties before Item is replaced.
                _plexItem.ContainerProperties.Set("librarySectionUUID", detailed.LibrarySectionUuid);
                Item = detailed;

                // An empty or missing primaryExtraKey leaves HasExtras false and hides the Extras
                // entry.
                _extrasKey = Item.Get("primaryExtraKey");
                NotifyPropertyChanged("HasExtras");

                NotifyPropertyChanged("Year");
                NotifyPropertyChanged("BackgroundImageUri");

                // Each decision engine gets a fresh GUID in "N" form, 32 hex digits without
                // dashes. Its callback sets CanPlay, media flags, audio and subtitles separately
                // from the steps that follow.
                var dataParser = new MediaDecisionEngine(detailed, false, false, Guid.NewGuid().ToString("N"));
                dataParser.ChooseMediaAsync((choice) =>
                {
                    if (choice != null)
                    {
                        CanPlay = true;
                        var list = choice.Media.ToMediaFlags();
                        MediaFlags = list;
                        Audio = GetAudioStreamElement(choice.Media, "2");
                        AudioSubtitles = GetSubtitlesStreamElement(choice.Media, "3");
                        NotifyPropertyChanged("Audio");
                        NotifyPropertyChanged("AudioSubtitles");
                    }
                    else
                    {
                        CanPlay = false;
                    }
                });

                // Takes Role tags in order and stops once Cast holds three.
                var roleTags = Item.GetTagsOfClass("Role");
                if(roleTags != null)
                {
                    foreach(var tag in roleTags)
                    {
                        Cast.Add(new CastDataSource() { Id = tag.Get("id"), Name = tag.Value, Role = tag.Get("role") });
                        if(Cast.Count == 3)
                            break;
                    }
                }

                // Created only now, because its label and action need the loaded item.
                SetWatched = new ChoiceItem()
                {
                    Text = _plexItem.CanMarkAsWatched ? PlexResources.AppStrings.SetWatchedText : PlexResources.AppStrings.SetUnWatchedText,
                    VuiText = PlexResources.AppStrings.SetStatusVuiText,
                    ChoiceAction = (choiceItem) => OnSetWatched(),
                };

                // notify last final bits and cause a clear and rebuild
                NotifyPropertyChanged("Genre");
                NotifyPropertyChanged("CastText");
                OnNotifyProperty();

                // These run after Item, the extras key, Cast and SetWatched are set, so anything
                // they build from this page sees the loaded values.
                EnsureMoreDetailInitialized();
                EnsureQueueInitialized();
                EnsureRelatedInitialized();
                EnsureRateInitialized();
                EnsurePlayResumeInitialized();

                NotifyPropertyChanged("HasQueue");
                NotifyPropertyChanged("HasMore");
                NotifyPropertyChanged("CanRecommend");
                NotifyPropertyChanged("CanRate");
                NotifyPropertyChanged("CanSetStatus");
                OnNotifyProperty();
                // The label is recomputed from the detailed Item; the one set at creation came
                // from _plexItem.
                SetWatched.Text = Item.CanMarkAsWatched ? PlexResources.AppStrings.SetWatchedText : PlexResources.AppStrings.SetUnWatchedText;
                
                MainViewModel.Instance.SetAppBusy("MovieDetailPageContent",false);
            });
        }

        /// <summary>
        /// Refreshes an already loaded page. Unlike the first load, a failed fetch just clears busy
        /// and stays on the page. Cast, extras and the other dialogs are left as they were.
        /// </summary>
        private void UpdateDetails()
        {
            MainViewModel.Instance.SetAppBusy("MovieDetailPageContent",true);
            _plexItem.GetDetailedItem(_plexItem.IsLibraryItem, true /* checkfiles */, (detailed) =>
            {
                if(detailed == null)
                {
                    MainViewModel.Instance.SetAppBusy("MovieDetailPageContent",false);
                    return;
                }
                Item = detailed;

                OnNotifyProperty();
                NotifyPropertyChanged("HasQueue");

                EnsurePlayResumeInitialized();

                // SetWatched can still be null if the first load failed or has not returned.
                if (SetWatched != null)
                {
                    SetWatched.Text = Item.CanMarkAsWatched ? PlexResources.AppStrings.SetWatchedText : PlexResources.AppStrings.SetUnWatchedText;
                }

                MainViewModel.Instance.SetAppBusy("MovieDetailPageContent",false);
            });
        }
  
        #endregion
    }

    /// <summary>
    /// A choice entry that also carries a rating value, used for the Rate entry in the More dialog.
    /// </summary>
    public class MoreChoiceItem : ChoiceItem
    {
        /// <summary>
        /// Nullable, but starts at 0 from the constructor, so it stays non-null unless null is
        /// assigned.
        /// </summary>
        private double? rating;

        public MoreChoiceItem()
        {
            rating = 0;
        }

        #region Properties

        public double? Rating
        {
            get { return rating; }
            set
            {
                rating = value;
                // The change notification lets a bound rating display update when the value is
                // replaced.
                RaisePropertyChanged("Rating");
            }
        }

        #endregion

        #region Override Methods

        /// <summary>
        /// Calls ChoiceAction with this item when one is set, and does nothing otherwise.
        /// </summary>
        protected override void OnChoice()
        {
            if (ChoiceAction != null)
            {
                ChoiceAction(this);
            }
        }
        #endregion
    }
}
