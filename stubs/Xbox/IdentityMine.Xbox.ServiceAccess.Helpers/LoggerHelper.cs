// Stand-in for the console framework's LoggerHelper (IdentityMine.Xbox.ServiceAccess.Helpers).
using System;

namespace IdentityMine.Xbox.ServiceAccess.Helpers
{
    /// <summary>
    /// App-wide logging: the static methods forward each message to the current logger, which
    /// subclasses replace by setting Current.
    /// </summary>
    public class LoggerHelper
    {
        private static LoggerHelper _current;

        /// <summary>
        /// The logger the messages go to; whoever sets it starts it (OnStart).
        /// </summary>
        public static LoggerHelper Current
        {
            get { return _current; }
            set { _current = value; }
        }

        public static void Info(string message)
        {
            System.Diagnostics.Debug.WriteLine("INFO " + message);
            var current = _current;
            if (current != null)
            {
                current.OnInfo(message);
            }
        }

        public static void Error(string message)
        {
            System.Diagnostics.Debug.WriteLine("ERROR " + message);
            var current = _current;
            if (current != null)
            {
                current.OnError(message);
            }
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnVerbose(string message)
        {
        }

        public virtual void OnDebug(string message)
        {
        }

        public virtual void OnInfo(string message)
        {
        }

        public virtual void OnWarning(string message)
        {
        }

        public virtual void OnError(string message)
        {
        }
    }
}
