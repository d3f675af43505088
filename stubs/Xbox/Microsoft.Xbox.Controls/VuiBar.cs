// Stand-in for the console voice (VUI) bar: it never starts listening.
using System;

namespace Microsoft.Xbox.Controls
{
    public sealed class VuiBar
    {
        private static readonly VuiBar _current = new VuiBar();

        private VuiBar()
        {
        }

        public static VuiBar Current
        {
            get { return _current; }
        }

        /// <summary>
        /// Never raised: there is no voice input.
        /// </summary>
        public event EventHandler<VuiActiveListeningChangedEventArgs> ActiveListeningChanged
        {
            add { }
            remove { }
        }
    }

    public class VuiActiveListeningChangedEventArgs : EventArgs
    {
        public bool IsActiveListening { get; private set; }
    }
}
