namespace BraviNor
{
    /// <summary>
    /// Streaming protocols for direct play and transcoded playback; stored in preferences as an
    /// int. (ValralioProtocol)(-1) means none, e.g. the transcode protocol of a direct-played part.
    /// </summary>
    public enum ValralioProtocol
    {
        http,
        hls,
        dash,
        smoothstream,
        silverlight,

        /// <summary>
        /// The default transcode protocol; the same value as http, so protocol checks against http
        /// apply to it.
        /// </summary>
        ValralioTranscodeProtocolHTTP = http
    }
}
