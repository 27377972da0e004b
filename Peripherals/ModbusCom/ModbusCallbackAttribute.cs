using System;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// Marks a ModbusListener callback. With ReadFirstValue the callback also gets the first value the listener
    /// reads, not only later changes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ModbusCallbackAttribute : Attribute
    {
        public bool ReadFirstValue { get; set; }
    }
}
