/*
 * Holds the state of an FTP upload in public fields: which file of how many, its name and size,
 * the bytes sent so far, and the server's last response.
 */
using System;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Operations.FTP
{
    /// <summary>
    /// Progress information of an FTP upload.
    /// </summary>
    public class FtpProgress
    {
        public int CurrentFileNr;
        public int LastFileNr;

        public string FileName;
        public long FileBytes;
        public long SendFileBytes;

        public string FtpResponse;
    }
}
