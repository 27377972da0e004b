using System.Collections.Generic;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// This is folder for instalation of the software.
    /// </summary>
    public class InstFolder : InstFile
    {
        /// <summary>
        /// List of files in this folder
        /// </summary>
        public List<InstFile> Files = new List<InstFile>();

        /// <summary>
        /// List of subfolder about this folder.
        /// </summary>
        public List<InstFolder> Folders = new List<InstFolder>();
    }
}
