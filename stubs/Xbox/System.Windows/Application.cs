// Stand-in for the Silverlight Application: the running app, its root visual and Shutdown.
using System;
using System.Windows.Controls;

namespace System.Windows
{
    /// <summary>
    /// The running application. Its root visual is a 1280 x 720 user control, as on the console.
    /// Shutdown raises Exit, which the host waits on.
    /// </summary>
    public class Application
    {
        private static readonly Application _current = new Application();

        private Application()
        {
            RootVisual = new UserControl { RenderSize = new Size(1280, 720) };
        }

        public static Application Current
        {
            get { return _current; }
        }

        public UIElement RootVisual { get; set; }

        /// <summary>
        /// Raised by Shutdown on the calling thread.
        /// </summary>
        public event EventHandler Exit;

        public void Shutdown()
        {
            EventHandler handler = Exit;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
