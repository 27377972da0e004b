/*
 * Availability states of a charging spot, numbered 0 to 9, with Available (0) as the value of an
 * unset field.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public enum ChSpotAvailabilityEnum
    {
        Available = 0,
        ReservedAvailable = 1,
        ReservedBlocked = 2,
        WaitingForCarReady = 3,
        Charging = 4,
        ChargingPaused = 5,
        StoppedCharging = 6,
        NotWorking = 7,
        SelfTest = 8,      // preverjanje 
        RCDAutoreclosure = 9,   // gašenje in ponovno vklapljanje
    };
}
