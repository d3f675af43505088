namespace Microsoft.WebVTT
{
    /// <summary>
    /// Represents WebVTT cue text.
    /// </summary>
    public interface IWebVTTContent : IWebVTTInternalNode, IWebVTTNode
    {
        /// <summary>
        /// Retrieves the paragraph direction of the current cue.
        /// </summary>
        WebVTTParagraphDirection ParagraphDirection
        {
            // Applies to the whole cue, not to individual spans inside it.
            get;
        }
    }
}
