/*
 * Two socket enums: the manufacturer, with Unknown as the 0 default, and the socket type, numbered
 * from 1 so that 0 matches none.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public enum SocketManufacturerEnum
    {
        Unknown = 0,
        Schuko_Any = 1,
        Mennekes = 2,
        Bals = 3,
        Yazaki = 4,
    };

    public enum SocketType
    {
        Schuko = 1,
        IEC62196_Type2_Mode3 = 2,
        SAE_J1772 = 3,
    };
}
