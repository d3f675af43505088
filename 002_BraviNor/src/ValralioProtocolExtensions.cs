using System;

namespace BraviNor
{
    public static class ValralioProtocolExtensions
    {
        /// <summary>
        /// Reads a media's protocol attribute: a missing one is plain http, an unknown one is
        /// (ValralioProtocol)(-1).
        /// </summary>
        public static ValralioProtocol ToDirectPlayProtocol(this string protocol)
        {
            if (string.IsNullOrEmpty(protocol))
            {
                return ValralioProtocol.http;
            }

            ValralioProtocol result;
            if (Enum.TryParse(protocol, true, out result) && Enum.IsDefined(typeof(ValralioProtocol), result))
            {
                return result;
            }

            return (ValralioProtocol)(-1);
        }

        /// <summary>
        /// A container name for display, e.g. "mp4" gives "MP4"; null gives an empty string.
        /// </summary>
        public static string ToFriendlyContainerName(this string container)
        {
            return string.IsNullOrEmpty(container) ? string.Empty : container.ToUpperInvariant();
        }

        /// <summary>
        /// A codec name for display: "dca" gives "DTS", others are upper-cased ("aac" gives "AAC");
        /// null gives an empty string.
        /// </summary>
        public static string ToFriendlyCodecName(this string codec)
        {
            if (string.IsNullOrEmpty(codec))
            {
                return string.Empty;
            }

            return codec == "dca" ? "DTS" : codec.ToUpperInvariant();
        }

        /// <summary>
        /// How a part is played, for display: the transcode protocol's name, or "Direct Play" for
        /// none.
        /// </summary>
        public static string ToFriendlyString(this ValralioProtocol protocol)
        {
            switch (protocol)
            {
                case ValralioProtocol.http: return "HTTP";
                case ValralioProtocol.hls: return "HLS";
                case ValralioProtocol.dash: return "DASH";
                case ValralioProtocol.smoothstream: return "Smooth Streaming";
                case ValralioProtocol.silverlight: return "Silverlight";
                default: return "Direct Play";
            }
        }
    }
}
