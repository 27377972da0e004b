/*
 * Accepts TCP connections on one port, on a background thread, and hands each socket to its own
 * HttpServer. The servers are kept in a list guarded by _lockHttpServers. The list is capped at
 * MaxHttpServers. When it is full, the oldest entry is evicted if it is disconnected or has been
 * idle for five minutes; otherwise the accept loop blocks on _wakeupHandle until a disconnect, the
 * cleanup timer or Stop frees it. A timer removes finished or long-idle servers. The constructor
 * starts the timer, but the list is created only in Start, so Start must be called before the
 * first tick.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Operations.Web;
using System.Diagnostics;

namespace Zenvibex.ObraNia.ChargingStation.WS
{
    internal class TcpIpServer
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private const Int32 CleanupInterval = 30 * 60 * Operations.StationConstants.MS_IN_SEC;  // 30 minutes
        private const Int32 MaxHttpServers = 20;

        /// <summary>
        /// Created in Start, not in the constructor. Any access is made under _lockHttpServers
        /// because the listening thread, the timer and the Disconnected events all change the list.
        /// </summary>
        private List<HttpServer> _httpServers;
        public bool IsWebServiceListener { get { return _isWebServiceListener; } }
        private Socket _listenerSocket;
        private IPAddress _serverIP;
        private Int32 _serverPort;
        private Thread _listeningThread;
        private Timer _cleanupTimer;

        private bool _isWebServiceListener = false;
        private bool _isStopping = false;
        private object _lockHttpServers = new object();
        private WebSessionManager _sessionManager = null;

        public TcpIpServer(WebSessionManager sessionMgr, bool isWebServiceListener)
        {
            ChStatSettings settings = ChStatSettings.Current;

            _serverIP = IPAddress.Any;
            _sessionManager = sessionMgr;
            _isWebServiceListener = isWebServiceListener;
            // The first tick and every later tick come one CleanupInterval apart.
            _cleanupTimer = new Timer(new TimerCallback(CleanupTimer_Tick), null, CleanupInterval, CleanupInterval);
            _wakeupHandle = new AutoResetEvent(false);
        }

        private void CleanupTimer_Tick(Object notUsed)
        {
            lock (_lockHttpServers)
            {
                _log.Debug("Port {0}: TcpIpServer cleanup timer... {1} HttpServers found", _serverPort, _httpServers.Count);
                Int32 i = 0;
                Int32 beforeClean = _httpServers.Count;
                // i advances only when nothing is removed, because RemoveAt shifts the next server
                // into slot i. Example: [finished, active, idle 40 min] removes the first, keeps
                // the second and removes the third, so the log reports 2 cleaned.
                while (i < _httpServers.Count)
                {
                    // disconnect socket if "disconnect" signal notification was not generated within expected period
                    HttpServer server = _httpServers[i];
                    // CleanupInterval doubles as the idle limit. A server that has not finished is
                    // dropped once its network stopwatch passes that interval.
                    bool hasExceededTime = server.NetworkActivityStopwatch.ElapsedMilliseconds > CleanupInterval;
                    if (server.IsProcessingFinished || hasExceededTime)
                    {
                        if (hasExceededTime && !server.IsProcessingFinished)
                        {
                            _log.Warn("Disconnecting HttpServer started by {0} because it has exceeded time limit. Active time: {1}", server.ClientName, server.NetworkActivityStopwatch.Elapsed.ToString());
                        }
                        server.Disconnect(true);
                        _httpServers.RemoveAt(i);
                    }
                    else
                        i++;
                }

                _log.Info("Port {0}: TcpIpServer cleanup cleaned {1} HttpServers", _serverPort, beforeClean - _httpServers.Count);
                // Releases the accept loop if it was waiting for room.
                if (_httpServers.Count < MaxHttpServers)
                    _wakeupHandle.Set();
            }

        }

        public void Start(int serverPort)
        {
            try
            {
                _serverPort = serverPort;
                _httpServers = new List<HttpServer>();
                _listeningThread = new Thread(StartToListen);
                _listeningThread.IsBackground = true;
                _listeningThread.Start();
            }
            catch (Exception ex)
            {
                _log.ErrorException("Sending event ErrorInStationWebService. Could not start TcpIpServer due to exception: ", ex);
                MonitoringHelper.SendEvent(EventType.ErrorInStationWebService, "", "Could not start TcpIpServer.", null);
            }
        }

        public void Stop()
        {
            // The order matters here. The flag ends the accept loop, Set releases a waiting
            // WaitOne, closing the listener socket inside DisconnectAllServers interrupts a
            // blocking Accept, and Abort ends the thread if it is still running.
            _isStopping = true;
            _wakeupHandle.Set();
            DisconnectAllServers();
            if (_listeningThread != null)
                _listeningThread.Abort();
        }

        #region Listening thread
        private void StartToListen()
        {
            string message;
            try
            {
                message = string.Format("Listening on {0}:{1} starting... \n", this._serverIP.ToString(), this._serverPort.ToString());
                Utils.Info(_log, message);

                // IPv4 TCP only, bound to IPAddress.Any on the port given to Start.
                _listenerSocket = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint localEndPoint = new IPEndPoint(_serverIP, _serverPort);

                // bind to localhost or other endpoint 
                _listenerSocket.Bind(localEndPoint);

                /* Start listeing...
                 * On Pocket PC up to 4 connections can be in backlog while
                 *  TCP stack is reassembleing packets in usable order.
                 *  So we will release 1 more, to keep 3 available, when a new
                 *  connection is made. Leaving 3 unfulfilled places.
                 *  IF we accept connection to soon, TCP stack will reset client
                 *  IF we give it time it will send a dialog form. Because:
                 *  WinCE calls IOCTL_SOCKET_ACCEPTEX_V1 which is not supported.
                 */

                _listenerSocket.Listen(4);

                //Enter indefinite loop of accepting connections
                while (!_isStopping)
                {
                    try
                    {
                        Socket newClient = _listenerSocket.Accept();
                        // The new server is added before the space check. A false result therefore
                        // does not refuse this client; it only stops further accepts.
                        CreateNewHttpServer(newClient);

                        bool areWeIn;
                        lock (_lockHttpServers)
                        {
                            areWeIn = MakeSpaceForNextServer();
                        }

                        if (!areWeIn)
                        {
                            _log.Warn("Port " + this._serverPort + ": We have reached our limit of HttpServers and will stop accepting until that number drops");
                            // An AutoResetEvent keeps a Set that came while nobody was waiting.
                            // That can let the next WaitOne return at once, and the loop then
                            // accepts and checks again.
                            _wakeupHandle.WaitOne(); //Stop accepting connections until we have space for more HTTP servers
                        }

                    }
                    catch (ThreadAbortException)
                    {
                        // Rethrown so that Stop's Abort ends the thread instead of being logged as
                        // an accept failure and the loop carrying on.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // This message marks Accept being cut off when the listener socket is
                        // closed, and the thread returns quietly.
                        if (ex is SocketException)
                            if (ex.Message == "A blocking operation was interrupted by a call to WSACancelBlockingCall")
                                return;

                        _log.ErrorException("Failure in accepting new connection or creating HttpServer instance. Will continue listening for connections.", ex);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Utils.Info(_log, ex.ToString());
            }
        }

        /// <summary>
        /// Called with _lockHttpServers held. It looks only at index 0, which holds the oldest
        /// server because new ones are appended. Example: with 20 servers and the oldest idle for
        /// six minutes, it is disconnected and removed, the count becomes 19, and the method
        /// returns true.
        /// </summary>
        private bool MakeSpaceForNextServer()
        {
            while (_httpServers.Count >= MaxHttpServers)
            {
                HttpServer oldest = _httpServers[0];

                // A server that is already disconnected is removed without calling Disconnect on
                // it again.
                if (oldest.Connected == false)
                {
                    _log.Debug("Removing a disconnected HttpServer which was connected to " + oldest.ClientName);
                    _httpServers.RemoveAt(0);

                    continue;
                }

                var elapsedMs = oldest.NetworkActivityStopwatch.ElapsedMilliseconds;
                // 300000 ms is five minutes. If the oldest server was active more recently than
                // that, no server is evicted and the count stays at the cap, so the method returns
                // false.
                if (elapsedMs < 300000)
                {
                    _log.Debug("Port " + this._serverPort +  ": oldest open connection was last active only " + elapsedMs + "ms ago. We need to decline the new connection.");
                    return _httpServers.Count < MaxHttpServers;
                }

                _log.Debug("Removing an old HttpServer to make room for a new one. Last network read was at {0} ms ago", oldest.NetworkActivityStopwatch.ElapsedMilliseconds);
                oldest.Disconnect(true);
                _httpServers.RemoveAt(0);
            }

            return _httpServers.Count < MaxHttpServers;
        }

        private void CreateNewHttpServer(Socket socket)
        {
            lock (_lockHttpServers)
            {
                HttpServer newHttpServer = new HttpServer(socket, _isWebServiceListener, this._serverIP.ToString(), this._serverPort, _sessionManager);
                // Attached before Start so the list is kept in step with every disconnect of this
                // server.
                newHttpServer.Disconnected += new EventHandler<HttpServer.DisconnectEventArgs>(newHttpServer_Disconnected);
                newHttpServer.Start();

                _httpServers.Add(newHttpServer);
                _log.Debug("Port " + this._serverPort + ": Open connections to HttpServers: " + _httpServers.Count);
            }
        }

        private void newHttpServer_Disconnected(object sender, HttpServer.DisconnectEventArgs e)
        {
            lock (_lockHttpServers)
            {
                // The server may already have been removed by cleanup or eviction, so the event
                // can arrive for a server that is no longer in the list.
                if (_httpServers.Contains(e.DisconnectedServer))
                    _httpServers.Remove(e.DisconnectedServer);

                if (_httpServers.Count < MaxHttpServers)
                    _wakeupHandle.Set();
            }
        }

        /// <summary>
        /// Created unsignaled in the constructor. Only the accept loop waits on it.
        /// </summary>
        private AutoResetEvent _wakeupHandle = null;
        #endregion [Listening thread]

        public void DisconnectAllServers()
        {
            lock (_lockHttpServers)
            {
                // The list is null until Start has run. In that case nothing is disconnected and
                // the listener socket is not closed.
                if (_httpServers != null)
                {
                    // The servers are disconnected but left in the list. Their later Disconnected
                    // events, or the cleanup timer, remove them.
                    foreach (HttpServer server in _httpServers)
                    {
                        server.Disconnect(true);
                    }
                    if (_listenerSocket != null)
                        _listenerSocket.Close();
                    GC.Collect();
                }
            }
        }
    }
}
