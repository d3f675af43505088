/*
 * Reports the time elapsed since its stopwatch started during type initialization, for relative
 * timing.
 */
using System;
using System.Diagnostics;

namespace BraviNor
{
    public static class RelativeClock
    {
        static Stopwatch stopwatch = Stopwatch.StartNew();
        public static TimeSpan ElapsedTime
        {
            get
            {
                return stopwatch.Elapsed;
            }
        }
    }
}
