/*
 * Stream kinds; Unknown is zero, so an unset value reads as Unknown.
 */
namespace BraviNor
{
    public enum PlexStreamType
    {
        Unknown,
        Video,
        Audio,
        Subtitle
    }
}
