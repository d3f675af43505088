/*
 * Builds the request that signs a user in to or out of the service's users endpoint. The
 * constructor used sets a sign-in or sign-out flag, and the overrides read that flag to pick the
 * URL, whether a form body is sent and whether credentials go into it. Every request carries the
 * app owner token as its Authorization header and supplies no cache key.
 */
using System;
using System.Net;
using System.Windows;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using Microsoft.Xbox.Security.XAuth;

namespace BraviNor
{
    public class LoginRequest : ValralioWebRequestBase
    {
        /// <summary>
        /// For the user to log in
        /// </summary>
        /// <param name="appOwnerToken"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public LoginRequest(XAuthToken appOwnerToken, string username, string password)
        {
            _appOwnerToken = appOwnerToken;
            Username = username;
            Password = password;
            // No cache lifetime and no automatic retries; IsPromptingRetry is set instead.
            CacheLifetime = TimeSpan.Zero;
            AutoRetryCount = 0;
            IsPromptingRetry = true;
            _isSign_in = true;
            FriendlyName = "LoginRequest";
        }

        /// <summary>
        /// For signout
        /// </summary>
        /// <param name="appOwnerToken"></param>
        /// <param name="isSignOut"></param>
        public LoginRequest(XAuthToken appOwnerToken, bool isSignOut = false)
        {
            _appOwnerToken = appOwnerToken;
            IsPromptingRetry = true;
            FriendlyName = "LoginRequest";
            CacheLifetime = TimeSpan.Zero;
            AutoRetryCount = 0;

            // With isSignOut false neither flag is set, so GetUrl picks the sign-in URL and
            // WriteRequestStream adds no credentials.
            if (isSignOut)
                
                _isSign_Out = isSignOut;
        }

        private XAuthToken _appOwnerToken;
        private bool _isSign_in;
        private bool _isSign_Out;


        #region Public Properties

        public string Username { get; set; }
        public string Password { get; set; }

        #endregion

        protected override string GetUrl()
        {
            if (_isSign_Out)
                return ServiceRequests.BaseValralioServiceUrl + "users/sign_out";

            else
                return ServiceRequests.BaseValralioServiceUrl + "users/sign_in.xml";
        }

        protected override void ModifyRequest(WebRequest request)
        {
            base.ModifyRequest(request);
            // Set after the base has modified the request, so this Authorization value replaces
            // any the base wrote.
            request.Headers[HttpRequestHeader.Authorization] = _appOwnerToken.GetAuthHeaderValue();
        }

        protected override RequestStreamKind HasRequestStream()
        {
            if (_isSign_Out)
                return RequestStreamKind.Empty;

            else
                return RequestStreamKind.FormUrlEncoded;
        }

        protected override void WriteRequestStream(RequestStreamWriter writer)
        {
            base.WriteRequestStream(writer);
            if (_isSign_in)
            {
                // Keys are given already percent-encoded, as user[login] and user[password] with
                // escaped brackets.
                writer.AddParam("user%5Blogin%5D", Username);
                writer.AddParam("user%5Bpassword%5D", Password);
            }
            
        }

        protected override string GetCacheKey()
        {
            // No key is produced here, so the credentials never go into a cache key from this
            // class.
            return null;
        }
    }
}
