/*
 * Defines the parameter objects for OCPP 1.6 web requests: heartbeat, meter values, start and stop
 * transaction, and diagnostics and firmware status notifications. Each class derives from
 * WebServiceParameters, sets its debug action name and the OCPP1_6 protocol in its constructor,
 * and overrides GetActionParametersForDebug to turn a few of its fields into one log line. Fields
 * are public and unchecked, and the CentralSystemService1_6Client types supply the meter value, id
 * tag info and status types.
 */
using System;
using System.Web.Services.Protocols;
using CentralSystemService1_6Client = Zenvibex.ObraNia.ChargingStation.Ocpp.CentralSystemService1_6Client;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class OCPP1_6_HeartbeatParameters : WebServiceParameters
    {
        public DateTime Result;

        public OCPP1_6_HeartbeatParameters()
        {
            ActionNameForDebug = "OCPP1_6_Heartbeat web request";
            CommunicationProtocol = CentralSystemCommProtocolEnum.OCPP1_6;
        }

        public override string GetActionParametersForDebug()
        {
            // Result uses the current culture's default DateTime pattern and prints
            // DateTime.MinValue until it is assigned.
            return string.Format("Action name: {0}, DateTime result: {1}", ActionNameForDebug, Result);
        }
    }

    public class OCPP1_6_MeterValues : WebServiceParameters
    {
        public int ConnectorId;
        /// <summary>
        /// This field is nullable, and string.Format renders null as empty text, so a reading with
        /// no transaction logs as "Transaction id: ".
        /// </summary>
        public int? TransactionId;
        public CentralSystemService1_6Client.MeterValue[] Values;

        public OCPP1_6_MeterValues()
        {
            ActionNameForDebug = "OCPP1_6_MeterValues web request";
            CommunicationProtocol = CentralSystemCommProtocolEnum.OCPP1_6;
        }

        public override string GetActionParametersForDebug()
        {
            return string.Format("Action name: {0}, Transaction id: {1}", ActionNameForDebug, TransactionId);
        }
    }

    public class OCPP1_6_StartTransactionParameters : WebServiceParameters
    {
        public int ConnectorId;
        public string IdTag;
        public int MeterValue;
        public int ReservationId;
        public DateTime ChargingStarted;
        /// <summary>
        /// The constructor does not fill the Result_ fields, so they hold zero and null until they
        /// are assigned.
        /// </summary>
        public int Result_TransactionId;
        public CentralSystemService1_6Client.IdTagInfo Result_IdTagInfo;

        public OCPP1_6_StartTransactionParameters()
        {
            ActionNameForDebug = "OCPP1_6_StartTransaction web request";
            CommunicationProtocol = CentralSystemCommProtocolEnum.OCPP1_6;
        }

        public override string GetActionParametersForDebug()
        {
            // Only ReservationId and MeterValue reach the debug text; ConnectorId, IdTag and the
            // start time stay out of the log line.
            return string.Format("Action name: {0}, ReservationId: {1}, MeterValue: {2}", ActionNameForDebug, ReservationId, MeterValue);
        }
    }

    public class OCPP1_6_StopTransactionParameters : WebServiceParameters
    {
        public bool IsTemporaryTransactionId = false;
        public string IdTag;
        public int MeterValue;
        public int TransactionId;
        public DateTime ChargingEnded;

        public OCPP1_6_StopTransactionParameters()
        {
            ActionNameForDebug = "OCPP1_6_StopTransaction web request";
            CommunicationProtocol = CentralSystemCommProtocolEnum.OCPP1_6;
        }

        public override string GetActionParametersForDebug()
        {
            // IdTag and ChargingEnded are not part of this debug text.
            return string.Format("Action name: {0}, TransactionId: {1}, MeterValue: {2}", ActionNameForDebug, TransactionId, MeterValue);
        }
    }

    public class OCPP1_6_DiganosticsStatusNotificationParameters : WebServiceParameters
    {
        CentralSystemService1_6Client.DiagnosticsStatus _status;

        /// <summary>
        /// Plain wrapper around _status; the debug text shows the enum by its member name.
        /// </summary>
        public CentralSystemService1_6Client.DiagnosticsStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public OCPP1_6_DiganosticsStatusNotificationParameters()
        {
            ActionNameForDebug = "OCPP1_6_DiganosticsStatusNotificationParameters web request";
            CommunicationProtocol = CentralSystemCommProtocolEnum.OCPP1_6;
        }

        public override string GetActionParametersForDebug()
        {
            return string.Format("Action name: {0}, Status: {1}", ActionNameForDebug, Status);
        }
    }

    public class OCPP1_6_FirmwareStatusNotificationParameters : WebServiceParameters
    {
        CentralSystemService1_6Client.FirmwareStatus _status;

        /// <summary>
        /// As with the diagnostics notification, the debug line shows this status by its enum
        /// member name.
        /// </summary>
        public CentralSystemService1_6Client.FirmwareStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public OCPP1_6_FirmwareStatusNotificationParameters()
        {
            ActionNameForDebug = "OCPP1_6_FirmwareStatusNotificationParameters web request";
            CommunicationProtocol = CentralSystemCommProtocolEnum.OCPP1_6;
        }

        public override string GetActionParametersForDebug()
        {
            return string.Format("Action name: {0}, Status: {1}", ActionNameForDebug, Status);
        }
    }
}
