// Stand-in for an electric vehicle (its ISO 15118-2 communication controller, the EVCC) that talks to
// the charging station's high-level communication server (TCP port 8008). It plays one AC charging
// session: SessionSetupReq with the car id (EVCCID), AuthorizationReq until the station answers
// Finished, PowerDeliveryReq Start, a few ChargingStatusReq, PowerDeliveryReq Stop, SessionStopReq.
// Messages are V2GTP frames (0x01 0xFE, payload type 0x8001, 4-byte length) holding the plain XML
// of the message, as the station's NullExiHelper expects. Every answer is printed.
//
// Usage: mono Vehicle.exe <host> <port> <EVCCID> [number of charging-status requests, default 3]
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

internal static class Program
{
    private static NetworkStream _stream;
    private static string _sessionId = "00";

    private static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("Usage: Vehicle.exe <host> <port> <EVCCID> [charging-status requests]");
            return 2;
        }
        int statusRequests = args.Length > 3 ? int.Parse(args[3]) : 3;

        try
        {
            using (var client = new TcpClient(args[0], int.Parse(args[1])))
            {
                _stream = client.GetStream();
                _stream.ReadTimeout = 5000;

                if (Failed(Send("<SessionSetupReq><EVCCID>" + args[2] + "</EVCCID></SessionSetupReq>")))
                    return 1;

                // ISO 15118-2: the EV repeats AuthorizationReq while the EVSE answers Ongoing (at most 60 s).
                DateTime giveUp = DateTime.Now.AddSeconds(60);
                XElement answer;
                while ((string)(answer = Send("<AuthorizationReq/>")).Element("EVSEProcessing") != "Finished")
                {
                    if (Failed(answer))
                        return 1;
                    if (DateTime.Now > giveUp)
                    {
                        Send("<SessionStopReq/>");
                        return 1;
                    }
                    Thread.Sleep(2000);
                }

                if (Failed(Send("<PowerDeliveryReq><ChargeProgress>Start</ChargeProgress></PowerDeliveryReq>")))
                    return 1;

                for (int i = 0; i < statusRequests; i++)
                {
                    Thread.Sleep(2000);
                    answer = Send("<ChargingStatusReq/>");
                    if (Failed(answer))
                        return 1;
                    if ((string)answer.Element("AC_EVSEStatus").Element("EVSENotification") == "StopCharging")
                        break;
                }

                Send("<PowerDeliveryReq><ChargeProgress>Stop</ChargeProgress></PowerDeliveryReq>");
                return Failed(Send("<SessionStopReq/>")) ? 1 : 0;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Session ended: " + ex.Message);
            return 1;
        }
    }

    private static bool Failed(XElement answer)
    {
        return ((string)answer.Element("ResponseCode")).StartsWith("FAILED");
    }

    /// <summary>Sends one request and returns the body element of the station's answer.</summary>
    private static XElement Send(string request)
    {
        string xml = "<V2G_Message><Header><SessionID>" + _sessionId + "</SessionID></Header><Body>" + request + "</Body></V2G_Message>";
        byte[] payload = Encoding.UTF8.GetBytes(xml);
        int n = payload.Length;
        Console.WriteLine("-> " + xml);
        _stream.Write(new byte[] { 0x01, 0xFE, 0x80, 0x01, (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n }, 0, 8);
        _stream.Write(payload, 0, n);

        byte[] header = Read(8);
        if (header[0] != 0x01 || header[1] != 0xFE || header[2] != 0x80 || header[3] != 0x01)
            throw new InvalidDataException("Not a V2GTP frame of a V2G message: " + BitConverter.ToString(header));
        string answer = Encoding.UTF8.GetString(Read(header[4] << 24 | header[5] << 16 | header[6] << 8 | header[7]));
        Console.WriteLine("<- " + answer);

        XElement message = XElement.Parse(answer);
        _sessionId = (string)message.Element("Header").Element("SessionID");
        return message.Element("Body").Elements().First();
    }

    private static byte[] Read(int count)
    {
        var buffer = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = _stream.Read(buffer, read, count - read)) == 0)
                throw new EndOfStreamException("The station closed the connection.");
        return buffer;
    }
}
