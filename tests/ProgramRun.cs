using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace ChargingStation.Tests
{
    /// <summary>
    /// The Operations program run as a separate process in the test's working folder, as start.sh runs it (it inherits
    /// the shims of LD_PRELOAD and the display), for what ends or restarts the program.
    /// </summary>
    internal sealed class ProgramRun : IDisposable
    {
        private readonly Process _process;

        public ProgramRun()
        {
            _process = Process.Start(new ProcessStartInfo("mono", "Operations.exe") { UseShellExecute = false });
            for (DateTime deadline = DateTime.Now.AddSeconds(60); ; Thread.Sleep(500))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Soap.Port))
                        return;
                }
                catch (SocketException) when (DateTime.Now < deadline && !_process.HasExited)
                {
                }
            }
        }

        /// <summary>Waits (up to 60 s) for the program to end; true if it ended.</summary>
        public bool WaitForExit()
        {
            return _process.WaitForExit(60000);
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.Dispose();
        }
    }

    /// <summary>What the Shutdown stand-in (stubs/Shutdown) was asked, in shutdown.log of the test's working folder.</summary>
    internal static class ShutdownRecords
    {
        public static int Count
        {
            get { return File.Exists("shutdown.log") ? File.ReadAllLines("shutdown.log").Length : 0; }
        }

        /// <summary>Waits (up to 10 s) for a record after the first 'before' ones.</summary>
        public static bool WaitFor(int before)
        {
            for (int i = 0; i < 100 && Count == before; i++)
                Thread.Sleep(100);
            return Count > before;
        }
    }
}
