namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    /// <summary>
    /// Status values for the Charging station Locking cable mechanical part.
    /// </summary>
    public enum CableLocking
    {
        /// <summary>
        /// Indicates that the cable has to be locked.
        /// </summary>
        Lock,

        /// <summary>
        /// Indicates that the cable has to be unlocked.
        /// </summary>
        Unlock
    }

    /// <summary>
    /// EV cable state
    /// </summary>
    public enum CableStatus
    {
        /// <summary>
        /// Undefined value
        /// </summary>
        NoActivity,
        /// <summary>
        /// NoActivity comes first, so it is the default (0) that an unassigned CableStatus holds.
        /// </summary>
        CableIn
    }

    /// <summary>
    /// HLC communication state
    /// </summary>
    public enum HlcStateEnum
    {
        /// <summary>
        /// As the first member, this is the default (0) of an unassigned HlcStateEnum.
        /// </summary>
        WaitingForFirstRequest,
		TimeoutBeforeStart,
		TimeoutDuringCommunication,
		Processing,
		SwitchedToLlc,
		
    }
}
