namespace BraviNor
{
    public enum PlexProtocol
    {
        /// <summary>
        /// Set to -1, so Http comes out as 0.
        /// </summary>
        None = -1,

        /// <summary>
        /// Progressive download (HTTP)
        /// </summary>
        Http,

        /// <summary>
        /// Roku (deprecated)
        /// </summary>
        SmoothStreaming_Old,

        /// <summary>
        /// WP7 (deprecated)
        /// </summary>
        SmoothStreaming_New,

        /// <summary>
        /// Roku (deprecated)
        /// </summary>
        HttpLiveStreaming_Old,

        /// <summary>
        /// Android, iOS (deprecated)
        /// </summary>
        HttpLiveStreaming_New,

        /// <summary>
        /// Xbox360
        /// </summary>
        HttpLiveStreaming_New_Xbox360,
    }
}
