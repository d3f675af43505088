namespace BraviNor
{
    /// <summary>
    /// Describes how a <see cref="ValralioConnection"/> entered the cache.
    /// </summary>
    public enum ConnectionOrigin
    {
        /// <summary>
        /// The connection was manually entered by the user.
        /// </summary>
        Manual,

        /// <summary>
        /// The connection was discovered over the local network.
        /// </summary>
        Discovered,

        /// <summary>
        /// The connection was discovered from the MyPlex API.
        /// </summary>
        MyPlex,

        /// <summary>
        /// The connection was discovered from walking the media server mesh.
        /// </summary>
        MediaServer
    }
}
