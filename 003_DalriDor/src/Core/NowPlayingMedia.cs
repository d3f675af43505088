/*
 * Holds one now-playing media item and exposes its title, parent title and artwork URI for
 * binding, along with a command that reopens its play queue. Whether a video or photo queue exists
 * is read from the play-queue IDs on MainViewModel, not from the held item. The Show and Hide
 * methods flip the mini-player flags on MainViewModel and add or remove a voice command, built on
 * first use, that runs the same queue command. ClearNowPlaying empties the video or photo queue
 * state, hides that mini player and drops both the item and the voice command.
 * OnAllowUnratedContentChanged calls ClearNowPlaying when a channel item is playing and unrated
 * content is turned off.
 */
using System;
using System.Windows;
using System.Windows.Input;

using DalriDor.Helpers;

using IdentityMine.Xbox.Presentation.ViewModel;

using Microsoft.Xbox.Controls;

namespace DalriDor.Core
{
    public class NowPlayingMedia : ViewModelBase
    {
        BraviNor.PlexItem _item;

        #region Public Properties

        public BraviNor.PlexItem NowPlayingMediaItem
        {
            get
            {
                if (_item != null)
                {
                    return _item;
                }
                return null;
            }
            set
            {
                if (_item != value)
                {
                    _item = value;
                    // These names are raised so bindings refresh.
                    RaisePropertyChanged("NowPlayingMediaItem");
                    RaisePropertyChanged("HasNowPlayingVideoItem");
                    RaisePropertyChanged("HasNowPlayingPhotoItem");
                    RaisePropertyChanged("Title");
                    RaisePropertyChanged("HideVideoMiniPlayer");
                    RaisePropertyChanged("NowPlayingTitle");
                    RaisePropertyChanged("ParentTitle");
                    RaisePropertyChanged("ContainerImageUri");
                    RaisePropertyChanged("ShowQueueCommand");
                }
            }
        }

        ICommand showQueueCommand = null;
        public ICommand ShowQueueCommand
        {
            get
            {
                // Built on first access and then reused, so the voice command below and any
                // binding share one instance.
                if (showQueueCommand == null)
                    showQueueCommand = new RelayCommand(() => { OnShowButton(); });
                return showQueueCommand;
            }
        }

        VuiCommand showPlayerVuiCommand = null;
        public VuiCommand ShowPlayerVuiCommand
        {
            get
            {
                if (showPlayerVuiCommand == null)
                {
                    // TargetCommand is ShowQueueCommand, so the voice phrase does the same as
                    // pressing the button, which runs OnShowButton.
                    showPlayerVuiCommand = new VuiCommand()
                    {
                        DisplayText = PlexResources.AppStrings.ActiveQueueVuiText,
                        SemanticValue = "NowPlaying",
                        Persistence = VuiPersistence.None,
                        TargetCommand = ShowQueueCommand
                    };
                }

                return showPlayerVuiCommand;
            }
        }

        #endregion

        #region Public Methods

        public string NowPlayingTitle
        {
            get
            {
                if (NowPlayingMediaItem != null)
                    return NowPlayingMediaItem.GetTitle();
                return string.Empty;
            }
        }

        /// <summary>
        /// Depends only on MainViewModel's video queue ID, so it can be true while the held item is
        /// null; the item setter raises this name so bindings still re-read it.
        /// </summary>
        public bool HasNowPlayingVideoItem
        {
            get
            {
                return !string.IsNullOrEmpty(MainViewModel.Instance.VideoPlayQueueId);
            }
        }

        public bool HasNowPlayingPhotoItem
        {
            get
            {
                return !string.IsNullOrEmpty(MainViewModel.Instance.PhotoPlayQueueId);
            }
        }

        private void OnShowButton()
        {
            // Only an item whose "type" is "photo" opens the photo queue; any other item, and a
            // null item, falls through to the video path.
            if (NowPlayingMediaItem != null && NowPlayingMediaItem.Get("type") == "photo")
            {
                PlayQueueHelper.GoToPhotoPlayQueue();
            }
            else
            {
                PlayQueueHelper.GetVideoItems("", false, null);
            }
        }

        public string ParentTitle
        {
            get
            {
                // Falls back through four lookups until one is non-empty: the item's parentTitle,
                // then its grandparentTitle, then the same two on ContainerProperties. For
                // example, an episode with no parentTitle but a grandparentTitle of "Show" returns
                // "Show". With no item the result is an empty string; otherwise it is whatever the
                // last lookup tried returned.
                string parentTitle = string.Empty;
                if (NowPlayingMediaItem != null)
                {
                    parentTitle = NowPlayingMediaItem.Get("parentTitle");

                    if (string.IsNullOrEmpty(parentTitle))
                    {
                        parentTitle = NowPlayingMediaItem.Get("grandparentTitle");
                    }

                    if (string.IsNullOrEmpty(parentTitle))
                    {
                        parentTitle = NowPlayingMediaItem.ContainerProperties.Get("parentTitle");
                    }

                    if (string.IsNullOrEmpty(parentTitle))
                    {
                        parentTitle = NowPlayingMediaItem.ContainerProperties.Get("grandparentTitle");
                    }
                }
                return parentTitle;
            }
        }

