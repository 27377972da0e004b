// Stand-in for MeterCommon.Licencing.LicenceManager of the outside, licensed meter library MeterCommon
// (the DLMS meter reader). The real library checks a purchased licence file; this stand-in has no licence
// to grant and refuses every file, so whatever needs the library stays unlicensed.
using System;
using System.IO;
using System.Security;

namespace MeterCommon.Licencing
{
    public class LicenceManager
    {
        private static readonly LicenceManager _instance = new LicenceManager();

        private LicenceManager()
        {
        }

        public static LicenceManager f()
        {
            return _instance;
        }

        /// <summary>
        /// Loads a licence file. Throws FileNotFoundException when the file is missing and
        /// SecurityException for every file there is: no licence is ever accepted.
        /// </summary>
        public void LoadLicenceFromFile(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Licence file not found", filePath);

            throw new SecurityException("Licence refused: " + filePath + " is not a valid MeterCommon licence");
        }
    }
}
