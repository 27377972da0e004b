/*
 * Runs parts of the Operations program in-process and checks them over loopback or the Modbus
 * line. WithListener starts a TcpIpServer on a port from FreePort as either the SOAP web service
 * or the web console, runs the test body and stops the server. Send writes one raw HTTP request
 * and reads the answer until the server closes the connection. Web console tests first copy the
 * shipped wwwroot into the flash folder with CopyWebRoot. Other tests cover a growing log served
 * by WebServerImpl.GetFile, socket cable events and lid locking, an FTP login failure and the
 * clock call recorded in coredll.log.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Operations;
using Zenvibex.ObraNia.ChargingStation.Operations.FTP;
using Zenvibex.ObraNia.ChargingStation.Operations.Web;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.ChargingStation.WS;
using Socket = Zenvibex.ObraNia.ChargingStation.Operations.Socket;

namespace ChargingStation.Tests
{
    /// <summary>Parts of the Operations program: its web service and web console listeners, the socket, FTP upload.</summary>
    public class OperationsTests
    {
        /// <summary>
        /// xUnit creates the class anew for each test, so Flash.Prepare runs before every one of
        /// them.
        /// </summary>
        public OperationsTests()
        {
            Flash.Prepare();
        }

        [Fact]
        public void WebServiceAnswersGetStationDataWithTheSettings()
        {
            string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">"
                        + "<soap:Body><GetStationData xmlns=\"http://Zenvibex.ObraNia.ChargingStation.WS\" /></soap:Body></soap:Envelope>";
            // true selects the SOAP web service listener; the body gets the port it listens on.
            WithListener(true, port =>
            {
                string response = Send(port, "POST / HTTP/1.1\r\nContent-Type: text/xml; charset=utf-8\r\n"
                    + "SOAPAction: \"http://Zenvibex.ObraNia.ChargingStation.WS/GetStationData\"\r\n", soap);
                Assert.StartsWith("HTTP/1.1 200 OK", response);
                // The answer must carry the station code held by the shared
                // ChStatSettings.Current.
                Assert.Contains("<StationCode>" + ChStatSettings.Current.StationCode + "</StationCode>", response);
            });
        }

        [Fact]
        public void WebServiceAnswersAnUnknownActionWithASoapFault()
        {
            string soap = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><Nothing /></s:Body></s:Envelope>";
            WithListener(true, port =>
            {
                string response = Send(port, "POST / HTTP/1.1\r\nSOAPAction: \"http://Zenvibex.ObraNia.ChargingStation.WS/Nothing\"\r\n", soap);
                // An action the service does not know gives HTTP 500 and a SOAP fault naming it.
                Assert.StartsWith("HTTP/1.1 500", response);
                Assert.Contains("<faultstring>Unknown action: Nothing</faultstring>", response);
            });
        }

        [Fact]
        public void WebConsoleLetsOnlyTheRightPasswordIn()
        {
            CopyWebRoot();
            // false selects the web console listener, which serves the copied wwwroot.
            WithListener(false, port =>
            {
                string refused = Send(port, "POST /login.htm HTTP/1.1\r\nContent-Type: application/x-www-form-urlencoded\r\n", "action=LOGIN&user=admin&password=wrong");
                Assert.Contains("<div class='alert'>Wrong user name or password.</div>", refused);
                // A wrong password must not open a session, so no cookie may be sent.
                Assert.DoesNotContain("Set-Cookie", refused);
                // Without a session cookie, asking for conf.htm answers with the login form's
                // password field.
                Assert.Contains("name=\"password\"", Send(port, "GET /conf.htm HTTP/1.1\r\n", ""));

                string accepted = Send(port, "POST /login.htm HTTP/1.1\r\nContent-Type: application/x-www-form-urlencoded\r\n", "action=LOGIN&user=admin&password=admin");
                Assert.StartsWith("HTTP/1.1 200 OK", accepted);
                Assert.Contains("Set-Cookie: sessionId=", accepted);
                // A good login answers with the configuration page itself, filled in with the
                // current station code.
                Assert.Contains("name=\"generalStationId\" value=\"" + ChStatSettings.Current.StationCode + "\"", accepted);
            });
        }

        [Fact]
        public void WebConsoleClosesTheFilesItReadsForARequest()
        {
            CopyWebRoot();
            WithListener(false, port =>
            {
                string login = Send(port, "POST /login.htm HTTP/1.1\r\nContent-Type: application/x-www-form-urlencoded\r\n", "action=LOGIN&user=admin&password=admin");
                // Takes the session id out of Set-Cookie up to the first semicolon:
                // 'sessionId=abc; ...' gives 'Cookie: sessionId=abc'.
                string cookie = "Cookie: " + Regex.Match(login, "sessionId=[^;]*").Value + "\r\n";
                // Counts this process's open file descriptors on Linux before the requests.
                int open = Directory.GetFiles("/proc/self/fd").Length;
                // the folder's default page: its name comes from Default.Dat, its type from Mime.Dat
                for (int i = 0; i < 10; i++)
                    Assert.StartsWith("HTTP/1.1 200 OK", Send(port, "GET / HTTP/1.1\r\n" + cookie, ""));
                // Allows 5 descriptors of slack: with 40 open before, 45 is the limit, so one
                // leaked file for each of the 10 requests would go over it.
                Assert.InRange(Directory.GetFiles("/proc/self/fd").Length, 0, open + 5);
            });
        }

        [Fact]
        public void WebConsoleServesALogThatGrowsWhileItIsRead()
        {
            string log = Flash.Root + "operations/logs/growing.log", head = "first line\n";
            // The head is written before the writer starts, so every read must begin with it.
            File.WriteAllText(log, head);
            // the station's logger appends a line at a time, as this writer does while the file is served
            Thread writer = new Thread(() =>
            {
                byte[] line = Encoding.ASCII.GetBytes("next line\n");
                // FileShare.ReadWrite lets GetFile open the file while this stream appends.
                using (FileStream appender = new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    for (int i = 0; i < 100000; i++)
                    {
                        appender.Write(line, 0, line.Length);
                        // Flushing each line makes the file grow on disk between reads, not only
                        // at the end.
                        appender.Flush();
                    }
            });
            writer.Start();
            try
            {
                // Reads the whole file again and again until the writer is done; every copy must
                // still begin with the head, however far the file has grown.
                do
                {
                    string mimeType;
                    byte[] content;
                    DateTime lastModified;
                    WebServerImpl.GetFile("/logs/operations/logs/growing.log", "growing.log", DateTime.MinValue, out mimeType, out content, out lastModified);
                    Assert.StartsWith(head, Encoding.ASCII.GetString(content));
                }
                while (writer.IsAlive);
            }
            finally
            {
                // Joins the writer so its stream is closed before the file is deleted.
                writer.Join();
                File.Delete(log);
            }
        }

        [Fact]
        public void SocketReportsTheCableInTheCarAndLocksTheLid()
        {
            Modbus modbus = Modbus.Create();
            // Lid locking is on, with register 33 as the lid locking register that is read back
            // below.
            ChStatSettings.ChSpotSettings settings = new ChStatSettings.ChSpotSettings { SocketCode = "1", EnableSocketLidLocking = true, SocketLidLockingRegister = 33 };
            ManualResetEvent pluggedIn = new ManualResetEvent(false), pluggedOut = new ManualResetEvent(false);
            // Starts with the cable out so the plug-in event below comes from a real change.
            DeviceLine.Send("unplug 1");
            ModbusListener listener = ModbusListener.Create(modbus);
            Socket socket = new Socket(settings, 0, null, listener, 1);
            // Handlers are attached before listener.Start, so no change the listener reports is
            // missed.
            socket.CablePluggedInCar += (s, e) => pluggedIn.Set();
            socket.CablePluggedOutOfCar += (s, e) => pluggedOut.Set();
            listener.Start();
            try
            {
                // Waits up to 5 s (50 × 100 ms) until the listener has read the flags once.
                for (int i = 0; i < 50 && !listener.AreIECFlagsUpToDate; i++)
                    Thread.Sleep(100);
                DeviceLine.Send("car 1");
                Assert.True(pluggedIn.WaitOne(5000));
                Assert.True(socket.IsCablePluggedInCar);
                DeviceLine.Send("unplug 1");
                Assert.True(pluggedOut.WaitOne(5000));

                Assert.True(socket.ChangeSocketLidLocking(Socket.LidLocking.Lock));
                byte[] values = null;
                // Reads register 33 of slave 1 back to see what ChangeSocketLidLocking wrote.
                Assert.True(modbus.ReadRegistersSlower(1, 33, 1, ref values));
                Assert.Equal(new short[] { (short)Socket.LidLocking.Lock }, Modbus.BytesToShorts(values));
            }
            finally
            {
                // Stops the listener's polling even when an assertion failed.
                listener.Stop();
            }
        }

        [Fact]
        public void SocketWithoutLidLockingRefusesToLock()
        {
            ModbusListener listener = ModbusListener.Create(Modbus.Create());
            Socket socket = new Socket(new ChStatSettings.ChSpotSettings { SocketCode = "2" }, 1, null, listener, 1);
            // Without EnableSocketLidLocking the socket refuses to lock and returns false.
            Assert.False(socket.ChangeSocketLidLocking(Socket.LidLocking.Lock));
        }

        [Fact]
        public void FtpClientFailsOnAWrongPassword()
        {
            File.WriteAllText("diagnostics.zip", "diagnostics");
            // The server is disposed after the call; the wrong password must come out of SendFiles
            // as a WebException.
            using (FtpServer server = new FtpServer())
                Assert.Throws<WebException>(() => new FtpClient("127.0.0.1", server.Port, "/diag/", "station", "wrong").SendFiles(new FileInfo("diagnostics.zip")));
        }

        [Fact]
        public void SettingTheClockIsRecordedAndLeavesTheClockAlone()
        {
            // Deleting the log first means the record found below comes from this call.
            File.Delete("coredll.log");
            Utils.SetTime(ZenvibexLogger.GetLogger(), new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Local));
            Assert.Contains("SetSystemTime 2031-05-06", File.ReadAllText("coredll.log"));
            // The call is written to coredll.log with the requested date, yet the machine's clock
            // stays before 2031.
            Assert.True(DateTime.Now.Year < 2031);
        }

        /// <summary>Runs a listener of the program (web service or web console) on a free loopback port.</summary>
        private static void WithListener(bool isWebServiceListener, Action<int> test)
        {
            int port = FreePort();
            TcpIpServer server = new TcpIpServer(new WebSessionManager(), isWebServiceListener);
            server.Start(port);
            try
            {
                test(port);
            }
            finally
            {
                // Stops the server whether or not the test body threw.
                server.Stop();
            }
        }

        /// <summary>A loopback port that nothing listens on.</summary>
        internal static int FreePort()
        {
            // Port 0 lets the system pick a free port; it is read back and the probe stopped to
            // release it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Sends one request (head lines without the blank line, and body) and returns the whole answer.</summary>
        internal static string Send(int port, string head, string body)
        {
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
            // Content-Length counts UTF-8 bytes, not characters; Connection: close makes the
            // server end the stream, which lets ReadToEnd below return; the blank line ends the
            // head.
            byte[] request = Encoding.ASCII.GetBytes(head + "Host: 127.0.0.1\r\nConnection: close\r\nContent-Length: " + bodyBytes.Length + "\r\n\r\n");
            // Attempts 0 to 19 retry after 100 ms on a SocketException; the exception of attempt
            // 20 goes to the test.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        // A server that never answers makes reads fail after 10 s instead of
                        // hanging.
                        client.ReceiveTimeout = 10000;
                        NetworkStream stream = client.GetStream();
                        stream.Write(request, 0, request.Length);
                        stream.Write(bodyBytes, 0, bodyBytes.Length);
                        return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                    }
                }
                catch (SocketException) when (attempt < 20)
                {
                    Thread.Sleep(100); // the listener's thread is still starting
                }
            }
        }

        /// <summary>The web console's files as the flash folder ships them.</summary>
        internal static void CopyWebRoot()
        {
            string checkout = Path.GetDirectoryName(typeof(OperationsTests).Assembly.Location);
            // Walks up from the test assembly's folder to the first one holding a flash folder.
            while (!Directory.Exists(Path.Combine(checkout, "flash")))
                checkout = Path.GetDirectoryName(checkout);
            string source = Path.Combine(checkout, "flash/NANDFlash/Zenvibex/operations/wwwroot");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Strips the source path and its separator, so source + '/css/a.css' becomes
                // 'css/a.css' under Flash.Root + 'operations/wwwroot'.
                string target = Path.Combine(Flash.Root + "operations/wwwroot", file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Overwrites copies left by an earlier test.
                File.Copy(file, target, true);
            }
        }
    }
}
