/*
 * Meter communication types, serializable. None is 0 and therefore the default, although it is
 * declared after other members. The values skip 5, so casting 5 yields no named member.
 */
using System;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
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
        ModbusAlgodue = 6,
        None = 0,
        GW3 = 7,
        Milevex = 8,
        IntegratedSoftwareProtocol = 9,
        RS232_CNS = 10,
        RS485_26_28_GT = 11,
        RS485_B4_65_GT = 12,
        Wago6843 = 13
    };
}
