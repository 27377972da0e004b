using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Zenvibex.ObraNia.ChargingStation.Common
{
    /// <summary>
    /// The processes of this machine, listed and ended through System.Diagnostics.Process.
    /// </summary>
    public static class ProcessEnumerator
    {
        public static bool Enumerate(ref List<ProcEntry> processes)
        {
            try
            {
                foreach (Process process in Process.GetProcesses())
                {
                    try
                    {
                        processes.Add(new ProcEntry { ExeName = process.ProcessName + ".exe", ID = (uint)process.Id, Threads = (uint)process.Threads.Count });
                    }
                    catch (InvalidOperationException)
                    {
                        // the process ended while it was listed
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool KillProcess(uint processId)
        {
            try
            {
                using (Process process = Process.GetProcessById((int)processId))
                    process.Kill();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
