// Stand-in for the central system the charging station reports to (ChStatSettings.MonitoringWSAddress). One HTTP
// program on loopback answers:
//   - the Zenvibex monitoring web service (SOAP 1.1, http://tempuri.org/) that Common.MonitoringWS.Service calls:
//     GetRfidAuthentication V1/V2/V3, BeforeStartedCharging, AfterFinishedCharging, StoreChStatStatus, StoreChStatEvents;
//   - the OCPP 1.6 central system (SOAP 1.2, urn://Ocpp/Cs/2015/10/) that Ocpp.CentralSystemService1_6Client calls:
//     BootNotification, Heartbeat, Authorize, StartTransaction, StopTransaction, MeterValues, StatusNotification,
//     DiagnosticsStatusNotification, FirmwareStatusNotification;
//   - GET of plain files under <data folder>/Licence/, <data folder>/Software/ and <data folder>/ZIP/ (the station's
//     licence, software and software-package downloads), at any address path that holds such a segment.
// Both protocols are told apart by the SOAP envelope, so one address serves either. Every request is printed (and
// appended to received.log in the data folder). Answers come from the data folder's files, read on every request:
//   cards.txt         card or car id; known|blocked|expired; user id; user identification id; culture; name
//   reservations.txt  reservation id; socket code; user id; from; to (local time yyyy-MM-dd HH:mm)
//   chargings.txt     written by this program: charging (= transaction) id; meter at start in kWh
//
// Usage: mono CentralSystem.exe <port> [data folder, default .] [--heartbeat <s>, default 60] [--clock-offset <s>]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using EventType = Zenvibex.ObraNia.ChargingStation.Common.BE.EventType;
using UserAuthOnResponseErrorEnum = Zenvibex.ObraNia.ChargingStation.Common.BE.UserAuthOnResponseErrorEnum;
using Zenvibex.ObraNia.ChargingStation.Common.MonitoringWS;
using Zenvibex.ObraNia.ChargingStation.Ocpp.CentralSystemService1_6Client;

namespace Zenvibex.CentralSystem
{
    /// <summary>
    /// Serves requests one at a time on the main thread: GET goes to ServeFile, and anything else
    /// is parsed as a SOAP envelope and routed by its namespace to the monitoring or OCPP handler,
    /// where a thrown exception becomes a SOAP fault with status 500. Charging ids continue from
    /// the largest id in chargings.txt plus one, and each meter reading at start is kept both in
    /// memory and in that file, so charged energy can still be computed after a restart.
    /// </summary>
    public static class Program
    {
        private const string Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string Soap12 = "http://www.w3.org/2003/05/soap-envelope";
        private const string Addressing = "http://www.w3.org/2005/08/addressing";
        private const string Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        private static string _folder = ".";
        private static int _heartbeatSeconds = 60;
        private static TimeSpan _clockOffset = TimeSpan.Zero;
        private static readonly Dictionary<int, double> _meterAtStart = new Dictionary<int, double>();
        private static int _nextChargingId = 1;

