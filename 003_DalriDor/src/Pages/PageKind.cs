/*
 * Names the page kinds without explicit values, so each member's number is its position, from 0
 * (ArtistHub_Extras) to 41 (HomeUsers). Underscored names pair a parent with a section, such as
 * MovieHub_TopRated. Inserting a member shifts the numbers of every later member.
 */
namespace DalriDor.Pages
{
    public enum PageKind
    {
        ArtistHub_Extras,
        ContinueWatching,
        Libraries,
        OnDeck,
        Queue,
        Playlist,
        Playlists,
        Search,
        Friends,
        RecentlyAddedTVShows,
        RecentlyAddedMovies,
        RecentlyAddedHomeVideos,
        Movies,
        MovieExtras,
        MovieHub_RecentlyReleased,
        MovieHub_TopGenre,
        MovieHub_TopActor,
        MovieHub_TopRated,
        TVShows,
        TVShowsHub_RecentlyAired,
        TVShowsHub_StartWatching,
        TVShowsHub_Rediscover,
        TVShow,
        TVShow_Related,
        TVEpisodes,
        Recommends,
        BrowseFilterOptions,
        HomeMovies,
        HomeMovies_RecentlyAdded,
        GenericLongList,
        UserPlayLists,
        Albums,
        Artists,
        Tracks,
        Channels,
        SubChannels,
        PhotoSection,
        ArtistAlbums,
        NowPlayingTracks,
        LibraryPhotoSection,
        PhotoChannelSection,
        HomeUsers
    }
}
