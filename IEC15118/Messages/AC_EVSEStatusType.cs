namespace Zenvibex.ObraNia.ChargingStation.IEC15118.Messages
{
    /// <summary>
    /// ISO 15118-2 EVSENotificationType: what the EVSE asks the vehicle to do.
    /// </summary>
    public enum EVSENotificationType
    {
        None,
        StopCharging
    }

    /// <summary>
    /// ISO 15118-2 AC_EVSEStatusType, sent to the vehicle in PowerDeliveryRes and ChargingStatusRes.
    /// PowerSwitchClosed is not sent: it tells the session whether power delivery was applied.
    /// </summary>
    public class AC_EVSEStatusType
    {
        public bool PowerSwitchClosed { get; set; }

        public bool RCD { get; set; }

        public ushort NotificationMaxDelay { get; set; }

        public EVSENotificationType EVSENotification { get; set; }
    }
}
