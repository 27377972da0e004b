namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// Holds where an install is fetched from; both members start null until set, and the setters
    /// store any value unchecked.
    /// </summary>
    public class QueueSwInstallRequest
    {
        private string url;
        
        /// <summary>
        /// Set URL address of install list place.
        /// </summary>
        public string Url
        {
            get { return url; }
            set { url = value; }
        }

        private string zipFileName;

        /// <summary>
        /// Set with file that will download. If file not exist the SW will download install list.
        /// </summary>
        public string ZipFileName
        {
            get { return zipFileName; }
            set { zipFileName = value; }
        }
    }
}
