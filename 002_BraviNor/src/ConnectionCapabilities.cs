/*
 * Bit flags that combine with OR; Unknown uses only the top bit.
 */
using System;


namespace BraviNor
{
    [Flags]
    public enum ConnectionCapabilities : uint
    {
        None = 0,
        AudioTranscoder = 1,
        VideoTranscoder = 2,
        AllowMediaDeletion = 4,
        Multiuser = 8,
        Secondary = 16,

        Unknown = 0x80000000 // 1<<31
    }
}
