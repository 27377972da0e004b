//------------------------------------------------------------------------------
// OCPP 1.6 ChargePointService (OCPP-S) messages the station receives from the central system and answers.
// Requests are read by WebServiceImpl.XmlRequestToObject, which renames the request element to the class name
// and drops all namespaces, so request classes carry no namespace; responses are written by
// WebServiceImpl.ResponseObjectToXml and carry the OCPP element names in urn://Ocpp/Cp/2015/10/.
// Only the members the station uses are kept.
//------------------------------------------------------------------------------

namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    internal static class ChargePointServiceNamespace
    {
        public const string Value = "urn://Ocpp/Cp/2015/10/";
    }

    #region RemoteStartTransaction / RemoteStopTransaction

    public class RemoteStartTransactionRequest
    {
        [XmlElement("connectorId")]
        public int ConnectorId { get; set; }
        [XmlElement("idTag")]
        public string IdTag { get; set; }
    }

    [XmlRoot("remoteStartTransactionResponse", Namespace = ChargePointServiceNamespace.Value)]
    [XmlType(Namespace = ChargePointServiceNamespace.Value)]
    public class RemoteStartTransactionResponse
    {
        [XmlElement("status")]
        public RemoteStartStopStatusEnum Status { get; set; }
    }

    public class RemoteStopTransactionRequest
    {
        [XmlElement("transactionId")]
        public int TransactionId { get; set; }
    }

    [XmlRoot("remoteStopTransactionResponse", Namespace = ChargePointServiceNamespace.Value)]
    [XmlType(Namespace = ChargePointServiceNamespace.Value)]
    public class RemoteStopTransactionResponse
    {
        [XmlElement("status")]
        public RemoteStartStopStatusEnum Status { get; set; }
    }

    public enum RemoteStartStopStatusEnum
    {
        Accepted,
        Rejected,
    }

    #endregion

    #region Reset

    public class RemoteResetRequest
    {
    }

    [XmlRoot("resetResponse", Namespace = ChargePointServiceNamespace.Value)]
    [XmlType(Namespace = ChargePointServiceNamespace.Value)]
    public class RemoteResetResponse
    {
        [XmlElement("status")]
        public ResetStatusEnum Status { get; set; }
    }

    /// <summary>
    /// Numbered as Station.RestartStation's result: 0 is Accepted; its refusals, 2 (another station's code) and 3 (the
    /// restart could not be set up), are what OCPP calls Rejected.
    /// </summary>
    public enum ResetStatusEnum
    {
        Accepted = 0,
        Rejected = 1,
        [XmlEnum("Rejected")]
        RejectedForAnotherStation = 2,
        [XmlEnum("Rejected")]
        RejectedAsTheRestartFailed = 3,
    }

    #endregion

    #region GetConfiguration / ChangeConfiguration

    public class RemoteGetConfigurationRequest
    {
        public RemoteGetConfigurationRequest()
        {
            ConfigurationKeys = new List<string>();
        }

        [XmlElement("key")]
        public List<string> ConfigurationKeys { get; set; }
    }

    [XmlRoot("getConfigurationResponse", Namespace = ChargePointServiceNamespace.Value)]
    [XmlType(Namespace = ChargePointServiceNamespace.Value)]
    public class RemoteGetConfigurationResponse
    {
        public RemoteGetConfigurationResponse()
        {
            ConfigurationKeys = new List<KeyValue>();
        }

        [XmlElement("configurationKey")]
        public List<KeyValue> ConfigurationKeys { get; set; }
    }

    [XmlType(Namespace = ChargePointServiceNamespace.Value)]
    public class KeyValue
    {
        [XmlElement("key")]
        public string Key { get; set; }
        [XmlElement("readonly")]
        public bool ReadOnly { get; set; }
        [XmlElement("value")]
        public string Value { get; set; }
    }

    public class RemoteChangeConfigurationRequest
    {
        [XmlElement("key")]
        public string Key { get; set; }
        [XmlElement("value")]
        public string Value { get; set; }
    }

    [XmlRoot("changeConfigurationResponse", Namespace = ChargePointServiceNamespace.Value)]
    [XmlType(Namespace = ChargePointServiceNamespace.Value)]
    public class RemoteChangeConfigurationResponse
    {
        [XmlElement("status")]
        public ConfigurationStatusEnum Status { get; set; }
    }

    public enum ConfigurationStatusEnum
    {
        Accepted,
        Rejected,
        NotSupported,
    }

    #endregion

    #region GetDiagnostics / UpdateFirmware

    public class RemoteGetDiagnosticsRequest
    {
        [XmlElement("location")]
        public string Location { get; set; }
        [XmlElement("startTime")]
        public DateTime StartTime { get; set; }
        [XmlElement("stopTime")]
        public DateTime StopTime { get; set; }
    }

    [XmlRoot("getDiagnosticsResponse", Namespace = ChargePointServiceNamespace.Value)]
    [XmlType(Namespace = ChargePointServiceNamespace.Value)]
    public class RemoteGetDiagnosticsResponse
    {
        [XmlElement("fileName")]
        public string FileName { get; set; }
    }

    public class RemoteUpdateFirmwareRequest
    {
        [XmlElement("location")]
        public string Location { get; set; }
    }

    [XmlRoot("updateFirmwareResponse", Namespace = ChargePointServiceNamespace.Value)]
    [XmlType(Namespace = ChargePointServiceNamespace.Value)]
    public class RemoteUpdateFirmwareResponse
    {
    }

    #endregion

    #region UnlockConnector

    public partial class UnlockConnectorRequest
    {
        public int connectorId { get; set; }
    }

    [XmlRoot("unlockConnectorResponse", Namespace = ChargePointServiceNamespace.Value)]
    [XmlType(Namespace = ChargePointServiceNamespace.Value)]
    public partial class UnlockConnectorResponse
    {
        public UnlockStatus status { get; set; }
    }

    public enum UnlockStatus
    {
        Unlocked,
        UnlockFailed,
        NotSupported,
    }

    #endregion

    #region ClearChargingProfile / SetChargingProfile

    public partial class ClearChargingProfileRequest
    {
        /// <summary>
        /// SOAP header of the request, not part of its body.
        /// </summary>
        [XmlIgnore]
        public string chargeBoxIdentity { get; set; }
        public int? id { get; set; }
        public int? connectorId { get; set; }
    }

    [XmlRoot("clearChargingProfileResponse", Namespace = ChargePointServiceNamespace.Value)]
    [XmlType(Namespace = ChargePointServiceNamespace.Value)]
    public partial class ClearChargingProfileResponse
    {
        public ClearChargingProfileStatus status { get; set; }
    }

    public enum ClearChargingProfileStatus
    {
        Accepted,
        Unknown,
    }

    public partial class SetChargingProfileRequest
    {
        /// <summary>
        /// SOAP header of the request, not part of its body.
        /// </summary>
        [XmlIgnore]
        public string chargeBoxIdentity { get; set; }
        public int connectorId { get; set; }
        public ChargingProfile csChargingProfiles { get; set; }
    }

    [XmlRoot("setChargingProfileResponse", Namespace = ChargePointServiceNamespace.Value)]
    [XmlType(Namespace = ChargePointServiceNamespace.Value)]
    public partial class SetChargingProfileResponse
    {
        public ChargingProfileStatus status { get; set; }
    }

    public enum ChargingProfileStatus
    {
        Accepted,
        Rejected,
        NotSupported,
    }

    public partial class ChargingProfile
    {
        public int chargingProfileId { get; set; }
        public ChargingProfilePurposeType chargingProfilePurpose { get; set; }
        public ChargingProfileKindType chargingProfileKind { get; set; }
        public DateTime? validFrom { get; set; }
        public DateTime? validTo { get; set; }
        public ChargingSchedule chargingSchedule { get; set; }
    }

    public enum ChargingProfilePurposeType
    {
        ChargePointMaxProfile,
        TxDefaultProfile,
        TxProfile,
    }

    public enum ChargingProfileKindType
    {
        Absolute,
        Recurring,
        Relative,
    }

    public partial class ChargingSchedule
    {
        public int? duration { get; set; }
        public DateTime? startSchedule { get; set; }
        public ChargingRateUnitType chargingRateUnit { get; set; }
        [XmlElement("chargingSchedulePeriod")]
        public ChargingSchedulePeriod[] chargingSchedulePeriod { get; set; }
    }

    public enum ChargingRateUnitType
    {
        W,
        A,
    }

    public partial class ChargingSchedulePeriod
    {
        public int startPeriod { get; set; }
        public decimal limit { get; set; }
    }

    #endregion
}
