namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    /// <summary>
    /// Priority of a read on the meter line; MeterTaskQueue serves the highest value first.
    /// </summary>
    public enum TaskPriority
    {
        LowPriority = 0,
        Normal = 1,
        ForStatus = 2,
        OCPP = 3,
        HighPriority = 4
    }
}
