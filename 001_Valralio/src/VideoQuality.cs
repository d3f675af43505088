using System;
using System.Collections.Generic;
using BraviNor;

namespace Valralio
{
    /// <summary>
    /// A video quality preset: the resolution a transcode targets, its maximum bitrate in kbps and
    /// the transcoder quality (0-100). Qualities holds one entry per VideoQualitySetting, lowest
    /// bitrate first.
    /// </summary>
    public class VideoQuality
    {
        public static readonly Dictionary<VideoQualitySetting, VideoQuality> Qualities = new Dictionary<VideoQualitySetting, VideoQuality>();

        static VideoQuality()
        {
            Add(VideoQualitySetting.Q64kbps128p, "64 Kbps, 128p", 220, 128, 64, 10);
            Add(VideoQualitySetting.Q96kbps128p, "96 Kbps, 128p", 220, 128, 96, 20);
            Add(VideoQualitySetting.Q208Kbps160p, "208 Kbps, 160p", 284, 160, 208, 30);
            Add(VideoQualitySetting.Q320Kbps240p, "320 Kbps, 240p", 320, 240, 320, 30);
            Add(VideoQualitySetting.Q512Kbps320p, "512 Kbps, 320p", 480, 320, 512, 40);
            Add(VideoQualitySetting.Q720Kbps480p, "720 Kbps, 480p", 720, 480, 720, 40);
            Add(VideoQualitySetting.Q1Mbps480p, "1 Mbps, 480p", 720, 480, 1000, 60);
            Add(VideoQualitySetting.Q1500Mbps720p, "1.5 Mbps, 720p", 1280, 720, 1500, 40);
            Add(VideoQualitySetting.Q2Mbps720p, "2 Mbps, 720p", 1280, 720, 2000, 60);
            Add(VideoQualitySetting.Q3Mbps720p, "3 Mbps, 720p", 1280, 720, 3000, 75);
            Add(VideoQualitySetting.Q4Mbps720p, "4 Mbps, 720p", 1280, 720, 4000, 100);
            Add(VideoQualitySetting.Q8Mbps1080p, "8 Mbps, 1080p", 1920, 1080, 8000, 60);
            Add(VideoQualitySetting.Q10Mbps1080p, "10 Mbps, 1080p", 1920, 1080, 10000, 75);
            Add(VideoQualitySetting.Q12Mbps1080p, "12 Mbps, 1080p", 1920, 1080, 12000, 90);
            Add(VideoQualitySetting.Q20Mbps1080p, "20 Mbps, 1080p", 1920, 1080, 20000, 100);
            Add(VideoQualitySetting.Maximum, "Maximum", 1920, 1080, 200000, 100);
        }

        private static void Add(VideoQualitySetting id, string name, int width, int height, int bitrate, int? quality)
        {
            Qualities.Add(id, new VideoQuality
            {
                Id = id,
                Name = name,
                Resolution = new MediaResolution { X = width, Y = height },
                Bitrate = bitrate,
                Quality = quality
            });
        }

        public VideoQualitySetting Id { get; private set; }

        /// <summary>
        /// The display name; the app replaces the Maximum preset's name with its localized text.
        /// </summary>
        public string Name { get; set; }

        public MediaResolution Resolution { get; private set; }

        /// <summary>
        /// Maximum video bitrate in kbps, as sent in maxVideoBitrate.
        /// </summary>
        public int Bitrate { get; private set; }

        /// <summary>
        /// Transcoder quality, as sent in videoQuality; null sends none.
        /// </summary>
        public int? Quality { get; private set; }
    }
}
