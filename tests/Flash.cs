using System.IO;
using Zenvibex.ObraNia.ChargingStation.Common.BE;

namespace ChargingStation.Tests
{
    /// <summary>Lays out the device's flash folder in the test's working folder, with real subfolders.</summary>
    internal static class Flash
    {
        public const string Root = "NANDFlash/Zenvibex/";

        public static void Prepare()
        {
            foreach (string folder in new[] { "LanguageRes", "operations/logs", "NovaInstalacija" })
                Directory.CreateDirectory(Root + folder);
            if (!File.Exists(Root + "ChargingStationSettings.xml"))
            {
                ChStatSettings settings = new ChStatSettings { StationCode = "TEST1", DefaultCulture = "en-GB" };
                settings.ChargingSpots = new[] { new ChStatSettings.ChSpotSettings { SocketCode = "A1", OwnUsagePhase = 1 }, new ChStatSettings.ChSpotSettings { SocketCode = "A2", OwnUsagePhase = 1 } };
                settings.WriteToFile(Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger.GetLogger());
            }
            ChStatSettings.ReloadCurrent();
        }
    }
}
