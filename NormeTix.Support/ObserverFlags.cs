/*
 * Observer options; Default sets no bits, SignalNow sets bit 0.
 */
using System;

namespace NormeTix.Support
{
    [Flags]
    public enum ObserverFlags
    {
        Default = 0,
        SignalNow = 0x00000001
    }
}
