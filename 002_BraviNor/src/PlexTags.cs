/*
 * Tag names with the same text as the matching PlexElements constants.
 */
namespace BraviNor
{
    public static class PlexTags
    {
        public const string Role = "Role";
        public const string Writer = "Writer";
        public const string Director = "Director";
        public const string Genre = "Genre";
    }
}