        public string Title
        {
            get
            {
                if (NowPlayingMediaItem != null)
                    return NowPlayingMediaItem.GetTitle();
                return string.Empty;
            }
        }

        public Uri ContainerImageUri
        {
            get
            {
                // Artwork is always requested as a 468 by 468 transcode.
                double containerWidth = 468;
                double containerHeight = 468;
                
                if (NowPlayingMediaItem != null)
                {
                    // The container's thumb wins over the item's own thumb; null is returned when
                    // neither is set or there is no item.
                    if (!string.IsNullOrEmpty(NowPlayingMediaItem.ContainerProperties.Get("thumb")))
                    {
                        return BraviNor.PlexClient.GetPhotoTranscodeUri(NowPlayingMediaItem.Client, new BraviNor.MediaResolution { X = (int)containerWidth, Y = (int)containerHeight }, NowPlayingMediaItem.ContainerProperties.Get("thumb"), false);
                    }
                    if (!string.IsNullOrEmpty(NowPlayingMediaItem.Get("thumb")))
                    {
                        return BraviNor.PlexClient.GetPhotoTranscodeUri(NowPlayingMediaItem.Client, new BraviNor.MediaResolution { X = (int)containerWidth, Y = (int)containerHeight }, NowPlayingMediaItem.Get("thumb"), false);
                    }
                }
                return null;
            }
        }

        public void ShowVideoMiniPlayer()
        {
            // Does nothing unless a video queue ID is set, so the voice command is only registered
            // while a queue exists.
            if (HasNowPlayingVideoItem)
            {
                MainViewModel.Instance.HideVideoMiniPlayer = false;
                RegisterVuiCommands();
            }
        }

        public void HideVideoMiniPlayer()
        {
            UnRegisterVuiCommands();
            MainViewModel.Instance.HideVideoMiniPlayer = true;
        }

        public void ShowPhotoMiniPlayer()
        {
            if (HasNowPlayingPhotoItem)
            {
                MainViewModel.Instance.HidePhotoMiniPlayer = false;
                RegisterVuiCommands();
            }
        }

        public void HidePhotoMiniPlayer()
        {
            MainViewModel.Instance.HidePhotoMiniPlayer = true;
            UnRegisterVuiCommands();
        }

        public void RegisterVuiCommands()
        {
            // Registered under the NowPlaying kind; removal in UnRegisterVuiCommands goes by the
            // command instance, so both calls must see the same ShowPlayerVuiCommand.
            MainViewModel.Instance.Vui.AddVuiCommand(ShowPlayerVuiCommand, VuiCommandKind.NowPlaying);
        }

        public void UnRegisterVuiCommands()
        {
            MainViewModel.Instance.Vui.RemoveVuiCommand(ShowPlayerVuiCommand);
        }
        
        /// <summary>
        /// The default of false clears the photo queue; callers must pass true to clear video
        /// state.
        /// </summary>
        public void ClearNowPlaying(bool isVideo = false)
        {
            if (isVideo)
            {
                MainViewModel.Instance.VideoPlayQueueId = string.Empty;
                MainViewModel.Instance.VideoPlayQueueVersion = null;
                // The Hide call runs while showPlayerVuiCommand still holds the registered
                // instance, so the removal finds it.
                HideVideoMiniPlayer();
            }
            else
            {
                MainViewModel.Instance.PhotoPlayQueueId = string.Empty;
                MainViewModel.Instance.PhotoPlayQueueVersion = null;
                HidePhotoMiniPlayer();
            }

            NowPlayingMediaItem = null;
            // Cleared after unregistering so the next access builds a fresh command; clearing it
            // first would make UnRegisterVuiCommands create and remove a new, unregistered
            // instance.
            showPlayerVuiCommand = null;
        }

        public void OnAllowUnratedContentChanged()
        {
            // When unrated content is disallowed, a playing channel item clears this instance's
            // queue (video or photo).
            if (!MainViewModel.Instance.AllowUnratedContent && NowPlayingMediaItem != null)
            {
                // The comparison passes true only for the instance that MainViewModel holds as
                // NowPlayingVideo; any other instance clears the photo queue.
                if (NowPlayingMediaItem.IsChannelItem)
                    ClearNowPlaying(this == MainViewModel.Instance.NowPlayingVideo);
            }
        }
        #endregion
    }
}
