namespace Zenvibex.ObraNia.ChargingStation.Operations.Web
{
    #region Using

    using System;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Threading;

    using Zenvibex.ObraNia.ChargingStation.Common.Dal;
    using Zenvibex.ObraNia.ChargingStation.IEC15118;
    using System.Net;
    using Zenvibex.ObraNia.ChargingStation.IEC15118.BE;

    #endregion

    #pragma warning disable 1591

    internal class TcpIpServer_IEC15118
    {
        #region Private variables

        private List<TcpIpReceiver> _messageReceivers;
        private Socket _listenerSocket;
        private int _serverPort;
        private Thread _listeningThread;
        private HighLevelCommSessionManager _commSessionManager;

        /// <summary>
        /// Always overwritten by the constructor. It picks the address family and the any-address
        /// that StartToListen binds to.
        /// </summary>
        private bool _useIPv6 = true;
        private IExiHelper _exi = null;

        #endregion Private variables

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        #region Constructor(s)

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpIpServer_IEC15118"/> class.
        /// </summary>
        /// <param name="port">Port number</param>
        /// <param name="useIPv6"></param>
        /// <param name="exiHelper"></param>
        /// <param name="commSessionManager"></param>
        public TcpIpServer_IEC15118(int port, bool useIPv6, IExiHelper exiHelper, HighLevelCommSessionManager commSessionManager)
        {
            _serverPort = port;
            _useIPv6 = useIPv6;
            _exi = exiHelper;
            _commSessionManager = commSessionManager;
            this.State = new ServerState();

            _log.Info("Created TcpIpServer on port {0} using IPv6={1}, EXI: {2}", port, useIPv6, exiHelper.ToString());
        }

        #endregion Constructor(s)

        #region Public Methods

        /// <summary>
        /// Starts the TCP/IP server listener
        /// </summary>
        /// <returns>True on success</returns>
        public bool Start()
        {
            try
            {
                // Each Start creates a fresh list. Receivers from an earlier run are then no
                // longer tracked here.
                _messageReceivers = new List<TcpIpReceiver>();

                // Listening thread
                ThreadStart startThread = new ThreadStart(this.StartToListen);
                _listeningThread = new System.Threading.Thread(startThread);
                // Background thread, so the blocking Accept loop does not keep the process alive.
                _listeningThread.IsBackground = true;
				_listeningThread.Start();

                return true;
            }
            catch (Exception ex)
            {
                _log.ErrorException("TcpIpServer could not be started.", ex);
                return false;
            }
        }

		public void Stop()
		{
			// The thread is null if Start never ran. Aborting ends the Accept loop, and the catch
			// in StartToListen logs the exception.
			if (_listeningThread != null)
				_listeningThread.Abort();

			// Runs after the abort so the listener stops accepting before the sessions are closed.
			this.DisconnectAllServers();
		}

        public ServerState State
        { 
            get; 
            set;
        }

        #endregion Public Methods

        #region Altough TCP/IP Socket relevant Methods        

        /// <summary>
        /// Starts to listen at the specified port
        /// </summary>
        private void StartToListen()
        {
            try
            {
                String message = String.Format("Listening on port {0} starting... \n", _serverPort.ToString());

                // log the message
                _log.Info(message);

                AddressFamily addresFam = AddressFamily.InterNetwork;
                IPAddress ipListenAddr = IPAddress.Any;

                if (_useIPv6)
                {
                    addresFam = AddressFamily.InterNetworkV6;
                    ipListenAddr = IPAddress.IPv6Any; //:: listen on all IPv6 interfaces
                }

                _listenerSocket = new Socket(addresFam, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint ep = new IPEndPoint(ipListenAddr, _serverPort);
                _listenerSocket.Bind(ep);
                // Up to 200 connections may wait to be accepted.
                _listenerSocket.Listen(200);
                
                // Only an exception leaves this loop, for example when the socket is closed or the
                // thread is aborted. Listening then ends.
                while (true)
                {
                    CreateNewMessageReceiver(_listenerSocket.Accept());
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        /// <summary>
        /// Creates a receiver for the accepted socket and starts it on the thread pool.
        /// </summary>
        private void CreateNewMessageReceiver(Socket socket)
        {
            // Every receiver shares this server's State, EXI helper and session manager.
            var newMessageReceiver = new TcpIpReceiver(new TcpIpReceiverConfig
                                                                    {
                                                                        NetSocket = socket,
                                                                        ServerState = this.State,
                                                                        ExiHelper = _exi,
                                                                        SessionManager = _commSessionManager
                                                                    });

            newMessageReceiver.Disconnected += new EventHandler(newMessageReceiver_Disconnected);

            // Tracked so DisconnectAllServers can close it. The Disconnected handler removes it
            // again, so it is added before the receiver starts and under the handler's lock.
            lock (this)
                _messageReceivers.Add(newMessageReceiver);

            WaitCallback start = new WaitCallback(newMessageReceiver.Start);

            ThreadPool.QueueUserWorkItem(start /* Call to the Function to Start the Thread */, new object());
        }

        private void newMessageReceiver_Disconnected(object sender, EventArgs e)
        {
            // Locks on this instance, like RemoveClientManager, so removals by sender and by IP do
            // not interleave.
            lock (this)
            {
                TcpIpReceiver messageReceiver = sender as TcpIpReceiver;
                // A sender that is not a TcpIpReceiver becomes null and is not found, so nothing
                // is removed.
                if (_messageReceivers.Contains(messageReceiver)) _messageReceivers.Remove(messageReceiver);
            }
        }

        private void CheckForAbnormalDC(TcpIpReceiver mngr)
        {
            RemoveClientManager(mngr.ClientIP);
        }

        private bool RemoveClientManager(IPAddress ip)
        {
            lock (this)
            {
                // -1 means no receiver has that client IP. Only the first match is removed.
                int iIndex = IndexOfClient(ip);
                if (iIndex == -1)
                    return false;

                _messageReceivers.RemoveAt(iIndex);

                return true;
            }
        }
  
        /// <summary>
        /// Finds the index of Client
        /// </summary>
        /// <param name="ip"></param>
        /// <returns>Returns the index of the Client</returns>
        private int IndexOfClient(IPAddress ip)
        {
            // Starts at -1 and is incremented before the compare, so the first receiver is index
            // 0.
            int iIndex = -1;

            try
            {
                foreach (TcpIpReceiver mngr in _messageReceivers)
                {
                    iIndex++;

                    if (mngr.ClientIP.Equals(ip))
                        return iIndex;
                }
            }
            catch (Exception ex)
            {
                // An exception while iterating is logged and reported as not found. This includes
                // the list changing during enumeration.
                _log.ErrorException("", ex);
            }

            return -1; // Not Found
        }

        /// <summary>
        /// Dissconnects all servers
        /// </summary>
        public void DisconnectAllServers()
        {
			// Null until Start has run. In that case there is nothing to disconnect or close.
			if (_messageReceivers != null)
			{
				// A receiver that ends removes itself under the same lock.
				lock (this)
				{
					foreach (TcpIpReceiver mngr in _messageReceivers)
					{
						mngr.Disconnect();
					}
				}

				// Null when Stop came before the listening thread created the socket.
				if (_listenerSocket != null)
					_listenerSocket.Close();

				GC.Collect();
			}
        }

        #endregion
    }

    #pragma warning restore 1591
}
