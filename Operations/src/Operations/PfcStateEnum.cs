namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    /// <summary>
    /// PFC states all over program
    /// </summary>
	public enum PfcStateEnum
	{
        /// <summary>
        /// PFC deactivated state
        /// </summary>
        NoPfc,

        /// <summary>
        /// Authentication state
        /// </summary>
        AuthFirst,

        /// <summary>
        /// Authentication state
        /// </summary>
        AuthComplete_CableRequested,

        /// <summary>
        /// Authentication state
        /// </summary>
        AuthComplete_CableIn,

        /// <summary>
        /// Cable in state
        /// </summary>
		CableFirst,

        /// <summary>
        /// Physical Link Level communication state
        /// </summary>
        LLCAuthenticationRequested,

        /// <summary>
        /// Physical Link Level communication
        /// </summary>
        CableRequested,

        /// <summary>
        /// State indicating HLC communication
        /// </summary>
        StartedHLC
	}
}
