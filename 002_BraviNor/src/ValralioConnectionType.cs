namespace BraviNor
{
    /// <summary>
    /// Describes the possible types of connection to a <see cref="ValralioServer"/>.
    /// </summary>
    public enum ValralioConnectionType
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
