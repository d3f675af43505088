namespace Microsoft.WebVTT
{
    /// <summary>
    /// Represents a node of WebVTT cue text: the common base of internal nodes, which hold child
    /// nodes, and leaf nodes, which hold none.
    /// </summary>
    public interface IWebVTTNode
    {
    }
}
