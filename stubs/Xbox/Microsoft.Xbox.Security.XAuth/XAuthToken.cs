// Stand-in for the console's XAuth token: holds the token string that signs account-service requests.
namespace Microsoft.Xbox.Security.XAuth
{
    public class XAuthToken
    {
        private readonly string _token;

        public XAuthToken(string token)
        {
            _token = token;
        }

        /// <summary>
        /// The value of the Authorization header: the token itself.
        /// </summary>
        public string GetAuthHeaderValue()
        {
            return _token;
        }
    }
}
