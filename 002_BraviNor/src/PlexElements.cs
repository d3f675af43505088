/*
 * Keeps element name strings as const fields in one place. Const values are copied into each
 * calling assembly when it is compiled, so changing one here needs those callers rebuilt. The
 * names mix PascalCase, lowercase and hyphenated forms and must be kept exactly as written,
 * because default C# string equality is case-sensitive.
 */
namespace BraviNor
{
    public static class PlexElements
    {
        /// <summary>
        /// MediaContainer and ASContainer also appear as PlexItemType members of the same name.
        /// </summary>
        public const string MediaContainer = "MediaContainer";
        public const string ASContainer = "ASContainer";
        public const string Directory = "Directory";
        public const string Video = "Video";
        public const string Location = "Location";
        public const string Media = "Media";
        public const string Part = "Part";
        public const string Stream = "Stream";
        public const string Thumb = "Thumb";
        public const string Track = "Track";
        public const string Photo = "Photo";
        public const string Genre = "Genre";
        public const string Director = "Director";
        public const string Writer = "Writer";
        public const string Producer = "Producer";
        public const string Role = "Role";
        public const string Artist = "Artist"; // For podcasts...
        public const string Album = "Album";
        public const string Playlist = "Playlist";
        public const string Setting = "Setting";
        public const string Podcast = "Podcast";
        public const string Server = "Server";
        public const string Provider = "Provider";
        public const string Response = "Response";
        public const string TranscodeSession = "TranscodeSession";
        public const string TranscodeJob = "TranscodeJob";
        public const string Timeline = "Timeline";
        public const string Player = "Player";
        public const string Connection = "Connection";
        public const string Hub = "Hub";
        public const string Extras = "Extras";
        public const string Related = "Related";
        public const string Command = "Command";
        /// <summary>
        /// UserElement and User differ only in case, "User" against "user", so a case-insensitive
        /// comparison cannot tell them apart.
        /// </summary>
        public const string UserElement = "User";
        public const string User = "user";
        /// <summary>
        /// Hyphenated names such as this one, "joined-at" and "playlist-item" cannot be produced
        /// from their member names by changing case alone.
        /// </summary>
        public const string AuthenticationToken = "authentication-token";
        public const string Username = "username";
        public const string Email = "email";
        public const string Errors = "errors";
        public const string Error = "error";
        public const string JoinedAt = "joined-at";
        public const string Subscription = "subscription";
        public const string Feature = "feature";
        public const string PlaylistItem = "playlist-item";
        /// <summary>
        /// Id and Name hold lowercase names; ValralioAttr.Id has the same text.
        /// </summary>
        public const string Id = "id";
        public const string Name = "name";
        public const string SyncList = "SyncList";
        public const string Device = "Device";
        public const string SyncItems = "SyncItems";
        public const string SyncItem = "SyncItem";
        public const string Status = "Status";
        public const string MediaSettings = "MediaSettings"; // Not really used
        public const string Policy = "Policy";
    }
}
