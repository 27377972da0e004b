using System;
using System.Linq;
using Zenvibex.ObraNia.ChargingStation.Common.MonitoringWS;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// Base class for Web Service Command parameters: AuthenticateUserCommand, etc.
    /// </summary>
    [System.Xml.Serialization.XmlInclude(typeof(SendStationStatusParameters))]
    [System.Xml.Serialization.XmlInclude(typeof(OCPP1_6_StopTransactionParameters))]
    [System.Xml.Serialization.XmlInclude(typeof(GetStartChargingDataParameters))]
    [System.Xml.Serialization.XmlInclude(typeof(AfterFinishedChargingParameters))]
    [System.Xml.Serialization.XmlInclude(typeof(OCPP1_6_AuthorizeParameters))]
    [System.Xml.Serialization.XmlInclude(typeof(OCPP1_6_BootNotificationParameters))]
    [System.Xml.Serialization.XmlInclude(typeof(OCPP1_6_HeartbeatParameters))]
    [System.Xml.Serialization.XmlInclude(typeof(OCPP1_6_MeterValues))]
    [System.Xml.Serialization.XmlInclude(typeof(OCPP1_6_StartTransactionParameters))]
    [System.Xml.Serialization.XmlInclude(typeof(AuthenticateUserParameters))]
    [System.Xml.Serialization.XmlInclude(typeof(OCPP1_6_DiganosticsStatusNotificationParameters))]
    [System.Xml.Serialization.XmlInclude(typeof(OCPP1_6_FirmwareStatusNotificationParameters))]

 	public abstract class WebServiceParameters
	{
        /// <summary>
        /// Set in the base constructor, so it records when the instance was created.
        /// </summary>
        public DateTime TimeStamp;

        /// <summary>
        /// Returns action id and parameters for debugging uses.
        /// </summary>
        /// <returns></returns>
        public abstract string GetActionParametersForDebug();

        /// <summary>
        /// Built from the name and the parameters, e.g. "AuthenticateUser web
        /// request(cardNumber=1234)".
        /// </summary>
        public string ActionDetailsForDebug
        {
            get
            {
                 return ActionNameForDebug + "(" + GetActionParametersForDebug() + ")";
            }
        }

        /// <summary>
        /// Returns name of the method in the Station Monitoring Interface.
        /// </summary>
        public string ActionNameForDebug = "N/A";

 
        // if false the command hase already experienced errors. There is no need to try and resend if result was er1/0 or exception thrown
        public bool IsFirstSend = true;

        // was the communication with the middleware successful at least once. if it was the two errors above are important. if not we
        // always need to keep trying to deliver the message
        public bool WasConnectionSuccessful = false;

        // CommunicationTimeout in seconds. Only implemented for web methods, not for station status report.
        public int CommunicationTimeoutSeconds = 60;
        
        /// <summary>
        /// Communication protocol is not sent to web service, so it is not added to each OCPP 1.5 web method parameters,
        /// instead is part of base parameters.
        /// </summary>
        public CentralSystemCommProtocolEnum CommunicationProtocol = CentralSystemCommProtocolEnum.Zenvibex1_0;

        /// <summary>
        /// Derived constructors run after this one and replace the "N/A" action name with their
        /// own.
        /// </summary>
        public WebServiceParameters()
        {
            this.TimeStamp = Utils.GetTimeStamp();
        }
    }

    /// <summary>
    /// Parameters for "BeforeStartedCharging" web method. The returned structure is saved in self.
    /// Matches the CSI_GetStartChargingData in Zenvibex interface.
    /// </summary>
    public class GetStartChargingDataParameters : WebServiceParameters
    {
        public int UserId;
        public bool IsTemporaryUserId;
        public string SocketCode;
        /// <summary>
        /// Nullable, so "no identification id" stays distinct from id 0.
        /// </summary>
        public int? UserIdentificationId;
        public float MeterValue;
        public DateTime ChargingStarted;
        /// <summary>
        /// Nullable; null means no reservation is linked to this start.
        /// </summary>
        public long? ReservationId;

        /// <summary>
        /// Response data is saved within the command instance, so the result can be returned to the client
        /// later on. Result comes from Station Monitoring Web Service.
        /// </summary>
        public UserChargStartResponse Result;
        /// <summary>
        /// Plain backing field; the property adds no logic around it.
        /// </summary>
        bool _IsResultChargingIdTemporary;
        public bool IsResultChargingIdTemporary
        {
            get { return _IsResultChargingIdTemporary; }
            set
            { _IsResultChargingIdTemporary = value; }
        }


        /// <summary>
        /// Only socket and user are reported, e.g. "socket=S1, userId=7"; temporary flags and meter
        /// value are left out.
        /// </summary>
        public override string GetActionParametersForDebug()
        {
            return string.Format("socket={0}, userId={1}", SocketCode, UserId);
        }

        public GetStartChargingDataParameters()
        {
            this.ActionNameForDebug = "BeforeStartedCharging web request";
        }
		
    }


    /// <summary>
    /// Parameters for "SendStationStatus" web method. Matches the CSI_ChStatReport in Zenvibex interface.
    /// </summary>
    public class SendStationStatusParameters : WebServiceParameters
    {
        public ChStatStatus StationStatus;

        /// <summary>
        /// Return status received from Station Monitoring Web Service.
        /// </summary>
        public ChStatStatusResponse Result;
       
        /// <summary>
        /// Returns nothing, so ActionDetailsForDebug yields "General Report()".
        /// </summary>
        public override string GetActionParametersForDebug()
        {
            return "";
        }

        public SendStationStatusParameters()
        {
            this.ActionNameForDebug = "General Report";
        }
    }


    /// <summary>
    /// Parameters for "AuthenticateUser" web method.
    /// </summary>
    public class AuthenticateUserParameters : WebServiceParameters
    {
        // Web service result
        public UserAuthOnResponse Result;
        public string CardNumber;
        public string SocketCode;
        // Data provided by station
        public string IdentificationType;
        public string AuthenticationMethodVersion;
        public string StationCode;
        /// <summary>
        /// Only the card number appears in debug output; socket, station and identification type do
        /// not.
        /// </summary>
        public override string GetActionParametersForDebug()
        {
            return "cardNumber=" + CardNumber;
        }
        /// <summary>
        /// CommunicationProtocol keeps the base default Zenvibex1_0 here.
        /// </summary>
        public AuthenticateUserParameters()
        {
            this.ActionNameForDebug = "AuthenticateUser web request";
        }
    }

    /// <summary>
    /// Parameters for "AfterFinishedCharging" web method. Matches the CSI_AfterFinishedCharging in Zenvibex interface.
    /// </summary>
    public class AfterFinishedChargingParameters : WebServiceParameters
    {
        /// <summary>
        /// Response data is saved within the command instance, so the result can be returned to the client
        /// later on. Result comes from Station Monitoring Web Service.
        /// </summary>
        public UserChargEndResponse Result;

        public string SocketCode;
        public int ChargingId;
        public bool IsTemporaryChargingId;
        public float MeterValue;
        public DateTime ChargingEnded;
        public long? ReservationId;

        /// <summary>
        /// Example output: "socket=S1, chargingId=42"; meter value and end time are not included.
        /// </summary>
        public override string GetActionParametersForDebug()
        {
            return string.Format("socket={0}, chargingId={1}", SocketCode, ChargingId);
        }

        public AfterFinishedChargingParameters()
        {
            this.ActionNameForDebug = "AfterFinishedCharging web request";
        }
    }

    /// <summary>
    /// OCPP 1.6, Authorize
    /// </summary>
    public class OCPP1_6_AuthorizeParameters : WebServiceParameters
    {
        public IdentificationType IdentificationType;
        public string IdTag;
        public Ocpp.CentralSystemService1_6Client.IdTagInfo Result;

        /// <summary>
        /// Overrides the base default Zenvibex1_0, since this command uses the OCPP 1.6 client
        /// types.
        /// </summary>
        public OCPP1_6_AuthorizeParameters()
        {
            this.ActionNameForDebug = "OCPP1_6_Authorize web request";
            this.CommunicationProtocol = CentralSystemCommProtocolEnum.OCPP1_6;
        }

        /// <summary>
        /// The action name is repeated inside the parameters, so ActionDetailsForDebug shows it
        /// twice.
        /// </summary>
        public override string GetActionParametersForDebug()
        {
            return string.Format("Action name: {0}, IdTag: {1}", this.ActionNameForDebug, this.IdTag);
        }
    }

    /// <summary>
    /// OCPP 1.6, BootNotification
    /// </summary>
    public class OCPP1_6_BootNotificationParameters : WebServiceParameters
    {
        /// <summary>
        /// Result fields are filled from the response; before that they hold DateTime.MinValue, 0
        /// and the enum default.
        /// </summary>
        public System.DateTime Result_CentralSystemTime;
        public int Result_HeartbeatIntervalSeconds;
        public Ocpp.CentralSystemService1_6Client.RegistrationStatus Result_RegistrationStatus;

        /// <summary>
        /// Like Authorize, switches CommunicationProtocol to OCPP1_6 after the base constructor set
        /// Zenvibex1_0.
        /// </summary>
        public OCPP1_6_BootNotificationParameters()
        {
            this.ActionNameForDebug = "OCPP1_6_BootNotification web request";
            this.CommunicationProtocol = CentralSystemCommProtocolEnum.OCPP1_6;
        }

        /// <summary>
        /// Reports result fields, so output is meaningful only after the response has been stored.
        /// </summary>
        public override string GetActionParametersForDebug()
        {
            return string.Format("Action name: {0}, Result heartbeat interval in (s): {1}, Central system time: {2}",
                this.ActionNameForDebug, this.Result_HeartbeatIntervalSeconds, this.Result_CentralSystemTime);
        }
    }

}
