using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Zenvibex.ObraNia.ChargingStation.Common
{
    /// <summary>
    /// The processes of this machine, listed and ended through System.Diagnostics.Process. Each is named by its exe file,
    /// as Windows CE names it; Mono names a managed program after itself, so that exe is taken from its command line.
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
                        processes.Add(new ProcEntry { ExeName = ExeName(process), ID = (uint)process.Id, Threads = (uint)process.Threads.Count });
                    }
                    catch (InvalidOperationException)
                    {
                        // the process ended while it was listed
                    }
                    catch (IOException)
                    {
                        // the process ended while its command line was read
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string ExeName(Process process)
        {
            string exe = null;
            if (process.ProcessName.StartsWith("mono"))
                exe = File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0').FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
            return exe == null ? process.ProcessName + ".exe" : exe.Substring(exe.LastIndexOfAny(new[] { '\\', '/' }) + 1);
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
