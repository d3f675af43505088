namespace BraviNor
{
    /// <summary>
    /// Media Types
    /// </summary>
    public enum MediaType
    {
        /// <summary>
        /// This is the first member, so a default MediaType value means None.
        /// </summary>
        None,
        Video,
        Music,
        Photo
    }
}
