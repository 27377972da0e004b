using System;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// Value 5 is unused; the values are explicit, so stored codes stay stable.
    /// </summary>
    [Serializable]
    public enum MeterCommunicationType
    {
        DLMS = 1,
        ModbusOptical = 2,
        ModbusDrs202m = 3,
        ModbusDrt301cII = 4,
        /// <summary>
        /// Oznacuje merilno celico Algodue ki uporablja RS485
        /// </summary>
        ModbusAlgodue = 6
    };
}
