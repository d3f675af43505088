/*
 * Supplies a video item's pre-play page with bindable text and a set of modal choice menus: queue,
 * related, more, rate and play/resume. Read-only properties compute their values from Item each
 * time they are read, such as the summary, runtime, director, rating, watched state and playback
 * progress. Because they raise no change events on their own, OnNotifyProperty must be called
 * after Item changes. Each menu getter creates its menu on first read. The matching Ensure method
 * replaces that menu with a new instance filled by a virtual OnAdd hook, then raises property
 * change so bindings switch to it. Related entries arrive through an asynchronous server request,
 * and rating entries send a rate request that updates Item.Rating when it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.Presentation.ViewModel.PageContents;
using IdentityMine.Xbox.ServiceAccess;
using Valralio;
using BraviNor;
using PlexResources;
using DalriDor.Dialogs;
using DalriDor.Helpers;
using DalriDor.ModelContents;
using DalriDor.Pages;

namespace DalriDor
{
public class VideoPreplayPageDataSource : PageContentBase
{
    /// <summary>
    /// Menu fields start null. Each public getter builds its menu on first read, and an Ensure
    /// method later swaps in a freshly filled instance.
    /// </summary>
    private ChooseModalContent _queueChoices;

    private ChooseModalContent _relatedViewChoices;

    private ChooseModalContent _moreDetailsChoices;

    private StarRatingModalContent _rateViewChoices;

    private ChooseModalContent _playResumeViewChoices;

    /// <summary>
    /// Three-letter codes compared with a stream's languageCode attribute. An audio stream whose
    /// code is absent gets the unknown label, and a subtitle stream whose code is absent is left
    /// out entirely.
    /// </summary>
    private string[] _xboxSupportedLanguages = new string[]{"eng", "fre", "ger", "jpn", "por", "spa", "chi", "ita", "rus", "kor", "swe", "dut", "pol", "nob"};

    /// <summary>
    /// The setter replaces the whole collection and raises MediaFlags; changes inside the
    /// collection are reported by ObservableCollection itself.
    /// </summary>
    private ObservableCollection<Uri> _mediaFlags = new ObservableCollection<Uri>();

    public PlexItem Item { get; set; }

    /// <summary>
    /// True only when a video is already playing, the remote host is unset or equals the current
    /// server's host, and the item is neither a channel item nor a clip. The server address is read
    /// before any check, so an account with a current server is required.
    /// </summary>
    public bool HasQueue
    {
        get
        {
            string serverHost = MainViewModel.Instance.Account.CurrentServer.Client.Connection.Address.Host;
            if (MainViewModel.Instance.NowPlayingVideo.HasNowPlayingVideoItem)
            {
                if (string.IsNullOrEmpty(MainViewModel.Instance.RemoteHost) || MainViewModel.Instance.RemoteHost == serverHost)
                {
                    if (Item != null && !Item.IsChannelItem && Item.Get("type") != "clip")
                        return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// False until EnsureMoreDetailInitialized adds entries, because reading MoreDetailsChoices
    /// otherwise only creates an empty menu.
    /// </summary>
    public bool HasMore
    {
        get
        {
            return MoreDetailsChoices.Items.Count > 0;
        }
    }

    public string Summary
    {
        get
        {
            // HTML in the summary is parsed by Extensions.ParseHtml before it is shown.
            if (this.Item != null)
                return Helpers.Extensions.ParseHtml(this.Item.Get("summary"));

            return string.Empty;
        }
    }

    public string Type
    {
        get
        {
            if (this.Item != null)
                return this.Item.Get("type");
            else
                return string.Empty;
        }
    }

    /// <summary>
    /// Empty when there is no item or its duration is zero; otherwise the text comes from
    /// ToFriendlyRuntimeString called on the TimeSpan.
    /// </summary>
    public string Runtime
    {
        get
        {
            if (this.Item != null)
            {
                var span = this.Item.Duration;
                if (span != TimeSpan.Zero)
                    return span.ToFriendlyRuntimeString();
            }
            return string.Empty;
        }
    }

    public string Director
    {
        get
        {
            // Only the first Director tag is shown, and Writer below does the same with Writer
            // tags.
            if (this.Item != null)
                return this.Item.GetFirstTag("Director");
            else
                return string.Empty;
        }
    }

    public string Writer
    {
        get
        {
            if (this.Item != null)
                return this.Item.GetFirstTag("Writer");
            else
                return string.Empty;
        }}

    /// <summary>
    /// Set by callers rather than derived from Item; its change is raised only through
    /// OnNotifyProperty.
    /// </summary>
    public string Audio
    {
        get;
        set;
    }

    public string AudioSubtitles
    {
        get;
        set;
    }

    public string ContentRating
    {
        get
        {
            if (this.Item != null)
                return this.Item.Get("contentRating");
            else
                return string.Empty;
        }
    }

    /// <summary>
    /// Zero when there is no item or no rating. After a rating choice succeeds it holds twice the
    /// star count, so 4 stars gives 8.
    /// </summary>
    public double Rating
    {
        get
        {
            double rateValue = 0;
            if (this.Item != null)
            {
                if (this.Item.Rating.HasValue)
                   rateValue = Convert.ToDouble(this.Item.Rating);
            }
            return rateValue;
        }
    }

    /// <summary>
    /// The unwatched label is returned only when viewCount and viewOffset are both missing or zero
    /// and CanSetStatus is true; every other case gives an empty string. A non-numeric count or
    /// offset makes Convert.ToInt32 throw.
    /// </summary>
    public string WatchedState
    {
        get
        {
            if (this.Item != null)
            {
                string viewCount = this.Item.Get("viewCount");
                string viewOffset = this.Item.Get("viewOffset");
                if (string.IsNullOrEmpty(viewCount) || Convert.ToInt32(viewCount) == 0)
                {
                    if (string.IsNullOrEmpty(viewOffset) || Convert.ToInt32(viewOffset) == 0)
                    {
                        if (CanSetStatus)
                            return AppStrings.UnWatchedText;
                    }
                }
            }
            return "";
        }
    }

    /// <summary>
    /// The raw duration attribute is parsed as a double in whatever unit the server sends; the
    /// result is 0 when the attribute is absent.
    /// </summary>
    public double Duration
    {
        get
        {
            double dValue = 0;
            if (this.Item != null)
            {
                string duration = this.Item.Get("duration");
                if (!string.IsNullOrEmpty(duration))
                    dValue = Convert.ToDouble(duration);
            }
            return dValue;
        }
    }

    public double ViewOffset
    {
        get
        {
            double dValue = 0;
            if (this.Item != null)
            {
                string offSet = this.Item.Get("viewOffset");
                if (!string.IsNullOrEmpty(offSet))
                    dValue = Convert.ToDouble(offSet);
            }
            return dValue;
        }
    }

    /// <summary>
    /// Progress on a 0 to 1000 scale: a viewOffset of 1800000 with a duration of 3600000 gives 500.
    /// A zero duration returns 0 instead of dividing.
    /// </summary>
    public double PlayedDuration
    {
        get
        {
            double dValue = 0;
            if (this.Item != null && this.Duration != 0)
            {
                return (this.ViewOffset / this.Duration) * 1000;
            }
            return dValue;
        }
    }

    public ObservableCollection<Uri> MediaFlags
    {
        get { return _mediaFlags; }
        set
        {
            _mediaFlags = value;
            NotifyPropertyChanged("MediaFlags");
        }
    }

    public bool CanPlay
    {
        get;
        set;
    }

    public string RelatedViewChoicesTitle
    {
        get;
        set;
    }
    /// <summary>
    /// Stays false until Title is set, which happens in OnNotifyProperty, even when the item
    /// already has a rating.
    /// </summary>
    public bool IsRatingVisible
    {
        get 
        {
            if (!String.IsNullOrEmpty(this.Title) && this.Item != null)
            {
                return this.Item.Rating.HasValue;
            }
            return false;
        }
    }
    
    public ChooseModalContent QueueChoices
    {
        get
        {
            if (_queueChoices == null)
            {
                _queueChoices = new ChooseModalContent() { Title = AppStrings.QueueButtonText};
            }
            return _queueChoices;
        }
    }

    /// <summary>
    /// The title is read once, when the menu is created. Setting RelatedViewChoicesTitle later does
    /// not retitle a menu that already exists.
    /// </summary>
    public ChooseModalContent RelatedViewChoices
    {
        get
        {
            if (_relatedViewChoices == null)
            {
                _relatedViewChoices = new ChooseModalContent() { Title = this.RelatedViewChoicesTitle };
            }
            return _relatedViewChoices;
        }
    }

    public ChooseModalContent MoreDetailsChoices
    {
        get
        {
            if (_moreDetailsChoices == null)
            {
                _moreDetailsChoices = new ChooseModalContent() { Title = AppStrings.MoreText };
            }
            return _moreDetailsChoices;
        }
    }

    public string MoreViewChoicesTitle
    {
        get;
        set;
    }

    /// <summary>
    /// Uses RateViewChoicesTitle as it stands at first read; EnsureRateInitialized later replaces
    /// this with a filled menu.
    /// </summary>
    public StarRatingModalContent RateViewChoices
    {
        get
        {
            if (_rateViewChoices == null && _rateViewChoices == null)
            {
                _rateViewChoices = new StarRatingModalContent() { Title = RateViewChoicesTitle };
            }
            return _rateViewChoices;
        }
    }

    public string RateViewChoicesTitle
    {
        get;
        set;
    }
    
    public string SetWatchedTitle
    {
        get;
        set;
    }

    public ChooseModalContent PlayResumeViewChoices
    {
        get
        {
            if (_playResumeViewChoices == null && _playResumeViewChoices == null)
            {
                _playResumeViewChoices = new ChooseModalContent() { Title = PlayResumeTitle };
            }
            return _playResumeViewChoices;
        }
    }
    
    public string PlayResumeTitle
    {
        get;
        set;
    }
    
    /// <summary>
    /// Show directories that are channel items or clips never offer related items. In every other
    /// case the answer is whether the related menu has entries, and this getter creates that menu
    /// empty if it does not exist yet.
    /// </summary>
    public bool CanRelated
    {
        get 
        {
            if (Item != null && Item.Type == PlexItemType.ShowDirectory)
            {
                if ((Item.IsChannelItem) || Item.Get("type") == "clip")
                    return false;
            }
            return RelatedViewChoices.Items.Count > 0; 
        }
    }

    /// <summary>
    /// True when the item supports either marking direction; WatchedState depends on it.
    /// </summary>
    public bool CanSetStatus
    {
        get
        {
            return Item != null && (Item.CanMarkAsUnwatched || Item.CanMarkAsWatched);
        }
    }

    /// <summary>
    /// Action contents are assigned by whoever owns this data source; nothing here sets them.
    /// </summary>
    public ActionContent Play
    {
        get;
        set;
    }

    public ActionContent Related
    {
        get;
        set;
    }

    public ActionContent Queue
    {
        get;
        set;
    }

    public ActionContent NowPlaying
    {
        get;
        set;
    }

    public ActionContent More
    {
        get;
        set;
    }

    public ActionContent Extras
    {
        get;
        set;
    }

    /// <summary>
    /// Replaces the related menu and announces it at once, so the page binds to the new empty menu
    /// before the asynchronous request fills it. Item must be set.
    /// </summary>
    public void EnsureRelatedInitialized()
    {
        _relatedViewChoices = new ChooseModalContent() { Title = this.RelatedViewChoicesTitle };
        NotifyPropertyChanged("RelatedViewChoices");
        List<ChoiceItem> viewChoices = new List<ChoiceItem>();
        // Related hubs are requested by the item's ratingKey from the client that supplied the
        // item.
        var url = string.Format("/hubs/metadata/{0}/related", Item.Get("ratingKey"));
        // The busy flag is keyed by name, and the callback clears the same key whether or not the
        // request succeeds.
        MainViewModel.Instance.SetAppBusy("GetRelated", true);
        Item.Client.GetContainerAsync(url, delegate(IRequestBase request, ValralioMediaServerResult response)
        {
            MainViewModel.Instance.SetAppBusy("GetRelated", false);
            // A failed request or an empty container leaves the menu empty and CanRelated false.
            if (response.IsSuccessful && response.Container != null && response.Container.Children != null)
            {
                List<PlexItem> relatedHubChildren = response.Container.Children.ToList();
                this.OnAddRelatedViewChoices(viewChoices, relatedHubChildren);
                if (viewChoices.Count > 0)
                {
                    foreach (ChoiceItem item in viewChoices)
                    {
                        // The field is read when the response arrives, so if a later call has
                        // already replaced the menu, these entries land in the newer one.
                        _relatedViewChoices.Items.Add(item);
                    }
                    NotifyPropertyChanged("CanRelated");
                    NotifyPropertyChanged("RelatedStatus");
                }
            }
        });
    }

    /// <summary>
    /// Hook for entries that do not come from the server, used by EnsureEpisodeRelatedInitialized;
    /// it is empty here so derived pages can override it.
    /// </summary>
    protected virtual void OnAddRelatedViewChoices(List < ChoiceItem > viewChoices)
    {
        
    }

    /// <summary>
    /// Builds one entry per hub, numbered from 1 in its voice text. Choosing an entry opens a
    /// generic long list at the hub's key, titled with the hub title in upper case.
    /// </summary>
    protected virtual void OnAddRelatedViewChoices(List<ChoiceItem> viewChoices, List<PlexItem> relatedHubs)
    {
        int episode = 0;
        foreach (PlexItem hub in relatedHubs)
        {
            episode++;
            // url and listTitle are declared inside the loop, so each delegate captures its own
            // hub's values rather than the last hub's.
            var url = hub.Get("key");
            var listTitle = hub.Get("title").ToUpper();
            ChoiceItem item = new ChoiceItem()
            {
                Text = hub.Get("title"),
                VuiText = string.Format(AppStrings.ItemVuiText_Index, episode),
                ChoiceAction = delegate(ChoiceItem itm)
                {
                    MainViewModel.Instance.Navigate(new LongListPageContent(PageKind.GenericLongList, url, null, null) { Title = listTitle });
                }                
            };
            viewChoices.Add(item);
        }
    }

    protected virtual void OnAddGotoChoices(List<ChoiceItem> viewChoices)
    {
    }

    /// <summary>
    /// Each call builds a new rating menu from OnAddRateViewChoices, then raises RateViewChoices so
    /// bindings move to it.
    /// </summary>
    public void EnsureRateInitialized()
    {
        _rateViewChoices = new StarRatingModalContent() { Title = this.RateViewChoicesTitle };
        List<ChoiceItem> viewChoices = new List<ChoiceItem>();
        this.OnAddRateViewChoices(viewChoices);
        if (viewChoices.Count > 0)
        {
            foreach (ChoiceItem item in viewChoices)
            {
                _rateViewChoices.Items.Add(item);
            }
        }
        NotifyPropertyChanged("RateViewChoices");
    }

    /// <summary>
    /// Rebuilt on every call: the previous queue menu is discarded, and its entries are not carried
    /// over.
    /// </summary>
    public void EnsureQueueInitialized()
    {
        _queueChoices = new ChooseModalContent() { Title = AppStrings.QueueButtonText };
        List<ChoiceItem> viewChoices = new List<ChoiceItem>();
        this.OnAddQueueViewChoices(viewChoices);
        if (viewChoices.Count > 0)
        {
            foreach (ChoiceItem item in viewChoices)
            {
                _queueChoices.Items.Add(item);
            }
        }
        NotifyPropertyChanged("QueueChoices");
    }

    public void EnsureEpisodeRelatedInitialized()
    {
        // The entries join the related menu already built; only when none exists is one made,
        // with the queue button's title.
        if (_relatedViewChoices == null)
            _relatedViewChoices = new ChooseModalContent() { Title = AppStrings.QueueButtonText};
        // Unlike the other Ensure methods, this one raises no property change after adding
        // entries.
        List<ChoiceItem> viewChoices = new List<ChoiceItem>();        
        this.OnAddRelatedViewChoices(viewChoices);
        if (viewChoices.Count > 0)
        {
            foreach (ChoiceItem item in viewChoices)
            {
                _relatedViewChoices.Items.Add(item);
            }
        }
    }

    /// <summary>
    /// Six entries: no rating, then one to five stars. BuildTiles doubles each count for the
    /// server, so five stars sends 10.
    /// </summary>
    protected virtual void OnAddRateViewChoices(List<ChoiceItem> viewChoices)
    {
        viewChoices.Add(BuildTiles(AppStrings.RatingUnrateStarText, 0));
        viewChoices.Add(BuildTiles(AppStrings.RatingOneStarText, 1));
        viewChoices.Add(BuildTiles(AppStrings.RatingTwoStarText, 2));
        viewChoices.Add(BuildTiles(AppStrings.RatingThreeStarText, 3));
        viewChoices.Add(BuildTiles(AppStrings.RatingFourStarText, 4));
        viewChoices.Add(BuildTiles(AppStrings.RatingFiveStarText, 5));
    }

    /// <summary>
    /// Play Next does nothing when no video play queue exists. Add to Queue appends to the existing
    /// queue, or otherwise creates a new movies queue that starts from this item.
    /// </summary>
    protected virtual void OnAddQueueViewChoices(List<ChoiceItem> queueDetailsChoices)
    {
        ChoiceItem choice = new ChoiceItem()
        {
            Text = AppStrings.PlayNextText,
            VuiText = AppStrings.PlayNextText,
            ChoiceAction = delegate(ChoiceItem item)
            {
                if (MainViewModel.Instance.VideoPlayQueueId != null)
                    PlayQueueHelper.AddToVideoPlayQueue(Item, true, "");
            }
        };
        queueDetailsChoices.Add(choice);
        choice = new ChoiceItem()
        {
            Text = AppStrings.AddToQueueText,
            VuiText = AppStrings.AddToQueueText,
            ChoiceAction = delegate(ChoiceItem item)
            {
                if (MainViewModel.Instance.VideoPlayQueueId != null)
                    PlayQueueHelper.AddToVideoPlayQueue(Item, false, "");
                else
                    PlayQueueHelper.CreateVideoPlayQueue(Item, QueueType.Movies, "", false, null, false);
            }
        };
        queueDetailsChoices.Add(choice);
    }

    public void EnsureSetWatchedInitialized()
    {
    }

    protected virtual void OnAddSetWatchedViewChoices(List<ChoiceItem> viewChoices)
    {
    }

    protected virtual void OnAddMoreDetailChoices(List<ChoiceItem> viewChoices)
    {
    }

    protected virtual void OnAddPlayResumeViewChoices(List<ChoiceItem> viewChoices)
    {
    }

    /// <summary>
    /// The title comes from MoreViewChoicesTitle at call time, and entries come only from the
    /// overridable hook, so the base class leaves the menu empty and HasMore false.
    /// </summary>
    public void EnsureMoreDetailInitialized()
    {
        _moreDetailsChoices = new ChooseModalContent() { Title = this.MoreViewChoicesTitle };
        List<ChoiceItem> viewChoices = new List<ChoiceItem>();
        this.OnAddMoreDetailChoices(viewChoices);
        if (viewChoices.Count > 0)
        {
            foreach (ChoiceItem item in viewChoices)
            {
                _moreDetailsChoices.Items.Add(item);
            }
        }
        NotifyPropertyChanged("MoreDetailsChoices");
    }

    /// <summary>
    /// Rebuilt the same way as the more menu, using PlayResumeTitle and OnAddPlayResumeViewChoices.
    /// </summary>
    public void EnsurePlayResumeInitialized()
    {
        _playResumeViewChoices = new ChooseModalContent() { Title = this.PlayResumeTitle };
        List<ChoiceItem> viewChoices = new List<ChoiceItem>();
        this.OnAddPlayResumeViewChoices(viewChoices);
        if (viewChoices.Count > 0)
        {
            foreach (ChoiceItem item in viewChoices)
            {
                _playResumeViewChoices.Items.Add(item);
            }
        }
        NotifyPropertyChanged("PlayResumeViewChoices");
    }

    /// <summary>
    /// The action URL carries the item's ratingKey, an identifier chosen by Client.IsMyPlex, and
    /// the star count doubled, so 3 stars sends a rating of 6.
    /// </summary>
    private ChoiceItem BuildTiles(string vuiText, int rating)
    {
        QueryStringBuilder builder = new QueryStringBuilder();
        builder["key"] = Item.Get("ratingKey");
        builder["identifier"] = Item.Client.IsMyPlex ? "com.plexapp.plugins.myplex" : "com.plexapp.plugins.library";
        builder["rating"] = Convert.ToString(rating * 2);
        string actionUrl = string.Format(":/rate{0}", builder);
        string picture = string.Empty;
        // Text stays empty. The star count goes in Rating and the doubled value in Tag, which the
        // callback reads back.
        ChoiceItem tile = new PlexRatingChoiceItem()
        {
            Text = picture,
            VuiText = vuiText,
            Rating = rating,
            Tag = rating * 2,
            ChoiceAction = delegate(ChoiceItem item)
            {
                // On success, the item's Rating becomes the doubled value and Rating and
                // IsRatingVisible are raised again; a failed request changes nothing.
                Item.Client.SendRequestAsync(actionUrl, delegate(IRequestBase request, EmptyWebResult result)
                {
                    if (result.IsSuccessful)
                    {
                        Item.Rating = Convert.ToDouble(item.Tag);
                        NotifyPropertyChanged("Rating");
                        NotifyPropertyChanged("IsRatingVisible");
                    }
                });
            }                        
        };
        return tile;
    }

    /// <summary>
    /// Describes the first stream of the given type in the media's first part as language, codec
    /// and channel text. For example, language English with code eng, a codec and channels 6 gives
    /// the language, the friendly codec name, then 5.1. With no parts or no matching stream, the
    /// none caption is returned.
    /// </summary>
    public string GetAudioStreamElement(PlexMedia item, string streamType)
    {
        string audio = AppStrings.NoneCaptionText;
        if (item.Parts != null && item.Parts.Count > 0)
        {
            var streams = item.Parts.FirstOrDefault().Streams;
            var activeStream = streams.Where(p => p.Get("streamType") == streamType).FirstOrDefault();
            if (activeStream != null)
            {
                // A stream without a language starts the text with the codec name instead.
                audio = "";
                if (!string.IsNullOrEmpty(activeStream.Get("language")))
                {
                    if (_xboxSupportedLanguages.Contains(activeStream.Get("languageCode")))
                        audio = activeStream.Get("language") + " ";
                    else //pt_BR etc are not supported
                        audio = AppStrings.UnknownText + " ";
                }
                audio = audio + activeStream.Get("codec").ToFriendlyCodecName() + " ";
                audio = audio + FormatAudioChannels(activeStream.Get("channels"));
            }
        }
        return audio;
    }

    /// <summary>
    /// Only streams of the given type in supported languages count. The selected one is described,
    /// or the first if none is selected. Its language, or an unknown label with its format, is
    /// followed by how many others exist. When nothing matches, the none caption is returned.
    /// </summary>
    public string GetSubtitlesStreamElement(PlexMedia item, string streamType)
    {
        string captions = AppStrings.NoneCaptionText;
        if (item.Parts != null && item.Parts.Count > 0)
        {
            var streams = item.Parts.FirstOrDefault().Streams;
            var captionStream = streams.Where(p => p.Get("streamType") == streamType && _xboxSupportedLanguages.Contains(p.Get("languageCode"))).ToList();
            if (captionStream != null && captionStream.Count > 0)
            {
                captions = AppStrings.UnknownText;
                var activeCaption = captionStream.Where(p => p.Get("streamType") == streamType && p.IsSelected == true).FirstOrDefault();
                if (activeCaption == null)
                    activeCaption = captionStream.Where(p => p.Get("streamType") == streamType).FirstOrDefault();
                if (activeCaption != null)
                {
                    //Language xx caption selected.  xx others available.
                    //Language xx caption selected.
                    captions = !string.IsNullOrEmpty(activeCaption.Get("language")) ? activeCaption.Get("language") : string.Format(AppStrings.UnknownText_CaptionFormat, activeCaption.Get("format"));
                    // Three matching streams give the active caption plus a count of 2 in the
                    // plural text; two matching streams give a count of 1 in the singular text.
                    if (captionStream.Count > 1)
                        captions = captions + " " + string.Format((captionStream.Count - 1) > 1 ? AppStrings.CaptionsCountOthersText_Count : AppStrings.CaptionsCountOtherText_Count, captionStream.Count - 1);
                }
            }
        }
        return captions;
    }

    /// <summary>
    /// Maps dca to DTS and upper-cases any other codec name.
    /// </summary>
    private string FormatAudioCodec(string codec)
    {
        string s = string.Empty;
        if (codec == "dca")
            s = "DTS";
        else
            s = codec.ToUpper();

        return s;
    }

    /// <summary>
    /// Fewer than 2 channels gives Mono and 2 gives Stereo. A larger count n gives n-1 followed by
    /// .1, so 8 gives 7.1 and 3 gives 2.1. Input that does not parse returns an empty string.
    /// </summary>
    private string FormatAudioChannels(string channels)
    {
        int channelNumber;
        //6 channels are 5.1 sound
        string s = string.Empty;
        if (Int32.TryParse(channels, out channelNumber))
        {
            if (channelNumber < 2)
                s = "Mono";
            else if (channelNumber < 3)
                s = "Stereo";
            else
                s = (channelNumber - 1).ToString() + ".1";
        }
        return s;
    }

    /// <summary>
    /// This method must be called for a property changed event.
    /// </summary>
    public void OnNotifyProperty()
    {
        // Item must be set. Title is refreshed before the notifications below because
        // IsRatingVisible reads it.
        Title = Helpers.Extensions.ParseHtml(this.Item.Get("title"));
        NotifyPropertyChanged("Duration");
        NotifyPropertyChanged("ViewOffset");
        NotifyPropertyChanged("PlayedDuration");
        NotifyPropertyChanged("Title");
        NotifyPropertyChanged("Type");
        NotifyPropertyChanged("Runtime");
        NotifyPropertyChanged("Director");
        NotifyPropertyChanged("Writer");
        NotifyPropertyChanged("Audio");
        NotifyPropertyChanged("Summary");
        NotifyPropertyChanged("Rating");
        NotifyPropertyChanged("ContentRating");
        NotifyPropertyChanged("WatchedState");
        NotifyPropertyChanged("CanPlay");
        NotifyPropertyChanged("IsRatingVisible");
    }

    /// <summary>
    /// Under one minute, only seconds are shown, such as 45 seconds. Under an hour, minutes are
    /// shown alone when above 5 or when seconds are zero (42:30 gives 42), and otherwise minutes
    /// and seconds together (4:30 gives 4 and 30). From one hour up, whole hours are shown alone
    /// when Minutes is 0, dropping any seconds; otherwise hours and minutes are shown (1:35:00
    /// gives 1 and 35).
    /// </summary>
    public string ToFriendlyRuntimeString(TimeSpan timespan)
    {
        if (timespan.TotalHours < 1 && timespan.Minutes < 1)
        {
            string runtime = string.Format("{0} {1}", timespan.Seconds, AppStrings.SecondsText);
            return runtime;
        }
        if (timespan.TotalHours < 1)
        {
            if (timespan.Minutes > 5 || timespan.Seconds == 0)
            {
                string runtime = string.Format("{0} {1}", timespan.Minutes, AppStrings.MinutesText);
                return runtime;
            }
            else
            {
                string runtime = string.Format("{0}{1} {2}{3}", timespan.Minutes, AppStrings.MinutesText, timespan.Seconds, AppStrings.SecondsSmallText);
                return runtime;
            }
        }
        if (timespan.Minutes == 0)
        {
            string runtime = string.Format("{0} {1}", (int)Math.Floor(timespan.TotalHours), AppStrings.HoursText);
            return runtime;
        }
        else
        {
            string runtime = string.Format("{0}{1} {2}{3}", (int)Math.Floor(timespan.TotalHours), AppStrings.HoursSmallText, timespan.Minutes, AppStrings.MinutesText);
            return runtime;
        }
    }
}
}
