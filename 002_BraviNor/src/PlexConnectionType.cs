namespace BraviNor
{
    /// <summary>
    /// Describes the possible types of connection to a <see cref="PlexServer"/>.
    /// </summary>
    public enum PlexConnectionType
    {
        /// <summary>
        /// A local-area network connection.
        /// </summary>
        Local,

        /// <summary>
        /// A wide area connection to the server.
        /// </summary>
        Remote,

        /// <summary>
        /// A connection to the server through MyPlex
        /// </summary>
        MyPlex,

        /// <summary>
        /// A relay connection
        /// </summary>
        Relay,
    }
}
