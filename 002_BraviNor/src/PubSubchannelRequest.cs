/*
 * Builds an uncached GET long-polling request for one user and client on the pub/sub service. It
 * is retried up to three times with a 20 second timeout.
 */
using System;
using System.Net;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using Microsoft.Xbox;

namespace BraviNor
{
    public class PubSubchannelRequest : ValralioWebRequestBase
    {
        private string _valralioToken;
        private string _userId;
        private string  _clientId;

        public PubSubchannelRequest(string userId, string clientId, string valralioToken)
        {
            _valralioToken = valralioToken;
            _userId = userId;
            _clientId = clientId;
            CacheLifetime = TimeSpan.Zero;
            AutoRetryCount = 3;
            Timeout = TimeSpan.FromSeconds(20); 
            IsPromptingRetry = false;
            FriendlyName = "AccountInfoRequest";
        }

        protected override void ModifyRequest(WebRequest request)
        {
            base.ModifyRequest(request);
            request.Method = "GET";
        }

        protected override string GetCacheKey() { return null; }

        protected override string GetUrl() 
        {
            // For example, user 12 and client abc give BasePubSubServiceUrl + "sub/longpolling/12"
            // combined with "abc". The token is then appended as query text when one is given.
            string url = PlexClient.CombinePaths(ServiceRequests.BasePubSubServiceUrl + "sub/longpolling/" + _userId, _clientId);
            QueryStringAppender appender = new QueryStringAppender(url);
            // A null token adds nothing, so the request goes out with no token parameter. An empty
            // string would still be added.
            if (_valralioToken != null)
            {
                appender["X-Valralio-Token"] = _valralioToken;
            }

            return url + appender.ToString();
        }
    }
}
