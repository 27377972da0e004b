/*
 * Holds one process's executable name, ID and thread count.
 */
using Zenvibex.WinCE;

#pragma warning disable 1591

namespace Zenvibex.ObraNia.ChargingStation.Common
{
    public class ProcEntry
    {
        public string ExeName;
        public uint ID;
        public uint Threads;
    }
}
