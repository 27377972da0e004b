namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class CurrentChargingData
    {
        public string SocketCode;
        public int UserId;
        public int ChargingId;
        public int UserIdentificationId;
        public bool IsTemporaryUserId = false;
        public bool IsTemporaryChargingId = false;
        public float? StartMeterValue;
        public long? ReservationId;
        public string CultureId;
        public string CardSerial;
    }
}
