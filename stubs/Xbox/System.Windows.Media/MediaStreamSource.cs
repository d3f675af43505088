// Stand-in for the Silverlight MediaStreamSource base: a source a MediaElement opens and clocks.
using System;

namespace System.Windows.Media
{
    public abstract class MediaStreamSource
    {
        /// <summary>
        /// Opens the source (called on a worker thread) and returns its duration, or null when it is
        /// not known. Throws when the source cannot be opened.
        /// </summary>
        internal abstract TimeSpan? Open();
    }
}
