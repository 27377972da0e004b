/*
 * Bit flags for contactor outputs that combine with bitwise OR, e.g. ContactorOn |
 * LockCableInSocket gives 5, and None (0) means no output.
 */
using System;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    [Flags]
    public enum ContactorOutputFlags
    {
        None = 0,
        ContactorOn = 1,
        SignalCarToGetReady = 2,
        LockCableInSocket = 4,
        UnlockCableInSocket = 8,
    };
}
