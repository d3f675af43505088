/*
 * Builds the request URL for a closed-caption file. When the client's connection has an access
 * token, it adds that token and a utf-8 encoding parameter. Automatic retries are off, and the
 * request gives null as its cache key.
 */
using System.Net;

namespace BraviNor
{
    public class ClosedCaptionRequest : ValralioWebRequestBase
    {
        string _url;
        PlexClient _client;

        public ClosedCaptionRequest(PlexClient client, string url)
        {
            AutoRetryCount = 0;
            _client = client;
            _url = url;
        }

        protected override string GetUrl()
        {
            var appender = new QueryStringAppender(_url);
            // Check to see if we need an access token
            if (_client.Connection.AccessToken != null)
            {
                appender["X-Valralio-Token"] = _client.Connection.AccessToken;
                appender["encoding"] = "utf-8";
            }

            // The result is the stored URL followed by whatever the appender renders. With no
            // token, nothing was set on the appender, so only its empty rendering is added.
            return _url + appender.ToString();
        }

        protected override void ModifyRequest(WebRequest request)
        {
            base.ModifyRequest(request);
        }

        protected override string GetCacheKey()
        {
            return null;
        }
    }
}
