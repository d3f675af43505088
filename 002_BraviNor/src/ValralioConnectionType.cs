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
        MyValralio,

        /// <summary>
        /// A relay connection
        /// </summary>
        Relay,

        /// <summary>
        /// A connection whose type is not known, such as one taken from an item without a token.
        /// </summary>
        NotSpecified,
    }
}
