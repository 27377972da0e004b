/*
 * Operation states of a charging spot, marked serializable. The values run from 1 to 9, so a
 * default 0 matches no member.
 */
using System;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    [Serializable]
    public enum ChSpotOperationStatusEnum
    {
        Available = 1,
        InPreparationForCharging = 2,
        Charging = 3,
        WaitingForCarReady = 4,
        StoppedCharging = 5,
        HasErrors = 6,
        ReservedBlocked = 7,
        OutOfOrder = 8,
        ChargingPaused = 9
    };
}
