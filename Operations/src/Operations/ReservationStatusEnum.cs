namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    /// <summary>
    /// Reservation state of a socket, sent to the central system as a short (ReservStatId). The
    /// values start at 1, as the other status ids sent with it do.
    /// </summary>
    public enum ReservationStatusEnum : short
    {
        NotReserved = 1,
        ReservedAndNotUsedByUser = 2,
        ReservedAndUsedByUser = 3
    }
}
