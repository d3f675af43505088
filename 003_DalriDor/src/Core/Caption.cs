/*
 * Wraps one caption stream of a media item so it can be picked and shown. The constructor copies
 * the id, language, language code and codec from the stream's attributes. For SRT captions that
 * have a key, it also builds an absolute Source URL on the client's server. Activate downloads the
 * caption text from Source once and caches it in Content, so later calls run the callback straight
 * away.
 */
using System;
using IdentityMine.Xbox.ServiceAccess;
using BraviNor;
using IdentityMine.Xbox.Presentation.ViewModel;
using PlexResources;

namespace DalriDor.Core
{
    public class Caption : ViewModelBase
    {
        /// <summary>
        /// Shared sentinel with Id 0 and no client, Source or Content, so Activate on it never
        /// calls its callback.
        /// </summary>
        public static readonly Caption None = new Caption { Id = 0, Language = AppStrings.NoneCaptionText };

        private PlexClient _client;

        public event EventHandler OnCaptionReady;

        public Caption()
        {

        }

        public Caption(PlexClient client, ValralioStream stream)
        {
            Id = stream.Id;
            _client = client;
            var lang = stream.Get("language");
            // A stream without a language attribute falls back to localized text filled in with
            // its format attribute.
            if (string.IsNullOrEmpty(lang))
            {
                lang = string.Format(AppStrings.UnknownText_CaptionFormat, stream.Get("format"));
            }
            Language = lang;
            LanguageCode = stream.Get("languageCode");
            Codec = stream.Get("codec");
         
            var captionUrl = stream.Get("key"); 
            // Only SRT captions with a key get a Source. All others keep Source null, which makes
            // CanRenderLocally false and Activate a no-op.
            if (Codec == "srt" && !string.IsNullOrEmpty(captionUrl))
            {
                var fullpath = PlexClient.CombinePaths(client.Connection.Address.AbsoluteUri, stream.Get("key"));
                Source = fullpath;
            }
        }

        public bool CanRenderLocally
        {
            get { return Codec == "srt" && !String.IsNullOrEmpty(Source); }
        }

        public int Id { get; set; }
        public string Codec { get; set; }

        private string language;
        public string Language
        {
            get { return language; }
            set
            {
                language = value;
                NotifyPropertyChanged("Language");
            }
        }

        public string LanguageCode { get; set; }

        // Not every caption has a URL. Text / ASS captions are embedded in the video stream. These
        // can't be displayed by our app.
        public string Source { get; set; }

        public string Content { get; set; }

        public void Activate(Action callback)
        {
            // Fetch only when there is a source and nothing is cached yet. If the request fails,
            // Content stays empty and the callback is not called, so the next Activate tries
            // again.
            if (!String.IsNullOrEmpty(Source) && String.IsNullOrEmpty(Content))
            {
                ServiceRequests.GetCaptionData(_client, Source, (request, result) =>
                {
                    if (result.IsSuccessful)
                    {
                        Content = result.ResultString;
                        callback();
                    }
                });
            }
            else if (!String.IsNullOrEmpty(Content))
            {
                callback();
            }
        }
    }
}
