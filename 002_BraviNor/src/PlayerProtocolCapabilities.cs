/*
 * Bit flags that combine with OR; None is zero.
 */
using System;


namespace BraviNor
{
    [Flags]
    public enum PlayerProtocolCapabilities : uint
    {
        None = 0x0,
        Application = 1,
        Navigation = 2,
        Timeline = 4,
        Playback = 8,
        Mirror = 16
    }
}
