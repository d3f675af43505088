// Stand-in for the console application shell: its root frame and the media-remote commands.
using System;
using System.Windows;
using System.Windows.Input;

namespace Microsoft.Xbox
{
    /// <summary>
    /// The console application; only its root frame is used.
    /// </summary>
    public sealed class XboxApplication
    {
        private static readonly XboxApplication _current = new XboxApplication();

        private XboxApplication()
        {
            RootFrame = new XboxRootFrame();
        }

        public static XboxApplication Current
        {
            get { return _current; }
        }

        public XboxRootFrame RootFrame { get; private set; }
    }

    /// <summary>
    /// The frame the app's pages are shown in. The shell raises MediaCommand when a media-remote
    /// key is pressed.
    /// </summary>
    public sealed class XboxRootFrame
    {
        internal XboxRootFrame()
        {
        }

        public event MediaCommandEventHandler MediaCommand;

        /// <summary>
        /// Never raised: there is no game pad.
        /// </summary>
        public event EventHandler<GamePadTriggerMovedEventArgs> GamePadTriggerMoved
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Raises MediaCommand on the UI dispatcher, as the shell does for a media-remote key.
        /// </summary>
        public void RaiseMediaCommand(MediaCommand command)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                MediaCommandEventHandler handler = MediaCommand;
                if (handler != null)
                {
                    handler(this, new MediaCommandEventArgs(command));
                }
            });
        }
    }

    public enum MediaCommand
    {
        Play,
        Pause,
        PlayPause,
        Stop,
        FastForward,
        Rewind
    }

    public delegate void MediaCommandEventHandler(object sender, MediaCommandEventArgs e);

    public class MediaCommandEventArgs : EventArgs
    {
        public MediaCommandEventArgs(MediaCommand mediaCommand)
        {
            MediaCommand = mediaCommand;
        }

        public MediaCommand MediaCommand { get; private set; }
    }
}
