/*
 * HTTPS base address of the public service, ending in a slash.
 */
namespace BraviNor
{
    public static class PlexUrls
    {
        public const string MyPlex = "https://plex.tv/";
    }
}
