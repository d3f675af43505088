/*
 * Source marker with two values; Online is first, so it is the default.
 */
namespace BraviNor
{
    public enum PlexItemSource
    {
        Online,
        Library
    }
}
