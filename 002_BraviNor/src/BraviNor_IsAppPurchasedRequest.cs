/*
 * Checks whether the app has been purchased. It requests the purchase-state address on the staging
 * service, sending the app owner's token as the Authorization header, and reads the outcome as one
 * of three states. Each check goes to the network: it is not cached, not retried automatically and
 * does not prompt for a retry.
 */
using System;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using Microsoft.Xbox.Services;
using Microsoft.Xbox.Security.XAuth;


namespace BraviNor
{
    public class IsAppPurchasedRequest : ValralioWebRequestBase
    {
        private readonly XAuthToken _appOwnerToken;

        public IsAppPurchasedRequest(XAuthToken appOwnerToken)
        {
            _appOwnerToken = appOwnerToken;
            IsPromptingRetry = false;
            FriendlyName = "IsAppPurchasedRequest";
            CacheLifetime = TimeSpan.Zero;
            AutoRetryCount = 0;
        }

        protected override void ModifyRequest(System.Net.WebRequest request)
        {
            base.ModifyRequest(request);
            // The header is set after the base call, so this token replaces any Authorization
            // value the base class put there.
            request.Headers[System.Net.HttpRequestHeader.Authorization] = _appOwnerToken.GetAuthHeaderValue();
        }

        protected override string GetCacheKey()
        {
            return null;
        }

        protected override string GetUrl()
        {
            return ServiceRequests.BaseStagingServiceUrl + "api/purchaseState";
        }
    }

    public class IsAppPurchasedResult : EmptyWebResult
    {
        public AppPurchaseState PurchaseState
        {
            get
            {
                if (IsSuccessful)
                    return AppPurchaseState.Purchased;

                // Only a 404 means not purchased; any other failed status is reported as
                // ErrorChecking.
                if (Error.StatusCode == 404)
                    return AppPurchaseState.NotPurchased;

                return AppPurchaseState.ErrorChecking;
            }
        }
    }

    public enum AppPurchaseState
    {
        /// <summary>
        /// ErrorChecking is first, so default(AppPurchaseState) reads as ErrorChecking.
        /// </summary>
        ErrorChecking,
        Purchased,
        NotPurchased
    }
}
