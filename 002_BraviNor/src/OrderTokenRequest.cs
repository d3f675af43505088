/*
 * Builds a request to the staging service's api/orderToken endpoint, authorised with the app
 * owner's XAuth token. The constructor sets AutoRetryCount to 0, and GetCacheKey returns null.
 */
using Microsoft.Xbox.Security.XAuth;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using System.Net;

namespace BraviNor
{
    public class OrderTokenRequest : ValralioWebRequestBase
    {
        private XAuthToken _appOwnerToken;

        public OrderTokenRequest(XAuthToken appOwnerToken)
        {
            _appOwnerToken = appOwnerToken;
            this.AutoRetryCount = 0;
        }

        protected override void ModifyRequest(WebRequest request)
        {
            base.ModifyRequest(request);
            // This assignment comes after base.ModifyRequest, so the token value replaces any
            // Authorization header already set on the request.
            request.Headers[HttpRequestHeader.Authorization] = _appOwnerToken.GetAuthHeaderValue();
        }

        protected override string GetCacheKey()
        {
            return null;
        }

        protected override string GetUrl()
        {
            return ServiceRequests.BaseStagingServiceUrl + "api/orderToken";
        }
    }
}
