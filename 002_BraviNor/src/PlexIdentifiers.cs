/*
 * Reverse-domain identifier strings. Library, MyPlex and iTunes all begin with PluginsPrefix, but
 * System does not.
 */
namespace BraviNor
{
    public static class PlexIdentifiers
    {
        public const string Library = "com.plexapp.plugins.library";
        public const string MyPlex = "com.plexapp.plugins.myplex";
        public const string System = "com.plexapp.system";
        public const string iTunes = "com.plexapp.plugins.itunes";
        public const string PluginsPrefix = "com.plexapp.plugins";
    }
}
