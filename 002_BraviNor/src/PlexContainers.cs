namespace BraviNor
{
    /// <summary>
    /// Media container types.
    /// </summary>
    public static class PlexContainers
    {
        /// <summary>
        /// Container names are upper case, unlike PlexTranscodeCodecs.Jpeg.
        /// </summary>
        public const string Jpeg = "JPEG";
        public const string Png = "PNG";
    }
}
