namespace DalriDor.Tiles
{
    /// <summary>
    /// The tile image kind.  Dictates what x:View template is used.
    /// </summary>
    public enum PlexItemTileImageKind
    {
        /// <summary>
        /// Wide and short
        /// </summary>
        Hero,
        /// <summary>
        /// Wide and tall
        /// </summary>
        HeroSquare,
        /// <summary>
        /// Wide and medium
        /// </summary>
        MediumRectangle,
        /// <summary>
        /// Square
        /// </summary>
        Square,
        /// <summary>
        /// Tall narrow that has 3:4 aspect
        /// </summary>
        HeroPortrait,
        /// <summary>
        /// Tall and narrow without logos
        /// </summary>
        Portrait,
        /// <summary>
        /// Tall and narrow with logos
        /// </summary>
        DetailedPortrait
    }
}
