namespace Microsoft.WebVTT
{
    /// <summary>
    /// Each value fixes both the character direction and the line stacking direction.
    /// </summary>
    public enum WebVTTWritingMode
    {
        /// <summary>
        /// Characters are written left to right.
        /// Lines are added top to bottom.
        /// </summary>
        Horizontal,

        /// <summary>
        /// Characters are written top to bottom.
        /// Lines are added right to left.
        /// </summary>
        VerticalGrowingLeft,

        /// <summary>
        /// Characters are written top to bottom.
        /// Lines are added left to right.
        /// </summary>
        VerticalGrowingRight
    }

    /// <summary>
    /// Start and End follow the text direction, while Left and Right are fixed sides of the box
    /// whatever the direction.
    /// </summary>
    public enum WebVTTAlignment
    {
        /// <summary>
        /// The text is aligned at its start.
        /// </summary>
        Start,

        /// <summary>
        /// The text is centered.
        /// </summary>
        Middle,

        /// <summary>
        /// The text is aligned at its end.
        /// </summary>
        End,

        /// <summary>
        /// The text is aligned at its left.
        /// </summary>
        Left,

        /// <summary>
        /// The text is aligned at its right.
        /// </summary>
        Right
    }
}
