/*
 * Debug-only assertion helper. A failing check breaks into an attached debugger; otherwise it
 * throws InvariantException, with the message when one is given.
 */
using System;
using System.Diagnostics;

namespace BraviNor
{
    public class Invariant
    {
        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this method are removed from non-DEBUG builds,
        /// and so is the evaluation of their arguments.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Assert(bool condition, string message = null)
        {
            if (!condition)
            {
                // Hack for testing
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                else
                {
                    if (!String.IsNullOrEmpty(message))
                    {
                        throw new InvariantException(message);
                    }
                    else
                    {
                        throw new InvariantException();
                    }
                }
            }
        }
    }

    public class InvariantException : Exception
    {
        public InvariantException()
            : base()
        {

        }

        public InvariantException(string message)
            : base(message)
        {

        }
    }
}
