namespace Microsoft.WebVTT
{
    /// <summary>
    /// Represents a WebVTT leaf node: a node without child nodes.
    /// </summary>
    public interface IWebVTTLeafNode : IWebVTTNode
    {
    }
}
