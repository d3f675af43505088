namespace BraviNor
{
    /// <summary>
    /// Types of items, usually found <see cref="ValralioObject"/>.
    /// </summary>
    public enum PlexItemType
    {
        /// <summary>
        /// None of the below...
        /// </summary>
        None,

        /// <summary>
        /// Unsupported media type.
        /// </summary>
        Unknown,

        /// <summary>
        /// A movie.
        /// </summary>
        MovieItem,
        /// <summary>
        /// A TV episode.
        /// </summary>
        EpisodeItem,
        /// <summary>
        /// A video clip.
        /// </summary>
        ClipItem,
        /// <summary>
        /// A generic <see cref="ClipItem"/>?
        /// </summary>
        GenericVideoItem,

        /// <summary>
        /// An audio file.
        /// </summary>
        TrackItem,

        /// <summary>
        /// A photo.
        /// </summary>
        PhotoItem,

        /// <summary>
        /// An actor/director/producer
        /// </summary>
        SettingItem,

        /// <summary>
        /// A <see cref="ValralioServer"/> instance.
        /// </summary>
        ServerItem,

        /// <summary>
        /// A <see cref="PlexUser"/> instance.
        /// </summary>
        UserItem,

        /// <summary>
        /// These members have no doc comments. Their values come from their position in the list,
        /// so inserting a member shifts every later value.
        /// </summary>
        SearchProvider,
        Person,

        /// <summary>
        ///  A single session for managing transcode artifacts
        /// </summary>
        TranscodeSession,

        /// <summary>
        /// A single transcode job amanged by a session
        /// </summary>
        TranscodeJob,

        /// <summary>
        /// Error from the Media Server
        /// </summary>
        ErrorResponse,

        /// <summary>
        /// A generic directory.
        /// </summary>
        Directory,

        /// <summary>
        /// A Plugin Directory
        /// </summary>
        Channel,

        /// <summary>
        /// A genre.
        /// </summary>
        GenreDirectory,

        /// <summary>
        /// A TV show.
        /// </summary>
        ShowDirectory,
        /// <summary>
        /// A TV season.
        /// </summary>
        SeasonDirectory,
        /// <summary>
        /// A TV episode.
        /// </summary>
        EpisodeDirectory,
        /// <summary>
        /// A movie.
        /// </summary>
        MovieDirectory,

        /// <summary>
        /// An artist.
        /// </summary>
        ArtistDirectory,
        /// <summary>
        /// An audio album.
        /// </summary>
        AlbumDirectory,

        /// <summary>
        /// A podcast.
        /// </summary>
        PodcastDirectory,

        PhotoDirectory,

        /// <summary>
        /// A collection of playlists.
        /// </summary>
        PlayListDirectory,

        /// <summary>
        /// A collection of settings.
        /// </summary>
        SettingsDirectory,
        FilterDirectory,
        SearchDirectory,

        /// <summary>
        /// These values stand for container element types.
        /// </summary>
        MediaContainer,
        ASContainer,

        /// <summary>
        /// A section with movies inside
        /// </summary>
        MovieSection,

        /// <summary>
        /// A section with TV episodes inside.
        /// </summary>
        ShowSection,

        /// <summary>
        /// A section with Audio files inside.
        /// </summary>
        MusicSection,

        /// <summary>
        /// A section with photo files inside.
        /// </summary>
        PhotoSection,

        /// <summary>
        /// No doc comment is given for these members.
        /// </summary>
        Hub,
        Related,
        Server,

        /// <summary>
        /// A player node on the network.
        /// </summary>
        Player,

        /// <summary>
        /// A player device on the MyPlex account.
        /// </summary>
        Device,

        /// <summary>
        /// Kinds the app's tiles test for; GetItemType never gives them.
        /// </summary>
        Collection,
        RecognizerReference,
        SmartPlaylist,
        Video,

        Command
    }
}
