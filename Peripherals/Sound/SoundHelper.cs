namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Sound
{
    /// <summary>
    /// Sound output of the station. Nothing in the program plays a sound, so no player or sound
    /// data is ever loaded.
    /// </summary>
    public static class SoundHelper
    {
        /// <summary>
        /// Releases the loaded sounds before the program ends; with none loaded there is nothing to release.
        /// </summary>
        public static void DisposeResources()
        {
        }
    }
}
