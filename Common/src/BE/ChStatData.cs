/*
 * Groups station settings with two version strings. The empty constructor sets nothing, so both
 * strings stay null until assigned.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class ChStatData
    {
        public ChStatData()
        {
        }

        public ChStatSettings Settings { get; set; }
        public string RunningVersion { get; set; }
        public string VersionToInstall { get; set; }
    }
}
