using System;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    /// <summary>
    /// Reads one socket's energy meter and keeps the last values it read.
    /// </summary>
    public interface IMeterReadingManager
    {
        /// <summary>Last energy reading (kWh), null when the last read failed.</summary>
        float? LastMeterValue { get; }
        DateTime LastMeterValueTimestamp { get; }
        /// <summary>Last active power reading (kW), null when the last read failed.</summary>
        float? LastCurrentPowerValue { get; }
        DateTime LastCurrentPowerValueTimestamp { get; }
        /// <summary>Last energy reading (kWh) that was not null.</summary>
        float LastNonNullMeterValue { get; }
        DateTime EnergyActiveTimestamp { get; }

        DateTime? LastSucessfulMeterRead();
        DateTime? LastFailedMeterRead();

        float? ReadMeterValue(TaskPriority priority);
        float? ReadCurrent(TaskPriority priority, bool stopContactorTimer = false, int desiredPhaseSeparation = 0, int noOfReadings = 1);
        float? ReadCurrentPower(TaskPriority priority);
        float? ReadEnergyActive(TaskPriority priority);
        float?[] ReadVoltageThreePhase(TaskPriority priority);
    }
}
