/*
 * Byte-sized bit flags that combine with |; All sets all eight bits.
 */
using System;

namespace GamingCenter.SDK
{
    [Flags]
    public enum StreamRole : byte
    {
        Unknown = 0x0,
        Console = 0x1,
        Service = 0x2,
        UserSession = 0x4,
        ConsoleBackground = 0x8,
        All = 0xFF,
    }
}
