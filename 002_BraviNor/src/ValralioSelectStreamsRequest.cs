/*
 * Sends a PUT that selects the audio and subtitle streams of one media part on the client's
 * current connection, with no caching and no retries.
 */
using System;
using System.Net;
using IdentityMine.Xbox.ServiceAccess;

namespace BraviNor
{
    public class ValralioSelectStreamsRequest : ValralioWebRequestBase
    {
        private PlexClient _client;
        private ValralioPart _part;
        private string _audioStreamId;
        private string _captionStreamId;
        private string _session;

        public ValralioSelectStreamsRequest(PlexClient client, ValralioPart part, string audioStreamId, string captionStreamId) 
        {
            _client = client;
            _part = part;
            _audioStreamId = audioStreamId;
            _captionStreamId = captionStreamId;
            IsPromptingRetry = false;
            AutoRetryCount = 0;
            CacheLifetime = TimeSpan.Zero;
        }
        
        protected override string GetCacheKey() { return null; }

        protected override void ModifyRequest(WebRequest request)
        {
            base.ModifyRequest(request);
            // Set after the base call, so PUT replaces whatever method the base chose.
            request.Method = "PUT";
        }
        
        protected override string GetUrl() 
        {
            // Collects only the parameters that have values. Its text is appended directly after
            // the part id, inside the path passed to CombinePaths.
            QueryStringBuilder builder = new QueryStringBuilder();
            
            // Null or empty ids are left out. Passing only an audio id, for example, leaves
            // subtitleStreamID absent from the query.
            if(!String.IsNullOrEmpty(_audioStreamId))
            {
                builder["audioStreamID"] = _audioStreamId;
            }
            if (!String.IsNullOrEmpty(_captionStreamId))
            {
                builder["subtitleStreamID"] = _captionStreamId;
            }

            if (_client.Connection.AccessToken != null)
            {
                builder["X-Valralio-Token"] = _client.Connection.AccessToken; 
            }
            
            // Example: part 42 with audio 7 gives roughly
            // /library/parts/42?audioStreamID=7&X-Valralio-Token=..., resolved against the
            // connection address.
            string url = PlexClient.CombinePaths(_client.Connection.Address.AbsoluteUri, String.Format("/library/parts/{0}{1}", _part.Id, builder.ToString()));
            return url;
        }
    }
}
