/*
 * Track tiles for music cards and for the player list. For track items both build Title from the
 * title attribute and a subtitle from grandparentTitle and parentTitle. These are read from the
 * item itself or, when both are empty there, from its container properties. Other item types keep
 * the base titles. The player tile also records the chosen track in the now-playing state and
 * returns to the previous page.
 */
using System;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using BraviNor;
using DalriDor.Pages;

namespace DalriDor.Tiles
{
    public class TrackCardPlexItemTileContent : PlexItemTileContent
    {
        /// <summary>
        /// Same item as passed to the base constructor, kept for the combined-title property.
        /// </summary>
        private PlexItem _item;
        public TrackCardPlexItemTileContent(PlexItem item)
            : base(item)
        {
            _item = item;
            if (item.Type == PlexItemType.TrackItem)
            {
                Title = item.Get("title");

                string subTtitle = string.Empty;
                if (item != null)
                {
                    // The fallback to ContainerProperties is taken only when the item has neither
                    // grandparentTitle nor parentTitle.
                    if (!string.IsNullOrEmpty(item.Get("grandparentTitle")) ||
                        !string.IsNullOrEmpty(item.Get("parentTitle")))
                    {
                        // With grandparentTitle "A" and parentTitle "B" the subtitle is "A, B";
                        // with only parentTitle "B" it is "B"; a grandparentTitle without
                        // parentTitle gives "A, ".
                        subTtitle = !string.IsNullOrEmpty(item.Get("grandparentTitle"))
                            ? string.Format("{0}, {1}", item.Get("grandparentTitle"), item.Get("parentTitle"))
                            : item.Get("parentTitle");
                        // SubTitle1 and SubTitle2 keep the two parts separately, even when one is
                        // empty.
                        SubTitle1 = item.Get("grandparentTitle");
                        SubTitle2 = item.Get("parentTitle");

                    }
                    else
                    {
                        subTtitle = !string.IsNullOrEmpty(item.ContainerProperties.Get("grandparentTitle"))
                            ? string.Format("{0}, {1}", item.ContainerProperties.Get("grandparentTitle"),
                                item.ContainerProperties.Get("parentTitle"))
                            : item.ContainerProperties.Get("parentTitle");
                        SubTitle1 = item.ContainerProperties.Get("grandparentTitle");
                        SubTitle2 = item.ContainerProperties.Get("parentTitle");

                    }

                }
                SubTitle = subTtitle;
            }
        }

        /// <summary>
        /// Recomputes on each read the same combined string the constructor stores in SubTitle, but
        /// for any item type, and gives an empty string when no item is held.
        /// </summary>
        public string TrackAtristandAlbumTitle
        {
            get
            {
                String trackAtristandAlbumTitle = string.Empty;
                if (_item != null)
                {
                    if (!string.IsNullOrEmpty(_item.Get("grandparentTitle")) ||
                        !string.IsNullOrEmpty(_item.Get("parentTitle")))
                    {
                        trackAtristandAlbumTitle = !string.IsNullOrEmpty(_item.Get("grandparentTitle"))
                                                       ? string.Format("{0}, {1}", _item.Get("grandparentTitle"),
                                                                       _item.Get("parentTitle"))
                                                       : _item.Get("parentTitle");
                    }
                    else
                    {
                        trackAtristandAlbumTitle =
                            !string.IsNullOrEmpty(_item.ContainerProperties.Get("grandparentTitle"))
                                ? string.Format("{0}, {1}", _item.ContainerProperties.Get("grandparentTitle"),
                                                _item.ContainerProperties.Get("parentTitle"))
                                : _item.ContainerProperties.Get("parentTitle");
                    }
                }
                return trackAtristandAlbumTitle;
            }
        }

    }

    public class PlayerTrackPlexItemTileContent : PlexItemTileContent
    {
        private PlexItem _item;

        public PlayerTrackPlexItemTileContent(PlexItem item)
            : base(item)
        {

            _item = item;

            if (item.Type == PlexItemType.TrackItem)
            {
                Title = item.Get("title");

                string subTtitle = string.Empty;
                if (item != null)
                {
                    // Same rule as the card tile: the item's own titles win, and container
                    // properties are read only when both are empty.
                    if (!string.IsNullOrEmpty(item.Get("grandparentTitle")) ||
                        !string.IsNullOrEmpty(item.Get("parentTitle")))
                    {
                        subTtitle = !string.IsNullOrEmpty(item.Get("grandparentTitle"))
                            ? string.Format("{0}, {1}", item.Get("grandparentTitle"), item.Get("parentTitle"))
                            : item.Get("parentTitle");
                        SubTitle1 = item.Get("grandparentTitle");
                        SubTitle2= item.Get("parentTitle");

                    }
                    else
                    {
                        subTtitle = !string.IsNullOrEmpty(item.ContainerProperties.Get("grandparentTitle"))
                            ? string.Format("{0}, {1}", item.ContainerProperties.Get("grandparentTitle"), item.ContainerProperties.Get("parentTitle"))
                            : item.ContainerProperties.Get("parentTitle");
                        SubTitle1 = item.ContainerProperties.Get("grandparentTitle");
                        SubTitle2 = item.ContainerProperties.Get("parentTitle");

                    }

                }
                SubTitle = subTtitle;
            }
        }

        /// <summary>
        /// Settable flag that this class neither reads nor writes.
        /// </summary>
        public bool IsNowPlaying { get; set; }

        /// <summary>
        /// Declared in this class, so code typed as this tile reads the stored item through it
        /// rather than the base property.
        /// </summary>
        public PlexItem Item { get { return _item; } }

        protected override void OnAction()
        {
            LoggerHelper.Info(string.Format("On Action  {0}", !string.IsNullOrEmpty(VuiText) ? VuiText : _item != null ? _item.GetTitle() : string.Empty));

            // The track is set as current before the queue check, so it changes even when the
            // visible page is not the queue.
            MainViewModel.Instance.NowPlaying.CurrentTrack = _item;
            // Only when the visible page is the Queue hub is the track also selected within the
            // play queue.
            if (MainViewModel.Instance.Content is DynamicHubPageContent &&
                (MainViewModel.Instance.Content as DynamicHubPageContent).CurrentGeneralHubPageKind ==
                DynamicHubPageContent.GeneralHubPageKind.Queue)
            {
                MainViewModel.Instance.NowPlaying.SetCurrentTrackFromQueue(_item);
            }
            // Navigation goes back after the track change whichever branch ran.
            MainViewModel.Instance.GoBack();
        }
    }
}
