// Stand-in for the console framework's HttpUtility (IdentityMine.Xbox.ServiceAccess).
using System.Net;

namespace IdentityMine.Xbox.ServiceAccess
{
    public static class HttpUtility
    {
        public static string HtmlDecode(string html)
        {
            return WebUtility.HtmlDecode(html);
        }
    }
}
