/*
 * Describes one HTTP request to a media server or the account service. The client and path fixed
 * at construction decide the URL and any paging, post data and includeRelated flag; the HTTP
 * method and a language header are applied in the ModifyRequest override. GetUrl doubles as the
 * cache key, so the token, paging and includeRelated values all give separate cache entries. When
 * the current connection is unauthorized or unavailable, building the URL may swap in a fresh
 * client for the same server.
 */
using System;
using System.Collections.Generic;
using System.Net;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;

namespace BraviNor
{
    public partial class ValralioMediaServerRequest : ValralioWebRequestBase
    {
        private bool _includeRelated;
        private PlexClient _client;

        private string _fragmentPath;
        private int? _start;
        private int? _size;
        public static readonly string MediaServerFriendlyName = "Valralio Media Server request";
        public static readonly string ValralioTVFriendlyName = "Valralio.tv request";
        private Dictionary<string, string> _PostData;

        /// <summary>
        /// Primary constructor; the others chain to it. Requests are not retried automatically and
        /// cached responses live 15 minutes. The timeout is copied from this client, so it is kept
        /// even if GetUrl later switches to another client.
        /// </summary>
        public ValralioMediaServerRequest(PlexClient client, string fragmentPath, bool isPromptingRetry = true, bool includeRelated = false)
        {
            _fragmentPath = fragmentPath;

            _client = client;

            IsPromptingRetry = isPromptingRetry;
            AutoRetryCount = 0;
            CacheLifetime = TimeSpan.FromMinutes(15);
            _includeRelated = includeRelated;

            if (client.IsMyPlex)
            {
                FriendlyName = ValralioTVFriendlyName;
            }
            else
            {
                FriendlyName = MediaServerFriendlyName;
            }

            Timeout = client.Timeout;
        }

        public bool IsServerTest { get; set; }

        /// <summary>
        /// Paged form: start and size are always both set here, so GetUrl adds the container start
        /// and size parameters. includeRelated is passed as false to the chained constructor and
        /// then assigned here.
        /// </summary>
        public ValralioMediaServerRequest(PlexClient client, string fragmentPath, int start, int size, bool isPromptingRetry = true, bool includeRelated = false)
            : this(client, fragmentPath, isPromptingRetry, false)
        {
            _includeRelated = includeRelated;
            _start = start;
            _size = size;
        }
        /// <summary>
        /// Form-post form: a null or empty dictionary leaves the request without a body (see
        /// HasRequestStream).
        /// </summary>
        public ValralioMediaServerRequest(PlexClient client, string fragmentPath, Dictionary<string, string> postData, bool isPromptingRetry = true)
            : this(client, fragmentPath, isPromptingRetry, false)
        {
            _PostData = postData;
        }

        public ValralioMediaServerRequest(PlexClient client, string fragmentPath, string method)
            : this(client, fragmentPath, true, false)
        {
            // A null method keeps whatever Method the base class defaults to; ModifyRequest only
            // overrides the request method when Method is non-empty.
            if (method != null)
            {
                Method = method;
            }
        }

        public int? Start
        {
            get
            {
                return _start;
            }
        }
        public int? Size
        {
            get
            {
                return _size;
            }
        }

        public string FragmentPath
        {
            get
            {
                return _fragmentPath;
            }
        }

        internal PlexClient Client
        {
            get
            {
                return _client;
            }
        }
        protected override string GetUrl()
        {
            // For a non-root path on a connection that is unauthorized or unavailable, looks the
            // device up again through the manager, shared servers included, and switches to a
            // client built from that server. Server tests and MyValralio connections keep the
            // client they were given.
            if (!IsServerTest && FragmentPath != "/" && _client.Connection.Type != ValralioConnectionType.MyValralio)
            {
                if (_client.Connection.State == ConnectionState.Unauthorized ||
                    _client.Connection.State == ConnectionState.Unavailable)
                {
                    if (_client.Connection.Device != null && _client.Connection.Device is ValralioServer)
                    {
                        var server = ValralioServerManager.Current.FindServer(_client.Connection.Device.Id, true);
                        if (server != null)
                        {
                            // The replacement client is used by every later step and call,
                            // including the token lookup below; Timeout and FriendlyName still
                            // come from the original client.
                            _client = PlexClient.FromServer(server);
                        }
                    }
                }
            }

            // Make sure that we don't have a trailing slash, just in case
            // they entered that...we'll add our own.
            string baseAddress = PlexClient.CombinePaths(_client.Connection.Address.AbsoluteUri, FragmentPath);
            var appender = new QueryStringAppender(baseAddress);

            if (Client.Connection.AccessToken != null)
            {
                // The access token travels as a query parameter, not a header, so it is also part
                // of the cache key returned by GetCacheKey.
                appender["X-Valralio-Token"] = _client.Connection.AccessToken;
            }

            // Both values are required. For start 0 and size 50, the appender gets
            // X-Valralio-Container-Start=0 and X-Valralio-Container-Size=50.
            if (_start.HasValue && _size.HasValue)
            {
                appender["X-Valralio-Container-Start"] = _start.ToString();
                appender["X-Valralio-Container-Size"] = _size.ToString();
            }

            if (_includeRelated == true)
            {
                appender.Add("includeRelated", "1");
            }

            return baseAddress + appender.ToString();
        }

        /// <summary>
        /// Because this calls GetUrl, computing the key can also replace the client, as described
        /// there.
        /// </summary>
        protected override string GetCacheKey()
        {
            return GetUrl();
        }

        protected override void WriteRequestStream(RequestStreamWriter writer)
        {
            if (_PostData != null && _PostData.Count > 0)
            {
                foreach (var item in _PostData)
                {
                    writer.AddParam(item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// Must agree with WriteRequestStream: a form body is reported only when there is at least
        /// one post entry to write.
        /// </summary>
        protected override RequestStreamKind HasRequestStream()
        {
            if (_PostData != null && _PostData.Count > 0)
            {
                return RequestStreamKind.Form;
            }
            return RequestStreamKind.None;
        }

        protected override void ModifyRequest(WebRequest request)
        {
            // Base changes run first, so the assignments below take precedence over any the base
            // makes to the request method or headers.
            base.ModifyRequest(request);

            // Set the method, if we need.
            if (!string.IsNullOrEmpty(Method))
            {
                request.Method = Method;
            }

            // Only German cultures for Germany and Austria add X-Valralio-Accept-Language: de; the
            // name is lower-cased first, so "de-DE" matches. Every other culture, including other
            // German regions such as de-CH, sends no such header.
            if (Microsoft.Xbox.Controls.Localization.Culture.Name.ToString().ToLowerInvariant() == "de-de" || Microsoft.Xbox.Controls.Localization.Culture.Name.ToString().ToLowerInvariant() == "de-at")
            {
                request.Headers["X-Valralio-Accept-Language"] = "de";
            }
            
        }
    }
}
