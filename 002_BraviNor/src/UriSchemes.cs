/*
 * Holds the URI scheme names and separator used to build and check addresses.
 */
namespace BraviNor
{
    public static class UriSchemes
    {
        public static string Http = "http";
        public static string Https = "https";
        public static string Plex = "plex";
        public static string Rtmp = "rtmp";
        public static string Delimiter = "://";

        public static bool IsHttpOrHttps(string scheme)
        {
            // The match is ordinal and case-sensitive, so "HTTP" returns false.
            return scheme == UriSchemes.Http || scheme == UriSchemes.Https;
        }
    }
}
