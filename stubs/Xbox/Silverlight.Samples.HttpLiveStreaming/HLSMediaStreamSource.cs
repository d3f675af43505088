// Stand-in for the sample HLS media stream source: reads its playlist once, decodes nothing.
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows.Media;

namespace Silverlight.Samples.HttpLiveStreaming
{
    public class HLSMediaStreamSourceOpenParam
    {
        public Uri uri { get; set; }
    }

    /// <summary>
    /// On open, GETs the playlist once (so the media server starts its transcode session) and
    /// takes the duration from the sum of the segment lengths (#EXTINF). For a master playlist the
    /// first variant playlist is read for them. A failed request fails the open.
    /// </summary>
    public class HLSMediaStreamSource : MediaStreamSource
    {
        private static readonly HttpClient _http = new HttpClient();

        private readonly Uri _uri;

        public HLSMediaStreamSource(HLSMediaStreamSourceOpenParam openParam)
        {
            _uri = openParam.uri;
        }

        /// <summary>
        /// Kept but read nowhere in this stub, since no segments are fetched or buffered here,
        /// unlike the sample library, which downloads and demuxes the stream's segments.
        /// </summary>
        public TimeSpan BufferLength { get; set; }

        internal override TimeSpan? Open()
        {
            string playlist = Get(_uri);
            Uri variant = FindFirstVariant(playlist);
            if (variant != null)
            {
                playlist = Get(variant);
            }

            return SumSegments(playlist);
        }

        private static string Get(Uri uri)
        {
            return _http.GetStringAsync(uri).GetAwaiter().GetResult();
        }

        private Uri FindFirstVariant(string playlist)
        {
            bool streamInfo = false;
            using (StringReader reader = new StringReader(playlist))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.StartsWith("#EXT-X-STREAM-INF", StringComparison.Ordinal))
                    {
                        streamInfo = true;
                    }
                    else if (streamInfo && line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal))
                    {
                        return new Uri(_uri, line);
                    }
                }
            }

            return null;
        }

        private static TimeSpan? SumSegments(string playlist)
        {
            double seconds = 0;
            bool found = false;
            using (StringReader reader = new StringReader(playlist))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.StartsWith("#EXTINF:", StringComparison.Ordinal))
                    {
                        string value = line.Substring("#EXTINF:".Length);
                        int comma = value.IndexOf(',');
                        if (comma >= 0)
                        {
                            value = value.Substring(0, comma);
                        }

                        double segment;
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out segment))
                        {
                            seconds += segment;
                            found = true;
                        }
                    }
                }
            }

            return found ? TimeSpan.FromSeconds(seconds) : (TimeSpan?)null;
        }
    }
}
