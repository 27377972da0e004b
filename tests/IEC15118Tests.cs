using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.IEC15118;
using Zenvibex.ObraNia.ChargingStation.IEC15118.BE;
using Zenvibex.ObraNia.ChargingStation.IEC15118.Messages;

/// <summary>
/// A vehicle talks over loopback TCP to a TcpIpReceiver that serves it with a HighLevelCommSessionManager,
/// as TcpIpServer_IEC15118 joins them.
/// </summary>
public class IEC15118Tests : IDisposable
{
    private const int Wait = 5000;
    private readonly HighLevelCommSessionManager _manager;
    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly ManualResetEvent _disconnected = new ManualResetEvent(false);
    private TcpClient _car;
    private NetworkStream _stream;
    private string _sessionId = "00";

    public IEC15118Tests()
    {
        _manager = new HighLevelCommSessionManager(
            new[] { new SocketInfo { SocketCode = "1" }, new SocketInfo { SocketCode = "2", IsThreePhase = true } }, false);
        _manager.SetLastUsedSocket("2");
    }

    public void Dispose()
    {
        if (_car != null) _car.Close();
        _listener.Stop();
    }

    private void Connect()
    {
        _listener.Start();
        _car = new TcpClient();
        _car.Connect(IPAddress.Loopback, ((IPEndPoint)_listener.LocalEndpoint).Port);
        var receiver = new TcpIpReceiver(new TcpIpReceiverConfig
        {
            NetSocket = _listener.AcceptSocket(),
            ServerState = new ServerState(),
            ExiHelper = new NullExiHelper(),
            SessionManager = _manager
        });
        receiver.Disconnected += (s, e) => _disconnected.Set();
        ThreadPool.QueueUserWorkItem(receiver.Start, new object());
        _stream = _car.GetStream();
        _stream.ReadTimeout = Wait;
    }

