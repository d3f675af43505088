namespace DalriDor.Tiles
{
    /// <summary>
    /// Image attribute names a tile reads its picture from, and the tag that marks movie extras.
    /// MoviesExtras must equal the literal the tiles compare their Tag with.
    /// </summary>
    public static class PlexItemTileConstants
    {
        public const string Art = "art";
        public const string Thumb = "thumb";
        public const string MoviesExtras = "MoviesExtras";
    }
}
