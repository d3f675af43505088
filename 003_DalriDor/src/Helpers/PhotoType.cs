/*
 * Numbers photo item kinds 0 to 3: album, image, library, playlist.
 */
namespace DalriDor.Helpers
{
    public enum PhotoType
    {
        Album = 0,
        Image = 1,
        Library = 2,
        Playlist = 3
    }
}
