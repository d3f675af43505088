/*
 * Sends a receipt token as the raw-text body of a request to the staging service's
 * api/receiptToken endpoint, with the app owner's XAuth token in the Authorization header. The
 * constructor turns off retry prompts and automatic retries and sets a zero cache lifetime;
 * GetCacheKey returns null.
 */
using Microsoft.Xbox.Security.XAuth;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using System;
using System.Net;

namespace BraviNor
{
    public class SendReceiptTokenRequest : ValralioWebRequestBase
    {
        private XAuthToken _appOwnerToken;
        private string _receiptToken;

        public SendReceiptTokenRequest(XAuthToken appOwnerToken, string receiptToken)
        {
            this.IsPromptingRetry = false;
            this.FriendlyName = "SendReceiptTokenRequest";
            this.CacheLifetime = TimeSpan.Zero;
            this.AutoRetryCount = 0;
            _appOwnerToken = appOwnerToken;
            _receiptToken = receiptToken;
        }

        protected override RequestStreamKind HasRequestStream()
        {
            return RequestStreamKind.RawText;
        }

        protected override void WriteRequestStream(RequestStreamWriter writer)
        {
            // The token string is passed verbatim as the body, with no encoding applied here.
            writer.SetRawText(_receiptToken);
        }

        protected override void ModifyRequest(WebRequest request)
        {
            base.ModifyRequest(request);
            request.Headers[HttpRequestHeader.Authorization] = _appOwnerToken.GetAuthHeaderValue();
        }

        protected override string GetCacheKey()
        {
            return null;
        }

        protected override string GetUrl()
        {
            return ServiceRequests.BaseStagingServiceUrl + "api/receiptToken";
        }
    }
}
