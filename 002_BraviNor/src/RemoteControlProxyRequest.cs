/*
 * Forwards a remote-control command to another client through the connection of a PlexClient,
 * naming the target in a header. With raw data it sends that text as the body; without it, it
 * sends a form of commandID and token. The URL carries the same commandID and token as query
 * parameters. The request is never cached or retried.
 */
using System;
using System.Net;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using Microsoft.Xbox;

namespace BraviNor
{
    public class RemoteControlProxyRequest : ValralioWebRequestBase
    {
        /// <summary>
        /// Read in ModifyRequest, so it must be set before the request is sent.
        /// </summary>
        public string TargetClientIdentifier
        {
            get;
            set;
        }
        public string ResponseId
        {
            get;
            set;
        }

        private PlexClient _client;

        private string _rawData;
        private string _path;

        public RemoteControlProxyRequest(PlexClient client, string path, string rawData)
        {
            IsPromptingRetry = false;
            FriendlyName = "SendTimeLineRequest";
            CacheLifetime = TimeSpan.Zero;
            AutoRetryCount = 0;
            _client = client;
            _rawData = rawData;
            _path = path;
        }

        protected override RequestStreamKind HasRequestStream()
        {
            // Raw data takes precedence. A non-empty string selects the raw body and skips the
            // form fields entirely.
            if (!String.IsNullOrEmpty(_rawData))
            {
                return RequestStreamKind.RawContent;
            }
            else
            {
                return RequestStreamKind.FormParams;
            }
        }

        protected override void WriteRequestStream(RequestStreamWriter writer)
        {
            if (!String.IsNullOrEmpty(_rawData))
            {
                writer.SetRawText(_rawData);
            }
            else
            {
                if (!string.IsNullOrEmpty(ResponseId))
                {
                    writer.AddParam("commandID", ResponseId);
                }
                // The form always includes the token field with no null check, whereas GetUrl adds
                // the token only when AccessToken is not null.
                writer.AddParam("X-Valralio-Token", _client.Connection.AccessToken);
            }
        }

        protected override void ModifyRequest(WebRequest request)
        {
            base.ModifyRequest(request);
            request.Headers["X-Valralio-Target-Client-Identifier"] = TargetClientIdentifier;
        }

        protected override string GetCacheKey()
        {
            return null;
        }

        protected override string GetUrl()
        {
            string url = PlexClient.CombinePaths(_client.Connection.Address.AbsoluteUri, _path);

            QueryStringAppender appender = new QueryStringAppender(url);
            
            if (!string.IsNullOrEmpty(ResponseId))
            {
                appender["commandID"] = ResponseId;
            }

            if (_client.Connection.AccessToken != null)
	        {
                appender["X-Valralio-Token"] = _client.Connection.AccessToken;
            }
            return url + appender.ToString();
        }
    }
}
