// Stand-in for the media framework's MediaPluginState enumeration.
namespace Microsoft.SilverlightMediaFramework.Plugins.Primitives
{
    public enum MediaPluginState
    {
        Closed,
        Buffering,
        Paused,
        Stopped,
        Playing
    }
}
