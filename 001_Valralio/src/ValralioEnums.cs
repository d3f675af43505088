/*
 * Enumerations for playback and app settings: video quality presets, network location, repeat
 * mode, rating reminders, watched filters, network behavior, event log level and flags that force
 * a media decision.
 */
using System;

namespace Valralio
{
    public enum VideoQualitySetting
    {
        Q64kbps128p = 0,
        Q96kbps128p = 1,
        Q208Kbps160p = 2,
        Q320Kbps240p = 3,
        /// <summary>
        /// Values 4 and 5 are not defined, so numbering jumps from 3 to 6.
        /// </summary>
        Q2Mbps720p = 6,
        Q3Mbps720p = 7,
        Q4Mbps720p = 8,
        Q8Mbps1080p = 9,
        Q10Mbps1080p = 10,
        Q12Mbps1080p = 11,
        Q20Mbps1080p = 12,
        Q200Mbps1080p = 13,

        /// <summary>
        /// The highest preset, shown under the name "Maximum".
        /// </summary>
        Maximum = Q200Mbps1080p,

        /// <summary>
        /// These presets are numbered after Maximum, so numeric order does not match the order of
        /// presets by name.
        /// </summary>
        Q512Kbps320p = 14,
        Q720Kbps480p = 15,
        Q1Mbps480p = 16,
        Q1500Mbps720p = 17
    };

    public enum MediaNetworkLocation
    {
        Cellular,
        Local,
        Remote,
        Online
    }

    public enum RepeatType
    {
        /// <summary>
        /// Next is the only negative value, below None.
        /// </summary>
        Next = -1,
        None = 0,
        One = 1,
        All = 2
    }

    public enum RateReminder
    {
        Later,
        Never,
        Rated
    }

    public enum ItemWatchedStatusFilter
    {
        Unwatched,
        All,
        Watched
    }

    public enum NetworkBehavior
    {
        Normal = 0,
        Conservative = 1
    }

    public enum ValralioEventLevel
    {
        Off,
        Error,
        Warning,
        Info,
        Debug,
        Verbose
    };

    /// <summary>
    /// Values combine bitwise, e.g. DirectPlay | NoDirectStream is 9.
    /// </summary>
    [Flags]
    public enum ForceMediaDecision
    {
        None = 0,
        DirectPlay = 1,
        DirectStream = 1 << 1,
        NoDirectPlay = 1 << 2,
        NoDirectStream = 1 << 3
    }
}
