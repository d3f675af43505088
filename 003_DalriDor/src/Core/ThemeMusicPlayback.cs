/*
 * Plays theme music through a media element that is created lazily from a factory given to
 * Initialize; until Initialize runs, Start only stops playback. Start builds a tokenized direct
 * URL for the path to spot repeats, then opens an HLS music transcode of the same path and plays
 * it. MediaEnded restarts playback, so the theme loops. The state handler pauses the MusicPlayer
 * while the theme plays and resumes it when the theme pauses, stops or closes. Stop or close also
 * clears the remembered URL, so the same theme can be started again.
 */
using HlsController;
using BraviNor;
using Silverlight.Samples.HttpLiveStreaming;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Xbox.Media;
using IdentityMine.Xbox.Presentation.ViewModel;

namespace DalriDor.Core
{
    /// <summary>
    /// Plays a show's theme through its own media element, as a music transcode, looping until
    /// stopped.
    /// </summary>
    public class ThemeMusicPlayback : ViewModelBase
    {
        /// <summary>
        /// Factory set by Initialize. The element it returns is fetched on the first Start that
        /// gets past the checks and is reused after that.
        /// </summary>
        Func<MediaElement> _getMediaElement;
        /// <summary>
        /// Direct URL of the theme now playing, used only for comparison. It is cleared when the
        /// element stops or closes.
        /// </summary>
        string _currentPlaybackUrl;
        /// <summary>
        /// Stream source of the current theme, replaced on each Start that opens a new theme.
        /// </summary>
        HLSMediaStreamSource _hLSMediaStreamSource;

        MediaElement _mediaElement;
        public MediaElement MediaElement
        {
            get { return _mediaElement; }
            set
            {
                _mediaElement = value;
                if (value != null)
                {
                    // AutoPlay is off, so a source set by Start plays only when Start calls Play.
                    value.AutoPlay = false;
                    value.Volume = 1.0;

                }
                RaisePropertyChanged("MediaElement");
            }
        }

        public void Initialize(Func<MediaElement> getMediaElement)
        {
            _getMediaElement = getMediaElement;
        }

        /// <summary>
        /// Plays the theme at path when theme music is on in settings. No path, or theme music off,
        /// stops what plays; the theme already playing goes on.
        /// </summary>
        public void Start(string path, PlexClient client)
        {
            var store = MainViewModel.Instance.Account.Store;
            if (string.IsNullOrEmpty(path) || client == null || _getMediaElement == null || store == null || !store.Data.IsThemeMusicEnabled)
            {
                Stop();
                return;
            }

            string url = GetUrl(path, client);
            // The check uses the direct URL, not the HLS one. GetHlsUrl puts a fresh session id
            // into every URL it builds, so an HLS URL would never match the last one.
            if (url == _currentPlaybackUrl)
            {
                return;
            }

            // Handlers are attached only when the element is first fetched, so later Starts do not
            // add them twice.
            if (MediaElement == null)
            {
                MediaElement = _getMediaElement();
                MediaElement.CurrentStateChanged += MediaElement_CurrentStateChanged;
                MediaElement.MediaEnded += MediaElement_MediaEnded;
            }

            _currentPlaybackUrl = url;
            // The relative transcode path and query from GetHlsUrl go through GetUrl too, so they
            // pick up the server address and the access token.
            _hLSMediaStreamSource = new HLSMediaStreamSource(new HLSMediaStreamSourceOpenParam { uri = new Uri(GetUrl(GetHlsUrl(path), client)) });
            MediaElement.SetSource(_hLSMediaStreamSource);
            MediaElement.Play();
        }

        void MediaElement_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            switch (((MediaElement)sender).CurrentState)
            {
                case MediaElementState.Playing:
                    MusicPlayer.Pause();
                    break;
                case MediaElementState.Paused:
                    MusicPlayer.Resume();
                    break;
                // Clearing the URL here lets a later Start with the same path play again instead
                // of returning early.
                case MediaElementState.Closed:
                case MediaElementState.Stopped:
                    _currentPlaybackUrl = string.Empty;
                    MusicPlayer.Resume();
                    break;
            }
        }

        void MediaElement_MediaEnded(object sender, EventArgs e)
        {
            // Playing again on end makes the theme loop until Stop is called.
            MediaElement.Play();
        }

        public void Stop()
        {
            // Before the first successful Start there is no element, so Stop does nothing.
            if (MediaElement != null)
            {
                MediaElement.Stop();
            }
        }

        string GetUrl(string path, PlexClient client)
        {
            string url = PlexClient.CombinePaths(client.Connection.Address.AbsoluteUri, path);
            var queryString = new QueryStringAppender(url);

            // The token parameter is added only when the connection has an access token. The
            // appender's output is then appended to the combined URL.
            if (client.Connection.AccessToken != null)
            {
                queryString.Add("X-Plex-Token", client.Connection.AccessToken);
            }

            return url + queryString.ToString();
        }

        string GetHlsUrl(string path)
        {
            var query = new QueryStringBuilder();

            query.Add("path", path);
            // A new session id on every call makes each HLS URL unique, even for the same path.
            query.Add("session", Guid.NewGuid().ToString("N"));
            query.Add("directPlay", "0");
            query.Add("directStream", "1");
            query.Add("musicBitrate", "192");
            SetPlexHeadersForTranscode(query);

            query.Add("protocol", "hls");
            query.Add("fastSeek", "1");

            return "/music/:/transcode/universal/start.m3u8" + query.ToString();
        }

        /// <summary>
        /// Copies each default X-Plex header that has a non-empty value into the query under its
        /// header name, and leaves out empty ones. Assigning by key overwrites an entry already in
        /// the query instead of adding a second one.
        /// </summary>
        private static void SetPlexHeadersForTranscode(Dictionary<string, string> query, bool capabilities = false)
        {
            // These are the custom X-Plex headers that the video player uses. Because the player
            // uses these to negotiate the transcode, making sure they're consistent between time
            // of the player's call and the transcoder's call is crucial.
            if (!string.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexClientIdentifier))
                query["X-Plex-Client-Identifier"] = PlexDefaultHttpHeaders.XPlexClientIdentifier;

            if (!string.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexPlatform))
                query["X-Plex-Platform"] = PlexDefaultHttpHeaders.XPlexPlatform;

            if (!string.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexClientPlatform))
                query["X-Plex-Client-Platform"] = PlexDefaultHttpHeaders.XPlexClientPlatform;

            if (!string.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexPlatformVersion))
                query["X-Plex-Platform-Version"] = PlexDefaultHttpHeaders.XPlexPlatformVersion;

            if (!string.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexDevice))
                query["X-Plex-Device"] = PlexDefaultHttpHeaders.XPlexDevice;

            if (!string.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexDeviceName))
                query["X-Plex-Device-Name"] = PlexDefaultHttpHeaders.XPlexDeviceName;

            if (!string.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexProduct))
                query["X-Plex-Product"] = PlexDefaultHttpHeaders.XPlexProduct;

            if (!string.IsNullOrEmpty(PlexDefaultHttpHeaders.XPlexVersion))
                query["X-Plex-Version"] = PlexDefaultHttpHeaders.XPlexVersion;
        }
    }
}
