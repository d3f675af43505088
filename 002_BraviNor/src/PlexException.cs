/*
 * Exception type for Plex errors, with constructors for a plain message, a wrapped cause, or a
 * formatted message.
 */
using System;

namespace BraviNor
{
    public class PlexException : Exception
    {
        public PlexException(string message)
            : base(message)
        {
        }

        public PlexException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The message is built with string.Format, so any literal braces in format must be
        /// doubled.
        /// </summary>
        public PlexException(string format, params object[] parms)
            : base(string.Format(format, parms))
        {
        }
    }
}
