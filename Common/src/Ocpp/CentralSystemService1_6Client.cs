//------------------------------------------------------------------------------
// OCPP 1.6 CentralSystemService client (OCPP-S: SOAP 1.2 with WS-Addressing), in the form of a NetCFSvcUtil
// proxy: one method per operation with the message fields as positional arguments, the chargeBoxIdentity
// SOAP header first. Only the operations and message members the station uses are kept.
//------------------------------------------------------------------------------

namespace Zenvibex.ObraNia.ChargingStation.Ocpp.CentralSystemService1_6Client
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;
    using Microsoft.Tools.ServiceModel;

    public partial class CentralSystemService1_6Client
    {
        /// <summary>
        /// Used as the default namespace of every serialized body, for the chargeBoxIdentity
        /// header, and in the XmlRoot and XmlType attributes below, so it must be a constant.
        /// </summary>
        public const string OcppNamespace = "urn://Ocpp/Cs/2015/10/";
        /// <summary>
        /// SOAP 1.2 envelope namespace, also used to recognise Body and Fault elements in answers
        /// and for the mustUnderstand attributes.
        /// </summary>
        private const string SoapNamespace = "http://www.w3.org/2003/05/soap-envelope";
        private const string AddressingNamespace = "http://www.w3.org/2005/08/addressing";
        /// <summary>
        /// An anonymous ReplyTo asks for the answer on the same HTTP connection, which Invoke reads
        /// from GetResponse.
        /// </summary>
        private const string AnonymousAddress = "http://www.w3.org/2005/08/addressing/anonymous";

        /// <summary>
        /// Serves both as the HTTP target and as the text of the WS-Addressing To header.
        /// </summary>
        private string url;
        private string fromAddress;

        /// <param name="url">central system endpoint (also sent as the WS-Addressing To header)</param>
        /// <param name="fromAddress">this charge point's own endpoint, sent as the WS-Addressing From header</param>
        public CentralSystemService1_6Client(string url, string fromAddress)
        {
            this.url = url;
            this.fromAddress = fromAddress;
        }

        /// <summary>
        /// Copies every argument into the request. A null string field is left out of the XML by
        /// XmlSerializer, not sent as an empty element. The time and heartbeat interval from the
        /// answer come back through the out parameters.
        /// </summary>
        public RegistrationStatus BootNotification(string chargeBoxIdentity, string chargePointVendor, string chargePointModel, string chargePointSerialNumber, string chargeBoxSerialNumber, string firmwareVersion, string iccid, string imsi, string meterType, string meterSerialNumber, out DateTime currentTime, out int interval)
        {
            BootNotificationRequest request = new BootNotificationRequest();
            request.chargePointVendor = chargePointVendor;
            request.chargePointModel = chargePointModel;
            request.chargePointSerialNumber = chargePointSerialNumber;
            request.chargeBoxSerialNumber = chargeBoxSerialNumber;
            request.firmwareVersion = firmwareVersion;
            request.iccid = iccid;
            request.imsi = imsi;
            request.meterType = meterType;
            request.meterSerialNumber = meterSerialNumber;
            // The action string goes both into the Action header and into the action parameter of
            // the Content-Type.
            BootNotificationResponse response = this.Invoke<BootNotificationRequest, BootNotificationResponse>("/BootNotification", chargeBoxIdentity, request);
            currentTime = response.currentTime;
            interval = response.interval;
            return response.status;
        }

        public DateTime Heartbeat(string chargeBoxIdentity)
        {
            // Sends an empty heartbeatRequest element and returns only the central system's time.
            HeartbeatResponse response = this.Invoke<HeartbeatRequest, HeartbeatResponse>("/Heartbeat", chargeBoxIdentity, new HeartbeatRequest());
            return response.currentTime;
        }

        public void MeterValues(string chargeBoxIdentity, int connectorId, int? transactionId, MeterValue[] meterValue)
        {
            MeterValuesRequest request = new MeterValuesRequest();
            request.connectorId = connectorId;
            // A null transactionId becomes 0 with transactionIdSpecified false, so XmlSerializer
            // leaves the element out. For example, null sends no transactionId, while 42 sends
            // transactionId 42.
            request.transactionId = transactionId.GetValueOrDefault();
            request.transactionIdSpecified = transactionId.HasValue;
            request.meterValue = meterValue;
            this.Invoke<MeterValuesRequest, MeterValuesResponse>("/MeterValues", chargeBoxIdentity, request);
        }

        public IdTagInfo Authorize(string chargeBoxIdentity, string idTag)
        {
            AuthorizeRequest request = new AuthorizeRequest();
            request.idTag = idTag;
            // If the answer has no idTagInfo element, the field stays null and null is returned.
            return this.Invoke<AuthorizeRequest, AuthorizeResponse>("/Authorize", chargeBoxIdentity, request).idTagInfo;
        }

        public int StartTransaction(string chargeBoxIdentity, int connectorId, string idTag, DateTime timestamp, int meterStart, int reservationId, out IdTagInfo idTagInfo)
        {
            StartTransactionRequest request = new StartTransactionRequest();
            request.connectorId = connectorId;
            request.idTag = idTag;
            request.timestamp = timestamp;
            request.meterStart = meterStart;
            // reservationId has no Specified flag, so it is always written, and 0 goes out as
            // reservationId 0.
            request.reservationId = reservationId;
            StartTransactionResponse response = this.Invoke<StartTransactionRequest, StartTransactionResponse>("/StartTransaction", chargeBoxIdentity, request);
            idTagInfo = response.idTagInfo;
            // The transaction id from the answer is the return value, and the authorization result
            // goes out through idTagInfo.
            return response.transactionId;
        }

        public IdTagInfo StopTransaction(string chargeBoxIdentity, int transactionId, string idTag, DateTime timestamp, int meterStop, Reason reason, MeterValue[] transactionData)
        {
            StopTransactionRequest request = new StopTransactionRequest();
            request.transactionId = transactionId;
            request.idTag = idTag;
            request.timestamp = timestamp;
            request.meterStop = meterStop;
            request.reason = reason;
            // A null array writes no transactionData elements. Otherwise each MeterValue becomes
            // its own transactionData element with no wrapper.
            request.transactionData = transactionData;
            return this.Invoke<StopTransactionRequest, StopTransactionResponse>("/StopTransaction", chargeBoxIdentity, request).idTagInfo;
        }

        public void DiagnosticsStatusNotification(string chargeBoxIdentity, DiagnosticsStatus status)
        {
            DiagnosticsStatusNotificationRequest request = new DiagnosticsStatusNotificationRequest();
            request.status = status;
            // The empty answer is discarded, but Invoke still throws if it is a SOAP fault.
            this.Invoke<DiagnosticsStatusNotificationRequest, DiagnosticsStatusNotificationResponse>("/DiagnosticsStatusNotification", chargeBoxIdentity, request);
        }

        public void FirmwareStatusNotification(string chargeBoxIdentity, FirmwareStatus status)
        {
            FirmwareStatusNotificationRequest request = new FirmwareStatusNotificationRequest();
            request.status = status;
            this.Invoke<FirmwareStatusNotificationRequest, FirmwareStatusNotificationResponse>("/FirmwareStatusNotification", chargeBoxIdentity, request);
        }

        public void StatusNotification(string chargeBoxIdentity, int connectorId, ChargePointStatus status, ChargePointErrorCode errorCode, string info, DateTime timestamp, string vendorId, string vendorErrorCode)
        {
            StatusNotificationRequest request = new StatusNotificationRequest();
            request.connectorId = connectorId;
            request.status = status;
            request.errorCode = errorCode;
            request.info = info;
            request.timestamp = timestamp;
            request.vendorId = vendorId;
            request.vendorErrorCode = vendorErrorCode;
            // Like the other notifications, the call returns nothing, and only a fault or a
            // transport error reaches the caller.
            this.Invoke<StatusNotificationRequest, StatusNotificationResponse>("/StatusNotification", chargeBoxIdentity, request);
        }

        /// <summary>
        /// Sends one SOAP 1.2 request and returns the body of the answer. A SOAP Fault from the central system
        /// is thrown as CFFaultException; transport failures stay WebExceptions.
        /// </summary>
        private TResponse Invoke<TRequest, TResponse>(string action, string chargeBoxIdentity, TRequest request)
        {
            // Mapping the empty prefix to the OCPP namespace makes the body use a default xmlns
            // instead of a prefix the serializer would make up.
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", OcppNamespace);

            MemoryStream body = new MemoryStream();
            // UTF-8 without a byte order mark, matching the charset=utf-8 declared in the
            // Content-Type.
            XmlWriter writer = XmlWriter.Create(body, new XmlWriterSettings() { Encoding = new UTF8Encoding(false) });
            writer.WriteStartElement("s", "Envelope", SoapNamespace);
            // Declares the addressing namespace on the envelope, so all the addressing headers
            // below share the prefix a.
            writer.WriteAttributeString("xmlns", "a", null, AddressingNamespace);
            writer.WriteStartElement("Header", SoapNamespace);
            writer.WriteElementString("chargeBoxIdentity", OcppNamespace, chargeBoxIdentity);
            writer.WriteStartElement("Action", AddressingNamespace);
            // mustUnderstand="true" means a receiver that cannot process this header has to answer
            // with a fault.
            writer.WriteAttributeString("mustUnderstand", SoapNamespace, "true");
            writer.WriteString(action);
            writer.WriteEndElement();
            // A new MessageID is generated for each call: "urn:uuid:" followed by a 36-character
            // GUID string.
            writer.WriteElementString("MessageID", AddressingNamespace, "urn:uuid:" + Guid.NewGuid());
            writer.WriteStartElement("From", AddressingNamespace);
            writer.WriteElementString("Address", AddressingNamespace, this.fromAddress);
            writer.WriteEndElement();
            writer.WriteStartElement("ReplyTo", AddressingNamespace);
            writer.WriteElementString("Address", AddressingNamespace, AnonymousAddress);
            writer.WriteEndElement();
            writer.WriteStartElement("To", AddressingNamespace);
            writer.WriteAttributeString("mustUnderstand", SoapNamespace, "true");
            writer.WriteString(this.url);
            writer.WriteEndElement();
            // Closes Header, and the Body element starts after it.
            writer.WriteEndElement();
            writer.WriteStartElement("Body", SoapNamespace);
            // The serializer writes the XmlRoot element of TRequest, for example
            // bootNotificationRequest, through the same writer, so it nests inside Body. A new
            // XmlSerializer is built on each call.
            new XmlSerializer(typeof(TRequest)).Serialize(writer, request, namespaces);
            writer.WriteEndElement();
            writer.WriteEndElement();
            // The flush is needed before body.Length is read, since bytes still buffered in the
            // writer would make ContentLength too short.
            writer.Flush();

            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(this.url);
            httpRequest.Method = "POST";
            // For example, the Heartbeat call gives: application/soap+xml; charset=utf-8;
            // action="/Heartbeat".
            httpRequest.ContentType = "application/soap+xml; charset=utf-8; action=\"" + action + "\"";
            // ContentLength must be set before GetRequestStream is opened.
            httpRequest.ContentLength = body.Length;
            using (Stream requestStream = httpRequest.GetRequestStream())
            {
                // MemoryStream.WriteTo sends the whole buffer whatever its Position, so no rewind
                // is needed after writing.
                body.WriteTo(requestStream);
            }

            XmlDocument answer = new XmlDocument();
            try
            {
                // GetResponse throws a WebException for HTTP error statuses, which sends fault
                // answers to the catch below.
                using (WebResponse httpResponse = httpRequest.GetResponse())
                using (Stream responseStream = httpResponse.GetResponseStream())
                {
                    // A success answer that is not XML throws an XmlException, which is not caught
                    // here.
                    answer.Load(responseStream);
                }
            }
            catch (WebException ex)
            {
                // A SOAP 1.2 fault comes with HTTP status 400/500; anything else stays a transport failure.
                if (ex.Response == null || !LoadFault(answer, ex.Response))
                    throw;
            }

            // The success path and the fault path both reach here with answer loaded.
            XmlElement content = GetBodyContent(answer);
            // Null when the root has no SOAP Body child or the Body holds no element.
            if (content == null)
                throw new InvalidOperationException("The answer to " + action + " has no SOAP body.");
            // Also catches a fault delivered with a success status, which the WebException path
            // never sees.
            if (content.LocalName == "Fault" && content.NamespaceURI == SoapNamespace)
            {
                XmlNamespaceManager nsManager = new XmlNamespaceManager(answer.NameTable);
                nsManager.AddNamespace("s", SoapNamespace);
                // Takes the first Reason/Text, so with texts in several languages only the first
                // becomes the message.
                XmlNode reason = content.SelectSingleNode("s:Reason/s:Text", nsManager);
                // The fault's full XML travels with the exception, and a generic message naming
                // the action is used when no Reason text exists.
                throw new CFFaultException(reason != null ? reason.InnerText : "SOAP fault in answer to " + action, content.OuterXml);
            }
            // XmlSerializer reads only the body element. Its name and namespace must match
            // TResponse's XmlRoot, such as heartbeatResponse in the OCPP namespace; otherwise
            // Deserialize throws an InvalidOperationException.
            return (TResponse)new XmlSerializer(typeof(TResponse)).Deserialize(new XmlNodeReader(content));
        }

        /// <summary>
        /// Loads the error body into answer and disposes the response. It returns true only when
        /// that body is an envelope whose Body holds a SOAP Fault, so Invoke can go on and throw it
        /// as CFFaultException.
        /// </summary>
        private static bool LoadFault(XmlDocument answer, WebResponse response)
        {
            try
            {
                using (response)
                using (Stream responseStream = response.GetResponseStream())
                {
                    answer.Load(responseStream);
                }
            }
            catch (XmlException)
            {
                // An error body that is not XML, such as an HTML error page, returns false, and
                // Invoke rethrows the original WebException.
                return false;
            }
            XmlElement content = GetBodyContent(answer);
            return content != null && content.LocalName == "Fault" && content.NamespaceURI == SoapNamespace;
        }

        /// <summary>
        /// Looks only at direct children of the root, without checking that the root is an
        /// Envelope. Inside Body it skips whitespace and other non-element nodes: a Body with
        /// whitespace and then heartbeatResponse yields heartbeatResponse.
        /// </summary>
        private static XmlElement GetBodyContent(XmlDocument envelope)
        {
            XmlElement root = envelope.DocumentElement;
            if (root == null)
                return null;
            foreach (XmlNode node in root.ChildNodes)
            {
                if (node.LocalName == "Body" && node.NamespaceURI == SoapNamespace)
                {
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        if (child.NodeType == XmlNodeType.Element)
                            return (XmlElement)child;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Builds the client for the central system at url; publicIp:publicPort is where the central system reaches
    /// this charge point's own ChargePointService (WS-Addressing From header).
    /// </summary>
    public static class CentralSystemServiceClientFactory
    {
        public static CentralSystemService1_6Client Create(string url, string publicIp, int publicPort)
        {
            return new CentralSystemService1_6Client(url, "http://" + publicIp + ":" + publicPort + "/");
        }
    }

    #region Messages

    [XmlRoot("bootNotificationRequest", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class BootNotificationRequest
    {
        /// <summary>
        /// XmlSerializer writes fields in declaration order, so reordering these fields changes the
        /// element order on the wire.
        /// </summary>
        public string chargePointVendor;
        public string chargePointModel;
        public string chargePointSerialNumber;
        public string chargeBoxSerialNumber;
        public string firmwareVersion;
        public string iccid;
        public string imsi;
        public string meterType;
        public string meterSerialNumber;
    }

    [XmlRoot("bootNotificationResponse", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class BootNotificationResponse
    {
        /// <summary>
        /// Filled from the answer by Invoke's deserialization and handed out through
        /// BootNotification.
        /// </summary>
        public RegistrationStatus status;
        public DateTime currentTime;
        public int interval;
    }

    [XmlRoot("heartbeatRequest", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class HeartbeatRequest
    {
    }

    [XmlRoot("heartbeatResponse", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class HeartbeatResponse
    {
        public DateTime currentTime;
    }

    [XmlRoot("meterValuesRequest", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class MeterValuesRequest
    {
        public int connectorId;
        public int transactionId;
        /// <summary>
        /// XmlIgnore keeps the flag itself out of the XML, but XmlSerializer still reads it to
        /// decide whether transactionId is written.
        /// </summary>
        [XmlIgnore]
        public bool transactionIdSpecified;
        /// <summary>
        /// Each array item becomes its own meterValue element directly under the request, with no
        /// wrapping element.
        /// </summary>
        [XmlElement("meterValue")]
        public MeterValue[] meterValue;
    }

    [XmlRoot("meterValuesResponse", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class MeterValuesResponse
    {
    }

    [XmlRoot("authorizeRequest", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class AuthorizeRequest
    {
        public string idTag;
    }

    [XmlRoot("authorizeResponse", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class AuthorizeResponse
    {
        /// <summary>
        /// Stays null when the answer has no idTagInfo element.
        /// </summary>
        public IdTagInfo idTagInfo;
    }

    [XmlRoot("startTransactionRequest", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class StartTransactionRequest
    {
        /// <summary>
        /// Declaration order again sets the element order; reservationId is written last.
        /// </summary>
        public int connectorId;
        public string idTag;
        public DateTime timestamp;
        public int meterStart;
        public int reservationId;
    }

    [XmlRoot("startTransactionResponse", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class StartTransactionResponse
    {
        public int transactionId;
        public IdTagInfo idTagInfo;
    }

    [XmlRoot("stopTransactionRequest", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class StopTransactionRequest
    {
        public int transactionId;
        public string idTag;
        public DateTime timestamp;
        public int meterStop;
        /// <summary>
        /// Other is the only member of Reason, so it is the only reason this message can carry.
        /// </summary>
        public Reason reason;
        /// <summary>
        /// Each item becomes a transactionData element, and a null array writes none.
        /// </summary>
        [XmlElement("transactionData")]
        public MeterValue[] transactionData;
    }

    [XmlRoot("stopTransactionResponse", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class StopTransactionResponse
    {
        public IdTagInfo idTagInfo;
    }

    [XmlRoot("diagnosticsStatusNotificationRequest", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class DiagnosticsStatusNotificationRequest
    {
        /// <summary>
        /// The value is written as the enum member's name, for example UploadFailed.
        /// </summary>
        public DiagnosticsStatus status;
    }

    [XmlRoot("diagnosticsStatusNotificationResponse", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class DiagnosticsStatusNotificationResponse
    {
    }

    [XmlRoot("firmwareStatusNotificationRequest", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class FirmwareStatusNotificationRequest
    {
        public FirmwareStatus status;
    }

    [XmlRoot("firmwareStatusNotificationResponse", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class FirmwareStatusNotificationResponse
    {
    }

    [XmlRoot("statusNotificationRequest", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class StatusNotificationRequest
    {
        /// <summary>
        /// Null info, vendorId and vendorErrorCode strings are left out of the XML, while the enums
        /// and the timestamp are always written.
        /// </summary>
        public int connectorId;
        public ChargePointStatus status;
        public ChargePointErrorCode errorCode;
        public string info;
        public DateTime timestamp;
        public string vendorId;
        public string vendorErrorCode;
    }

    [XmlRoot("statusNotificationResponse", Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class StatusNotificationResponse
    {
    }

    #endregion

    #region Data types

    [XmlType(Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class MeterValue
    {
        /// <summary>
        /// XmlSerializer writes a DateTime's offset according to its Kind: Utc gives a trailing Z,
        /// Local gives the local offset, and Unspecified gives none.
        /// </summary>
        public DateTime timestamp { get; set; }
        /// <summary>
        /// Each SampledValue becomes a sibling sampledValue element, with no wrapper.
        /// </summary>
        [XmlElement("sampledValue")]
        public SampledValue[] sampledValue { get; set; }
    }

    [XmlType(Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class SampledValue
    {
        /// <summary>
        /// The reading is sent as text, so the caller formats the number.
        /// </summary>
        public string value { get; set; }
        public ReadingContext context { get; set; }
        /// <summary>
        /// When a Specified flag is false, its element is left out. For example, context is written
        /// only after contextSpecified is set, even though its default is Sample_Periodic.
        /// </summary>
        [XmlIgnore]
        public bool contextSpecified { get; set; }
        public ValueFormat format { get; set; }
        [XmlIgnore]
        public bool formatSpecified { get; set; }
        public Measurand measurand { get; set; }
        [XmlIgnore]
        public bool measurandSpecified { get; set; }
        [XmlIgnore]
        public bool locationSpecified { get; set; }
        /// <summary>
        /// Written only when unitSpecified is true, as the member name, such as kWh.
        /// </summary>
        public UnitOfMeasure unit { get; set; }
        [XmlIgnore]
        public bool unitSpecified { get; set; }
    }

    /// <summary>
    /// XmlEnum gives the dotted wire value, which a C# member name cannot contain.
    /// </summary>
    [XmlType(Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public enum ReadingContext
    {
        [XmlEnum("Sample.Periodic")]
        Sample_Periodic,
    }

    [XmlType(Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public enum ValueFormat
    {
        Raw,
    }

    [XmlType(Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public enum Measurand
    {
        /// <summary>
        /// On the wire this member reads Energy.Active.Import.Register, not the C# name.
        /// </summary>
        [XmlEnum("Energy.Active.Import.Register")]
        Energy_Active_Import_Register,
        [XmlEnum("Power.Active.Import")]
        Power_Active_Import,
        /// <summary>
        /// Without XmlEnum, the member name itself is the wire value.
        /// </summary>
        Temperature,
    }

    [XmlType(Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public enum UnitOfMeasure
    {
        kWh,
        W,
        Celsius,
    }

    [XmlType(Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public partial class IdTagInfo
    {
        public AuthorizationStatus status { get; set; }
    }

    /// <summary>
    /// XmlSerializer throws when an answer holds a status text not listed here, so the whole
    /// Authorize, StartTransaction or StopTransaction call fails.
    /// </summary>
    [XmlType(Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public enum AuthorizationStatus
    {
        Accepted,
        Blocked,
        Expired,
        Invalid,
        ConcurrentTx,
    }

    /// <summary>
    /// Only sent, in StopTransaction.
    /// </summary>
    [XmlType(Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public enum Reason
    {
        Other,
    }

    [XmlType(Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public enum DiagnosticsStatus
    {
        Uploading,
        Uploaded,
        UploadFailed,
    }

    /// <summary>
    /// Sent by FirmwareStatusNotification under the member name, for example InstallationFailed.
    /// </summary>
    [XmlType(Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public enum FirmwareStatus
    {
        Downloading,
        Downloaded,
        DownloadFailed,
        Installing,
        Installed,
        InstallationFailed,
    }

    /// <summary>
    /// Read from the BootNotification answer, where an unlisted value makes deserialization throw.
    /// </summary>
    [XmlType(Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public enum RegistrationStatus
    {
        Accepted,
        Pending,
        Rejected,
    }

    /// <summary>
    /// The status StatusNotification sends, written under the member name, for example
    /// SuspendedEVSE.
    /// </summary>
    [XmlType(Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public enum ChargePointStatus
    {
        Available,
        Preparing,
        Charging,
        SuspendedEVSE,
        Finishing,
        Unavailable,
        Faulted,
    }

    /// <summary>
    /// Sent together with the status in StatusNotification. NoError is the member for a connector
    /// without a fault.
    /// </summary>
    [XmlType(Namespace = CentralSystemService1_6Client.OcppNamespace)]
    public enum ChargePointErrorCode
    {
        GroundFailure,
        HighTemperature,
        NoError,
        OtherError,
        OverCurrentFailure,
        PowerMeterFailure,
        PowerSwitchFailure,
        ReaderFailure,
        ResetFailure,
    }

    #endregion
}
