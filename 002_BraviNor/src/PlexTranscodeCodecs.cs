/*
 * Lowercase codec name, unlike the uppercase "JPEG" in PlexContainers.
 */
namespace BraviNor
{
    public static class PlexTranscodeCodecs
    {
        public const string Jpeg = "jpeg";
    }
}
