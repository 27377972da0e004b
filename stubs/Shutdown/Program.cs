// Stand-in for the device's own Shutdown program (NANDFlash\Zenvibex\Shutdown\Shutdown.exe), which the station
// starts (Utils.SuspendWindows: "Shutdown.exe s") just before it exits, to suspend or restart Windows CE. It never
// shuts down or restarts this machine: it appends its argument and the time to shutdown.log in the working folder
// and exits.
using System;
using System.IO;

internal static class Program
{
    private static void Main(string[] args)
    {
        File.AppendAllText("shutdown.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + string.Join(" ", args) + Environment.NewLine);
    }
}
