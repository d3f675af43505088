/*
 * Default timeouts: 20 seconds for clients and for relay tests, 5 seconds for direct connection
 * tests. The fields are writable.
 */
using System;

namespace BraviNor
{
    internal class Timeouts
    {
        public static TimeSpan ClientDefault = TimeSpan.FromSeconds(20);
        public static TimeSpan TestConnection = TimeSpan.FromSeconds(5);
        public static TimeSpan TestRelayConnection = TimeSpan.FromSeconds(20);
    }
}
