/*
 * Content kinds with implicit values, from HTML = 0 to XML = 5 in declaration order.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public enum ContentType { HTML, PNG, JPG, BMP, TXT, XML };
}
