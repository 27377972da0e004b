namespace Zenvibex.ObraNia.ChargingStation.IEC15118.BE
{
    /// <summary>
    /// A charging socket of the station that a vehicle's high-level communication session can belong to.
    /// </summary>
    public class SocketInfo
    {
        public bool IsThreePhase { get; set; }

        public string SocketCode { get; set; }
    }
}