    /// <summary>Sends one request in a V2GTP frame and returns the answer's body element.</summary>
    private XElement Send(string request)
    {
        byte[] payload = Encoding.UTF8.GetBytes("<V2G_Message><Header><SessionID>" + _sessionId +
                                                "</SessionID></Header><Body>" + request + "</Body></V2G_Message>");
        int n = payload.Length;
        _stream.Write(new byte[] { 0x01, 0xFE, 0x80, 0x01, (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n }, 0, 8);
        _stream.Write(payload, 0, n);

        byte[] header = Read(8);
        Assert.Equal(new byte[] { 0x01, 0xFE, 0x80, 0x01 }, header.Take(4).ToArray());
        XElement answer = XElement.Parse(Encoding.UTF8.GetString(Read(header[4] << 24 | header[5] << 16 | header[6] << 8 | header[7])));
        _sessionId = (string)answer.Element("Header").Element("SessionID");
        return answer.Element("Body").Elements().Single();
    }

    private byte[] Read(int count)
    {
        var buffer = new byte[count];
        for (int read = 0, n; read < count; read += n)
            Assert.NotEqual(0, n = _stream.Read(buffer, read, count - read));
        return buffer;
    }

    private bool ConnectionClosed()
    {
        try { return _stream.Read(new byte[1], 0, 1) == 0; }
        catch (System.IO.IOException) { return true; }
    }

    [Fact]
    public void SessionSetupRaisesNewSessionThenGotCarId()
    {
        var events = new ConcurrentQueue<string>();
        var gotCarId = new ManualResetEvent(false);
        _manager.NewSession += (s, e) =>
        {
            events.Enqueue("NewSession " + e.Session.SocketCode);
            e.Session.GotCarId += (s2, e2) => { events.Enqueue("GotCarId " + e2.CarId); gotCarId.Set(); };
        };
        Connect();

        XElement answer = Send("<SessionSetupReq><EVCCID>0A1B2C3D4E5F</EVCCID></SessionSetupReq>");

        Assert.Equal("SessionSetupRes", answer.Name.LocalName);
        Assert.Equal("OK_NewSessionEstablished", (string)answer.Element("ResponseCode"));
        Assert.NotEqual("00", _sessionId);
        Assert.True(gotCarId.WaitOne(Wait));
        Assert.Equal(new[] { "NewSession 2", "GotCarId 0A1B2C3D4E5F" }, events.ToArray());
    }

    [Fact]
    public void AuthorizationAnswerFollowsIsAuthenticated()
    {
        bool authenticated = false;
        _manager.NewSession += (s, e) => e.Session.SetIsAuthenticatedMethod(() => authenticated);
        Connect();
        Send("<SessionSetupReq><EVCCID>0A1B2C3D4E5F</EVCCID></SessionSetupReq>");

        XElement ongoing = Send("<AuthorizationReq/>");
        authenticated = true;
        XElement finished = Send("<AuthorizationReq/>");

        Assert.Equal("OK", (string)ongoing.Element("ResponseCode"));
        Assert.Equal("Ongoing", (string)ongoing.Element("EVSEProcessing"));
        Assert.Equal("Finished", (string)finished.Element("EVSEProcessing"));
    }

    [Fact]
    public void ChargingStartsAndStopsThroughTheCallbacks()
    {
        CommunicationSession session = null;
        var stops = new ConcurrentQueue<bool>();
        _manager.NewSession += (s, e) =>
        {
            session = e.Session;
            session.SetIsAuthenticatedMethod(() => true);
            session.SetStartChargingProcessMethod(ready => new AC_EVSEStatusType
                { PowerSwitchClosed = ready, NotificationMaxDelay = 0, EVSENotification = EVSENotificationType.None });
            session.SetStopChargingMethod(trueCharging => { stops.Enqueue(trueCharging); return true; });
        };
        Connect();
        Send("<SessionSetupReq><EVCCID>0A1B2C3D4E5F</EVCCID></SessionSetupReq>");
        Send("<AuthorizationReq/>");
        XElement started = Send("<PowerDeliveryReq><ChargeProgress>Start</ChargeProgress></PowerDeliveryReq>");
        XElement charging = Send("<ChargingStatusReq/>");
        session.SignalEvToStopCharging();
        XElement stopAsked = Send("<ChargingStatusReq/>");
        XElement stopped = Send("<PowerDeliveryReq><ChargeProgress>Stop</ChargeProgress></PowerDeliveryReq>");
        XElement sessionStopped = Send("<SessionStopReq/>");

        Assert.Equal("OK", (string)started.Element("ResponseCode"));
        Assert.Equal("None", (string)charging.Element("AC_EVSEStatus").Element("EVSENotification"));
        Assert.Equal("StopCharging", (string)stopAsked.Element("AC_EVSEStatus").Element("EVSENotification"));
        Assert.Equal("OK", (string)stopped.Element("ResponseCode"));
        Assert.Equal(new[] { true }, stops.ToArray());
        Assert.Equal("OK", (string)sessionStopped.Element("ResponseCode"));
        Assert.True(ConnectionClosed());
        Assert.True(_disconnected.WaitOne(Wait));
    }

    [Fact]
    public void RequestOutOfOrderIsRefusedAndEndsTheSession()
    {
        _manager.NewSession += (s, e) => e.Session.SetIsAuthenticatedMethod(() => true);
        Connect();
        Send("<SessionSetupReq><EVCCID>0A1B2C3D4E5F</EVCCID></SessionSetupReq>");

        XElement early = Send("<ChargingStatusReq/>");

        Assert.Equal("FAILED_SequenceError", (string)early.Element("ResponseCode"));
        Assert.True(ConnectionClosed());
    }

    [Fact]
    public void SilentVehicleRaisesCommunicationTimeout()
    {
        _manager.SequenceTimeoutMs = 300;
        var timedOut = new ManualResetEvent(false);
        _manager.NewSession += (s, e) => e.Session.CommunicationTimeout += (s2, e2) => timedOut.Set();
        Connect();
        Send("<SessionSetupReq><EVCCID>0A1B2C3D4E5F</EVCCID></SessionSetupReq>");

        Assert.True(timedOut.WaitOne(Wait));
        Assert.True(ConnectionClosed());
        Assert.True(_disconnected.WaitOne(Wait));
    }

    [Fact]
    public void FrameWithWrongVersionClosesTheConnection()
    {
        Connect();

        _stream.Write(new byte[] { 0x02, 0xFD, 0x80, 0x01, 0, 0, 0, 0 }, 0, 8);

        Assert.True(ConnectionClosed());
        Assert.True(_disconnected.WaitOne(Wait));
    }
}
