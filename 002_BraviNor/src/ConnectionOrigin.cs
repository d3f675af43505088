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
        MyValralio,

        /// <summary>
        /// The connection is a fixed local address; it is preferred over other connections of
        /// the same type.
        /// </summary>
        LocalHardcoded,

        /// <summary>
        /// The connection was discovered from walking the media server mesh.
        /// </summary>
        MediaServer
    }
}
