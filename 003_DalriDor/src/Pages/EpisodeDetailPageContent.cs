/*
 * Backs an episode detail page: it takes one item, loads its detailed version from the server,
 * then loads the season and series containers, and exposes titles, images, cast and choice lists
 * for binding. The first navigation to the page runs GetVideoDetail. Each later return runs
 * UpdateDetails, which only reloads the item, the resume choices and the watched label. The
 * detailed item, the season and the series arrive through separate callbacks, so most properties
 * and choice actions test for null, and property-change notifications are raised as each part
 * lands. The override hooks fill the related, resume and More dialogs that the buttons open, and
 * OnSetWatched toggles the watched state through a server request.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.ServiceAccess;
using Valralio;
using BraviNor;
using BraviNor.Communication;
using PlexResources;
using DalriDor.Helpers;
using DalriDor.ModelContents;
using DalriDor.Tiles;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows;
namespace DalriDor.Pages
{
    /// <summary>
    /// Page data for one episode. Item, the choice lists, their Ensure*Initialized builders and the
    /// notification helpers are inherited from VideoPreplayPageDataSource or its ancestors.
    /// </summary>
    public class EpisodeDetailPageContent : VideoPreplayPageDataSource
    {
        #region Fields (5)

        /// <summary>
        /// Starts true so that only the first OnNavigateTo performs the full load. It is cleared
        /// before GetVideoDetail runs, so later navigations go to UpdateDetails even when that
        /// first load returned no item.
        /// </summary>
        private bool _freshNavigation = true;
        /// <summary>
        /// The series item, taken as the first child of the container at the episode's
        /// grandparentKey. It stays null until that request succeeds, and it also stays null for
        /// channel items and clips, which never request it.
        /// </summary>
        private PlexItem _grandParentItem;
        /// <summary>
        /// The season item, loaded the same way from parentKey. The header, the subtitle, the
        /// season choice and the series portrait image read it.
        /// </summary>
        private PlexItem _parentItem;
        /// <summary>
        /// The item given to the constructor. Play queues, theme music, the watched label's first
        /// text and detail reloads start from it, while the loaded detailed copy goes to Item.
        /// </summary>
        private PlexItem _plexItem;
        /// <summary>
        /// This stays null until the detailed item arrives. UpdateDetails writes SetWatched.Text
        /// only when GetVideoDetail has already run and succeeded.
        /// </summary>
        public ChoiceItem SetWatched;

        #endregion Fields

        #region Constructors (1)

        /// <summary>
        /// Only stores the item and wires each button to its handler. Nothing is fetched until
        /// OnNavigateTo, so Item is still unset when this finishes.
        /// </summary>
        public EpisodeDetailPageContent(PlexItem plexItem)
        {
            _plexItem = plexItem;
            Cast = new ObservableCollection<CastDataSource>();

            Play = new ActionContent { Title = AppStrings.PlayText, Action = OnPlay };

            Related = new ActionContent { Title = AppStrings.RelatedTVShowsText, VuiText = AppStrings.RelatedVuiText, Action = OnRelated };
            Queue = new ActionContent { Title = AppStrings.QueueButtonText, VuiText = AppStrings.QueueButtonText, Action = OnQueue };
            NowPlaying = new ActionContent { Title = AppStrings.NowPlayingText, VuiText = AppStrings.NowPlayingVuiText, Action = OnNowPlaying };

            More = new ActionContent { Title = AppStrings.MoreText, Action = OnMore };

            // Uses the title of the item passed in, because the detailed item does not exist yet
            // at construction.
            RateViewChoicesTitle = string.Format(AppStrings.RateTitleText, plexItem.GetTitle());

        }

        #endregion Constructors

        #region Properties (20)

        public bool RelatedStatus
        {
            get
            {
                // Channel items and clips have no series, so they never show related choices. For
                // other items the result depends on whether the related list holds any entries.
                if (Item == null || Item.IsChannelItem || Item.Get("type") == "clip")
                {
                    return false;
                }

                return RelatedViewChoices.Items.Count > 0;
            }
        }

        public ActionContent Rate { get; set; }

        public ObservableCollection<CastDataSource> Cast { get; set; }

        public string GrandParentTitle
        {
            get
            {
                // Needs both the series and the season, which arrive from separate requests. Until
                // both have loaded, the header is an empty string.
                if (_grandParentItem != null && _parentItem != null)
                {
                    return string.Format (AppStrings.EpisodeDetailsHeaderText_GrandParentTitle_ParentIndex, _grandParentItem.Get("title"), _parentItem.Get("index"));
                }
                return string.Empty;
            }
        }

        public string SeriesTitle
        {
            get
            {
                if (_grandParentItem != null)
                    return _grandParentItem.Get ("title");
                
                return string.Empty;
            }
        }

        public string EpisodeTitle
        {
            get
            {
                if (Item != null)
                    return Item.Get ("title");

                return string.Empty;
            }
        }

        public string PlayerTitle
        {
            get
            {
                // With all three items the title carries the series name, season index, episode
                // index and episode name. While the season or series is still missing, only the
                // episode title is used.
                if ((Item != null) && (_grandParentItem != null) && (_parentItem != null))
                {
                    return String.Format(
                        AppStrings.TVPlaybackTitle_ShowTitle_SeasonId_EpisodeId_EpisodeName,
                        _grandParentItem.Get("title"),
                        _parentItem.Get("index"), Item.Get("index"),
                        Item.Get("title"));
                }
                else if (Item != null)
                {
                    return Item.Get("title");
                }

                return String.Empty;
            }
        }

        public string LongTitle
        {
            get
            {
                if (Item != null && (_grandParentItem != null))
                {
                    return String.Format(AppStrings.TVPlaybackTitle_ShowTitle_EpisodeName, _grandParentItem.Get("title"), Item.Get("title"));
                }
                else if (Item != null)
                {
                    return Item.Get("title");
                }

                return String.Empty;
            }
        }

        public string PlayerSubTitle
        {
            get
            {
                if (Item != null && (_parentItem != null))
                {
                    string season = _parentItem.Get("index");
                    string episode = Item.Get("index");

                    // Both indices must be present, e.g. season 2 and episode 5. If either is null
                    // or empty, the subtitle is blank rather than half-filled.
                    if (!String.IsNullOrEmpty(season) && !String.IsNullOrEmpty(episode))
                    {
                        return String.Format(AppStrings.TVPlaybackTitle_SeasonId_EpisodeIdLong, season, episode);
                    }

                    return String.Empty;
                }

                return String.Empty;
            }
        }

        public string Genre
        {
            get
            {
                if (Item != null)
                {
                    return Item.GetFirstTag("Genre");
                }

                return String.Empty;
            }
        }

        public string OriginallyAvailableAt
        {
            get
            {
                if (Item != null)
                {
                    return Item.OriginallyAvailable.ToFriendlyDate ();
                }
                return String.Empty;
            }
        }

        public string Year
        {
            get
            {
                if (Item != null)
                {
                    return Item.Get("year");
                }
                return String.Empty;
            }
        }

        public string CastText
        {
            get
            {
                // Cast holds at most three entries, filled by GetVideoDetail. With no entries,
                // String.Join returns an empty string.
                return String.Join(", ", Cast.Select(c => c.Name));
            }
        }

        public bool CanRecommend
        {
            get
            {
                return (Item != null) && Item.CanRecommend;
            }
        }

        public bool CanRate
        {
            get
            {
                // Rating is offered only to items that are neither channel items nor clips, that
                // allow rating, and whose server is not marked secondary.
                if (Item != null && !Item.IsChannelItem && !(Item.Get("type") =="clip"))
                {
                    var server = PlexClient.FromItem(Item);
                    return Item.CanRate && !server.IsSecondaryServer;
                }
                return false;
            }
        }

        public Uri ImageUri { get; set; }

        public Uri SeriesImageUri
        {
            get
            {
                // Series and season artwork is requested at 393 by 606 pixels; the doubles are
                // cast to int when the resolution is built.
                double imageWidth = 393;
                double imageHeight = 606;
                if (Item != null)
                {
                    // Returns null when there is no item or the item has no series thumbnail, so
                    // no transcode address is built from an empty source.
                    var imageSource = Item.ToImageSourceAddress("grandparentThumb");
                    if (!string.IsNullOrEmpty(imageSource))
                    {
                        return PlexClient.GetPhotoTranscodeUri(Item.Client,
                                                                                        new MediaResolution
                                                                                        {
                                                                                            X = (int)imageWidth,
                                                                                            Y = (int)imageHeight
                                                                                        }, imageSource);
                    }
                }
                return null;
            }
        }

        public Uri SeasonImageUri
        {
            get
            {
                double imageWidth = 393;
                double imageHeight = 606;
                if (Item != null)
                {
                    var imageSource = Item.ToImageSourceAddress("parentThumb");
                    if (!string.IsNullOrEmpty(imageSource))
                    {
                        return PlexClient.GetPhotoTranscodeUri(Item.Client,
                                                                                        new MediaResolution
                                                                                        {
                                                                                            X = (int)imageWidth,
                                                                                            Y = (int)imageHeight
                                                                                        }, imageSource);
                    }
                }
                return null;
            }
        }

		public Uri EpisodeImageUri
		{

			get
			{			
                // The episode still is requested at a wide 339 by 198, unlike the portrait series
                // and season images.
                double imageWidth = 339;
                double imageHeight = 198;
				if (Item != null)
				{
					var imageSource = Item.ToImageSourceAddress("thumb");
					if (!string.IsNullOrEmpty(imageSource))
					{
						return PlexClient.GetPhotoTranscodeUri(Item.Client,
																						new MediaResolution
																						{
																							X = (int)imageWidth,
																							Y = (int)imageHeight
																						}, imageSource);
					}
				}
				return null;
			}
		}

        public Uri BackgroundImageUri
        {
            get
            {
                // The background string is fetched twice. It has to be an absolute address,
                // because the Uri(string) constructor throws on a relative one.
                if (Item != null && !string.IsNullOrEmpty(Item.ToImageBackground()))
                {
                    return new Uri(Item.ToImageBackground());
                }
                return null;
            }
        }

        #endregion Properties

        #region Methods (15)

        // Public Methods (2) 

        public override void OnNavigateTo()
        {
            base.OnNavigateTo ();

            // The first visit loads everything. Later visits, such as returning from playback,
            // only reload the detailed item and refresh the resume and watched state.
            if (_freshNavigation)
            {
                _freshNavigation = false;
                GetVideoDetail();
            }
			else
			{
				UpdateDetails();
			}

			// Theme music starts on every navigation to the page, returns included. It reads the
			// item passed in rather than the detailed one.
			if (_plexItem != null)
			{
				var themeMusicUri = _plexItem.Get("grandparentTheme");
				// Falls back to the container's theme when the episode carries no series theme.
				// Even an empty result is still passed to Start.
				if (string.IsNullOrEmpty(themeMusicUri))
					themeMusicUri = _plexItem.ContainerProperties.Get("theme");

				MainViewModel.Instance.ThemeMusicPlayback.Start(themeMusicUri, _plexItem.Client);
			}

		}

		public override void OnNavigateFrom()
		{
			base.OnNavigateFrom ();
		}

        // Protected Methods (4) 

        protected override void OnAddRelatedViewChoices(List<ChoiceItem> viewChoices)
        {
            // Related choices come from the series item, not the episode, so this needs
            // _grandParentItem loaded. GetVideoDetail calls EnsureEpisodeRelatedInitialized only
            // after the series request succeeds.
            IEnumerable<PlexTag> genres = _grandParentItem.GetTagsOfClass("Genre");
            // related counts entries per tag kind and is reset between genres and roles. index
            // keeps counting across both, so voice labels run 1, 2, 3 for genres and continue 4,
            // 5, 6 for roles.
            int related = 0;
            int index = 0;
            if (genres != null)
            {
                foreach (PlexTag genre in genres)
                {
                    ++related;
                    ++index;
                    // url and lTitle are locals of this iteration, so each choice's action keeps
                    // its own genre filter when it is invoked later.
                    string url = "library/sections/" + _grandParentItem.ContainerProperties.Get("librarySectionID") + "/all?genre=" +
                    genre.Get("id");
                    string lTitle = genre.Value.ToUpper();
                    var choiceItem = new ChoiceItem
                    {
                        Text = string.Format(AppLocalization.GetString("MoreShowsText_Title"), genre.Value),
                        VuiText = string.Format(AppStrings.ItemVuiText_Index, index),
                        ChoiceAction =
                            item =>
                            MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.TVShow_Related, url, null) {Title = lTitle})
                    };
                    viewChoices.Add(choiceItem);
                    // The check follows the Add, so at most three genres are listed. Given genres
                    // A, B, C and D, the loop adds A, B and C, then stops.
                    if (related == 3)
                    {
                        break;
                    }
                }
            }

            IEnumerable<PlexTag> roles = _grandParentItem.GetTagsOfClass("Role");
            related = 0;
            foreach (PlexTag role in roles)
            {
                ++related;
                ++index;
                // Builds a listing of the series' library section filtered by this actor's id, the
                // same way the genre filter is built above.
                string url = "library/sections/" + _grandParentItem.ContainerProperties.Get("librarySectionID") + "/all?actor=" + role.Get("id");
                string lTitle = string.Format(AppLocalization.GetString("WithText_Title"), role.Value.ToUpper());
                var choiceItem = new ChoiceItem
                {
                    Text = string.Format(AppLocalization.GetString("MoreWithText_Title"), role.Value),
                    VuiText = string.Format(AppStrings.ItemVuiText_Index, index),
                    ChoiceAction =
                        item => MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.TVShow_Related, url, null) { Title = lTitle })
                };
                viewChoices.Add(choiceItem);
                // Caps actors at three as well, so the related list holds at most six entries.
                if (related == 3)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Left empty, so this hook contributes no watched-state choice. The SetWatched item is
        /// offered in the More dialog by OnAddMoreDetailChoices instead.
        /// </summary>
        protected override void OnAddSetWatchedViewChoices(List<ChoiceItem> viewChoices)
        {
        }

        protected override void OnAddPlayResumeViewChoices (List<ChoiceItem> viewChoices)
        {
            string resume = "";
            // ViewOffset is in milliseconds. For example, 3,723,000 ms becomes 01:02:03 in the
            // resume label. The backslashes escape the colons, as TimeSpan custom formats require.
            TimeSpan resumeSpan = TimeSpan.FromMilliseconds(ViewOffset);
            resume = resumeSpan.ToString ("hh\\:mm\\:ss");

            // Resume playback.

            var videoMetaData = new VideoMetaData
            {
                BackgroundImageUri = BackgroundImageUri,
                Title = PlayerTitle,
                LongTitle = LongTitle,
                SubTitle = PlayerSubTitle
            };

            // Both choices share this metadata object. The resume action copies the span captured
            // when the list was built into LastPosition, then creates the queue.
            var choiceItem = new ChoiceItem {
                Text = String.Format (AppStrings.ResumeatText_Time, resume), 
                VuiText = AppStrings.ResumeVuiText, 
                ChoiceAction = item => 
                {
                    videoMetaData.LastPosition = resumeSpan;

                    PlayQueueHelper.CreateVideoPlayQueue(_plexItem, QueueType.Movies, "", false, videoMetaData);
                }
            };
            viewChoices.Add (choiceItem);

            // Play from the beginning.

            choiceItem = new ChoiceItem {
                Text = AppStrings.PlayFromBeginningText, 
                VuiText = AppStrings.PlayFromBeginningText, 
                ChoiceAction = item => 
                {
                    // Builds the queue from the same item and metadata as resume. This action sets
                    // no start position itself.
                    PlayQueueHelper.CreateVideoPlayQueue(_plexItem, QueueType.Movies, "", false, videoMetaData);
                }
            };
            viewChoices.Add (choiceItem);
        }

        protected override void OnAddMoreDetailChoices(List<ChoiceItem> viewChoices)
        {
            // Season, series and rating choices apply only to items that are neither channel items
            // nor clips.
            if (!this.Item.IsChannelItem && !(Item.Get("type") == "clip"))
            {
                MoreChoiceItem moreChoiceItem;
                ChoiceItem choiceItem = new ChoiceItem
                {
                    Text = AppStrings.SeasonText,
                    VuiText =AppStrings.SeasonText,
                    ChoiceAction = item => {
						// The season item arrives by its own request, so this action does nothing
						// if it is chosen before that request has succeeded.
						if (_parentItem != null)
						{
							MainViewModel.Instance.Navigate(new DynamicHubPageContent(_parentItem, DynamicHubPageContent.GeneralHubPageKind.TVEpisodes, ""));
						}
                    }
                };
                viewChoices.Add(choiceItem);
                choiceItem = new ChoiceItem
                {
                    Text = AppStrings.SeriesText,
                    VuiText = AppStrings.SeriesText,
                    ChoiceAction = item =>
                    {
						// The action likewise does nothing until the series request has succeeded.
						if (_grandParentItem != null)
						{
							// The portrait image comes from the season item, and stays null while
							// that item has not loaded.
							Uri im = _parentItem != null ? _parentItem.GetImage(PlexItemTileImageKind.Portrait, "thumb") : null;
							MainViewModel.Instance.Navigate(new LongListPageContent(_grandParentItem, PageKind.TVShow, null) { ParentImageUri = im });
						}
                    }
                };
                viewChoices.Add(choiceItem);
                // The star count shown is the rating when the list is built. The action reads
                // Rating again when chosen, and it closes the More dialog before opening the
                // rating dialog.
                moreChoiceItem = new MoreChoiceItem
                {
                    Text = AppStrings.RateText,
                    VuiText = AppStrings.RateText,
                    Rating = Convert.ToInt32(Rating),
                    ChoiceAction = item =>
                    {
                        MainViewModel.Instance.CloseAnyDialogs();

                        RateViewChoices.CurrentRating = Convert.ToInt32(Rating);
                        MainViewModel.Instance.ShowDialog(RateViewChoices);
                    }
                };
                viewChoices.Add(moreChoiceItem);
            }
            // SetWatched exists only after a successful detail load, so the watched toggle is left
            // out before then, even when status can be set.
            if (CanSetStatus && SetWatched != null)
            {
                viewChoices.Add(SetWatched);
            }
            if (CanRecommend)
            {
                // Opens a two-row friend picker for the item passed in, titled with the page's
                // Title.
                ChoiceItem recommendChoiceItem = new ChoiceItem
                {
                    Text = AppStrings.RecommendText,
                    VuiText = AppStrings.RecommendText,
                    ChoiceAction = item =>
                        MainViewModel.Instance.Navigate(new LongListPageContent(_plexItem, PageKind.Friends, null)
                        {
                            Rows = 2,
                            Title = string.Format(AppLocalization.GetString("RecommendText_Title"), Title),
                            SubTitle = AppLocalization.GetString("SelectFriendsText")
                        })
                };
                viewChoices.Add(recommendChoiceItem);
            }
            if (Item.CanDelete)
            {
                // Library items also need the server connection to allow media deletion. Items
                // outside the library only need CanDelete.
                if (!Item.IsLibraryItem || Item.Client.Connection.Capabilities.HasFlag(ConnectionCapabilities.AllowMediaDeletion))
                {
                    var deleteChoiceItem = new FilterChoiceItem
                    {
                        Text = AppStrings.DeleteText,
                        VuiText = AppStrings.DeleteText,
                        ChoiceAction = item =>
                        {
                            // Delete
                            var confirm = new ConfirmationModalContent()
                                {
                                    Text =  (Item.IsChannelItem || (Item.Get("type") =="clip"))? AppStrings.DeleteConfirmationText : AppStrings.DeleteFileConfirmationText,
                                    ConfirmAction = () =>
                                    {
                                        // The confirmation text differs for channel items and
                                        // clips versus library files. DeleteItem reports success
                                        // as a boolean. Either way, the dialogs close and the app
                                        // goes home with IsHomePageLoaded cleared.
                                        Item.DeleteItem(status => {
                                          if (status) {
                                                    MainViewModel.Instance.Toaster.Toast (String.Format (AppStrings.DeleteToastText, Item.GetTitle ()));

                                                    // On success, if a video play queue id is set and
                                                    // the video now playing has the same key as the
                                                    // deleted item, that queue is removed too.
                                                    if ((MainViewModel.Instance.NowPlayingVideo != null) &&
                                                        (MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem != null) &&
                                                        (!String.IsNullOrEmpty(MainViewModel.Instance.VideoPlayQueueId)) &&
                                                        (MainViewModel.Instance.NowPlayingVideo.NowPlayingMediaItem.Get("key") == Item.Get("key"))) {
                                                        PlayQueueHelper.DeletePlayQueue();
                                                    }
                                                } else {
                                                    MainViewModel.Instance.Toaster.Toast (String.Format (AppStrings.DeleteToastFailText, Item.GetTitle ()));
                                                }
                                                MainViewModel.Instance.CloseAnyDialogs();

                                                MainViewModel.Instance.IsHomePageLoaded = false;
                                                MainViewModel.Instance.GoHome();
                                          }); 
                                     },
                                    ConfirmActionText = PlexResources.AppStrings.DeleteText,
                                    CancelActionText = PlexResources.AppStrings.ReturnText,
                                };

                            // Any open dialog, such as the More list, is closed before the
                            // confirmation is shown.
                            MainViewModel.Instance.CloseAnyDialogs();
                            MainViewModel.Instance.ShowDialog(confirm);
                        }
                    };
                    viewChoices.Add(deleteChoiceItem);
                }

            }
            // The base class's choices are appended after the ones added here.
            base.OnAddMoreDetailChoices(viewChoices);
        }

        // Private Methods (9) 

        private void GetVideoDetail()
        {
            // The busy flag set here is cleared on both exits of the callback. It is cleared at
            // once when no detailed item comes back, or at the end once every property is set.
            MainViewModel.Instance.SetAppBusy("EpisodeDetailPageContent", true);
            _plexItem.GetDetailedItem(_plexItem.IsLibraryItem, true, detailed =>
            {
                // On a failed load, Item, SetWatched and the choice lists stay unbuilt. Because
                // _freshNavigation is already false, later visits only retry through
                // UpdateDetails.
                if (detailed == null)
                {
                    MainViewModel.Instance.SetAppBusy("EpisodeDetailPageContent", false);
                    return;
                }

                // The section UUID goes onto the original item, which the play queue is built from.
                _plexItem.ContainerProperties.Set("librarySectionUUID", detailed.LibrarySectionUuid);
                // Item must be assigned before the notifications below, because the bound
                // properties read it.
                Item = detailed;
                NotifyPropertyChanged("BackgroundImageUri");
                NotifyPropertyChanged("SeriesImageUri");
				NotifyPropertyChanged("EpisodeImageUri");
                NotifyPropertyChanged("CanRecommend");
                NotifyPropertyChanged("HasQueue");

                // Get the media flags.
                var decisionEngine = new MediaDecisionEngine(detailed, false, false, Guid.NewGuid().ToString("N"));
                // Playability is decided by a separate asynchronous media choice, so CanPlay, the
                // media flags and the stream lists may update after the rest of the page. When no
                // choice comes back, CanPlay is false.
                decisionEngine.ChooseMediaAsync(choice =>
                {
                    if (choice != null)
                    {
                        CanPlay = true;
                        MediaFlags = choice.Media.ToMediaFlags();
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

                // Cast collects the first three role tags in tag order; five roles yield three
                // names. A null tag list leaves Cast empty.
                IEnumerable<PlexTag> roleTags = Item.GetTagsOfClass("Role");
                if (roleTags != null)
                {
                    foreach (PlexTag tag in roleTags)
                    {
                        Cast.Add(new CastDataSource
                        {
                            Id = tag.Get("id"),
                            Name = tag.Value,
                            Role = tag.Get("role")
                        });
                        if (Cast.Count == 3)
                        {
                            break;
                        }
                    }
                }

                // Channel items and clips skip both requests, so their series and season stay null
                // and the title properties fall back to the episode title.
                if (!Item.IsChannelItem && !(Item.Get("type") == "clip"))
                {
                    // Each request has its own busy key, so the series and season loads clear
                    // their flags independently of the main flag and of each other.
                    MainViewModel.Instance.SetAppBusy("EpisodeDetail-GetGrandParent", true);
                    Item.Client.GetContainerAsync(Item.Get("grandparentKey"), (request, result) =>
                    {
                        MainViewModel.Instance.SetAppBusy("EpisodeDetail-GetGrandParent", false);
                        // Only a successful response with at least one child sets the series. A
                        // failed request leaves it null, and nothing is raised.
                        if (result.IsSuccessful && result.Container.Children.Count > 0)
                        {
                            _grandParentItem = result.Container.Children.First();
                            // The related and queue lists are built here, once the series exists,
                            // because the related choices read its genre and role tags.
                            EnsureEpisodeRelatedInitialized();
                            EnsureQueueInitialized();
                            NotifyPropertyChanged("RelatedViewChoices");
                            NotifyPropertyChanged("RelatedStatus");
                            NotifyPropertyChanged("GrandParentTitle");
							NotifyPropertyChanged("SeriesTitle");
                        }
                    });
                }
                if (!Item.IsChannelItem && !(Item.Get("type") == "clip"))
                {
                    MainViewModel.Instance.SetAppBusy("EpisodeDetail-GetParent", true);
                    Item.Client.GetContainerAsync(Item.Get("parentKey"), (request, result) =>
                    {
                        MainViewModel.Instance.SetAppBusy("EpisodeDetail-GetParent", false);
                        if (result.IsSuccessful && result.Container.Children.Count > 0)
                        {
                            // The season's index feeds the header and the player subtitle, so both
                            // are raised again.
                            _parentItem = result.Container.Children.First();
                            NotifyPropertyChanged("GrandParentTitle");
                            NotifyPropertyChanged("PlayerSubTitle");
                        }

                    });
                }

                // Created before the More list is built below, so that list can include it.
                SetWatched = new ChoiceItem
                {
                    Text = _plexItem.CanMarkAsWatched ? AppStrings.SetWatchedText : AppStrings.SetUnWatchedText,
                    VuiText = AppStrings.SetStatusVuiText,
                    ChoiceAction = item => OnSetWatched()
                };
                EnsureRelatedInitialized();
                EnsureRateInitialized();
                EnsurePlayResumeInitialized();
                EnsureMoreDetailInitialized();
                NotifyPropertyChanged("Year");
                NotifyPropertyChanged("Genre");
                NotifyPropertyChanged("HasMore");
                NotifyPropertyChanged("CastText");
                NotifyPropertyChanged("CanRecommend");
                NotifyPropertyChanged("CanRate");
                NotifyPropertyChanged("GrandParentTitle");
                NotifyPropertyChanged("EpisodeTitle");
                NotifyPropertyChanged("OriginallyAvailableAt");
                NotifyPropertyChanged("CanSetStatus");
                OnNotifyProperty();
                // The label is recomputed from the detailed item, which may differ from the item
                // passed in that supplied the initial text.
                SetWatched.Text = Item.CanMarkAsWatched ? AppStrings.SetWatchedText : AppStrings.SetUnWatchedText;
                RaisePropertyChanged("SetWatched");

                MainViewModel.Instance.SetAppBusy("EpisodeDetailPageContent", false);
            });
        }

		private void UpdateDetails()
		{
			// Reloads only the detailed item. The cast, season, series, related choices and media
			// flags from the first load are kept.
			MainViewModel.Instance.SetAppBusy("EpisodeDetailPageContent", true);
			_plexItem.GetDetailedItem(_plexItem.IsLibraryItem, true, detailed =>
			{
				if (detailed == null)
				{
					MainViewModel.Instance.SetAppBusy("EpisodeDetailPageContent", false);
					return;
				}

				Item = detailed;

				OnNotifyProperty();
 
 				// Called again so the resume choices can pick up the new item's ViewOffset.
 				EnsurePlayResumeInitialized();

                if (SetWatched != null)
                {
                    SetWatched.Text = Item.CanMarkAsWatched ? AppStrings.SetWatchedText : AppStrings.SetUnWatchedText;
                    RaisePropertyChanged("SetWatched");
                }


				RaisePropertyChanged("HasQueue");

				MainViewModel.Instance.SetAppBusy("EpisodeDetailPageContent", false);
			});
		}

        private void OnMore()
        {
            // Makes sure the list exists before the dialog is shown, since the button can be
            // pressed before any load has built it.
            EnsureMoreDetailInitialized();
            MoreDetailsChoices.Title = AppStrings.MoreText;
            MoreDetailsChoices.Orientation = Orientation.Horizontal;
            MainViewModel.Instance.ShowDialog(MoreDetailsChoices);
        }

        private void OnNowPlaying()
        {
            // A video play queue takes precedence over audio. With neither id set, the button does
            // nothing.
            if (MainViewModel.Instance.VideoPlayQueueId != null)
            {
                PlayQueueHelper.GetVideoItems();
            }
            else if (MainViewModel.Instance.NowPlaying.AudioPlayQueueId != null)
            {
                MainViewModel.Instance.NavigateToNowPlayingPage(false);
            }
        }

        private void OnPlay()
        {
            // A saved position opens the resume-or-restart dialog. Channel items go straight to
            // the player without a play queue. Any other item starts a new play queue.
            if (ViewOffset > 0)
            {
                PlayResumeViewChoices.Orientation = Orientation.Horizontal;
                MainViewModel.Instance.ShowDialog(PlayResumeViewChoices);
            }
            else if (_plexItem.IsChannelItem)
            {
                MainViewModel.Instance.Navigate(new PlexVideoPlayerContent(_plexItem)
                {
                    Title = PlayerTitle,
                    LongTitle = PlayerTitle,
                    SubTitle = PlayerSubTitle,
                    BackgroundImageUri = BackgroundImageUri
                });
            }
            else
            {
                var metaData = new VideoMetaData
                {
                    BackgroundImageUri = BackgroundImageUri,
                    Title = PlayerTitle,
                    LongTitle = PlayerTitle,
                    SubTitle = PlayerSubTitle
                };

                PlayQueueHelper.CreateVideoPlayQueue(_plexItem, QueueType.Movies, "", false, metaData);
            }
        }

        private void OnQueue()
        {
            QueueChoices.Orientation = Orientation.Horizontal;
            MainViewModel.Instance.ShowDialog(QueueChoices);
        }

        private void OnRate()
        {
            // Seeds the dialog with the current rating, converted by Convert.ToInt32, before
            // showing it.
            RateViewChoices.CurrentRating = Convert.ToInt32(Rating);
            MainViewModel.Instance.ShowDialog(RateViewChoices);
        }

        private void OnRelated()
        {
            // The title is reset each time before the related list is shown.
            RelatedViewChoices.Title = AppStrings.RelatedTVShowsText;
            MainViewModel.Instance.ShowDialog(RelatedViewChoices);
        }

        private void OnSetWatched()
        {
            // The query names the item by its ratingKey, and the identifier value depends on
            // Item.Client.IsMyPlex.
            QueryStringBuilder query = new QueryStringBuilder();
            query["key"] = Item.Get("ratingKey");
            query["identifier"] = Item.Client.IsMyPlex ? "com.plexapp.plugins.myplex" : "com.plexapp.plugins.library";

            // For IsMyPlex clients the path gains a pms/ prefix. Otherwise the path is :/scrobble
            // or :/unscrobble followed by the query string.
            string watchedEndpoint = Item.Client.IsMyPlex ? string.Format("pms/:/scrobble{0}", query) : string.Format(":/scrobble{0}", query);
            string unWatchedEndpoint = Item.Client.IsMyPlex ? string.Format("pms/:/unscrobble{0}", query) : string.Format(":/unscrobble{0}", query);

            // CanMarkAsWatched picks the direction: true sends the watched request, false sends
            // the unwatched one. Nothing changes locally until the server reports success.
            if (Item.CanMarkAsWatched)
            {
                Item.Client.SendRequestAsync(watchedEndpoint, (request, result) =>
                    {
                        if (result.IsSuccessful)
                        {
                            // Marking watched clears the resume position and records one view. The
                            // label is then recomputed from the updated item, and the dependent
                            // properties are raised.
                            Item.ViewOffset = TimeSpan.Zero;
                            Item.ViewCount = 1;
                            SetWatched.Text = Item.CanMarkAsWatched ? AppStrings.SetWatchedText : AppStrings.SetUnWatchedText;
                            RaisePropertyChanged("SetWatched");

                            RaisePropertyChanged("WatchedState");
                            RaisePropertyChanged("ViewOffset");
                            RaisePropertyChanged("PlayedDuration");
                        }
                    });
            }
            else
            {
                Item.Client.SendRequestAsync(unWatchedEndpoint, (request, result) =>
                    {
                        if (result.IsSuccessful)
                        {
                            // Marking unwatched also clears the resume position, with a view count
                            // of zero.
                            Item.ViewOffset = TimeSpan.Zero;
                            Item.ViewCount = 0;
                            SetWatched.Text = Item.CanMarkAsWatched ? AppStrings.SetWatchedText : AppStrings.SetUnWatchedText;
                            RaisePropertyChanged("SetWatched");
                            RaisePropertyChanged("WatchedState");
                            RaisePropertyChanged("ViewOffset");
                            RaisePropertyChanged("PlayedDuration");
                        }
                    });
            }
        }

        #endregion Methods
    }
}
