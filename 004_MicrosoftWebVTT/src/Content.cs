using System;
using System.Collections.Generic;

namespace Microsoft.WebVTT
{
    /// <summary>
    /// Language nodes are also span nodes, so they carry classes and child nodes; Language is the
    /// tag applied to everything beneath them.
    /// </summary>
    public interface IWebVTTLanguageNode : IWebVTTSpanNode, IWebVTTInternalNode, IWebVTTNode
    {
        string Language { get; }
    }

    /// <summary>
    /// Span nodes hold child nodes and a class list; voice, language and timestamp nodes all build
    /// on this.
    /// </summary>
    public interface IWebVTTSpanNode : IWebVTTInternalNode, IWebVTTNode
    {
        IList<string> Classes { get; }
    }

    /// <summary>
    /// Represents a WebVTT voice node.
    /// </summary>
    public interface IWebVTTVoiceNode : IWebVTTSpanNode, IWebVTTInternalNode, IWebVTTNode
    {
        /// <summary>
        /// Retreives the name of the voice.
        /// </summary>
        string Name { get; }
    }

    /// <summary>
    /// A timestamp node is a span, so content after the marked time nests under it as children.
    /// </summary>
    public interface IWebVTTTimestampNode : IWebVTTSpanNode, IWebVTTInternalNode, IWebVTTNode
    {
        /// <summary>
        /// Retrieves the timestamp of the node.
        /// </summary>
        TimeSpan Timestamp { get; }
    }

    /// <summary>
    /// Represents a WebVTT leaf node.
    /// </summary>
    public interface IWebVTTTextNode : IWebVTTLeafNode, IWebVTTNode
    {
        /// <summary>
        /// Retrieves the text of the leaf node.
        /// </summary>
        string Text
        {
            // Text nodes are leaves and hold no child nodes.
            get;
        }
    }
}
