/*
 * Relative paths on the account service, each starting with '/' and ending in '.xml'.
 */
namespace BraviNor
{
    public static class PlexPaths
    {
        public const string MyPlexLogin = "/users/sign_in.xml";
        public const string MyPlexCreateAccount = "/users.xml";
    }
}
