namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// Reasons of a system restart, as codes in StationState.RebootReasonCode. The program itself names none.
    /// </summary>
    public enum SystemRestartReason : ushort
    {
    }
}
