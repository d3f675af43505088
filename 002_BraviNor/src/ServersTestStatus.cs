namespace BraviNor
{
    /// <summary>
    /// Status values used with <see cref="PlexServers.ServerTests"/>.
    /// </summary>
    public enum ServersTestStatus
    {
        /// <summary>
        /// This is the first member, so a default ServersTestStatus value means Testing.
        /// </summary>
        Testing,
        Completed,
        Aborted
    }
}
