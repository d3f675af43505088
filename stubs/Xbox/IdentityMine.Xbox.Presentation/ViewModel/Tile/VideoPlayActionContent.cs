// Stand-in for the app framework's video play action: a playable video part (its URL and stream kind) as an ActionContent.
using System;

namespace IdentityMine.Xbox.Presentation.ViewModel.Tile
{
    /// <summary>
    /// How a play URL is streamed: HLS playlist, Smooth Streaming manifest, or a plain MP4.
    /// </summary>
    public enum StreamKind
    {
        HLS,
        SS,
        MP4
    }

    public class VideoPlayActionContent : ActionContent
    {
        public StreamKind StreamKind { get; set; }

        public Uri PlayUrl { get; set; }

        public string LongTitle { get; set; }

        public string MediaAssetId { get; set; }

        public double DurationInSeconds { get; set; }
    }
}
