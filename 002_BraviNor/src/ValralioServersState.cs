namespace BraviNor
{
    /// <summary>
    /// State values used with <see cref="PlexServers.State"/>.
    /// </summary>
    public enum ValralioServersState
    {
        /// <summary>
        /// Idle state.
        /// </summary>
        None,

        /// <summary>
        /// The servers are refreshing from the MyPlex web service.
        /// </summary>
        Refreshing,

        /// <summary>
        /// The servers are currently undergoing connection tests.
        /// </summary>
        Testing,

        /// <summary>
        /// The MyPlex refresh request returned an error.
        /// </summary>
        ErrorRefreshing
    }
}
