using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ChargingStation.Tests")]

namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    using System;

    using Zenvibex.ObraNia.ChargingStation.IEC15118.BE;

    /// <summary>
    /// Gives every vehicle that connects a CommunicationSession on the socket where a cable was last
    /// plugged in, and announces it with NewSession when the vehicle sets the session up.
    /// </summary>
    public class HighLevelCommSessionManager
    {
        public class NewSessionEventArgs : EventArgs
        {
            public NewSessionEventArgs(CommunicationSession session)
            {
                Session = session;
            }

            public CommunicationSession Session { get; private set; }
        }

        private readonly SocketInfo[] _sockets;
        private SocketInfo _lastUsedSocket;

        /// <summary>
        /// How long a session waits for the vehicle's next request (ISO 15118-2
        /// V2G_SECC_Sequence_Timeout, 60 s).
        /// </summary>
        internal int SequenceTimeoutMs = 60000;

        public event EventHandler<NewSessionEventArgs> NewSession;

        /// <param name="sockets">The station's sockets; the first one is used until SetLastUsedSocket is called.</param>
        /// <param name="traceMessages">True writes every request and answer to System.Diagnostics.Trace.</param>
        public HighLevelCommSessionManager(SocketInfo[] sockets, bool traceMessages)
        {
            _sockets = sockets;
            _lastUsedSocket = sockets.Length > 0 ? sockets[0] : null;
            TraceMessages = traceMessages;
        }

        internal bool TraceMessages { get; private set; }

        /// <summary>
        /// Sessions created from now on belong to this socket. An unknown code is ignored.
        /// </summary>
        public void SetLastUsedSocket(string socketCode)
        {
            SocketInfo socket = Array.Find(_sockets, s => s != null && s.SocketCode == socketCode);
            if (socket != null)
                _lastUsedSocket = socket;
        }

        internal CommunicationSession CreateSession(Action disconnect)
        {
            return new CommunicationSession(this, _lastUsedSocket?.SocketCode, disconnect);
        }

        internal void OnNewSession(CommunicationSession session)
        {
            EventHandler<NewSessionEventArgs> handler = NewSession;
            if (handler != null)
                handler(this, new NewSessionEventArgs(session));
        }
    }
}
