using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ChargingStation.Tests
{
    /// <summary>A real FTP server on loopback (Debian's python3-pyftpdlib): user "station", password "secret", folder "diag".</summary>
    internal sealed class FtpServer : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process _process;

        public FtpServer()
        {
            Directory.CreateDirectory(Path.Combine(Root, "diag"));
            Port = OperationsTests.FreePort();
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + Port + " -w -u station -P secret -d " + Root)
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            _process.ErrorDataReceived += (sender, e) => { };
            _process.BeginErrorReadLine();
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>The upload location a central system gives the station.</summary>
        public string Location
        {
            get { return "ftp://station:secret@127.0.0.1:" + Port + "/diag/"; }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
