/*
 * Charging states with explicit values in separate groups (1–6, 10, 20, 30 and 40–43), so a
 * default 0 matches no member.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public enum ChargingStatusEnum
    {
        NotCharging = 1,
        Charging = 2,
        StoppedCharging = 3,
        HasErrors = 4,
        OutOfOrder = 5,
        WaitingForCarReady = 6,
        ChargingPaused = 10,
        SelfTest = 20,
        RCDAutoreclosure = 30,
        StartingUp = 40,
        CurrentOutOfLimits = 41,
        EndedByStationWaitForCableUnplug = 42,
        Abort = 43,
    };
}
