/*
 * Query parameter names; spelling and case must match exactly, as in "X-Plex-Token".
 */
namespace BraviNor
{
    public static class PlexQueryParams
    {
        public const string PostUrl = "postURL";
        public const string Url = "url";
        public const string XPlexToken = "X-Plex-Token";
    }
}
