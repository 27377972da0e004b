namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;

    using Zenvibex.ObraNia.ChargingStation.IEC15118.Messages;

    /// <summary>
    /// One ISO 15118-2 session with a vehicle. It answers, in the order of the standard,
    /// SessionSetupReq, AuthorizationReq, PowerDeliveryReq (Start), ChargingStatusReq,
    /// PowerDeliveryReq (Stop) and SessionStopReq. A request out of that order, or for another
    /// SessionID, gets a FAILED answer and ends the session.
    /// </summary>
    public class CommunicationSession
    {
        public class GotCarIdEventArgs : EventArgs
        {
            public GotCarIdEventArgs(string carId)
            {
                CarId = carId;
            }

            public string CarId { get; private set; }
        }

        /// <summary>
        /// The session only moves forward through these states; nothing leads back to
        /// WaitingForSetup.
        /// </summary>
        private enum StateEnum { WaitingForSetup, Authorizing, Authorized, Charging, ChargingStopped }

        private readonly HighLevelCommSessionManager _manager;
        private readonly Action _disconnect;
        /// <summary>
        /// Created stopped, so no timeout runs before the first request. It is armed after each
        /// answer and stopped on each request.
        /// </summary>
        private readonly Timer _sequenceTimer;
        private StateEnum _state = StateEnum.WaitingForSetup;
        private volatile bool _ended;
        private volatile bool _evToStopCharging;
        /// <summary>
        /// Sent in answers until SessionSetupReq assigns the real ID; the ID is not checked while
        /// in WaitingForSetup.
        /// </summary>
        private string _sessionId = "00";
        private AC_EVSEStatusType _evseStatus;

        /// <summary>
        /// These are set from other threads. Each use copies the delegate to a local first, so a
        /// concurrent change cannot make it null between the check and the call.
        /// </summary>
        private volatile Func<bool> _isAuthenticated;
        private volatile Action _waitingForChargingStatusReq;
        private volatile Func<bool, AC_EVSEStatusType> _startChargingProcess;
        private volatile Func<bool, bool> _stopCharging;

        /// <summary>
        /// The vehicle sent no request within the sequence timeout. The session ends after this event.
        /// </summary>
        public event EventHandler<EventArgs> CommunicationTimeout;

        /// <summary>
        /// The vehicle's EVCCID from SessionSetupReq. Raised on a pool thread, so the answer does not
        /// wait for the authentication.
        /// </summary>
        public event EventHandler<GotCarIdEventArgs> GotCarId;

        internal CommunicationSession(HighLevelCommSessionManager manager, string socketCode, Action disconnect)
        {
            _manager = manager;
            SocketCode = socketCode;
            _disconnect = disconnect;
            _sequenceTimer = new Timer(SequenceTimeout, null, Timeout.Infinite, Timeout.Infinite);
        }

        public string SocketCode { get; private set; }

        internal bool IsEnded
        {
            get { return _ended; }
        }

        /// <summary>
        /// Answers AuthorizationReq: Finished once it returns true, Ongoing until then.
        /// </summary>
        public void SetIsAuthenticatedMethod(Func<bool> method)
        {
            _isAuthenticated = method;
        }

        /// <summary>
        /// Called when the vehicle is authorized, while the session waits for it to start charging
        /// and report its charging status.
        /// </summary>
        public void SetWaitingForChargingStatusReqMethod(Action method)
        {
            _waitingForChargingStatusReq = method;
        }

        /// <summary>
        /// Called on PowerDeliveryReq Start; the returned status goes to the vehicle.
        /// </summary>
        public void SetStartChargingProcessMethod(Func<bool, AC_EVSEStatusType> method)
        {
            _startChargingProcess = method;
        }

        /// <summary>
        /// Called with true when the vehicle stops charging (PowerDeliveryReq Stop, or SessionStopReq while charging).
        /// </summary>
        public void SetStopChargingMethod(Func<bool, bool> method)
        {
            _stopCharging = method;
        }

        /// <summary>
        /// The following answers ask the vehicle to stop charging (EVSENotification StopCharging).
        /// </summary>
        public void SignalEvToStopCharging()
        {
            _evToStopCharging = true;
        }

        /// <summary>
        /// Ends the session and closes the connection to the vehicle.
        /// </summary>
        public void Reset(string reason)
        {
            // Set first, so a request handled meanwhile answers FAILED and does not re-arm the
            // timer.
            _ended = true;
            _sequenceTimer.Change(Timeout.Infinite, Timeout.Infinite);
            Trace.WriteLine("IEC15118: session " + _sessionId + " on socket " + SocketCode + " ended: " + reason);
            _disconnect();
        }

        /// <summary>
        /// Answers one V2G message of the vehicle.
        /// </summary>
        internal string Handle(string requestXml)
        {
            // Stopped first so the timeout cannot fire while a slow callback, such as the start
            // callback, is running.
            _sequenceTimer.Change(Timeout.Infinite, Timeout.Infinite);

            // Malformed XML, a missing Body or an empty Body throws here, and the exception leaves
            // Handle with the timer stopped. Element names are looked up with no namespace.
            XElement message = XElement.Parse(requestXml);
            XElement request = message.Element("Body").Elements().First();
            string name = request.Name.LocalName;
            var content = new List<XElement>();
            string responseCode;

            // The order matters. An ended session always answers SequenceError. After setup, a
            // foreign SessionID is refused before the message is looked at, even for
            // SessionSetupReq.
            if (_ended)
                responseCode = "FAILED_SequenceError";
            else if (_state != StateEnum.WaitingForSetup && (string)message.Element("Header").Element("SessionID") != _sessionId)
                responseCode = "FAILED_UnknownSession";
            else if (name == "SessionSetupReq")
                responseCode = SessionSetup(request, content);
            else if (name == "AuthorizationReq")
                responseCode = Authorization(content);
            else if (name == "PowerDeliveryReq")
                responseCode = PowerDelivery(request, content);
            else if (name == "ChargingStatusReq")
                responseCode = ChargingStatus(content);
            else if (name == "SessionStopReq")
                responseCode = SessionStop();
            else
                responseCode = "FAILED_SequenceError";

            // ISO 15118-2: after a FAILED answer the EVSE stops the session.
            if (responseCode.StartsWith("FAILED"))
                _ended = true;
            // An ended session gets no new timeout.
            if (!_ended)
                _sequenceTimer.Change(_manager.SequenceTimeoutMs, Timeout.Infinite);

            // Example: "SessionSetupReq" gives "SessionSetupRes"; a name without Req, such as
            // "Foo", gives "FooRes".
            string responseName = (name.EndsWith("Req") ? name.Substring(0, name.Length - 3) : name) + "Res";
            // ResponseCode goes first in the response body, ahead of whatever the handler added.
            content.Insert(0, new XElement("ResponseCode", responseCode));
            return new XElement("V2G_Message",
                                new XElement("Header", new XElement("SessionID", _sessionId)),
                                new XElement("Body", new XElement(responseName, content))).ToString(SaveOptions.DisableFormatting);
        }

        private string SessionSetup(XElement request, List<XElement> content)
        {
            if (_state != StateEnum.WaitingForSetup)
                return "FAILED_SequenceError";

            string carId = (string)request.Element("EVCCID");
            // 8 random bytes give 16 upper-case hex digits: BitConverter gives "1A-2B-..." and the
            // dashes are removed.
            var id = new byte[8];
            new Random().NextBytes(id);
            _sessionId = BitConverter.ToString(id).Replace("-", "");
            _state = StateEnum.Authorizing;

            // The manager learns of the session before GotCarId is raised.
            _manager.OnNewSession(this);
            ThreadPool.QueueUserWorkItem(RaiseGotCarId, carId);

            content.Add(new XElement("EVSEID", SocketCode));
            return "OK_NewSessionEstablished";
        }

        private void RaiseGotCarId(object carId)
        {
            try
            {
                EventHandler<GotCarIdEventArgs> handler = GotCarId;
                if (handler != null)
                    handler(this, new GotCarIdEventArgs((string)carId));
            }
            catch (Exception ex)
            {
                // Caught because an unhandled exception on a pool thread ends the process.
                Trace.WriteLine("IEC15118: GotCarId handler failed: " + ex);
            }
        }

        private string Authorization(List<XElement> content)
        {
            // Repeated AuthorizationReq messages are allowed once authorized; the waiting callback
            // runs only on the first Finished.
            if (_state != StateEnum.Authorizing && _state != StateEnum.Authorized)
                return "FAILED_SequenceError";

            Func<bool> isAuthenticated = _isAuthenticated;
            // With no method set, the answer stays Ongoing.
            bool finished = isAuthenticated != null && isAuthenticated();
            content.Add(new XElement("EVSEProcessing", finished ? "Finished" : "Ongoing"));

            if (finished && _state == StateEnum.Authorizing)
            {
                _state = StateEnum.Authorized;
                Action waiting = _waitingForChargingStatusReq;
                if (waiting != null)
                    waiting();
            }
            return "OK";
        }

        private string PowerDelivery(XElement request, List<XElement> content)
        {
            string chargeProgress = (string)request.Element("ChargeProgress");
            if (chargeProgress == "Start")
            {
                Func<bool, AC_EVSEStatusType> start = _startChargingProcess;
                if (_state != StateEnum.Authorized || start == null)
                    return "FAILED_SequenceError";

                // The returned status is kept for later ChargingStatus and PowerDelivery Stop
                // answers, and it is sent even when the switch did not close.
                _evseStatus = start(true);
                content.Add(EvseStatus());
                // If the switch did not close, the state stays Authorized and the FAILED code ends
                // the session.
                if (!_evseStatus.PowerSwitchClosed)
                    return "FAILED_PowerDeliveryNotApplied";
                _state = StateEnum.Charging;
                return "OK";
            }
            if (chargeProgress == "Stop")
            {
                if (_state != StateEnum.Charging)
                    return "FAILED_SequenceError";

                StopCharging();
                content.Add(EvseStatus());
                return "OK";
            }
            // Any other ChargeProgress value, or none, ends the session.
            return "FAILED";
        }

        private string ChargingStatus(List<XElement> content)
        {
            if (_state != StateEnum.Charging)
                return "FAILED_SequenceError";

            content.Add(new XElement("EVSEID", SocketCode));
            content.Add(EvseStatus());
            return "OK";
        }

        private string SessionStop()
        {
            if (_state == StateEnum.WaitingForSetup)
                return "FAILED_SequenceError";

            if (_state == StateEnum.Charging)
                StopCharging();
            // The timer is not re-armed and the connection is not closed here.
            _ended = true;
            return "OK";
        }

        private void StopCharging()
        {
            _state = StateEnum.ChargingStopped;
            // This makes the status sent with PowerDelivery Stop show the switch open.
            _evseStatus.PowerSwitchClosed = false;
            Func<bool, bool> stop = _stopCharging;
            if (stop != null)
                stop(true);
        }

        private XElement EvseStatus()
        {
            // Once SignalEvToStopCharging has been called, every later status asks for
            // StopCharging, whatever the callback reported.
            EVSENotificationType notification = _evToStopCharging ? EVSENotificationType.StopCharging : _evseStatus.EVSENotification;
            // RCD goes through XmlConvert, giving "true" or "false" as xs:boolean needs;
            // bool.ToString would give "True".
            return new XElement("AC_EVSEStatus",
                                new XElement("NotificationMaxDelay", _evseStatus.NotificationMaxDelay),
                                new XElement("EVSENotification", notification),
                                new XElement("RCD", XmlConvert.ToString(_evseStatus.RCD)));
        }

        private void SequenceTimeout(object state)
        {
            if (_ended)
                return;

            try
            {
                EventHandler<EventArgs> handler = CommunicationTimeout;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("IEC15118: CommunicationTimeout handler failed: " + ex);
            }
            // The handler may itself end the session, hence this second check before Reset.
            if (!_ended)
                Reset("No request from the vehicle within " + _manager.SequenceTimeoutMs + " ms");
        }
    }
}
