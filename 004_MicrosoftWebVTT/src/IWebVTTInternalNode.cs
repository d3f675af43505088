using System.Collections.Generic;

namespace Microsoft.WebVTT
{
    /// <summary>
    /// Represents WebVTT internal node.
    /// </summary>
    public interface IWebVTTInternalNode : IWebVTTNode
    {
        /// <summary>
        /// Retrieves all the nodes.
        /// </summary>        
        IList<IWebVTTNode> Nodes
        {
            // Child nodes in display order; leaves are text nodes.
            get;
        }
    }
}
