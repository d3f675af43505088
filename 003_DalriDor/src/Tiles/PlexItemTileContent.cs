/*
 * Turns a media item into a focusable tile: it builds the tile's labels, the watched and partly
 * watched flags, and the route taken when the tile is activated. The constructor keeps the item,
 * and the legend properties and OnAction all read from it. OnAction picks a page or a play action
 * from the item type, and sometimes from Tag. Every page change goes through Navigate, so
 * remote-driven navigation is handled in one place. Music tracks open a choice dialog. That dialog
 * is shown only after an uncached fetch of the track, which can add a rating choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xbox;
using BraviNor;
using PlexResources;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using DalriDor.Helpers;
using DalriDor.Pages;
  
namespace DalriDor.Tiles
{
    /// <summary>
    /// Base class constructor runs first and sets Title from the item, so the episode case below
    /// overrides it.
    /// </summary>
    public class PlexItemTileContent : ValralioItemTileBase
    {
        /// <summary>
        /// The same item the base stores in _valralioItem; this class reads its own copy.
        /// </summary>
        private PlexItem _item;
        
        public PlexItemTileContent(PlexItem item) : base(item)
        {
            _item = item;

            // Episodes are titled by their show plus episode number, because their own title alone
            // does not say which show they belong to.
            if (item.Type == PlexItemType.EpisodeItem)
            {
                string grandparentTitle = item.Get("grandparentTitle");
                string episodeEpisodeNumber = item.GetEpisodeNumber();
                Title = string.Format("{0} {1}", grandparentTitle, episodeEpisodeNumber);
                ShortTitle = episodeEpisodeNumber;
            }
        }
        
        public PlexItem Item
        {
            get
            {
                return _item;
            }
        }

        /// <summary>
        /// Trimmed so that titles with surrounding spaces, and a track legend built from a blank
        /// index, still render cleanly.
        /// </summary>
        public string FocusedItemLegend
        {
            get
            {
                string legend = GetFocusedItemLegend();
                return legend.Trim();
            }
        }

        public string FocusedItemSubLegend
        {
            get
            {
                return GetFocusedItemSubLegend();
            }
        }

        /// <summary>
        /// Raw milliseconds from the item's duration attribute; a missing or empty attribute gives
        /// 0.
        /// </summary>
        public double Duration
        {
            get
            {
                double durationInMs = 0;

                if (_item != null)
                {
                    var duration = _item.Get("duration");
                    if (!string.IsNullOrEmpty(duration))
                    {
                        durationInMs = Convert.ToDouble(duration);
                    }
                }

                return durationInMs;
            }
        }

        /// <summary>
        /// Resume position in milliseconds; 0 when the item has no viewOffset attribute.
        /// </summary>
        public double ViewOffset
        {
            get
            {
                double viewOffsetInMs = 0;

                if (_item != null)
                {
                    var viewOffset = _item.Get("viewOffset");
                    if (!string.IsNullOrEmpty(viewOffset))
                    {
                        viewOffsetInMs = Convert.ToDouble(viewOffset);
                    }
                }

                return viewOffsetInMs;
            }
        }

        public bool IsVideo
        {
            get
            {
                return (_item.IsVideoItem);
            }
        }

       /// <summary>
       /// Shown only when tile flags are enabled and the item is a video with no plays and no
       /// resume point.
       /// </summary>
       public bool UnwatchedFlagVisibility
        {
            get
            {
                if (this.WatchedUnwatchedFlagEnabledonTiles == false)
                {
                    return false;
                }
                else
                {
                    if (_item == null)
                    {
                        return false;
                    }
                    if (_item.MediaType != MediaType.Video)
                    {
                        return false;
                    }
                    // Both checks are needed: an item with viewCount 0 but a saved offset counts
                    // as partly watched, not unwatched.
                    return ((_item.Get<int>("viewCount") == 0) && _item.ViewOffset == TimeSpan.Zero);
                }
            }
        }

       /// <summary>
       /// Shown when tile flags are enabled and a video has any saved offset, whatever its
       /// viewCount.
       /// </summary>
       public bool PartiallyWatchedFlagVisibility
       {
           get
           {
               if (this.WatchedUnwatchedFlagEnabledonTiles == false)
               {
                   return false;
               }
               else
               {
                   if (_item == null)
                   {
                       return false;
                   }
                   if (_item.MediaType != MediaType.Video)
                   {
                       return false;
                   }
                   return _item.ViewOffset > TimeSpan.Zero;
               }
           }
       }


       public string SubTitle1 { get; set; }
       public string SubTitle2 { get; set; }

        /// <summary>
        /// True when the item carries a primaryExtraKey, which is the same key ShowTrackDialogue
        /// uses to offer a video.
        /// </summary>
        public bool HasExtras
        {
            get
            {
                return _item != null && !string.IsNullOrEmpty(_item.Get("primaryExtraKey"));
            }
        }

        public int Index { get; set; }

        public bool IsFromRemote { get; set; }

        /// <summary>
        /// Replacing the current page, not pushing a new one, happens only when both this tile and
        /// the page now shown came from a remote command. A chain of remote commands then reuses
        /// one history entry.
        /// </summary>
        public bool ShouldNavigateAndReplace
        {
            get
            {
                var isValid = MainViewModel.Instance.Content != null &&
                            MainViewModel.Instance.Content.Context == "FromRemote";
                return IsFromRemote && isValid;
            }
        }

        public PlexClient RemoteCommandClient { get; set; }

        /// <summary>
        /// Single exit point for every navigation in OnAction; it marks remote-driven content and
        /// decides between push and replace.
        /// </summary>
        private void Navigate(IViewContent content)
        {
            if (IsFromRemote)
            {
                // The mark is stored on the new content so that a later remote-driven tile,
                // checking the current page in ShouldNavigateAndReplace, sees it.
                content.Context = "FromRemote";
            }

            if (ShouldNavigateAndReplace)
            {
                MainViewModel.Instance.NavigateButReplace(content);
            }
            else
            {
                MainViewModel.Instance.Navigate(content);
            }
        }


        /// <summary>
        /// Routes the activated tile by item type. The checks run in this order and the first match
        /// wins. Any type not matched, including a playlist whose playlistType is neither video nor
        /// audio, falls through to a generic list page.
        /// </summary>
        protected override void OnAction()
        {
            LoggerHelper.Info(string.Format("On Action  {0}", !string.IsNullOrEmpty(VuiText) ? VuiText: (_item != null ? _item.GetTitle() : string.Empty)));

            // Every video item lands here whatever its Type, so later branches only see non-video
            // items.
            if (_item.IsVideoItem)
            {
                {
                    // Extras lists tag their tiles with this marker, and such tiles play at once
                    // instead of opening a detail page.
                    if (Tag != null && Tag.ToString() == "MoviesExtras")
                    {
                        PlayQueueHelper.CreateVideoPlayQueue(_item, QueueType.Movies, string.Empty, false, null, false);
                        return;
                    }
                }

                // Both detail pages get a portrait poster chosen by GetPosterImageAttribute, so an
                // episode can show a parent poster.
                if (_item.Type == PlexItemType.EpisodeItem)
                {
                    Navigate(new EpisodeDetailPageContent(_item)
                                                    {
                        ImageUri = GetImage(PlexItemTileImageKind.DetailedPortrait, GetPosterImageAttribute())
                    });
                }
                else
                {
                    Navigate(new MovieDetailPageContent(_item)
                    {
                        ImageUri = GetImage(PlexItemTileImageKind.DetailedPortrait,
                                                 GetPosterImageAttribute())
                    });
                    
                }
                
            }
            else if (_item.Type == PlexItemType.Channel)
            {
                // A channel item opens its sub-channel list, with no remote client passed; any
                // other channel opens a hub page bound to the remote client.
                if (_item.IsChannelItem)
                {
                    Navigate(new LongListPageContent(_item, PageKind.SubChannels, null));
                }
                else
                {
                    Navigate(new DynamicHubPageContent(_item,RemoteCommandClient));
                }
            }
            else if (_item.Type == PlexItemType.ShowDirectory)
            {
                // The show's own thumb is passed along as the parent image for the season list.
                Navigate(new LongListPageContent(_item, PageKind.TVShow,RemoteCommandClient)
                           {
                             ParentImageUri = GetImage(PlexItemTileImageKind.Portrait, "thumb")
                           }
                      );
            }
            else if (_item.Type == PlexItemType.SeasonDirectory)
            {
                // Title reads as parent and season, for example "Show -  Season 1", with two
                // spaces after the dash as in the other titles built here.
                string navigationTitle = String.Format("{0} -  {1}",_item.Get("parentTitle"),_item.Get("title"));
               
                Navigate(
                    new DynamicHubPageContent(_item, DynamicHubPageContent.GeneralHubPageKind.TVEpisodes, navigationTitle)
                           {
                               RemoteCommandClient = RemoteCommandClient
                           }
                    );
            }
            
            else if (_item.Type == PlexItemType.PlayListDirectory && _item.Get("playlistType")== "video")
            {
                // Video playlists use a two-row list, and audio playlists below use three rows of
                // tracks.
                Navigate(new LongListPageContent(_item, PageKind.Playlist, RemoteCommandClient){Rows= 2});
            }
            else if (_item.Type == PlexItemType.PlayListDirectory && _item.Get("playlistType") == "audio")
            {
                var navigationTitle = _item.GetTitle();
                Navigate(new LongListPageContent(_item, PageKind.Tracks, RemoteCommandClient)
                           {
                             Rows = 3,Title= navigationTitle 
                           }
                    );
            }
            else if (_item.Type == PlexItemType.AlbumDirectory)
            {
                var navigationTitle = string.Format("{0} -  {1}",_item.Get("parentTitle"),_item.GetTitle());
                // Channel albums browse as a sub-channel list; library albums open the album
                // detail hub.
                if (_item.IsChannelItem)
                {
                    Navigate(
                        new LongListPageContent(_item, PageKind.SubChannels, null)
                               {
                                   Rows = 3,
                                   Title = navigationTitle
                               }
                        );
                }
                else
                {
                    Navigate(
                    new DynamicHubPageContent(_item, DynamicHubPageContent.GeneralHubPageKind.AlbumDetail, string.Empty)
                           {
                               RemoteCommandClient = RemoteCommandClient
                           }
                    );
                }
            }
            else if (_item.Type == PlexItemType.TrackItem)
            {
                // Library tracks open the choice dialog; channel tracks play at once, since
                // PlayItem handles channel parents separately.
                if (!_item.IsChannelItem)
                {
                    ShowTrackDialogue();
                }
                else
                {
                    PlayItem();
                }
            }
            else if (_item.Type == PlexItemType.Directory)
            {
                // A Tag here is used as text: it prefixes the page title and becomes the channel
                // title of the list.
                if (Tag != null)
                {
                    var navigationTitle = string.Format("{0} -  {1}", Tag.ToString(), _item.Get("title").Trim());
                  Navigate( new LongListPageContent(_item, PageKind.SubChannels, null)
                  {
                      Title = navigationTitle,
                      Rows = 2,
                      ChannelTitle = Tag.ToString()
                  });
                }
                else
                {
                    // Without a Tag the directory opens as an episode hub titled by parent and
                    // title.
                    var navigationTitle = string.Format("{0} -  {1}", _item.Get("parentTitle").Trim(), _item.Get("title").Trim());
                    Navigate(new DynamicHubPageContent(_item, DynamicHubPageContent.GeneralHubPageKind.TVEpisodes,
                              navigationTitle)
                              {
                                  RemoteCommandClient = RemoteCommandClient
                              }
                        );
                }
            }
            else if (_item.Type == PlexItemType.Collection)
            {
                var navigationTitle = _item.Get("title").Trim(); 
                    // Unlike the Directory branch, the channel title here is this tile's own
                    // Title.
                    Navigate(new LongListPageContent(_item, PageKind.SubChannels, null)
                    {
                        Title = navigationTitle,
                        Rows = 2,
                        ChannelTitle = Title
                    }
                );
            }
            else if (_item.Type == PlexItemType.PhotoItem)
            {
               // The as cast gives null unless this tile is a PhotoItemTileContent.
               PlayQueueHelper.CreatePhotoPlayQueue(this as PhotoItemTileContent, _item, PhotoType.Image, string.Empty,false, false);
            }
            else if (_item.Type == PlexItemType.PhotoDirectory)
            {
                // A Tag switches the page kind to the channel photo section and adds a title
                // prefix; otherwise the plain photo section is used.
                if (Tag != null)
                {
                    var navigationTitle = string.Format("{0} -  {1}", Tag.ToString(), _item.Get("title"));
                    Navigate(new LongListPageContent(_item, PageKind.PhotoChannelSection, RemoteCommandClient)
                               {
                                 Rows = 2, Title= navigationTitle 
                               }
                        );

                }
                else
                {
                    Navigate(new LongListPageContent(_item, PageKind.PhotoSection, RemoteCommandClient){Rows=2});
                }
           }
            else
            {
                // Fallback for any type not matched above.
                Navigate(new LongListPageContent(_item));
            }

        }

        /// <summary>
        /// Builds the track choice list in this order: Play, then Play Next and Add to Queue, then
        /// Play Video, then the mix choice, and last Rate. The dialog itself is only shown once the
        /// asynchronous track fetch returns, whether or not it succeeded.
        /// </summary>
        private void ShowTrackDialogue()
        {
            string _extrasKey = _item.Get("primaryExtraKey");

            // Filled from trackDetailsChoices inside the fetch callback, not here.
            var _trackPlayChoices = new ChooseModalContent
            {
                Title = _item.GetTitle()
            };

            List<ChoiceItem> trackDetailsChoices = new List<ChoiceItem>();
            PlexItem trackItem=null;

            // Play is always the first choice.
            ChoiceItem smartPlayChoice = new ChoiceItem()
            {
                Text = AppStrings.PlayText,VuiText = AppStrings.PlayText,
                ChoiceAction = (item) =>
                {
                    PlayItem();
                    MainViewModelBase.Instance.CloseDialog<ChooseModalContent>();
                }
            };
            
            // The list holds each choice object, so reusing the smartPlayChoice variable for the
            // next choice leaves those already added unchanged.
            trackDetailsChoices.Add(smartPlayChoice);

            //playnext and add to queue be visible if existing track play queue is being played
            if (MainViewModel.Instance.NowPlaying.HasAudioPlayQueueID)
            {
                // The value passed to AddToPlayQueue decides placement: true puts the track next,
                // and false adds it at the end of the queue.
                smartPlayChoice = new ChoiceItem()
                {
                    Text = AppStrings.PlayNextText,VuiText = AppStrings.PlayNextText,
                    ChoiceAction = (item) =>
                    {
                        PlayQueueHelper.AddToPlayQueue(_item, true,string.Empty);
                        MainViewModelBase.Instance.CloseDialog<ChooseModalContent>();
                    }
                };
                trackDetailsChoices.Add(smartPlayChoice);

                smartPlayChoice = new ChoiceItem()
                {
                    Text = AppStrings.AddToQueueText,VuiText = AppStrings.AddToQueueText,
                    ChoiceAction = (item) =>
                    {
                        PlayQueueHelper.AddToPlayQueue(_item, false, string.Empty);
                    }
                };
                trackDetailsChoices.Add(smartPlayChoice);
            }
            
            // play music video present in detailed music play dialog            
            if (!(_extrasKey == string.Empty))
            {
                // Offered whenever primaryExtraKey is not the empty string.
                smartPlayChoice = new ChoiceItem()
                {
                    Text = AppStrings.PlayVideoText,VuiText = AppStrings.PlayVideoText,
                    ChoiceAction = (item) =>
                    {
                        PlexItem _extraVideoItem = null;
                        MainViewModelBase.Instance.CloseDialog<ChooseModalContent>();

                        // This busy key is cleared at the start of the callback, so the busy state
                        // ends whether the request succeeds or fails.
                        MainViewModel.Instance.SetAppBusy("GetExtraItem", true);

                        // Only the first child of the extras container is played, as a movie-type
                        // video queue.
                        _item.Client.GetContainerAsync(_extrasKey,
                                                       (request, result) =>
                                                           {
                                                               MainViewModel.Instance.SetAppBusy("GetExtraItem", false);

                                                               if (result.IsSuccessful &&
                                                                   result.Container.Children.Count > 0)
                                                               {
                                                                   _extraVideoItem =
                                                                       result.Container.Children.FirstOrDefault();

                                                                   if (_extraVideoItem != null)
                                                                   {
                                                                       PlayQueueHelper.CreateVideoPlayQueue(_extraVideoItem, QueueType.Movies,
                                                                                                            string.Empty,
                                                                                                            false, null, false);
                                                                   }
                                                               }
                                                           }, true, false);
                    }
                };

                trackDetailsChoices.Add(smartPlayChoice);
            }

            // The mix choice appears only when the item has at least one related item.
            PlexItem serverTrack = _item.Related.FirstOrDefault();
            if (serverTrack != null)
            {
                smartPlayChoice = new ChoiceItem()
                    {Text = AppStrings.ValralioMixText,VuiText = AppStrings.ValralioMixText,ChoiceAction = (item) =>
                        {
                            MainViewModelBase.Instance.CloseDialog<ChooseModalContent>();

                            PlayQueueHelper.CreatePlayQueue(_item, QueueType.Tracks, string.Empty, false, true, false);
                        }};

                trackDetailsChoices.Add(smartPlayChoice);
            }
            
            // Paired with the reset at the top of the callback below, under the same key.
            MainViewModel.Instance.SetAppBusy("FetchingTrackItem", true);

            // The uncached request fetches the full track, so its current rating is used.
            _item.Client.GetContainerAsyncNoCache(_item.Address,
              (request, response) =>
              {
                  MainViewModel.Instance.SetAppBusy("FetchingTrackItem", false);

                  if (response.IsSuccessful)
                  {

                      // Can be null when the response has no children, in which case the starting
                      // rating is 0.
                      trackItem = response.Container.Children.FirstOrDefault();

                      MoreChoiceItem morechoiceItem = new MoreChoiceItem()
                      {
                          Rating = trackItem != null ? Convert.ToInt32((trackItem.Rating)) : 0,
                          Text = AppStrings.RateText,VuiText=AppStrings.RateText,
                      };

                      // The rating callback updates the choice's Rating, so the open dialog shows
                      // the new value.
                      morechoiceItem.ChoiceAction = (item) =>
                      {
                          trackItem.RateItem(rating =>
                          {
                              morechoiceItem.Rating = rating;
                          });

                      };

                      trackDetailsChoices.Add(morechoiceItem);
                  }

                  // The list always holds at least the Play choice, so this copy always runs.
                  if (trackDetailsChoices.Count > 0)
                  {
                      foreach (ChoiceItem t in trackDetailsChoices)
                      {
                          _trackPlayChoices.Items.Add(t);
                      }
                  }

                  // Shown even when the fetch failed, just without the Rate choice.
                  MainViewModel.Instance.ShowDialog(_trackPlayChoices);
              }, true, false);
        }

        /// <summary>
        /// Tag decides how the track plays. A PlexItem parent uses either the channel path or a
        /// track or playlist queue, and a container parent uses a plain track queue. Any other Tag,
        /// including null, does nothing.
        /// </summary>
        private void PlayItem()
        {
            string serverAlbumTitle = string.Format("{0} -  {1}", _item.Get("parentTitle"), _item.GetTitle());

            if (this.Tag is PlexItem)
            {
                PlexItem parentItem = (PlexItem)this.Tag;

                PlexClient client = PlexClient.FromItem(parentItem);
                
                // Channel tracks are loaded into now-playing from the track's address and key, and
                // the app then goes to the now-playing page.
                if (parentItem.IsChannelItem || parentItem.Get("type") == "channel")
                {
                    MainViewModel.Instance.NowPlaying.GetNowPlayingTracks(client, Item.Address,
                                            _item.Get("ratingKey"), true, "", false, false, true);
                    MainViewModel.Instance.NavigateToNowPlayingPage(false);
                }
                else
                {
                    string playlistRatingKey = string.Empty;
                    var playlistItemID = _item.Get("playlistItemID");
                    QueueType queueType = QueueType.Tracks;

                    // A playlistItemID marks the track as part of a playlist, so the queue is
                    // built from the parent's ratingKey as a playlist queue.
                    if (!string.IsNullOrEmpty(playlistItemID))
                    {
                        playlistRatingKey = parentItem.Get("ratingKey");
                        queueType = QueueType.Playlist;
                    }
                    PlayQueueHelper.CreatePlayQueue(_item, queueType, playlistRatingKey, false, false, false);
                }
            
               
            }
            else if (this.Tag is ValralioContainer)
            {
                // The container is not read; only the item builds a Tracks queue.
                ValralioContainer parentContainer = (ValralioContainer)this.Tag;
                QueueType queueType = QueueType.Tracks;

                PlayQueueHelper.CreatePlayQueue(_item, queueType,string.Empty,false, false,false);
            }
          
        }

        /// <summary>
        /// Main label for the focused tile; types not listed below get an empty legend.
        /// </summary>
        protected virtual string GetFocusedItemLegend()
        {
            String legend = string.Empty;

            // These types all use the raw title attribute, while albums and tracks use GetTitle.
            if (_item.Type == PlexItemType.MovieItem
                || _item.Type == PlexItemType.EpisodeItem
                || _item.Type == PlexItemType.ShowDirectory
                || _item.Type == PlexItemType.SeasonDirectory
                || _item.Type == PlexItemType.PlayListDirectory
                || _item.Type == PlexItemType.Channel
                || _item.Type == PlexItemType.Collection
                || _item.Type == PlexItemType.ArtistDirectory
                || _item.Type == PlexItemType.PhotoDirectory
                || _item.Type == PlexItemType.PhotoItem
                )
            {
                legend = _item.Get("title");
            }
            else if (_item.Type == PlexItemType.AlbumDirectory)
            {
                legend = string.Format("{0}", _item.GetTitle());
            }
            else if (_item.Type == PlexItemType.TrackItem)
            {
                // A track with index "3" and title "Intro" gives "3. Intro"; with no index only
                // the title is shown.
                string index = _item.Get("index");
                if (!string.IsNullOrEmpty(index))
                {
                    legend = string.Format("{0}. {1}", index, _item.GetTitle());
                }
                else
                {
                    legend = string.Format("{0}", _item.GetTitle());
                }
                
            }
            
            
           
            return legend;
        }

        /// <summary>
        /// Secondary label by type; for types that leave it empty, extras get a label made of extra
        /// type and runtime.
        /// </summary>
        protected virtual string GetFocusedItemSubLegend()
        {
            String subLegend = string.Empty;

            switch (_item.Type)
            {
                // Movies and episodes show date and runtime joined by " / ", the date alone, the
                // runtime alone, or nothing.
                case PlexItemType.MovieItem:
                case PlexItemType.EpisodeItem:
                {
                    TimeSpan duration = _item.Duration;
                    var durationAsString = string.Empty;

                    if (duration != TimeSpan.Zero)
                    {
                        durationAsString = duration.ToFriendlyRuntimeString();
                    }
                    

                    var date = _item.Get("originallyAvailableAt");
                    if (!string.IsNullOrEmpty(date))
                    {                        
                        // Episodes show the full friendly air date; movies show only the year.
                        if (_item.Type == PlexItemType.EpisodeItem)
                        { 
                            date = _item.OriginallyAvailable.ToFriendlyDate();
                        }
                        else
                        {
                            // Convert.ToDateTime throws if the attribute is not a parsable date.
                            date = string.Format("{0:yyyy}", Convert.ToDateTime(date));
                        }

                        // With no runtime the date stands alone, so no dangling separator is left.
                        if (duration != TimeSpan.Zero)
                        {
                            subLegend = string.Format("{0} / {1}", date, durationAsString);
                        }
                        else
                        {
                            subLegend = date;
                        }

                    }
                    else
                    {
                        subLegend = durationAsString;
                    }
                    break;
                }
                
                // Shows and seasons show an episode count from leafCount, followed by the runtime
                // when it is non-zero.
                case PlexItemType.ShowDirectory:
                case PlexItemType.SeasonDirectory:
                {
                    TimeSpan duration =_item.Duration;
                    var durationAsString = string.Empty;

                    if (duration != TimeSpan.Zero)
                    {
                        durationAsString = duration.ToFriendlyRuntimeString();
                        subLegend = string.Format("{0} / {1}", 
                            string.Format(AppStrings.EpisodesCountText, _item.Get("leafCount")), durationAsString);
                    }
                    else
                    {
                        subLegend = string.Format(AppStrings.EpisodesCountText, _item.Get("leafCount"));
                    }
                    break;
                }
                // Tracks show only their runtime, or nothing when it is zero.
                case PlexItemType.TrackItem:
                {
                    TimeSpan duration = _item.Duration;
                    var durationAsString = string.Empty;

                    if (duration != TimeSpan.Zero)
                    {
                        durationAsString = duration.ToFriendlyRuntimeString();
                        subLegend = string.Format("{0}", durationAsString);
                    }
                    
                    break;
                }
                case PlexItemType.PhotoDirectory:
                    break;
                // Albums show the parent title.
                case PlexItemType.AlbumDirectory:
                {
                    subLegend = _item.Get("parentTitle");
                    break;
                }
                case PlexItemType.PlayListDirectory:
                    {
                        // Non-photo playlists show their runtime; photo playlists show an item
                        // count from leafCount.
                        if (_item.Get("playlistType") != "photo")
                        {
                            TimeSpan duration = _item.Duration;
                            var durationAsString = string.Empty;

                            if (duration != TimeSpan.Zero)
                            {
                                durationAsString = duration.ToFriendlyRuntimeString();
                                subLegend = durationAsString;
                            }
                        }
                        else
                        {
                            subLegend = string.Format(AppStrings.ItemsText_Count, _item.Get("leafCount"));
                        }
                        break;
                    }
                case PlexItemType.Directory:
                    break;
                case PlexItemType.Collection:
                {
                    // Checked in order music, video, photo, so a key containing both music and
                    // video is labelled music.
                    var key = _item.Get("key").ToLower();
                    if (key.Contains("music"))
                    {
                        subLegend = AppStrings.ChannelTypeMusicText;
                    }
                    else if (key.Contains("video"))
                    {
                        subLegend = AppStrings.ChannelTypeVideoText;
                    }
                    else if (key.Contains("photo"))
                    {
                        subLegend = AppStrings.ChannelTypePhotoText;
                    }
                    break;
                }

                
            }

            // Applies only when the switch left the label empty, for example for a video extra,
            // which has no case above.
            var extraType = _item.Get("extraType");
            if (string.IsNullOrEmpty(subLegend) && !string.IsNullOrEmpty(extraType))
            {
                TimeSpan duration = _item.Duration;
                var durationAsString = string.Empty;

                if (duration != TimeSpan.Zero)
                {
                    durationAsString = duration.ToFriendlyRuntimeString();
                }


                var extraTypeString = string.Empty;
                // Codes 1 through 6 pick a label; any other code leaves it empty and the result is
                // a space followed by the runtime.
                switch (extraType)
                {
                    case "1":
                        extraTypeString = AppStrings.TrailerText;
                        break;
                    case "2":
                        extraTypeString = AppStrings.DeletedSceneText;
                        break;
                    case "3":
                        extraTypeString = AppStrings.InterviewText;
                        break;
                    case "4":
                        extraTypeString = AppStrings.MusicVideoText;
                        break;
                    case "5":
                        extraTypeString = AppStrings.BehindSceneText;
                        break;
                    case "6":
                        extraTypeString = AppStrings.SceneText;
                        break;
                }
                // With zero runtime the label ends in a trailing space.
                subLegend = string.Format("{0} {1}", extraTypeString, durationAsString);

            }

            return subLegend;
        }
      
    }
}
