using System;


namespace BraviNor
{
    /// <summary>
    /// Capabilities of a <see cref="ValralioServer"/> device or connection.
    /// </summary>
    [Flags]
    public enum PlexProvides
    {
        /// <summary>
        /// Bit values that are combined by ExtensionMethods.ToFlags from a comma-separated list.
        /// </summary>
        Player = 1,
        Controller = 2,
        Server = 4,
        SyncTarget = 8
    }
}
