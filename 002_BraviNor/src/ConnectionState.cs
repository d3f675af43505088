namespace BraviNor
{
    /// <summary>
    /// Describes the possible connection states for a <see cref="ValralioConnection"/>.
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// The connection has not been tested.
        /// </summary>
        Untested,

        /// <summary>
        /// The connection is available.
        /// </summary>
        Available,

        /// <summary>
        /// The connection received an error response.
        /// </summary>
        Unavailable,

        /// <summary>
        /// The connection could not be reached; read by the app, no test sets it.
        /// </summary>
        Unreachable,

        /// <summary>
        /// The connection received an unauthorized response.
        /// </summary>
        Unauthorized
    }
}