        private class Card
        {
            public string Number, State, Culture, Name;
            public int UserId, IdentificationId;
        }

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: CentralSystem.exe <port> [data folder] [--heartbeat <s>] [--clock-offset <s>]");
                return 1;
            }
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--heartbeat")
                    _heartbeatSeconds = int.Parse(args[++i]);
                else if (args[i] == "--clock-offset")
                    _clockOffset = TimeSpan.FromSeconds(double.Parse(args[++i], CultureInfo.InvariantCulture));
                else
                    _folder = args[i];
            }
            LoadChargings();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Print("Central system listening on http://127.0.0.1:{0}/ (data folder {1})", port, Path.GetFullPath(_folder));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    if (context.Request.HttpMethod == "GET")
                        ServeFile(context);
                    else
                        Answer(context);
                }
                catch (Exception ex)
                {
                    Print("Could not answer {0} {1}: {2}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, ex.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static DateTime Now
        {
            get { return DateTime.Now + _clockOffset; }
        }

        private static void Print(string format, params object[] args)
        {
            string line = DateTime.Now.ToString("HH:mm:ss ") + string.Format(CultureInfo.InvariantCulture, format, args);
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(_folder, "received.log"), line + Environment.NewLine);
        }

        #region Files

        private static void ServeFile(HttpListenerContext context)
        {
            string[] segments = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            int start = Array.FindIndex(segments, s => s == "Licence" || s == "Software" || s == "ZIP");
            string path = start < 0 || segments.Contains("..") ? null : Path.Combine(_folder, string.Join("/", segments, start, segments.Length - start));
            if (path == null || !File.Exists(path))
            {
                context.Response.StatusCode = 404;
                Print("GET {0} -> 404 not found", context.Request.Url.AbsolutePath);
                return;
            }
            byte[] content = File.ReadAllBytes(path);
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
            Print("GET {0} -> {1} bytes", context.Request.Url.AbsolutePath, content.Length);
        }

        private static List<string[]> ReadTable(string fileName)
        {
            string path = Path.Combine(_folder, fileName);
            if (!File.Exists(path))
                return new List<string[]>();
            return File.ReadAllLines(path)
                .Where(line => line.Trim() != "" && !line.TrimStart().StartsWith("#"))
                .Select(line => line.Split(';').Select(field => field.Trim()).ToArray())
                .ToList();
        }

        private static Card FindCard(string number)
        {
            string wanted = (number ?? "").Replace("-", "").ToUpperInvariant();
            foreach (string[] f in ReadTable("cards.txt"))
            {
                if (f[0].Replace("-", "").ToUpperInvariant() == wanted)
                    return new Card { Number = f[0], State = f[1], UserId = int.Parse(f[2]), IdentificationId = int.Parse(f[3]), Culture = f[4], Name = f[5] };
            }
            return null;
        }

        private static Reservation[] CurrentReservations()
        {
            return ReadTable("reservations.txt")
                .Select(f => new Reservation
                {
                    ReservId = long.Parse(f[0]),
                    SocketCode = f[1],
                    UserId = int.Parse(f[2]),
                    From = DateTime.ParseExact(f[3], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    To = DateTime.ParseExact(f[4], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                })
                .Where(r => r.To > Now)
                .ToArray();
        }

        private static void LoadChargings()
        {
            foreach (string[] f in ReadTable("chargings.txt"))
            {
                int id = int.Parse(f[0]);
                _meterAtStart[id] = double.Parse(f[1], CultureInfo.InvariantCulture);
                _nextChargingId = Math.Max(_nextChargingId, id + 1);
            }
        }

        /// <summary>Hands out the next charging (transaction) id and keeps the meter reading it started at.</summary>
        private static int StartCharging(double meterKWh)
        {
            int id = _nextChargingId++;
            _meterAtStart[id] = meterKWh;
            File.AppendAllText(Path.Combine(_folder, "chargings.txt"), id + ";" + meterKWh.ToString(CultureInfo.InvariantCulture) + Environment.NewLine);
            return id;
        }

        private static string ChargedEnergy(int id, double meterKWh)
        {
            double start;
            if (!_meterAtStart.TryGetValue(id, out start))
                return "unknown charging id";
            return string.Format(CultureInfo.InvariantCulture, "charged {0:0.###} kWh", meterKWh - start);
        }

        #endregion

        #region SOAP

        private static void Answer(HttpListenerContext context)
        {
            XmlDocument request = new XmlDocument();
            request.Load(context.Request.InputStream);
            XmlElement envelope = request.DocumentElement;
            string soap = envelope.NamespaceURI;
            XmlElement body = Child(envelope, "Body");
            XmlElement call = body == null ? null : body.ChildNodes.OfType<XmlElement>().FirstOrDefault();

            MemoryStream answer = new MemoryStream();
            XmlWriter writer = XmlWriter.Create(answer, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
            writer.WriteStartElement("s", "Envelope", soap);
            try
            {
                if (call == null)
                    throw new InvalidOperationException("The request has no SOAP body.");
                if (soap == Soap11)
                {
                    writer.WriteStartElement("Body", soap);
                    AnswerMonitoring(call, writer);
                }
                else if (soap == Soap12)
                {
                    XmlElement header = Child(envelope, "Header");
                    AnswerOcpp(call, header, writer);
                }
                else
                    throw new InvalidOperationException("Not a SOAP 1.1 or 1.2 envelope: " + soap);
                context.Response.StatusCode = 200;
            }
            catch (Exception ex)
            {
                Print("Fault for {0}: {1}", call == null ? "?" : call.LocalName, ex.Message);
                writer.Flush();
                answer.SetLength(0);
                writer = XmlWriter.Create(answer, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
                writer.WriteStartElement("s", "Envelope", soap);
                writer.WriteStartElement("Body", soap);
                WriteFault(writer, soap, ex.Message);
                context.Response.StatusCode = 500;
            }
            writer.WriteEndDocument();
            writer.Flush();

            context.Response.ContentType = (soap == Soap12 ? "application/soap+xml" : "text/xml") + "; charset=utf-8";
            context.Response.ContentLength64 = answer.Length;
            answer.WriteTo(context.Response.OutputStream);
        }

        private static void WriteFault(XmlWriter writer, string soap, string message)
        {
            writer.WriteStartElement("Fault", soap);
            if (soap == Soap12)
            {
                writer.WriteStartElement("Code", soap);
                writer.WriteElementString("Value", soap, "s:Receiver");
                writer.WriteEndElement();
                writer.WriteStartElement("Reason", soap);
                writer.WriteStartElement("Text", soap);
                writer.WriteAttributeString("xml", "lang", null, "en");
                writer.WriteString(message);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            else
            {
                writer.WriteElementString("faultcode", "s:Server");
                writer.WriteElementString("faultstring", message);
            }
            writer.WriteEndElement();
        }

        private static XmlElement Child(XmlElement parent, string localName)
        {
            return parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == localName);
        }

        /// <summary>Text of a wrapped-style argument; null when it is missing or xsi:nil.</summary>
        private static string Arg(XmlElement call, string name)
        {
            XmlElement e = Child(call, name);
            if (e == null || e.GetAttribute("nil", Xsi) == "true")
                return null;
            return e.InnerText;
        }

        private static T Read<T>(XmlElement element, XmlRootAttribute root)
        {
            XmlSerializer serializer = root == null ? new XmlSerializer(typeof(T)) : new XmlSerializer(typeof(T), root);
            return (T)serializer.Deserialize(new XmlNodeReader(element));
        }

        private static void Write(XmlWriter writer, object value, XmlRootAttribute root)
        {
            XmlSerializer serializer = root == null ? new XmlSerializer(value.GetType()) : new XmlSerializer(value.GetType(), root);
            serializer.Serialize(writer, value);
        }

        #endregion

        #region Zenvibex monitoring web service

        private static void AnswerMonitoring(XmlElement call, XmlWriter writer)
        {
            string method = call.LocalName;
            object result;
            switch (method)
            {
                case "GetRfidAuthentication":
                case "GetRfidAuthenticationV2":
                case "GetRfidAuthenticationV3":
                    result = Authenticate(method, Arg(call, "identificationType"), Arg(call, "cardNumber"), Arg(call, "stationCode"), Arg(call, "socketCode"));
                    break;
                case "BeforeStartedCharging":
                    {
                        float meter = XmlConvert.ToSingle(Arg(call, "meterValue"));
                        int id = StartCharging(meter);
                        Print("BeforeStartedCharging station {0} socket {1} user identification {2} meter {3} kWh at {4} reservation {5} -> charging id {6}",
                            Arg(call, "chStatCode"), Arg(call, "chSocCode"), Arg(call, "userIdentificationId") ?? "none", meter,
                            Arg(call, "chargingStarted"), Arg(call, "reservationId") ?? "none", id);
                        result = new UserChargStartResponse { ChargId = id };
                        break;
                    }
                case "AfterFinishedCharging":
                    {
                        int id = XmlConvert.ToInt32(Arg(call, "chargingId"));
                        float meter = XmlConvert.ToSingle(Arg(call, "meterValue"));
                        string energy = ChargedEnergy(id, meter);
                        Print("AfterFinishedCharging station {0} socket {1} charging id {2} meter {3} kWh at {4} reservation {5} -> {6}",
                            Arg(call, "chStatCode"), Arg(call, "chSocCode"), id, meter, Arg(call, "chargingEnded"), Arg(call, "reservationId") ?? "none", energy);
                        result = new UserChargEndResponse { Error = _meterAtStart.ContainsKey(id) ? 0 : 1 };
                        break;
                    }
                case "StoreChStatStatus":
                    result = StoreStatus(Read<ChStatStatus>(Child(call, "status"), new XmlRootAttribute("status") { Namespace = Service.WsNamespace }));
                    break;
                case "StoreChStatEvents":
                    {
                        ChStatEvent[] events = Read<ChStatEvent[]>(Child(call, "events"), new XmlRootAttribute("events") { Namespace = Service.WsNamespace });
                        Print("StoreChStatEvents {0} event(s)", events.Length);
                        foreach (ChStatEvent e in events)
                            Print("  event {0} socket '{1}' {2} ({3}) '{4}' at {5:yyyy-MM-dd HH:mm:ss}", e.ChStatCode, e.ChSocCode, (EventType)e.EventType, e.EventType, e.EventValue, e.TStamp);
                        result = null;
                        break;
                    }
                default:
                    throw new NotSupportedException("Unknown web method " + method);
            }

            writer.WriteStartElement(method + "Response", Service.WsNamespace);
            if (result != null)
                Write(writer, result, new XmlRootAttribute(method + "Result") { Namespace = Service.WsNamespace });
            writer.WriteEndElement();
        }

        private static UserAuthOnResponse Authenticate(string method, string identificationType, string cardNumber, string stationCode, string socketCode)
        {
            Card card = FindCard(cardNumber);
            UserAuthOnResponse response = new UserAuthOnResponse();
            if (card == null)
                response.Error = (int)UserAuthOnResponseErrorEnum.LoginFailedUnknownUser_1;
            else
            {
                response.Error = (int)(card.State == "known" ? UserAuthOnResponseErrorEnum.OK_0
                    : card.State == "expired" ? UserAuthOnResponseErrorEnum.LoginFailedContractEnded_3
                    : UserAuthOnResponseErrorEnum.LoginFailedDisabledId_5);
                response.UserId = card.UserId;
                response.UserIdentificationId = card.IdentificationId;
                response.UICulture = card.Culture;
                response.Name = card.Name;
            }
            Print("{0} {1} {2} station {3} socket {4} -> {5} ({6}) user {7}", method, identificationType, cardNumber, stationCode ?? "-", socketCode ?? "-",
                response.Error, (UserAuthOnResponseErrorEnum)response.Error.Value, response.UserId.HasValue ? response.UserId.ToString() : "none");
            return response;
        }

        private static ChStatStatusResponse StoreStatus(ChStatStatus status)
        {
            Print("StoreChStatStatus station {0} at {1:yyyy-MM-dd HH:mm:ss} temperature {2}", status.Code, status.Tstamp, status.Temp.HasValue ? status.Temp.ToString() : "none");
            foreach (Socket s in status.Sockets ?? new Socket[0])
                Print("  socket {0}: operation {1} protection {2} reservation status {3} charging id {4} user energy {5} kWh power {6} meter {7} kWh",
                    s.Number, s.OperStatId, s.ProtStatId, s.ReservStatId, s.ChargId.HasValue ? s.ChargId.ToString() : "none", s.CurUserEnergy, s.CurPower,
                    s.LoadProfileVal != null ? s.LoadProfileVal.EnergyActive : null);
            ChStatStatusResponse response = new ChStatStatusResponse { TstampSynch = Now, Reserv = CurrentReservations() };
            Print("  -> time {0:yyyy-MM-dd HH:mm:ss}, {1} reservation(s){2}", response.TstampSynch, response.Reserv.Length,
                string.Concat(response.Reserv.Select(r => string.Format(" [{0} socket {1} user {2} {3:yyyy-MM-dd HH:mm}-{4:HH:mm}]", r.ReservId, r.SocketCode, r.UserId, r.From, r.To))));
            return response;
        }

        #endregion

        #region OCPP 1.6 central system

        private static void AnswerOcpp(XmlElement call, XmlElement header, XmlWriter writer)
        {
            string chargeBox = header == null || Child(header, "chargeBoxIdentity") == null ? "?" : Child(header, "chargeBoxIdentity").InnerText;
            object response;
            switch (call.LocalName)
            {
                case "bootNotificationRequest":
                    {
                        BootNotificationRequest r = Read<BootNotificationRequest>(call, null);
                        response = new BootNotificationResponse { status = RegistrationStatus.Accepted, currentTime = Now, interval = _heartbeatSeconds };
                        Print("BootNotification {0}: vendor {1} model {2} firmware {3} -> Accepted, heartbeat every {4} s", chargeBox, r.chargePointVendor, r.chargePointModel, r.firmwareVersion, _heartbeatSeconds);
                        break;
                    }
                case "heartbeatRequest":
                    response = new HeartbeatResponse { currentTime = Now };
                    Print("Heartbeat {0} -> {1:yyyy-MM-dd HH:mm:ss}", chargeBox, Now);
                    break;
                case "authorizeRequest":
                    {
                        AuthorizeRequest r = Read<AuthorizeRequest>(call, null);
                        IdTagInfo info = TagInfo(r.idTag);
                        response = new AuthorizeResponse { idTagInfo = info };
                        Print("Authorize {0}: idTag {1} -> {2}", chargeBox, r.idTag, info.status);
                        break;
                    }
                case "startTransactionRequest":
                    {
                        StartTransactionRequest r = Read<StartTransactionRequest>(call, null);
                        int id = StartCharging(r.meterStart / 1000.0);
                        response = new StartTransactionResponse { transactionId = id, idTagInfo = TagInfo(r.idTag) };
                        Print("StartTransaction {0}: connector {1} idTag {2} meterStart {3} Wh at {4:yyyy-MM-dd HH:mm:ss} reservation {5} -> transaction {6}, {7}",
                            chargeBox, r.connectorId, r.idTag, r.meterStart, r.timestamp, r.reservationId, id, TagInfo(r.idTag).status);
                        break;
                    }
                case "stopTransactionRequest":
                    {
                        StopTransactionRequest r = Read<StopTransactionRequest>(call, null);
                        response = new StopTransactionResponse { idTagInfo = string.IsNullOrEmpty(r.idTag) ? null : TagInfo(r.idTag) };
                        Print("StopTransaction {0}: transaction {1} idTag {2} meterStop {3} Wh at {4:yyyy-MM-dd HH:mm:ss} reason {5} -> {6}",
                            chargeBox, r.transactionId, r.idTag, r.meterStop, r.timestamp, r.reason, ChargedEnergy(r.transactionId, r.meterStop / 1000.0));
                        break;
                    }
                case "meterValuesRequest":
                    {
                        MeterValuesRequest r = Read<MeterValuesRequest>(call, null);
                        Print("MeterValues {0}: connector {1} transaction {2}{3}", chargeBox, r.connectorId, r.transactionIdSpecified ? r.transactionId.ToString() : "none",
                            string.Concat((r.meterValue ?? new MeterValue[0]).SelectMany(m => m.sampledValue ?? new SampledValue[0])
                                .Select(v => string.Format(" {0}={1} {2}", v.measurandSpecified ? v.measurand.ToString() : "?", v.value, v.unitSpecified ? v.unit.ToString() : ""))));
                        response = new MeterValuesResponse();
                        break;
                    }
                case "statusNotificationRequest":
                    {
                        StatusNotificationRequest r = Read<StatusNotificationRequest>(call, null);
                        Print("StatusNotification {0}: connector {1} {2} error {3} info '{4}' vendor error {5} at {6:yyyy-MM-dd HH:mm:ss}",
                            chargeBox, r.connectorId, r.status, r.errorCode, r.info, r.vendorErrorCode, r.timestamp);
                        response = new StatusNotificationResponse();
                        break;
                    }
                case "diagnosticsStatusNotificationRequest":
                    Print("DiagnosticsStatusNotification {0}: {1}", chargeBox, Read<DiagnosticsStatusNotificationRequest>(call, null).status);
                    response = new DiagnosticsStatusNotificationResponse();
                    break;
                case "firmwareStatusNotificationRequest":
                    Print("FirmwareStatusNotification {0}: {1}", chargeBox, Read<FirmwareStatusNotificationRequest>(call, null).status);
                    response = new FirmwareStatusNotificationResponse();
                    break;
                default:
                    throw new NotSupportedException("Unknown OCPP request " + call.LocalName);
            }

            string action = "/" + char.ToUpperInvariant(call.LocalName[0]) + call.LocalName.Substring(1, call.LocalName.Length - "Request".Length - 1) + "Response";
            writer.WriteStartElement("Header", Soap12);
            writer.WriteElementString("Action", Addressing, action);
            XmlElement messageId = header == null ? null : Child(header, "MessageID");
            if (messageId != null)
                writer.WriteElementString("RelatesTo", Addressing, messageId.InnerText);
            writer.WriteEndElement();
            writer.WriteStartElement("Body", Soap12);
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", CentralSystemService1_6Client.OcppNamespace);
            new XmlSerializer(response.GetType()).Serialize(writer, response, namespaces);
        }

        private static IdTagInfo TagInfo(string idTag)
        {
            Card card = FindCard(idTag);
            AuthorizationStatus status = card == null ? AuthorizationStatus.Invalid
                : card.State == "known" ? AuthorizationStatus.Accepted
                : card.State == "expired" ? AuthorizationStatus.Expired
                : AuthorizationStatus.Blocked;
            return new IdTagInfo { status = status };
        }

        #endregion
    }
}
