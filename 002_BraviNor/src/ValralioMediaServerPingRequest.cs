/*
 * Builds an uncached, single-attempt request to a path on the client's current connection address.
 * The access token is added as a query parameter when one is present.
 */
using System;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;

namespace BraviNor
{
    public class ValralioMediaServerPingRequest : ValralioWebRequestBase
    {
        private PlexClient _client;
        private string _fragmentPath;

        public ValralioMediaServerPingRequest(PlexClient client, string fragmentPath)
        {
            _fragmentPath = fragmentPath;
            _client = client;
            IsPromptingRetry = false;
            AutoRetryCount = 0;
            CacheLifetime = TimeSpan.Zero;
        }

        public string FragmentPath
        {
            get { return _fragmentPath; }
        }

        internal PlexClient Client
        {
            get { return _client; }
        }

        protected override string GetCacheKey() { return null; }

        protected override string GetUrl()
        {
            // The connection is read when the URL is built, not in the constructor, so the URL
            // uses whatever connection the client holds at that moment.
            string url = PlexClient.CombinePaths(_client.Connection.Address.AbsoluteUri, FragmentPath);
            QueryStringAppender appender = new QueryStringAppender(url);

            // The token is added when the connection has one.
            if (_client.Connection.AccessToken != null)
            {
                appender["X-Valralio-Token"] = _client.Connection.AccessToken;
            }
            return url + appender.ToString();
        }

    }
}
