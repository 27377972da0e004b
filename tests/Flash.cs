using System.IO;
using Zenvibex.ObraNia.ChargingStation.Common.BE;

namespace ChargingStation.Tests
{
    /// <summary>Lays out the device's flash folder in the test's working folder: the shipped settings, with real subfolders.</summary>
    internal static class Flash
    {
        public const string Root = "NANDFlash/Zenvibex/";

        public static void Prepare()
        {
            foreach (string folder in new[] { "LanguageRes", "operations/logs", "NovaInstalacija" })
                Directory.CreateDirectory(Root + folder);
            File.Copy("../../../../flash/" + Root + "ChargingStationSettings.xml", Root + "ChargingStationSettings.xml", true);
            ChStatSettings.ReloadCurrent();
        }
    }
}
