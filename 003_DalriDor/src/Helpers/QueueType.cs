/*
 * Numbers queue kinds 0 to 4, from tracks through series.
 */
namespace DalriDor.Helpers
{
    public enum QueueType
    {
        Tracks = 0,
        Album = 1,
        Playlist = 2,
        Movies = 3,
        Series = 4
    }
}
