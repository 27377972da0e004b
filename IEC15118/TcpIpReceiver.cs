namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// State shared by the receivers of one server.
    /// </summary>
    public class ServerState
    {
    }

    public class TcpIpReceiverConfig
    {
        public Socket NetSocket { get; set; }

        public ServerState ServerState { get; set; }

        public IExiHelper ExiHelper { get; set; }

        public HighLevelCommSessionManager SessionManager { get; set; }
    }

    /// <summary>
    /// Reads the vehicle's V2G messages from its TCP connection, has the session answer them and
    /// writes the answers. Every message is an ISO 15118-2 V2GTP frame: version 0x01, inverted
    /// version 0xFE, payload type 0x8001 (EXI-encoded V2G message), 4-byte payload length, payload.
    /// </summary>
    public class TcpIpReceiver
    {
        private const int HeaderLength = 8;
        private const int PayloadTypeV2GMessage = 0x8001;

        private readonly TcpIpReceiverConfig _config;
        private CommunicationSession _session;

        public event EventHandler Disconnected;

        public TcpIpReceiver(TcpIpReceiverConfig config)
        {
            _config = config;
            ClientIP = ((IPEndPoint)config.NetSocket.RemoteEndPoint).Address;
        }

        public IPAddress ClientIP { get; private set; }

        /// <summary>
        /// Serves the connection until the vehicle or the session ends it (a WaitCallback).
        /// </summary>
        public void Start(object state)
        {
            try
            {
                using (var stream = new NetworkStream(_config.NetSocket, false))
                {
                    byte[] payload;
                    while ((payload = ReadFrame(stream)) != null)
                    {
                        string request = _config.ExiHelper.Decode(payload);
                        if (_session == null)
                            _session = _config.SessionManager.CreateSession(Disconnect);
                        string answer = _session.Handle(request);
                        if (_config.SessionManager.TraceMessages)
                            Trace.WriteLine("IEC15118 " + ClientIP + " <- " + request + Environment.NewLine + "IEC15118 " + ClientIP + " -> " + answer);

                        byte[] answerPayload = _config.ExiHelper.Encode(answer);
                        stream.Write(Header(answerPayload.Length), 0, HeaderLength);
                        stream.Write(answerPayload, 0, answerPayload.Length);
                        if (_session.IsEnded)
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("IEC15118: connection with " + ClientIP + " ended: " + ex.Message);
            }

            Disconnect();
            EventHandler handler = Disconnected;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Closes the connection to the vehicle.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                _config.NetSocket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                // Already closed.
            }
            _config.NetSocket.Close();
        }

        private static byte[] Header(int payloadLength)
        {
            return new byte[]
                {
                    0x01, 0xFE, PayloadTypeV2GMessage >> 8, PayloadTypeV2GMessage & 0xFF,
                    (byte)(payloadLength >> 24), (byte)(payloadLength >> 16), (byte)(payloadLength >> 8), (byte)payloadLength
                };
        }

        /// <summary>
        /// Returns the payload of the next frame, or null when the vehicle closed the connection.
        /// </summary>
        private static byte[] ReadFrame(Stream stream)
        {
            byte[] header = ReadExactly(stream, HeaderLength);
            if (header == null)
                return null;
            if (header[0] != 0x01 || header[1] != 0xFE || (header[2] << 8 | header[3]) != PayloadTypeV2GMessage)
                throw new InvalidDataException("Not a V2GTP frame of a V2G message: " + BitConverter.ToString(header));

            int length = header[4] << 24 | header[5] << 16 | header[6] << 8 | header[7];
            return ReadExactly(stream, length);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
            }
            return buffer;
        }
    }
}
