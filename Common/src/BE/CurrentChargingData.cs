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
        // Written when a charging starts and removed when it stops, so an entry still stored at start-up was left by an unexpected stop.
        public bool UnexpectedStop = true;
    }
}
