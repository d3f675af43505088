/*
 * Numbers kinds of extra content, from 1 (Trailer) to 6 (Scene).
 */
namespace DalriDor.Helpers
{
    public enum ExtraType
    {
        Trailer = 1,
        Deleted_Scene = 2,
        Interview = 3,
        Music_Video = 4,
        Behind_the_Scenes = 5,
        Scene = 6
    }
}
