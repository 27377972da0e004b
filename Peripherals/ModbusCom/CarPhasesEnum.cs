namespace Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// Phases a car draws on, as the socket controller reports them. No (0) while no car is ready.
    /// </summary>
    public enum CarPhasesEnum
    {
        No = 0,
        SinglePhase = 1,
        ThreePhase = 3
    }
}
