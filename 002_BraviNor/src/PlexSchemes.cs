/*
 * The scheme name, alone and again with "://" appended.
 */
namespace BraviNor
{
    public static class PlexSchemes
    {
        public const string Plex = "plex";
        public const string Plex_Complete = "plex://";
    }
}
