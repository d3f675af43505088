/*
 * Builds the sign-in request that fetches account details for a Plex token, sending it as a POST.
 * It turns off caching and automatic retry, and the standard client headers come from the base
 * class.
 */
using System;
using System.Net;

namespace BraviNor
{
    public class AccountInfoRequest : ValralioWebRequestBase
    {
        private string _plexToken;

        public AccountInfoRequest( string plexToken )
        {
            _plexToken = plexToken;

            // never cache the account
            CacheLifetime = TimeSpan.Zero;
            AutoRetryCount = 0;
            IsPromptingRetry = true;
            FriendlyName = "AccountInfoRequest";
        }

        protected override void ModifyRequest( WebRequest request )
        {
            // Calling the base first adds the shared X-Plex headers; the method is then switched
            // to POST.
            base.ModifyRequest( request );
            request.Method = "POST";
        }

        protected override string GetCacheKey()
        {
            return null;
        }

        protected override string GetUrl()
        {
            // The token is escaped so characters such as '+' or '&' cannot break the query string.
            return ServiceRequests.BaseValralioServiceUrl + "users/sign_in.xml?X-Plex-Token=" + Uri.EscapeDataString( _plexToken );
        }
    }
}
