namespace Microsoft.WebVTT
{

    /// <summary>
    /// Only two directions exist here; vertical layouts are expressed through WebVTTWritingMode.
    /// </summary>
    public enum PanelContentDirection
    {
        LeftToRight,
        RightToLeft
    }

    /// <summary>
    /// The member order differs from WebVTTAlignment, so converting between the two by integer
    /// value mismatches them.
    /// </summary>
    public enum PanelContentAlignment
    {
        /// <summary>
        /// The text is aligned left.
        /// </summary>
        Left,

        /// <summary>
        /// The text is aligned start.
        /// </summary>
        Start,

        /// <summary>
        /// The text is center.
        /// </summary>
        Middle,

        /// <summary>
        /// The text is aligned end.
        /// </summary>
        End,

        /// <summary>
        /// The text is aligned right.
        /// </summary>
        Right,
    }

    /// <summary>
    /// Same two values as PanelContentDirection, kept as a separate type.
    /// </summary>
    public enum WebVTTParagraphDirection
    {
        LeftToRight,
        RightToLeft
    }
}
