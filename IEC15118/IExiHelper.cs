namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    using System.Text;

    /// <summary>
    /// Turns the payload of a V2GTP frame into the V2G message's XML and back.
    /// </summary>
    public interface IExiHelper
    {
        string Decode(byte[] payload);

        byte[] Encode(string xml);
    }

    /// <summary>
    /// No EXI: the payload is the message's XML as it is (UTF-8).
    /// </summary>
    public class NullExiHelper : IExiHelper
    {
        public string Decode(byte[] payload)
        {
            return Encoding.UTF8.GetString(payload);
        }

        public byte[] Encode(string xml)
        {
            return Encoding.UTF8.GetBytes(xml);
        }
    }
}
