/*
 * Serves one accepted TCP connection on its own background thread, reading HTTP requests one after
 * another and writing a response to each until the client closes, asks to close, or Disconnect is
 * called. ReadRequest parses each request into a Request. Depending on the listener, it is then
 * answered as a SOAP call or as a web console page, and WriteResponse writes the resulting
 * Response with a Content-Length and a Connection header. The _lockClose lock guards the
 * _isClosed, _isBusy and _closeRequested flags, which the connection thread and callers of
 * Disconnect share, so a non-forced disconnect lets the answer in progress finish. When the loop
 * ends, the socket is closed, IsProcessingFinished is set and Disconnected is raised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Operations;
using Zenvibex.ObraNia.ChargingStation.Operations.Web;
using Socket = System.Net.Sockets.Socket;

namespace Zenvibex.ObraNia.ChargingStation.WS
{
    /// <summary>
    /// One accepted connection of a TcpIpServer, speaking HTTP/1.1 with keep-alive. On the web
    /// service listener it answers SOAP requests through WebServiceImpl; on the web listener it
    /// serves the web console through WebServerImpl.
    /// </summary>
    internal class HttpServer
    {
        /// <summary>
        /// Passed with Disconnected to name the connection that ended; the same object is also the
        /// event's sender.
        /// </summary>
        public class DisconnectEventArgs : EventArgs
        {
            public DisconnectEventArgs(HttpServer disconnectedServer)
            {
                DisconnectedServer = disconnectedServer;
            }

            public HttpServer DisconnectedServer { get; private set; }
        }

        /// <summary>
        /// One parsed request: the method is upper-cased, the path has lost its query string, and
        /// the body stays empty unless a Content-Length header was sent.
        /// </summary>
        private class Request
        {
            public string Method;
            public string Path;
            public string Version;
            /// <summary>
            /// Header names compare ignoring case, so content-length and Content-Length are read
            /// the same; a header repeated in one request keeps its last value.
            /// </summary>
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body = new byte[0];

            /// <summary>
            /// Null when the header was not sent, which lets callers tell an absent header from an
            /// empty one.
            /// </summary>
            public string Header(string name)
            {
                string value;
                return Headers.TryGetValue(name, out value) ? value : null;
            }
        }

        /// <summary>
        /// The answer built by a handler, defaulting to 200 OK with an empty body; Headers holds
        /// complete extra header lines, such as Set-Cookie or Last-Modified, written as they are.
        /// </summary>
        private class Response
        {
            public string Status = "200 OK";
            public string ContentType;
            public byte[] Body = new byte[0];
            public List<string> Headers = new List<string>();
        }

        /// <summary>
        /// Namespace of a SOAP 1.2 envelope; any other envelope namespace gets the SOAP 1.1 content
        /// type and fault form.
        /// </summary>
        private const string Soap12Namespace = "http://www.w3.org/2003/05/soap-envelope";
        private const string SessionCookie = "sessionId";
        /// <summary>
        /// These four pages are filled in by WebServerImpl for each request, so they are never
        /// answered with 304 Not Modified.
        /// </summary>
        private const string LoginPage = "login.htm";
        private const string StatusPage = "status.htm";
        private const string ConfPage = "conf.htm";
        private const string ReportPage = "report.htm";

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        private Socket _socket;
        /// <summary>
        /// Chooses the handler for every request of this connection: SOAP when true, web console
        /// when false.
        /// </summary>
        private bool _isWebServiceListener;
        /// <summary>
        /// Address and port of the listener, passed on to the status page when it is filled in.
        /// </summary>
        private string _serverIP;
        private int _serverPort;
        /// <summary>
        /// Sessions of the web console; a session id counts only while this manager knows it.
        /// </summary>
        private WebSessionManager _sessionManager;
        /// <summary>
        /// _isClosed is set once, by Disconnect, before the socket is closed; _isBusy is true while
        /// a request is being answered; _closeRequested makes the read loop stop before the next
        /// request.
        /// </summary>
        private bool _isClosed = false;
        private bool _isBusy = false;
        private bool _closeRequested = false;
        /// <summary>
        /// Guards the three flags above, taken both by the connection thread and by callers of
        /// Disconnect.
        /// </summary>
        private object _lockClose = new object();

        /// <summary>
        /// Raised once, on the connection thread, after the socket is closed and
        /// IsProcessingFinished is set.
        /// </summary>
        public event EventHandler<DisconnectEventArgs> Disconnected;

        public HttpServer(Socket socket, bool isWebServiceListener, string serverIP, int serverPort, WebSessionManager sessionManager)
        {
            _socket = socket;
            _isWebServiceListener = isWebServiceListener;
            _serverIP = serverIP;
            _serverPort = serverPort;
            _sessionManager = sessionManager;
            // Taken while the socket is still connected, so the name stays usable in log messages
            // after it is closed.
            ClientName = socket.RemoteEndPoint.ToString();
            NetworkActivityStopwatch = Stopwatch.StartNew();
        }

        public string ClientName { get; private set; }

        /// <summary>
        /// False from the moment Disconnect closes the socket, which can be before the connection
        /// thread has finished.
        /// </summary>
        public bool Connected { get { return !_isClosed; } }

        /// <summary>
        /// True once the connection has ended and nothing more will be read from it.
        /// </summary>
        public bool IsProcessingFinished { get; private set; }

        /// <summary>
        /// Time since the last request arrived or the last response went out.
        /// </summary>
        public Stopwatch NetworkActivityStopwatch { get; private set; }

        public void Start()
        {
            // Each connection reads on its own background thread, so a blocking read holds up no
            // other connection and does not keep the process alive at exit.
            Thread thread = new Thread(ProcessConnection);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Closes the connection. Without force, a request being answered is finished first.
        /// </summary>
        public void Disconnect(bool force)
        {
            // _closeRequested is set even when closing is put off, so the read loop ends after the
            // answer in progress instead of waiting for another request.
            lock (_lockClose)
            {
                _closeRequested = true;
                // With force false and a request being answered, nothing is closed here; the
                // connection thread closes the socket itself after writing the response, through
                // the forced Disconnect in its finally block.
                if (_isClosed || (_isBusy && !force))
                    return;
                _isClosed = true;
            }
            // Closed outside the lock; a read blocked on the connection thread then fails with an
            // exception, which ends the loop.
            _socket.Close();
        }

        private void ProcessConnection()
        {
            try
            {
                // The NetworkStream is told not to own the socket, so disposing the streams leaves
                // the closing to Disconnect; the BufferedStream lets ReadLine read byte by byte
                // without a socket call for each byte.
                using (NetworkStream network = new NetworkStream(_socket, false))
                using (BufferedStream stream = new BufferedStream(network))
                {
                    // Checked between requests only; a Disconnect during a blocking read ends the
                    // loop through the read failing instead.
                    while (!_closeRequested)
                    {
                        Request request = ReadRequest(stream);
                        // Null means the client closed the connection between requests.
                        if (request == null)
                            break;

                        // Checked under the lock after the read: if Disconnect closed the
                        // connection meanwhile, the request is dropped; otherwise _isBusy keeps a
                        // non-forced Disconnect from closing the socket until the response is
                        // written.
                        lock (_lockClose)
                        {
                            if (_isClosed)
                                break;
                            _isBusy = true;
                        }
                        // Restarted when a request arrives and again after its response, so the
                        // stopwatch measures idle time on the connection.
                        NetworkActivityStopwatch.Reset();
                        NetworkActivityStopwatch.Start();

                        Response response;
                        try
                        {
                            response = _isWebServiceListener ? HandleSoapRequest(request) : HandleWebRequest(request);
                        }
                        catch (Exception ex)
                        {
                            // A handler exception becomes a plain 500 answer, so the connection
                            // stays usable for the next request.
                            _log.ErrorException("Request " + request.Method + " " + request.Path + " from " + ClientName + " failed", ex);
                            response = new Response { Status = "500 Internal Server Error", ContentType = "text/plain", Body = Encoding.ASCII.GetBytes("Internal error") };
                        }

                        // HTTP/1.1 keeps the connection unless the client sends Connection: close;
                        // other versions keep it only on an explicit keep-alive. For example,
                        // HTTP/1.0 with no Connection header gives keepAlive false, and the loop
                        // ends after this response.
                        string connection = request.Header("Connection") ?? "";
                        bool keepAlive = request.Version == "HTTP/1.1"
                            ? !connection.Equals("close", StringComparison.OrdinalIgnoreCase)
                            : connection.Equals("keep-alive", StringComparison.OrdinalIgnoreCase);
                        WriteResponse(stream, response, keepAlive);
                        NetworkActivityStopwatch.Reset();
                        NetworkActivityStopwatch.Start();

                        // Cleared before the keep-alive check, so from here on a Disconnect(false)
                        // closes the socket at once.
                        lock (_lockClose)
                            _isBusy = false;
                        if (!keepAlive)
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // These exceptions are the usual end of a connection closed by either side, so
                // they are logged only at debug level; anything else is logged as an error.
                if (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                    _log.Debug("Connection to {0} ended: {1}", ClientName, ex.Message);
                else
                    _log.ErrorException("HttpServer of " + ClientName, ex);
            }
            finally
            {
                // Reset here because an exception while answering skips the reset inside the loop.
                lock (_lockClose)
                    _isBusy = false;
                // Forced, so the socket is closed whatever state the loop ended in; it does
                // nothing when Disconnect has already closed it.
                Disconnect(true);
                // Set before Disconnected is raised, so a handler of the event already sees the
                // connection as finished.
                IsProcessingFinished = true;
                if (Disconnected != null)
                    Disconnected(this, new DisconnectEventArgs(this));
            }
        }

        #region HTTP
        /// <summary>
        /// Reads one request; null when the client closed the connection before sending one.
        /// </summary>
        private Request ReadRequest(Stream stream)
        {
            // Blank lines before a request line are skipped; a null from ReadLine, at the end of
            // the stream, leaves this loop and makes the method return null.
            string requestLine = ReadLine(stream);
            while (requestLine == "")
                requestLine = ReadLine(stream);
            if (requestLine == null)
                return null;

            // The request line must be exactly method, target and version separated by single
            // spaces; anything else ends the connection through the IOException.
            string[] parts = requestLine.Split(' ');
            if (parts.Length != 3)
                throw new IOException("Bad request line: " + requestLine);

            // Upper-casing the method lets later comparisons such as == "POST" match whatever case
            // the client used.
            Request request = new Request { Method = parts[0].ToUpperInvariant(), Version = parts[2] };
            string target = parts[1];
            // The query string is dropped, so a target /status.htm?x=1 gives the path /status.htm,
            // and form fields come only from a POST body.
            int queryStart = target.IndexOf('?');
            if (queryStart >= 0)
                target = target.Substring(0, queryStart);
            request.Path = target;

            string line;
            // Header lines are read up to the empty line that ends the head, or the end of the
            // stream. A line with no colon, or with one at its start, is ignored; the value is
            // everything after the first colon, trimmed, so it may itself contain colons.
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }

            // A client that sends Expect: 100-continue waits for this interim answer before
            // sending its body, so it is written and flushed before the body is read.
            string expect = request.Header("Expect");
            if (expect != null && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] continueLine = Encoding.ASCII.GetBytes(request.Version + " 100 Continue\r\n\r\n");
                stream.Write(continueLine, 0, continueLine.Length);
                stream.Flush();
            }

            // The body is read only when Content-Length is given; otherwise it stays the empty
            // array.
            string contentLength = request.Header("Content-Length");
            if (contentLength != null)
            {
                request.Body = new byte[int.Parse(contentLength)];
                int offset = 0;
                // Read may return fewer bytes than asked for, so it loops until the whole body has
                // come; a return of 0 means the client closed the connection mid-body.
                while (offset < request.Body.Length)
                {
                    int read = stream.Read(request.Body, offset, request.Body.Length - offset);
                    if (read == 0)
                        throw new IOException("Connection closed inside the request body");
                    offset += read;
                }
            }
            return request;
        }

        /// <summary>
        /// One CRLF-terminated line; null at the end of the stream.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            // Each byte becomes one char, so the head is read as single-byte text; the body never
            // passes through here.
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                // A line ends at LF, and a CR before it is removed, so both CRLF and bare LF
                // endings are accepted.
                if (b == '\n')
                    return line.ToString().TrimEnd('\r');
                line.Append((char)b);
            }
            // At the end of the stream, a partial line is returned as it is; null comes only when
            // nothing was read, which ReadRequest takes for a closed connection.
            return line.Length == 0 ? null : line.ToString();
        }

        private static void WriteResponse(Stream stream, Response response, bool keepAlive)
        {
            StringBuilder head = new StringBuilder();
            // The status line always says HTTP/1.1, whatever version the request had.
            head.Append("HTTP/1.1 ").Append(response.Status).Append("\r\n");
            if (response.ContentType != null)
                head.Append("Content-Type: ").Append(response.ContentType).Append("\r\n");
            // Content-Length is sent even for an empty body, so the client can find where the
            // response ends on a kept-alive connection.
            head.Append("Content-Length: ").Append(response.Body.Length).Append("\r\n");
            foreach (string header in response.Headers)
                head.Append(header).Append("\r\n");
            head.Append("Connection: ").Append(keepAlive ? "keep-alive" : "close").Append("\r\n\r\n");

            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(response.Body, 0, response.Body.Length);
            // Flush pushes the BufferedStream out to the socket; without it the response could
            // stay buffered while the loop blocks reading the next request.
            stream.Flush();
        }
        #endregion

        #region Web service
        /// <summary>
        /// A request with a chargeBoxIdentity header is an OCPP 1.6 call, any other one a call of
        /// the station's own web service. The action is the last segment of the SOAPAction header,
        /// of the action parameter of a SOAP 1.2 Content-Type, or of the WS-Addressing Action.
        /// </summary>
        private Response HandleSoapRequest(Request request)
        {
            // Starts as SOAP 1.2, so a body that is not XML at all gets a SOAP 1.2 fault; once the
            // envelope is parsed, its own namespace is used for both the answer and any fault.
            string envelopeNamespace = Soap12Namespace;
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(new MemoryStream(request.Body));
                XmlElement envelope = document.DocumentElement;
                envelopeNamespace = envelope.NamespaceURI;
                // Elements are found by local name only, so the prefix and SOAP version do not
                // matter; when the header is missing, ChildElement gives null for everything asked
                // of it.
                XmlElement header = ChildElement(envelope, "Header");
                XmlElement body = ChildElement(envelope, "Body");
                if (body == null)
                    throw new ApplicationException("Request has no SOAP body.");

                // The action comes from, in this order: the SOAPAction header, the action
                // parameter of the Content-Type, and then the WS-Addressing Action element; the
                // first one that is not empty wins.
                string action = request.Header("SOAPAction");
                string contentType = request.Header("Content-Type") ?? "";
                int actionParameter = contentType.IndexOf("action=", StringComparison.OrdinalIgnoreCase);
                if (string.IsNullOrEmpty(action) && actionParameter >= 0)
                    action = contentType.Substring(actionParameter + 7).Split(';')[0];
                XmlElement addressingAction = ChildElement(header, "Action");
                if (string.IsNullOrEmpty(action) && addressingAction != null)
                    action = addressingAction.InnerText;
                // Spaces and quotes are stripped, and only the part after the last slash is kept:
                // "ns/Reset" in quotes gives Reset. An action with no slash stays whole, since
                // LastIndexOf gives -1 and Substring(0) keeps everything.
                action = (action ?? "").Trim().Trim('"');
                action = action.Substring(action.LastIndexOf('/') + 1);

                XmlElement chargeBoxIdentity = ChildElement(header, "chargeBoxIdentity");
                _log.Debug("SOAP request {0} from {1}", action, ClientName);

                // Zenvibex methods get the first element of the body, the call's own element; OCPP
                // methods get the whole body and the trimmed charge box identity.
                string result = chargeBoxIdentity != null
                    ? CallOcppMethod(action, body, chargeBoxIdentity.InnerText.Trim())
                    : CallZenvibexMethod(action, ChildElement(body, null));

                // The handler's string is the whole response body, encoded as UTF-8, with the
                // content type of the request's SOAP version.
                return new Response { ContentType = SoapContentType(envelopeNamespace), Body = Encoding.UTF8.GetBytes(result) };
            }
            catch (Exception ex)
            {
                // Any failure, a parse error, a missing body or an unknown action included, is
                // answered as a SOAP fault with status 500 rather than a plain error.
                _log.ErrorException("SOAP request from " + ClientName + " failed", ex);
                return SoapFault(envelopeNamespace, ex.Message);
            }
        }

        /// <summary>
        /// Maps an action name to its WebServiceImpl method, each of which returns the complete
        /// response text; names are compared case-sensitively.
        /// </summary>
        private static string CallZenvibexMethod(string action, XmlNode actionNode)
        {
            switch (action)
            {
                case "StopCharging": return WebServiceImpl.StopCharging(action, actionNode);
                case "UnlockConnector": return WebServiceImpl.UnlockConnector(action, actionNode);
                case "StartCharging": return WebServiceImpl.StartCharging(action, actionNode);
                case "TakeOutOfOperation": return WebServiceImpl.TakeOutOfOperation(action, actionNode);
                case "PutInOperation": return WebServiceImpl.PutInOperation(action, actionNode);
                case "RestartStation": return WebServiceImpl.RestartStation(action, actionNode);
                case "SetLoadProfile": return WebServiceImpl.SetLoadProfile(action, actionNode);
                case "ClearLoadProfile": return WebServiceImpl.ClearLoadProfile(action, actionNode);
                case "QueueSwInstall": return WebServiceImpl.QueueSwInstall(action, actionNode);
                case "GetStationData": return WebServiceImpl.GetStationData(action, actionNode);
                case "RestartVnc": return WebServiceImpl.RestartVnc(action, actionNode);
                case "SocketLidLocking": return WebServiceImpl.SocketLidLocking(action, actionNode);
                case "CableLocking": return WebServiceImpl.CableLocking(action, actionNode);
                default: throw new ApplicationException("Unknown action: " + action);
            }
        }

        /// <summary>
        /// Same mapping for OCPP calls; UnlockConnector here reaches the OCPP method, not the
        /// Zenvibex one of the same name.
        /// </summary>
        private static string CallOcppMethod(string action, XmlNode bodyNode, string chargeBoxIdentity)
        {
            switch (action)
            {
                case "RemoteStopTransaction": return WebServiceImpl.OcppRemoteStopTransaction(action, bodyNode, chargeBoxIdentity);
                case "RemoteStartTransaction": return WebServiceImpl.OcppRemoteStartTransaction(action, bodyNode, chargeBoxIdentity);
                case "UnlockConnector": return WebServiceImpl.OcppUnlockConnector(action, bodyNode, chargeBoxIdentity);
                case "ClearChargingProfile": return WebServiceImpl.OcppClearChargingProfile(action, bodyNode, chargeBoxIdentity);
                case "SetChargingProfile": return WebServiceImpl.OcppSetChargingProfile(action, bodyNode, chargeBoxIdentity);
                case "Reset": return WebServiceImpl.OcppReset(action, bodyNode, chargeBoxIdentity);
                case "GetConfiguration": return WebServiceImpl.OcppGetConfiguration(action, bodyNode, chargeBoxIdentity);
                case "ChangeConfiguration": return WebServiceImpl.OcppChangeConfiguration(action, bodyNode, chargeBoxIdentity);
                case "GetDiagnostics": return WebServiceImpl.OcppGetDiagnostics(action, bodyNode, chargeBoxIdentity);
                case "UpdateFirmware": return WebServiceImpl.OcppUpdateFirmware(action, bodyNode, chargeBoxIdentity);
                default: throw new ApplicationException("Unknown OCPP action: " + action);
            }
        }

        /// <summary>
        /// First child element with the given local name (any, when null); null if there is none.
        /// </summary>
        private static XmlElement ChildElement(XmlNode parent, string localName)
        {
            // A null parent gives null, so calls can be chained through a missing SOAP header
            // without checks.
            if (parent == null)
                return null;
            foreach (XmlNode child in parent.ChildNodes)
            {
                // Text, comment and whitespace nodes are passed over; only elements count.
                if (child is XmlElement && (localName == null || child.LocalName == localName))
                    return (XmlElement)child;
            }
            return null;
        }

        private static string SoapContentType(string envelopeNamespace)
        {
            // SOAP 1.2 is sent as application/soap+xml and SOAP 1.1 as text/xml, both in UTF-8.
            return envelopeNamespace == Soap12Namespace ? "application/soap+xml; charset=utf-8" : "text/xml; charset=utf-8";
        }

        private static Response SoapFault(string envelopeNamespace, string message)
        {
            // The fault follows the envelope's SOAP version: Code and Reason with Receiver for
            // 1.2, faultcode and faultstring with Server for 1.1. Its {1} is filled in by the
            // string.Format below.
            string fault = envelopeNamespace == Soap12Namespace
                ? "<s:Fault><s:Code><s:Value>s:Receiver</s:Value></s:Code><s:Reason><s:Text xml:lang=\"en\">{1}</s:Text></s:Reason></s:Fault>"
                : "<s:Fault><faultcode>s:Server</faultcode><faultstring>{1}</faultstring></s:Fault>";
            // The message is XML-escaped, so an exception text holding < or & cannot break the
            // envelope.
            string envelope = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"{0}\"><s:Body>" + fault + "</s:Body></s:Envelope>",
                envelopeNamespace, SecurityElement.Escape(message));
            return new Response { Status = "500 Internal Server Error", ContentType = SoapContentType(envelopeNamespace), Body = Encoding.UTF8.GetBytes(envelope) };
        }
        #endregion

        #region Web console
        /// <summary>
        /// Pages (.htm) other than the login page and the log files need a session, kept in the
        /// sessionId cookie. The "action" field of a posted form says what to do: LOGIN, CONF (save the
        /// configuration), TRANSFER (save it and transfer the DLMS meters' licences), REBOOT, PUTINOPERATION.
        /// </summary>
        private Response HandleWebRequest(Request request)
        {
            // Form fields are parsed only from a POST body; on a GET, action stays null, which the
            // page filling below treats as plain navigation.
            Response response = new Response();
            Dictionary<string, string> form = ParseForm(request.Method == "POST" ? Encoding.ASCII.GetString(request.Body) : "");
            string action;
            form.TryGetValue("action", out action);

            string path = request.Path;
            // The file is the last path segment, URL-decoded; for / or /logs/ it is empty.
            string file = Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1));
            string sessionId = GetCookie(request, SessionCookie);
            // A sessionId cookie that the session manager does not know counts as not logged in.
            bool isLoggedIn = sessionId != null && _sessionManager.Exists(sessionId);
            string errorString = string.Empty;
            bool rebootNeeded = false;

            // LOGIN is handled without a session; the other actions need one and are otherwise
            // ignored, so the requested page is served as usual.
            if (action == "LOGIN")
            {
                string user, password;
                form.TryGetValue("user", out user);
                form.TryGetValue("password", out password);
                if (IsValidLogin(user, password))
                {
                    sessionId = _sessionManager.GetNewSessionId();
                    // HttpOnly keeps the cookie away from page scripts, and Path=/ sends it with
                    // every request of the console.
                    response.Headers.Add("Set-Cookie: " + SessionCookie + "=" + sessionId + "; Path=/; HttpOnly");
                    isLoggedIn = true;
                    // After a good login, the configuration page is shown instead of the requested
                    // one.
                    file = ConfPage;
                }
                else
                {
                    _log.Warn("Failed web console login from {0}", ClientName);
                    errorString = "Wrong user name or password.";
                }
            }
            else if (isLoggedIn && (action == "CONF" || action == "TRANSFER"))
            {
                // The configuration is saved first, and the licences are transferred only when
                // saving gave no error.
                rebootNeeded = SaveConfiguration(form, out errorString);
                // When either the save or the transfer failed, the action becomes CONF so the page
                // reports only the save; a rebootNeeded already set by the save stays set.
                if (action == "TRANSFER")
                {
                    // the page tells of the transfer only when the licences came; they take effect at the next start
                    if (errorString == string.Empty && TransferLicences(out errorString))
                        rebootNeeded = true;
                    else
                        action = "CONF";
                }
                file = ConfPage;
            }
            else if (isLoggedIn && action == "REBOOT")
            {
                _log.Info("Restart requested from the web console by {0}", ClientName);
                // Queued on the thread pool so the status page is answered before the restart is
                // handled.
                ThreadPool.QueueUserWorkItem(notUsed => Station.Instance.HandleConfigUpdate(new ConfigUpdateRequest { NeedsRestart = true }));
                file = StatusPage;
            }
            else if (isLoggedIn && action == "PUTINOPERATION")
            {
                // 0 means put in operation and 1 means already in operation; any other value is
                // reported as a failure.
                int result = Station.Instance.PutInOperationFromWebUI();
                if (result == 1)
                    errorString = "Station is already in operation.";
                else if (result != 0)
                    errorString = "Station could not be put in operation.";
                file = StatusPage;
            }

            // Log files under /logs/, a folder itself (empty file name) and every .htm page except
            // the login page need a session; other files such as images are served to anyone.
            // Without a session, such a request gets the login page.
            bool needsSession = path.StartsWith("/logs/", StringComparison.OrdinalIgnoreCase)
                                || file == "" || (file.EndsWith(".htm", StringComparison.OrdinalIgnoreCase) && file != LoginPage);
            if (!isLoggedIn && needsSession)
                file = LoginPage;
            // When the file was changed by a login, an action or the lack of a session, the path
            // becomes that page at the root; for example, /x/conf.htm after REBOOT becomes
            // /status.htm.
            if (file != Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1)))
                path = "/" + file;

            // The filled-in pages are built anew for each request, so If-Modified-Since is ignored
            // for them and the file is always read in full.
            bool isTemplate = file == StatusPage || file == ConfPage || file == ReportPage || file == LoginPage;
            DateTime ifModifiedSince;
            // An absent or unparsable If-Modified-Since header gives MinValue, which asks for the
            // file unconditionally.
            if (isTemplate || !DateTime.TryParse(request.Header("If-Modified-Since"), out ifModifiedSince))
                ifModifiedSince = DateTime.MinValue;

            string mimeType;
            byte[] content;
            DateTime lastModified;
            WebServerImpl.GetFileResult found = WebServerImpl.GetFile(path, file, ifModifiedSince, out mimeType, out content, out lastModified);
            if (found == WebServerImpl.GetFileResult.FileNotFound)
            {
                response.Status = "404 Not Found";
                response.ContentType = "text/plain";
                response.Body = Encoding.ASCII.GetBytes("Not found: " + request.Path);
                return response;
            }
            if (found == WebServerImpl.GetFileResult.FileNotModified)
            {
                response.Status = "304 Not Modified";
                return response;
            }

            // The configuration page shows CONF, TRANSFER or LOGIN as its action and NAVCONF for
            // any other, null included; the status page gets the action or NAVSTATUS. On the login
            // page, the error replaces the commented-out alert placeholder. Only other, static
            // files get Last-Modified, since only they can later be answered 304.
            if (file == ConfPage)
                WebServerImpl.FillInConfPage(ref content, action == "CONF" || action == "TRANSFER" || action == "LOGIN" ? action : "NAVCONF", rebootNeeded, errorString);
            else if (file == StatusPage)
                WebServerImpl.FillInStatusPage(ref content, action ?? "NAVSTATUS", rebootNeeded, errorString, _serverIP, _serverPort);
            else if (file == ReportPage)
                WebServerImpl.FillInStationReport(ref content);
            else if (file == LoginPage && errorString != string.Empty)
                content = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(content).Replace("<!--div class='alert'>ALERT_HERE</div-->", "<div class='alert'>" + errorString + "</div>"));
            else
                response.Headers.Add("Last-Modified: " + lastModified.ToUniversalTime().ToString("R"));

            // An empty MIME type from WebServerImpl is sent as generic binary.
            response.ContentType = mimeType == "" ? "application/octet-stream" : mimeType;
            response.Body = content;
            return response;
        }

        /// <summary>
        /// Checks the pair against data\Users.Dat of the web root, one "user;password" a line.
        /// </summary>
        private static bool IsValidLogin(string user, string password)
        {
            // An empty user name or a missing password field never logs in.
            if (string.IsNullOrEmpty(user) || password == null)
                return false;
            // The file is read on each login, so changes to it take effect without a restart; the
            // user name is trimmed before comparing, while everything after the first semicolon is
            // the password and is compared exactly.
            foreach (string line in File.ReadAllLines(WebServerImpl.MyWebServerRoot + "data\\Users.Dat"))
            {
                int n = line.IndexOf(';');
                if (n > 0 && line.Substring(0, n).Trim() == user && line.Substring(n + 1) == password)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the settings of the configuration form to the settings file and applies them.
        /// Returns true when they take effect only after a restart (network or socket settings
        /// changed, ChStatSettings.CompareTo). A field missing from the form keeps its value.
        /// </summary>
        private static bool SaveConfiguration(Dictionary<string, string> form, out string errorString)
        {
            errorString = string.Empty;
            try
            {
                // Edits go to a copy, so Current stays as it was until the file is written and the
                // station applies it, and CompareTo can tell what changed.
                ChStatSettings current = ChStatSettings.Current;
                ChStatSettings s = CopyOf(current);

                s.StationCode = Text(form, "generalStationId", s.StationCode);
                s.MonitoringWSAddress = Text(form, "generalCvWsAddress", s.MonitoringWSAddress);
                // A posted form holds a checkbox only when it is ticked, so a missing checkbox
                // field turns its setting off, unlike text and number fields, which keep their
                // value when missing; Plug and charge ticked means no authentication.
                s.RequiresAuthentication = !form.ContainsKey("generalPlugAndCharge");
                s.MaxCurrentForStation = Number(form, "generalMaxCurrentForStation", s.MaxCurrentForStation);
                s.AuthenticationCommTimeoutSeconds = Number(form, "generalAuthenticationCommTimeoutSeconds", s.AuthenticationCommTimeoutSeconds);
                s.CardNumberForFreeCharging = Text(form, "generalCardNumberForFreeCharging", s.CardNumberForFreeCharging);
                s.WelcomeScreen = Text(form, "generalWelcomeScreen", s.WelcomeScreen);
                s.LimitedMaxCurrent = Number(form, "generalLimitedMaxCurrent", s.LimitedMaxCurrent);
                s.EnableSelfTest = form.ContainsKey("generalEnableSelfTest");
                s.MonitoringCommunicationProtocol = (CentralSystemCommProtocolEnum)Number(form, "generalCentralSystemProtocol", (int)s.MonitoringCommunicationProtocol);
                s.PowerManagementType = (PowerManagementTypeEnum)Number(form, "generalPowerManagementType", (int)s.PowerManagementType);
                s.AuthenticationMethodVersion = Text(form, "generalAuthenticationMethodVersion", s.AuthenticationMethodVersion);
                s.DefaultCulture = Text(form, "defaultCulture", s.DefaultCulture);

                s.MyIP = Text(form, "commEthIpAddress", s.MyIP);
                s.Subnetmask = Text(form, "commEthMask", s.Subnetmask);
                s.DNS = Text(form, "commEthDns", s.DNS);
                s.DefaultGateway = Text(form, "commEthGateway", s.DefaultGateway);

                // Only the first two charging spots are taken from the form, with fields prefixed
                // socket1 and socket2.
                for (int i = 0; i < s.ChargingSpots.Length && i < 2; i++)
                {
                    ChStatSettings.ChSpotSettings spot = s.ChargingSpots[i];
                    string prefix = "socket" + (i + 1);
                    spot.SocketType = Number(form, prefix + "type", spot.SocketType);
                    spot.MeterCommunicationType = Number(form, prefix + "commtype", spot.MeterCommunicationType);
                    spot.MeterIP = Text(form, prefix + "CommCounterAddress", spot.MeterIP);
                    spot.MeterPort = Number(form, prefix + "CommPort", spot.MeterPort);
                    spot.MeterSerial = Text(form, prefix + "CommSerial", spot.MeterSerial);
                    spot.CustomMaxCurrentForSocket = Number(form, prefix + "CustomMaxCurrent", spot.CustomMaxCurrentForSocket);
                    spot.CustomMaxCurrentSinglePhase = Number(form, prefix + "CustomMaxCurrSinglePhase", spot.CustomMaxCurrentSinglePhase);
                    spot.IsChargingPowerThreePhase = form.ContainsKey(prefix + "ChargingThreePhase");
                }

                s.PrepForChargingExpiredTime = Number(form, "prepForChargingExpiredTime", s.PrepForChargingExpiredTime);
                s.BlockingTimeBeforeReservation = Number(form, "blockingTimeBeforeReservation", s.BlockingTimeBeforeReservation);
                s.WaitingTimeAfterReservationStarted = Number(form, "waitingTimeAfterReservationStarted", s.WaitingTimeAfterReservationStarted);
                s.DataSendingIntervalWhileCharging = Number(form, "dataSendingIntervalWhileCharging", s.DataSendingIntervalWhileCharging);
                s.DataSendingIntervalWhileWaiting = Number(form, "dataSendingIntervalWhileWaiting", s.DataSendingIntervalWhileWaiting);
                s.EventBundlingInterval = Number(form, "eventBundlingInterval", s.EventBundlingInterval);
                s.WarningTimeBeforeReservation = Number(form, "warningTimeBeforeReservation", s.WarningTimeBeforeReservation);

                s.CommunicationWatchdog.Enabled = form.ContainsKey("commWdogEnabled");
                s.CommunicationWatchdog.PingAddress = Text(form, "commWdogPingAddress", s.CommunicationWatchdog.PingAddress);
                s.CommunicationWatchdog.PingInterval = Number(form, "commWdogPingInterval", s.CommunicationWatchdog.PingInterval);
                s.CommunicationWatchdog.RestartAfterFailedSubsequentPings = Number(form, "commWdogRestartAfter", s.CommunicationWatchdog.RestartAfterFailedSubsequentPings);

                s.DigitalIO.ParkingOccupied = form.ContainsKey("cbPoEn");
                s.DigitalIO.ParkingOccupiedNormallyOff = form.ContainsKey("cbPoNo");
                s.DigitalIO.DecreasePower = form.ContainsKey("cbDpEn");
                s.DigitalIO.DecreasePowerNormallyOff = form.ContainsKey("cbDpNo");
                // "1" selects input 1 and anything else input 2; when the field is missing, the
                // current choice is kept by first turning it into "1" or "2".
                s.DigitalIO.DecreasePowerInput1 = Text(form, "dpInput", s.DigitalIO.DecreasePowerInput1 ? "1" : "2") == "1";
                s.DigitalIO.ProtectionTripping = form.ContainsKey("cbPtEn");
                s.DigitalIO.ProtectionTrippingNormallyOff = form.ContainsKey("cbPtNo");
                s.DigitalIO.RCDAutoreclosure = form.ContainsKey("cbPtRcdFunc");
                s.AutoRebootOnSocketError = form.ContainsKey("cbRbtOnSockErr");

                // Compared before writing, against the settings still in use; any difference is
                // taken to need a restart.
                bool needsRestart = s.CompareTo(current) != 0;
                // When writing fails, nothing is applied and no restart is reported.
                if (!s.WriteToFile(_log))
                {
                    errorString = "Configuration could not be saved.";
                    return false;
                }
                _log.Info("Configuration saved from the web console. Needs restart: {0}", needsRestart);
                // The station is told of the new configuration only after the file has been
                // written.
                Station.Instance.HandleConfigUpdate(new ConfigUpdateRequest { WasConfigUpdated = true });
                return needsRestart;
            }
            catch (Exception ex)
            {
                // A number field that is not an integer makes int.Parse throw, so nothing is
                // written, and the escaped message is shown on the page.
                _log.ErrorException("Saving configuration from the web console failed", ex);
                errorString = "Configuration was not saved: " + SecurityElement.Escape(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Downloads "&lt;serial&gt;.lic" of each socket's DLMS meter that has a serial into Const.LocalLicenceFolder, as
        /// the start does for Milevex meters. True when there was one and every one came.
        /// </summary>
        private static bool TransferLicences(out string errorString)
        {
            errorString = string.Empty;
            bool any = false;
            // Spots whose meter is not DLMS, or has no serial, are skipped.
            foreach (ChStatSettings.ChSpotSettings spot in ChStatSettings.Current.ChargingSpots)
            {
                if (spot.MeterCommunicationTypeEnum != MeterCommunicationType.DLMS || string.IsNullOrEmpty(spot.MeterSerial))
                    continue;
                any = true;
                // A failure is added to the message and the other meters are still tried; the
                // serial is escaped because the message goes into the page.
                if (!OperationsManager.DownloadLicenceFile(spot.MeterSerial + ".lic", Const.LocalLicenceFolder))
                    errorString += "Licence file " + SecurityElement.Escape(spot.MeterSerial) + ".lic could not be transferred. ";
            }
            if (!any)
                errorString = "No DLMS meter with a serial: no licence to transfer.";
            // True only when at least one meter qualified and every download succeeded; two DLMS
            // meters with one failed download give false and one error sentence.
            return errorString == string.Empty;
        }

        /// <summary>
        /// An independent copy, nested objects included, through the settings file's XML form.
        /// </summary>
        private static ChStatSettings CopyOf(ChStatSettings settings)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ChStatSettings));
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.Serialize(ms, settings);
                // Rewound so Deserialize reads the XML just written from its start.
                ms.Position = 0;
                return (ChStatSettings)serializer.Deserialize(ms);
            }
        }

        private static string Text(Dictionary<string, string> form, string name, string currentValue)
        {
            string value;
            // A field sent empty gives an empty string, not the current value; only a missing
            // field keeps the current value.
            return form.TryGetValue(name, out value) ? value.Trim() : currentValue;
        }

        private static int Number(Dictionary<string, string> form, string name, int currentValue)
        {
            string value;
            // A field present but empty or not numeric makes int.Parse throw, which
            // SaveConfiguration turns into an error message.
            return form.TryGetValue(name, out value) ? int.Parse(value.Trim()) : currentValue;
        }

        /// <summary>
        /// Fields of an application/x-www-form-urlencoded body.
        /// </summary>
        private static Dictionary<string, string> ParseForm(string data)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            // A pair with no '=' gets an empty value, and a repeated name keeps its last value;
            // '+' becomes a space before percent-decoding, so a literal plus must come as %2B.
            foreach (string pair in data.Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                int n = pair.IndexOf('=');
                string name = n < 0 ? pair : pair.Substring(0, n);
                string value = n < 0 ? "" : pair.Substring(n + 1);
                form[Uri.UnescapeDataString(name.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return form;
        }

        private static string GetCookie(Request request, string name)
        {
            string cookies = request.Header("Cookie");
            if (cookies == null)
                return null;
            // Cookies are split at semicolons and their names trimmed; the first one with the
            // given name wins.
            foreach (string cookie in cookies.Split(';'))
            {
                int n = cookie.IndexOf('=');
                if (n > 0 && cookie.Substring(0, n).Trim() == name)
                    return cookie.Substring(n + 1).Trim();
            }
            return null;
        }
        #endregion
    }
}
