/*
 * Holds attribute value strings as const fields, so each spelling is defined once. As with any
 * const, callers compiled against them keep a copy of the value.
 */
namespace BraviNor
{
    public static class PlexValues
    {
        public const string Plugin = "plugin";
        public const string Plugins = "plugins";
        public const string Channel = "channel";
        public const string Secondary = "secondary";
        /// <summary>
        /// InfoList, List, Details and Images are capitalized, while the other values are
        /// lowercase. Keep the case as written, since default string equality is case-sensitive.
        /// </summary>
        public const string InfoList = "InfoList";
        public const string List = "List";
        public const string Details = "Details";
        public const string Movie = "movie";
        public const string Episode = "episode";
        public const string Clip = "clip";
        public const string Show = "show";
        public const string Season = "season";
        public const string Artist = "artist";
        public const string Album = "album";
        public const string Albums = "albums";
        public const string Track = "track";
        public const string Images = "Images";
        public const string Photo = "photo";
        public const string PhotoAlbum = "photoalbum";
        public const string Genre = "genre";
        public const string Year = "year";
        public const string Podcast = "podcast";
        public const string Person = "person";
        public const string Http = "http";
        public const string Hls = "hls"; // Plex Pass
        /// <summary>
        /// The frame-rate values mix numeric forms, "24p" and "60p", with names, "NTSC" and "PAL".
        /// </summary>
        public const string VideoFramerate24p = "24p";
        public const string VideoFramerate60p = "60p";
        public const string VideoFramerateNTSC = "NTSC";
        public const string VideoFrameratePAL = "PAL";
        public const string Filter = "filter";
        public const string Asc = "asc";
        public const string Desc = "desc";
        /// <summary>
        /// Selected is the text "1", not a number; ValralioAttr.Selected is the attribute name
        /// "selected".
        /// </summary>
        public const string Selected = "1";
        public const string Webkit = "webkit";
        public const string Copy = "copy";
        public const string Transcode = "transcode";
        public const string Download = "download";
        public const string Burn = "burn";
        public const string Vbr = "vbr";
        public const string Cbr = "cbr";
        public const string Plex = "plex";
        /// <summary>
        /// Both content types share the "plex/" prefix and differ only in the part after it.
        /// </summary>
        public const string PlexMediaPlayer_ContentType = "plex/media-player";
        public const string PlexMediaServer_ContentType = "plex/media-server";
        public const string Player = "player";
    }
}
