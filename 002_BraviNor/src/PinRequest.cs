/*
 * Requests a pin from the service. With no id it sends form parameters to pins.json to create a
 * pin; with an id it reads pins/{id}.json. Every request carries the app owner's XAuth
 * authorization header and bypasses the cache.
 */
using System;
using System.Net;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using Microsoft.Xbox.Security.XAuth;

namespace BraviNor
{
    public class PinRequest : ValralioWebRequestBase
    {
        public PinRequest( string id, XAuthToken appOwnerToken)
        {
            _appOwnerToken = appOwnerToken;
            _id = id;
            CacheLifetime = TimeSpan.Zero;
            AutoRetryCount = 0; // Requesting too many pins can get you banned from Valralio.tv
            
            // Only the creating request offers the user a retry prompt. Looking up an existing id
            // does not prompt.
            if (String.IsNullOrEmpty(_id))
            {
                IsPromptingRetry = true;
            }

            FriendlyName = "PinRequest";
        }

        protected override string GetUrl()
        {
            if (String.IsNullOrEmpty(_id))
            {

                return ServiceRequests.BaseValralioServiceUrl + "pins.json";
            }
            else
            {
                return ServiceRequests.BaseValralioServiceUrl + "pins/" + _id + ".json";
            }
        }

        protected override void ModifyRequest(WebRequest request)
        {
            base.ModifyRequest(request);
            // Set after the base call, so this value wins over any Authorization header the base
            // may have set.
            request.Headers[HttpRequestHeader.Authorization] = _appOwnerToken.GetAuthHeaderValue();
        }

        protected override RequestStreamKind HasRequestStream()
        {
            // Creating a pin sends a form body. Looking one up by id sends no body.
            if (String.IsNullOrEmpty(_id))
            {
                return RequestStreamKind.FormParams;
            }
            else
            {
                return RequestStreamKind.None;
            }
        }

        protected override string GetCacheKey()
        {
            return null;
        }

        string _id;
        XAuthToken _appOwnerToken;
    }
}
