namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// This is file for instalation of the software.
    /// </summary>
    public class InstFile
    {
        /// <summary>
        /// File name including folder
        /// </summary>
        public string FullName;
    }
}
