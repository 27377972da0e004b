/*
 * Answers remote SOAP commands for a charging station by turning each request body into a typed
 * request object, passing it to the Station singleton and wrapping the outcome in a reply
 * envelope. Each handler takes the action name and the body's action node, checks that the node's
 * first child has the expected element name, then deserializes it through XmlRequestToObject.
 * Handlers without a chargeBoxIdentity return the station's integer code as text through
 * BuildXmlResponse. Handlers that take one serialize a response object through ResponseObjectToXml
 * and BuildSoapResponse. A malformed request usually surfaces as an ApplicationException with the
 * same "Request format is invalid." message, and XmlRequestToObject empties the request node it
 * reads, so each request node can be converted only once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Xml.Linq;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Helpers;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Operations;
using Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService;
using EventType = Zenvibex.ObraNia.ChargingStation.Common.BE.EventType;

namespace Zenvibex.ObraNia.ChargingStation.WS
{
    /// <summary>
    /// Holds no state apart from the logger, so every handler is a self-contained static call that
    /// depends only on its arguments, the Station singleton and the current settings.
    /// </summary>
    internal static class WebServiceImpl
    {
        /// <summary>
        /// Shared by every handler on the calling thread; the diagnostics worker thread fetches its
        /// own logger instead of using this one.
        /// </summary>
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        // The Web Service namaspace
        const string wsNamespace = "http://Zenvibex.ObraNia.ChargingStation.WS";

        /// <summary>
        /// Stops the charging process on EVI
        /// The parameter in the request are: chStatCode, chSocCode, transactionGuid
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        /// <returns></returns>
        public static string StopCharging(string soapAction, System.Xml.XmlNode soapActionNode)
        {
            // The request is taken to be the first child of the action node; if the action has no
            // children, FirstChild is null and the LocalName check below throws a
            // NullReferenceException instead of the ApplicationException.
            XmlNode request = soapActionNode.FirstChild;

            // Only the local name is compared, so the request element may carry any namespace
            // prefix or URI.
            if (request.LocalName != "request")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            StopChargingRequest stopChargingRequest;
            try
            {
                // A deserialization error is logged and rethrown as the common format error, so
                // the caller sees one exception type for any malformed body; the inner exception
                // keeps the detail.
                stopChargingRequest = XmlRequestToObject(request, typeof(StopChargingRequest)) as StopChargingRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            // The station's return code goes back unchanged as the text of the Result element;
            // this handler gives it no meaning of its own.
            int retVal = Station.Instance.RemoteStopCharging_Zenvibex(stopChargingRequest);
            return BuildXmlResponse(soapAction, retVal.ToString());
        }

        /// <summary>
        /// Unlocks the connector
        /// The parameter in the request are: chSocCode
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        /// <returns></returns>
        public static string UnlockConnector(string soapAction, System.Xml.XmlNode soapActionNode)
        {

            XmlNode request = soapActionNode.FirstChild;

            if (request.LocalName != "request")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            Zenvibex.ObraNia.ChargingStation.Common.BE.UnlockConnectorRequest unlockConnectorRequest = null;
            // Created before parsing so that both the success path and the catch path below can
            // fill in its status and serialize it.
            Common.BE.UnlockConnectorResponse unlockConnectorResponse = new Common.BE.UnlockConnectorResponse();
            try
            {
                unlockConnectorRequest = XmlRequestToObject(request, typeof(Common.BE.UnlockConnectorRequest)) as Common.BE.UnlockConnectorRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }


            // Zero means success here; the finally block reads this value after either path to
            // decide whether to report an event.
            int iResult = 0;
            string resultMessage = string.Empty;
            string ret = string.Empty;
            try
            {

                // ShouldLock set to false makes the shared cable locking call perform an unlock;
                // both the socket code and the station code come from the request itself.
                var lockingRequest = new SocketLockingRequest() { ChSocCode = unlockConnectorRequest.ChSocCode, ChStatCode = unlockConnectorRequest.ChStatCode, ShouldLock = false };
                iResult = Station.Instance.PerformCableLocking(lockingRequest);
                unlockConnectorResponse.status = iResult;
                ret = BuildSoapResponse(ResponseObjectToXml<Common.BE.UnlockConnectorResponse>(unlockConnectorResponse));

            }
            catch (Exception ex)
            {
                // Any failure while unlocking or serializing is turned into code 7 and still
                // produces a reply, so this web method never throws after a successful parse.
                _log.ErrorException("", ex);
                iResult = 7;
                unlockConnectorResponse.status = iResult;
                ret = BuildSoapResponse(ResponseObjectToXml<Common.BE.UnlockConnectorResponse>(unlockConnectorResponse));
            }
            finally
            {

                // Runs on both the success and the failure path; only nonzero codes raise a
                // monitoring event. Codes 1, 2, 3 and 7 get a text, and any other nonzero code
                // gets an empty text; for example, code 2 sends "UnlockConnector Return code: 2
                // Wrong station code".
                if (iResult > 0)//0 is OK
                {
                    switch (iResult)
                    {
                        case 7:
                            resultMessage = "Internal error";
                            break;
                        case 1:
                            resultMessage = "No such socket";
                            break;
                        case 2:
                            resultMessage = "Wrong station code";
                            break;
                        case 3:
                            resultMessage = "Error in operation";
                            break;
                    }

                    // unlockConnectorRequest is set by this point because a failed parse has
                    // already thrown before the try block that owns this finally.
                    Common.Dal.MonitoringHelper.SendEvent(EventType.UnlockConnectorUsingWebMethod,
                                                                                   unlockConnectorRequest.ChSocCode,
                                                                                   "UnlockConnector Return code: " + iResult + " " + resultMessage);
                }

            }

            return ret;
        }

        /// <summary>
        /// Stops remotely the transaction with the selected id
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        /// <param name="chargeBoxIdentity"></param>
        /// 
        public static string OcppRemoteStopTransaction(string soapAction, System.Xml.XmlNode soapActionNode, string chargeBoxIdentity)
        {
            // The element name follows the OCPP request naming rather than the generic "request"
            // used by the plain handlers.
            XmlNode request = soapActionNode.FirstChild;

            if (request.LocalName != "remoteStopTransactionRequest")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            RemoteStopTransactionRequest remoteStopTransactionRequest = null;
            RemoteStopTransactionResponse remoteStopTransactionResponse = new RemoteStopTransactionResponse();
            try
            {
                remoteStopTransactionRequest = XmlRequestToObject(request, typeof(RemoteStopTransactionRequest)) as RemoteStopTransactionRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            // The charge box identity from the caller is passed through with the transaction id,
            // so the station can check that the command is meant for it.
            int iResult = Station.Instance.RemoteStopCharging_Ocpp16(remoteStopTransactionRequest.TransactionId,
                                                                     chargeBoxIdentity);
            // Codes below 4, including zero and any negative value, are reported as Accepted and 4
            // or higher as Rejected; for example, 3 gives Accepted and 4 gives Rejected.
            if (iResult < 4)
                remoteStopTransactionResponse.Status = RemoteStartStopStatusEnum.Accepted;
            else
                remoteStopTransactionResponse.Status = RemoteStartStopStatusEnum.Rejected;


            // The response object becomes an XML fragment without a declaration, which is then
            // placed inside the SOAP 1.2 body.
            return BuildSoapResponse(ResponseObjectToXml<RemoteStopTransactionResponse>(remoteStopTransactionResponse));
        }

        /// <summary>
        /// Starts the charging process
        /// The parameter in the request are: chSocCode
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        /// <returns></returns>
        public static string StartCharging(string soapAction, System.Xml.XmlNode soapActionNode)
        {
            XmlNode request = soapActionNode.FirstChild;

            if (request.LocalName != "request")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            StartChargingRequest startChargingRequest = null;
            try
            {
                startChargingRequest = XmlRequestToObject(request, typeof(StartChargingRequest)) as StartChargingRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            // The request's fields are passed in positionally, with a fixed empty string as the
            // sixth argument, and the resulting code is returned as the Result text.
            int retVal = Station.Instance.RemoteStartCharging(startChargingRequest.ChStatCode,
                                                              startChargingRequest.ChSocCode,
                                                              startChargingRequest.UiCulture, startChargingRequest.Name,
                                                              startChargingRequest.UserId, "", startChargingRequest.UserIdentificationId);
            return BuildXmlResponse(soapAction, retVal.ToString());
        }

        /// <summary>
        /// Initiates the charging process remotely
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        /// <param name="chargeBoxIdentity"></param>
        /// 
        public static string OcppRemoteStartTransaction(string soapAction, System.Xml.XmlNode soapActionNode, string chargeBoxIdentity)
        {
            XmlNode request = soapActionNode.FirstChild;

            if (request.LocalName != "remoteStartTransactionRequest")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            RemoteStartTransactionRequest remoteStartTransactionRequest = null;
            RemoteStartTransactionResponse remoteStartTransactionResponse = new RemoteStartTransactionResponse();
            try
            {
                remoteStartTransactionRequest = XmlRequestToObject(request, typeof(RemoteStartTransactionRequest)) as RemoteStartTransactionRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }
      
            // The code is logged before it is mapped, so the raw value stays visible even though
            // the reply carries only Accepted or Rejected.
            int ret = Station.Instance.RemoteStartCharging_Ocpp16(chargeBoxIdentity, remoteStartTransactionRequest.ConnectorId, remoteStartTransactionRequest.IdTag);
            _log.Info("BM: StartCharging error code: {0}", ret);

            // Zero and one, and any negative value, count as Accepted and only codes above 1 as
            // Rejected, a cutoff different from the one in OcppRemoteStopTransaction.
            if (ret > 1)
                remoteStartTransactionResponse.Status = RemoteStartStopStatusEnum.Rejected;
            else
                remoteStartTransactionResponse.Status = RemoteStartStopStatusEnum.Accepted;


            return BuildSoapResponse(ResponseObjectToXml<RemoteStartTransactionResponse>(remoteStartTransactionResponse));
        }

        /// <summary>
        /// Unlocks the connector, if possible
        /// </summary>
        public static string OcppUnlockConnector(string soapAction, System.Xml.XmlNode soapActionNode, string chargeBoxIdentity)
        {
            XmlNode request = soapActionNode.FirstChild;

            if (request.LocalName != "unlockConnectorRequest")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            Ocpp.ChargePointService.UnlockConnectorRequest unlockConnectorRequest = null;
            Ocpp.ChargePointService.UnlockConnectorResponse unlockConnectorResponse = new Ocpp.ChargePointService.UnlockConnectorResponse();
            try
            {
                unlockConnectorRequest = XmlRequestToObject(request, typeof(Ocpp.ChargePointService.UnlockConnectorRequest)) as Ocpp.ChargePointService.UnlockConnectorRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            // All parameters are valid, perform unlocking
            bool isErrorUnlock = false;
            // Only connectors 1 and 2 are handled; any other id, for example 3 or 0, is answered
            // NotSupported without calling the station.
            if (unlockConnectorRequest.connectorId != 1 && unlockConnectorRequest.connectorId != 2)
            {
                isErrorUnlock = true;
                unlockConnectorResponse.status = UnlockStatus.NotSupported;
            }

            // unlocking of the cable
            if (!isErrorUnlock)
            {
                // The numeric connector id doubles as the socket code, and the station code is
                // taken from the current settings rather than from chargeBoxIdentity.
                var lockingRequest = new SocketLockingRequest() { ChSocCode = unlockConnectorRequest.connectorId.ToString(), ChStatCode = ChStatSettings.Current.StationCode, ShouldLock = false };
                int iResult = Station.Instance.PerformCableLocking(lockingRequest);
                // Only an exact zero counts as Unlocked; every other code, including the ones that
                // UnlockConnector labels, collapses into UnlockFailed.
                unlockConnectorResponse.status = (iResult == 0) ? UnlockStatus.Unlocked : UnlockStatus.UnlockFailed;
            }

            return BuildSoapResponse(ResponseObjectToXml<Ocpp.ChargePointService.UnlockConnectorResponse>(unlockConnectorResponse));
        }


        /// <summary>
        /// Clears the profile
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        /// <param name="chargeBoxIdentity"></param>
        public static string OcppClearChargingProfile(string soapAction, System.Xml.XmlNode soapActionNode, string chargeBoxIdentity)
        {
            XmlNode request = soapActionNode.FirstChild;

            if (request.LocalName != "clearChargingProfileRequest")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            ClearChargingProfileRequest clearChargingProfileRequest = null;
            ClearChargingProfileResponse clearChargingProfileResponse = new ClearChargingProfileResponse();
            try
            {
                clearChargingProfileRequest = XmlRequestToObject(request, typeof(ClearChargingProfileRequest)) as ClearChargingProfileRequest;
                // The identity is set inside the try block, so if deserialization produced null,
                // the resulting NullReferenceException is also reported as the format error.
                clearChargingProfileRequest.chargeBoxIdentity = chargeBoxIdentity;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            // All parameters are valid, perform clearing
            bool isErrorClear = false;
            // connectorId is nullable: null passes the check and goes to ClearLoadProfiles as
            // null, while a given value must be 1 or 2.
            if (clearChargingProfileRequest.connectorId != null &&
              (clearChargingProfileRequest.connectorId != 1 && clearChargingProfileRequest.connectorId != 2))
            {
                isErrorClear = true;
            }

            // Starts at -1 so that a request rejected by the connector check reads as a failure in
            // the test below even though the station was never called.
            int iClearResult = -1;
            if (!isErrorClear)
            {
                iClearResult = Station.Instance.ClearLoadProfiles(clearChargingProfileRequest.connectorId, clearChargingProfileRequest.id);
            }
            // A rejected connector and any nonzero result from the station are both reported as
            // Unknown; only a zero result gives Accepted.
            if (isErrorClear || iClearResult != 0)
            {
                clearChargingProfileResponse.status = ClearChargingProfileStatus.Unknown;
            }
            else
            {
                clearChargingProfileResponse.status = ClearChargingProfileStatus.Accepted;
            }

            return BuildSoapResponse(ResponseObjectToXml<ClearChargingProfileResponse>(clearChargingProfileResponse));
        }

        /// <summary>
        /// Set the given profile for the specific sockets
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        /// <param name="chargeBoxIdentity"></param>
        public static string OcppSetChargingProfile(string soapAction, System.Xml.XmlNode soapActionNode, string chargeBoxIdentity)
        {
            XmlNode request = soapActionNode.FirstChild;

            if (request.LocalName != "setChargingProfileRequest")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            SetChargingProfileRequest setChargingProfileRequest = null;
            SetChargingProfileResponse setChargingProfileResponse = new SetChargingProfileResponse();
            try
            {
                setChargingProfileRequest = XmlRequestToObject(request, typeof(SetChargingProfileRequest)) as SetChargingProfileRequest;
                setChargingProfileRequest.chargeBoxIdentity = chargeBoxIdentity;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            bool isError = false;
            bool isUnsupported = false;

            // Both checks set isUnsupported as well as isError, so these requests are answered
            // NotSupported, which takes priority over Rejected further down.
            if (setChargingProfileRequest.connectorId != 1 && setChargingProfileRequest.connectorId != 2)
            {
                isError = true;
                isUnsupported = true;
            }

            if (setChargingProfileRequest.csChargingProfiles.chargingProfileKind == ChargingProfileKindType.Relative)
            {
                isError = true;
                isUnsupported = true;
            }



            // Build the schedule
            DsmSchedule schedule = null;
            if (!isError)
            {

                // Absolute profiles become one-time schedules; any other kind that passed the
                // Relative check becomes a cyclic schedule. The OCPP profile id is reused as the
                // schedule id.
                schedule = new DsmSchedule()
                {
                    Id = setChargingProfileRequest.csChargingProfiles.chargingProfileId,
                    ChSocCode = setChargingProfileRequest.connectorId.ToString(),
                    ScheduleType = (setChargingProfileRequest.csChargingProfiles.chargingProfileKind == ChargingProfileKindType.Absolute) ?
                                                Common.BE.DsmScheduleTypeEnum.OneTime : Common.BE.DsmScheduleTypeEnum.Cyclic
                };

                // parse the dates in UTC offset, set the time to current, if not given in the request
                DateTime? validFrom = setChargingProfileRequest.csChargingProfiles.validFrom;
                DateTime? startSchedule = setChargingProfileRequest.csChargingProfiles.chargingSchedule.startSchedule;

                // ToLocalTime treats a DateTime of Unspecified kind as UTC, so dates without an
                // offset are still shifted to station time.
                if (validFrom.HasValue)
                    validFrom = validFrom.Value.ToLocalTime();
                if (startSchedule.HasValue)
                    startSchedule = startSchedule.Value.ToLocalTime();

                // The schedule start is the current time when neither date is given, the single
                // date when only one is given, and the later of the two when both are given; for
                // example, validFrom 10:00 and startSchedule 09:30 give 10:00.
                if (!validFrom.HasValue && !startSchedule.HasValue)
                {
                    schedule.ScheduleStart = DateTime.Now;

                }
                else if (validFrom.HasValue && !startSchedule.HasValue)
                {
                    schedule.ScheduleStart = validFrom.Value;
                }
                else if (!validFrom.HasValue && startSchedule.HasValue)
                {
                    schedule.ScheduleStart = startSchedule.Value;
                }
                else
                {
                    if (validFrom.Value > startSchedule.Value)
                        schedule.ScheduleStart = validFrom.Value;
                    else
                        schedule.ScheduleStart = startSchedule.Value;
                }

                _log.Debug("chargingProfileId: " + setChargingProfileRequest.csChargingProfiles.chargingProfileId);
                _log.Debug("chargingProfilePurpose: " + setChargingProfileRequest.csChargingProfiles.chargingProfilePurpose);

                ChargingSchedulePeriod[] periods = setChargingProfileRequest.csChargingProfiles.chargingSchedule.chargingSchedulePeriod;
                // With two or more periods, the slot length is the gap between the first two
                // startPeriod values divided by 60, and later gaps are not read; for example, 0
                // and 1800 give 30. Integer division truncates, so a gap of 90 gives 1.
                if (periods.Length > 1)
                {
                    schedule.TimeSlotLength = ((periods[1].startPeriod - periods[0].startPeriod) / 60);
                }
                else
                {
                    // One period: the default of 14400 is replaced by duration divided by 60 when
                    // a duration exists, otherwise by the minutes from the start to validTo; the
                    // default stays only when neither is given.
                    schedule.TimeSlotLength = 14400;
                    DateTime? validTo = setChargingProfileRequest.csChargingProfiles.validTo;
                    if (validTo.HasValue)
                        validTo = validTo.Value.ToLocalTime();
                    if (setChargingProfileRequest.csChargingProfiles.chargingSchedule.duration != null)
                    {
                        // The duration is cast to int and then divided with integer division, so
                        // 7200 gives 120 and 150 gives 2.
                        schedule.TimeSlotLength = (int)(setChargingProfileRequest.csChargingProfiles.chargingSchedule.duration) / 60;
                    }
                    else if (validTo.HasValue)
                    {
                        // TotalSeconds is cast to int before the division by 60; a validTo less
                        // than a minute after the start, or one before it, yields zero or less and
                        // is raised to 1 by the clamp below.
                        schedule.TimeSlotLength = (int)(validTo.Value - schedule.ScheduleStart).TotalSeconds / 60;

                        if (schedule.TimeSlotLength < 1)
                            schedule.TimeSlotLength = 1;
                    }

                }

                _log.Debug("TimeSlotLength = {0}", schedule.TimeSlotLength);

                // One power value per OCPP period, in the same order, so Power[i] lines up with
                // the i-th time slot.
                schedule.Power = new float[periods.Length];
                for (int i = 0; i < periods.Length; i++)
                {
                    float fLimit = (float)periods[i].limit;
                    _log.Debug("fLimit = {0}", fLimit);

                    // A limit in watts is divided by 1000, so 11000 W becomes 11 kW; any other
                    // rate unit is treated as amperes and converted through Const.GridVoltage.
                    if (setChargingProfileRequest.csChargingProfiles.chargingSchedule.chargingRateUnit == ChargingRateUnitType.W)
                    {
                        // in Watt -> CAC power in kW
                        fLimit = fLimit / 1000.0f;
                    }
                    else
                    {
                        // in Amperes
                        // convert to power in kW
                        fLimit = (fLimit * Const.GridVoltage) / 1000.0f;
                        // if three phase -> x3
                        if (ChStatSettings.Current.ChargingSpots[setChargingProfileRequest.connectorId - 1].IsChargingPowerThreePhase)
                        {
                            fLimit = fLimit * 3;
                        }
                    }
                    schedule.Power[i] = fLimit;

                    _log.Debug("schedule.Power[i] = {0}", schedule.Power[i]);
                }
            }

            // Stays at -1 when the request was rejected, so the status test below cannot mistake a
            // skipped call for success.
            int iRetVal = -1;
            if (!isError)
            {
                // A single schedule is wrapped in an array because SetLoadProfile takes the same
                // array shape that the plain SetLoadProfile web method receives.
                iRetVal = Station.Instance.SetLoadProfile(new Common.BE.DsmSchedule[] { schedule });
            }
            // Order matters: NotSupported is checked first, then any error or nonzero station code
            // gives Rejected, and only a zero code gives Accepted.
            if (isUnsupported)
            {
                setChargingProfileResponse.status = ChargingProfileStatus.NotSupported;
            }
            else if (isError || iRetVal != 0)
            {
                setChargingProfileResponse.status = ChargingProfileStatus.Rejected;
            }
            else
            {
                setChargingProfileResponse.status = ChargingProfileStatus.Accepted;
            }

            return BuildSoapResponse(ResponseObjectToXml<SetChargingProfileResponse>(setChargingProfileResponse));
        }

        /// <summary>
        /// Takes the station out of operation
        /// The parameter in the request are: chStatCode, tStamp
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        /// <returns></returns>
        public static string TakeOutOfOperation(string soapAction, System.Xml.XmlNode soapActionNode)
        {
            XmlNode request = soapActionNode.FirstChild;

            if (request.LocalName != "request")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            TakeOutOfOperationRequest takeOutOfOperationRequest = null;
            try
            {
                takeOutOfOperationRequest = XmlRequestToObject(request, typeof(TakeOutOfOperationRequest)) as TakeOutOfOperationRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            // The whole request object goes to the station, which reads the station code and
            // timestamp itself; its code is returned as text.
            int retVal = Station.Instance.TakeOutOfOperation(takeOutOfOperationRequest);

            return BuildXmlResponse(soapAction, retVal.ToString());
        }

        /// <summary>
        /// Puts the station in operation
        /// The parameter in the request are: chStatCode, tStamp
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        /// <returns></returns>
        public static string PutInOperation(string soapAction, System.Xml.XmlNode soapActionNode)
        {
            XmlNode request = soapActionNode.FirstChild;

            if (request.LocalName != "request")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            PutInOperationRequest putInOperationRequest = null;
            try
            {
                putInOperationRequest = XmlRequestToObject(request, typeof(PutInOperationRequest)) as PutInOperationRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            // Same pattern as TakeOutOfOperation: the station interprets the request and the code
            // is passed back unchanged.
            int retVal = Station.Instance.PutInOperation(putInOperationRequest);

            return BuildXmlResponse(soapAction, retVal.ToString());
        }

        /// <summary>
        /// Restarts the station
        /// The parameter in the request are: chStatCode, tStamp
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        /// <returns></returns>
        public static string RestartStation(string soapAction, System.Xml.XmlNode soapActionNode)
        {
            XmlNode request = soapActionNode.FirstChild;

            if (request.LocalName != "request")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            RestartStationRequest restartStationRequest = null;
            try
            {
                restartStationRequest = XmlRequestToObject(request, typeof(RestartStationRequest)) as RestartStationRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            // Same pattern as TakeOutOfOperation: the station interprets the request and the code
            // is passed back unchanged.
            int retVal = Station.Instance.RestartStation(restartStationRequest);

            return BuildXmlResponse(soapAction, retVal.ToString());
        }

        /// <summary>
        /// Performs reset == restart by OCPP
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapBodyActionNode"></param>
        /// <param name="chargeBoxIdentity"></param>
        /// 
        public static string OcppReset(string soapAction, System.Xml.XmlNode soapBodyActionNode, string chargeBoxIdentity)
        {

            XmlNode request = soapBodyActionNode.FirstChild;

            if (request.LocalName != "resetRequest")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            RemoteResetRequest resetRequest = null;
            try
            {
                resetRequest = XmlRequestToObject(request, typeof(RemoteResetRequest)) as RemoteResetRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }


            // The OCPP reset is carried out as a station restart, built from the caller's charge
            // box identity and the current local time.
            RestartStationRequest restartStationRequest = new RestartStationRequest();
            RemoteResetResponse resetResponse = new RemoteResetResponse();

            restartStationRequest.ChStatCode = chargeBoxIdentity;
            restartStationRequest.TStamp = DateTime.Now;

            int iResult = Station.Instance.RestartStation(restartStationRequest);


            try
            {
                // The integer code's decimal text is parsed as a ResetStatusEnum value; if parsing
                // throws, the error is only logged and Status keeps its default value, so a reply
                // is still sent.
                resetResponse.Status = (ResetStatusEnum)Enum.Parse(typeof(ResetStatusEnum), iResult.ToString(), true);
            }
            catch (Exception ex)
            {
                _log.Error("BM: could not parse result from reset response: {0}", ex);
            }

            string strResult = BuildSoapResponse(ResponseObjectToXml<RemoteResetResponse>(resetResponse));

            _log.Info("BM: resetResponse send to the server: {0}", strResult);
            return strResult;
        }

        /// <summary>
        /// GetConfiguration WS method for the station
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapBodyActionNode"></param>
        /// <param name="chargeBoxIdentity"></param>
        public static string OcppGetConfiguration(string soapAction, System.Xml.XmlNode soapBodyActionNode, string chargeBoxIdentity)
        {

            XmlNode request = soapBodyActionNode.FirstChild;

            if (request.LocalName != "getConfigurationRequest")
            {
                throw new ApplicationException("Request format is invalid.");
            }
            RemoteGetConfigurationRequest remoteGetConfigurationRequest = null;

            try
            {
                // Unlike the other handlers, a parse failure is not rethrown here: an empty
                // request object is used instead, so the station still builds a configuration
                // reply.
                remoteGetConfigurationRequest = XmlRequestToObject(request, typeof(RemoteGetConfigurationRequest)) as RemoteGetConfigurationRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                remoteGetConfigurationRequest = new RemoteGetConfigurationRequest();
            }

            // The station builds the entire response object; this handler only serializes and logs
            // it.
            RemoteGetConfigurationResponse remoteGetConfigurationResponse = Station.Instance.GetConfiguration(remoteGetConfigurationRequest);



            string strResult = BuildSoapResponse(ResponseObjectToXml<RemoteGetConfigurationResponse>(remoteGetConfigurationResponse));

            _log.Info("BM: getConfigurationResponse send to the server: {0}", strResult);
            return strResult;
        }

        /// <summary>
        /// ChangeConfiguration WS method for the station
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapBodyActionNode"></param>
        /// <param name="chargeBoxIdentity"></param>
        public static string OcppChangeConfiguration(string soapAction, System.Xml.XmlNode soapBodyActionNode, string chargeBoxIdentity)
        {

            XmlNode request = soapBodyActionNode.FirstChild;

            if (request.LocalName != "changeConfigurationRequest")
            {
                throw new ApplicationException("Request format is invalid.");
            }
            RemoteChangeConfigurationRequest remoteChangeConfigurationRequest = null;

            try
            {
                remoteChangeConfigurationRequest = XmlRequestToObject(request, typeof(RemoteChangeConfigurationRequest)) as RemoteChangeConfigurationRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            // The station builds the entire response object from the parsed request; the reply is
            // logged in full before it is returned.
            RemoteChangeConfigurationResponse remoteChangeConfigurationResponse = Station.Instance.ChangeConfiguration(remoteChangeConfigurationRequest);



            string strResult = BuildSoapResponse(ResponseObjectToXml<RemoteChangeConfigurationResponse>(remoteChangeConfigurationResponse));

            _log.Info("BM: changeConfigurationResponse send to the server: {0}", strResult);
            return strResult;
        }

        /// <summary>
        /// GetDiagnostics WS method for the station. Directs to a different Thred a class that messures all the statisitics 
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapBodyActionNode"></param>
        /// <param name="chargeBoxIdentity"></param>
        public static string OcppGetDiagnostics(string soapAction, System.Xml.XmlNode soapBodyActionNode, string chargeBoxIdentity)
        {

            XmlNode request = soapBodyActionNode.FirstChild;

            if (request.LocalName != "getDiagnosticsRequest")
            {
                throw new ApplicationException("Request format is invalid.");
            }
            RemoteGetDiagnosticsRequest remoteGetDiagnosticsRequest = null;

            try
            {
                remoteGetDiagnosticsRequest = XmlRequestToObject(request, typeof(RemoteGetDiagnosticsRequest)) as RemoteGetDiagnosticsRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            RemoteGetDiagnosticsResponse remoteGetDiagnosticsResponse = new RemoteGetDiagnosticsResponse();

            // The timestamp comes from the current culture's format, with '/' turned into '-' and
            // ':' removed, so for example a time of 14:07:09 becomes 140709.
            string strDateTime = DateTime.UtcNow.ToString().Replace('/', '-').Replace(":", "");
            // The same name is given to the worker thread and returned in the reply, so the server
            // learns the archive name before the archive exists.
            string zipedFileName = string.Format(Const.ZippedLogs, strDateTime);

            // Collection runs on a separate thread so the reply goes out at once; the delegate
            // uses its own logger and catches every exception, because an exception on a thread
            // has no caller to receive it.
            ThreadStart myThreadStart = delegate()
            {
                ZenvibexLogger log = ZenvibexLogger.GetLogger();
                try
                {
                    Station.Instance.GetDiagnostics(remoteGetDiagnosticsRequest, zipedFileName);
                }
                catch (Exception ex)
                {
                    log.ErrorException("GatDiagnostics failed", ex);
                }
            };

            // The thread is left as a foreground thread, so it keeps running to completion even
            // after the reply has been sent.
            Thread workerThread = new Thread(myThreadStart);
            workerThread.Start();

            try
            {
                // Only the part after the last backslash is returned; a name without a backslash
                // is sent whole, for example "Logs\a.zip" gives "a.zip".
                int pos = zipedFileName.LastIndexOf('\\');
                if (pos >= 0)
                    remoteGetDiagnosticsResponse.FileName = zipedFileName.Substring(pos + 1);
                else
                    remoteGetDiagnosticsResponse.FileName = zipedFileName;
            }
            catch (Exception ex)
            {
                _log.ErrorException("Trouble getting filename from " + zipedFileName, ex);
                remoteGetDiagnosticsResponse.FileName = zipedFileName;
            }

            string strResult = BuildSoapResponse(ResponseObjectToXml<RemoteGetDiagnosticsResponse>(remoteGetDiagnosticsResponse));

            _log.Info("BM: getDiagnosticsResponse send to the server: {0}", strResult);

            return strResult;
        }

        /// <summary>
        /// UpdateFirmware WS method for the station
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapBodyActionNode"></param>
        /// <param name="chargeBoxIdentity"></param>
        public static string OcppUpdateFirmware(string soapAction, System.Xml.XmlNode soapBodyActionNode, string chargeBoxIdentity)
        {

            XmlNode request = soapBodyActionNode.FirstChild;

            if (request.LocalName != "updateFirmwareRequest")
            {
                throw new ApplicationException("Request format is invalid.");
            }
            RemoteUpdateFirmwareRequest remoteUpdateFirmwareRequest = null;

            try
            {
                remoteUpdateFirmwareRequest = XmlRequestToObject(request, typeof(RemoteUpdateFirmwareRequest)) as RemoteUpdateFirmwareRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            // Only the firmware location is carried into the install request; the remaining fields
            // of the OCPP request are not copied.
            QueueSwInstallRequest queueSwInstallRequest = new QueueSwInstallRequest();
            queueSwInstallRequest.Url = remoteUpdateFirmwareRequest.Location;

            // The reply is a new response object with its default fields, serialized whatever code
            // QueueSwInstall returns.
            RemoteUpdateFirmwareResponse remoteUpdateFirmwareResponse = new RemoteUpdateFirmwareResponse();
            int iResult = Station.Instance.QueueSwInstall(queueSwInstallRequest);

            string strResult = BuildSoapResponse(ResponseObjectToXml<RemoteUpdateFirmwareResponse>(remoteUpdateFirmwareResponse));

            _log.Info("BM: updateFirmwareResponse send to the server: {0}", strResult);
            return strResult;
        }

        /// <summary>
        /// Set load profiles for the station
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        internal static string SetLoadProfile(string soapAction, System.Xml.XmlNode soapActionNode)
        {
            XmlNode request = soapActionNode.FirstChild;

            if (request.LocalName != "schedule")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            Common.BE.DsmSchedule[] schedules = null;
            try
            {
                // Passing an array type makes XmlRequestToObject wrap the moved children in an
                // ArrayOfDsmSchedule root, the element name XmlSerializer expects for this array.
                schedules = XmlRequestToObject(request, typeof(Common.BE.DsmSchedule[])) as Common.BE.DsmSchedule[];
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            int retVal = Station.Instance.SetLoadProfile(schedules);

            return BuildXmlResponse(soapAction, retVal.ToString());
        }


        /// <summary>
        /// Clear load profiles for the station
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        internal static string ClearLoadProfile(string soapAction, System.Xml.XmlNode soapActionNode)
        {
            XmlNode request = soapActionNode.FirstChild;

            if (request.LocalName != "request")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            Common.BE.ClearLoadProfileRequest clearSchedulesRequest = null;
            int? socket = null; int? scheduleId = null;
            try
            {
                clearSchedulesRequest = XmlRequestToObject(request, typeof(Common.BE.ClearLoadProfileRequest)) as Common.BE.ClearLoadProfileRequest;
                // A missing or empty socket code stays null and goes on as null; non-numeric text
                // throws inside the try block and is reported as the format error, while "2" gives
                // 2.
                if (!string.IsNullOrEmpty(clearSchedulesRequest.ChSocCode))
                {
                    socket = Convert.ToInt32(clearSchedulesRequest.ChSocCode);
                }
                scheduleId = clearSchedulesRequest.Id;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            int retVal = Station.Instance.ClearLoadProfiles(socket, scheduleId);

            return BuildXmlResponse(soapAction, retVal.ToString());
        }

        /// <summary>
        /// Install new version of software from the given URL
        /// The parameter in the request is: the url
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        /// <returns></returns>
        public static string QueueSwInstall(string soapAction, System.Xml.XmlNode soapActionNode)
        {
            XmlNode request = soapActionNode.FirstChild;

            // Here the first child is the URL element itself, and its text is read directly with
            // no deserialization step.
            if (request.LocalName != "url")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            string url = request.InnerText;

            QueueSwInstallRequest queueSwInstallRequest = new QueueSwInstallRequest();

            string wsAddress = ChStatSettings.Current.MonitoringWSAddress;
            // The configured address is cut at its last '/', and "/ZIP/" plus the requested name
            // is appended to what remains; an address without any '/' makes Substring throw.
            wsAddress = wsAddress.Substring(0, wsAddress.LastIndexOf('/')); // clip off the Monitoring.asmx part
            queueSwInstallRequest.Url = wsAddress + "/ZIP/" + url;

            int retVal = Station.Instance.QueueSwInstall(queueSwInstallRequest);

            return BuildXmlResponse(soapAction, retVal.ToString());
        }


        /// <summary>
        /// Get the stations settings
        /// Parameters in the request: none
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        /// <returns></returns>
        public static string GetStationData(string soapAction, System.Xml.XmlNode soapActionNode)
        {
            // The running version is a fixed string in this method, while the version to install
            // and the settings come from the current state objects.
            ChStatData cdata = new ChStatData();
            cdata.RunningVersion = "2.3.4.0";
            cdata.VersionToInstall = StationState.Current.NewVersion;
            cdata.Settings = ChStatSettings.Current;

            XmlDocument doc = new XmlDocument();
            XmlSerializer serializer = new XmlSerializer(cdata.GetType());
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.Serialize(ms, cdata);
                ms.Flush();
                ms.Seek(0, SeekOrigin.Begin);
                doc.Load(ms);
            }
            // Removing the first child drops the XML declaration, so FirstChild is then the
            // ChStatData root and InnerXml gives its children without the wrapper.
            doc.RemoveChild(doc.FirstChild);
            string innerXml = doc.FirstChild.InnerXml;

            // The serialized settings are inserted into the Result element as raw markup, which
            // works because BuildXmlResponse does not escape its data.
            return BuildXmlResponse(soapAction, innerXml);
        }


        /// <summary>
        /// Restalrs the VNC server
        /// Parameters in the request: none
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        /// <returns></returns>
        public static string RestartVnc(string soapAction, System.Xml.XmlNode soapActionNode)
        {
            int iRetVal = 0;

            // Any running instance is stopped first so that only one server runs after the
            // restart; the path below is relative and resolves against the process's current
            // directory.
            Common.Utils.KillProcess("winvnc.exe", _log);

            string filename = "winCeVncServer\\winvnc.exe";

            Process vncProcess = Common.Utils.CreateProcess(_log, filename, "");
            // Start reports 0 when it returns true and 1 when it returns false; an exception
            // thrown by Start is not caught and leaves this method.
            bool bResult = vncProcess.Start();
            if (bResult)
            {
                iRetVal = 0;
                Common.Utils.Info(_log, "Started process " + filename);
            }
            else
            {
                iRetVal = 1;
                Common.Utils.Info(_log, "Couldn't start process " + filename);
            }

            return BuildXmlResponse(soapAction, iRetVal.ToString());
        }

        /// <summary>
        /// Perform socket lid locking
        /// The parameter in the request are: chSocCode, shouldLock
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        /// <returns></returns>
        internal static string SocketLidLocking(string soapAction, System.Xml.XmlNode soapActionNode)
        {
            XmlNode request = soapActionNode.FirstChild;

            if (request.LocalName != "request")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            SocketLockingRequest lidLockingRequest = null;
            try
            {
                lidLockingRequest = XmlRequestToObject(request, typeof(SocketLockingRequest)) as SocketLockingRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            // The request's shouldLock field decides whether the lid is locked or unlocked, and
            // the station's code is returned unchanged.
            int retVal = Station.Instance.PerformSocketLidLocking(lidLockingRequest);

            return BuildXmlResponse(soapAction, retVal.ToString());
        }


        /// <summary>
        /// Perform cable locking
        /// The parameter in the request are: chSocCode, shouldLock
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="soapActionNode"></param>
        /// <returns></returns>
        internal static string CableLocking(string soapAction, System.Xml.XmlNode soapActionNode)
        {
            XmlNode request = soapActionNode.FirstChild;

            if (request.LocalName != "request")
            {
                throw new ApplicationException("Request format is invalid.");
            }

            SocketLockingRequest cableLockingRequest = null;
            try
            {
                cableLockingRequest = XmlRequestToObject(request, typeof(SocketLockingRequest)) as SocketLockingRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            // This is the same call that UnlockConnector and OcppUnlockConnector make, but here
            // the client chooses the lock direction.
            int retVal = Station.Instance.PerformCableLocking(cableLockingRequest);

            return BuildXmlResponse(soapAction, retVal.ToString());
        }

        /// <summary>
        /// Builds an xml response from the given parameters
        /// </summary>
        /// <param name="soapAction"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private static string BuildXmlResponse(string soapAction, string data)
        {
            // Builds a SOAP 1.1 envelope; for action StopCharging and data "0", the body holds
            // StopChargingResponse containing StopChargingResult with the text 0.
            string envelopeHeader = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>";
            string dataTemplate = "<{0}Response xmlns=\"{1}\"><{0}Result>{2}</{0}Result></{0}Response>";
            string envelopeFooter = "</soap:Body></soap:Envelope>";

            // The action name and data are inserted without XML escaping, so callers must pass
            // well-formed text or markup.
            return envelopeHeader
                         + string.Format(dataTemplate, soapAction, wsNamespace, data)
                         + envelopeFooter;
        }

        /// <summary>
        /// Wraps an already serialized fragment in a SOAP 1.2 envelope with an empty header; the
        /// fragment must have no XML declaration, which ResponseObjectToXml ensures.
        /// </summary>
        private static string BuildSoapResponse(string xmlResponse)
        {
            StringBuilder xmlBuilder = new StringBuilder();
            xmlBuilder.AppendLine("<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\">");
            xmlBuilder.AppendLine("<s:Header />");
            xmlBuilder.AppendLine("<s:Body xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
            xmlBuilder.AppendLine(xmlResponse);
            xmlBuilder.AppendLine("</s:Body>");
            xmlBuilder.AppendLine("</s:Envelope>");
            return xmlBuilder.ToString();
        }

        /// <summary>
        /// Serializes through a StringWriter, then reparses the output to drop the declaration and
        /// reformat it; any failure is logged and gives an empty string, which leaves the SOAP body
        /// empty.
        /// </summary>
        private static string ResponseObjectToXml<T>(T dataToSerialize)
        {
            string ret = "";
            try
            {
                System.IO.StringWriter stringWriter = new System.IO.StringWriter();

                System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(T));

                xmlSerializer.Serialize(stringWriter, dataToSerialize);

                string outXml = stringWriter.ToString();

                XDocument loaded = XDocument.Parse(outXml);
                // Clearing the declaration matters because the fragment is placed in the middle of
                // an envelope, where a second declaration would not be allowed.
                loaded.Declaration = null;
                ret = loaded.ToString();

            }
            catch (Exception ex)
            {
                _log.Error("BM: Could not convert response object to xml string: {0}", ex);
            }

            return ret;
        }

        private static object XmlRequestToObject(XmlNode requestNode, Type resultType)
        {
            object retVal = null;
            string resultTypeName;
            if (resultType.IsArray)
            {
                // The serializer expects an array root named ArrayOf plus the element type; for
                // DsmSchedule[], the type name loses its final "[]" to give ArrayOfDsmSchedule.
                resultTypeName = "ArrayOf" + resultType.Name.Substring(0, resultType.Name.Length - 2);
            }
            else
                resultTypeName = resultType.Name;

            // The new root is created in the request's own document so the request's children can
            // be moved under it without importing them.
            XmlNode resultNode =
                requestNode.OwnerDocument.CreateNode(XmlNodeType.Element, resultTypeName, "");

            // AppendChild takes a node away from its old parent, so each pass moves the current
            // first child and the loop ends when the request node is empty, which is why a request
            // node can be converted only once.
            while (requestNode.HasChildNodes)
            {
                resultNode.AppendChild(requestNode.ChildNodes[0]);
            }

            // Attributes, namespaces and empty elements are removed so the plain XmlSerializer for
            // the target type sees bare element names.
            XElement formattedXmlDocument = RemoveAllAttributes(resultNode.GetXElement());

            UTF8Encoding encoding = new UTF8Encoding();
            // The text is encoded as UTF-8 bytes and the stream is rewound to the start, because
            // the deserializer reads from the current position.
            Byte[] bytes = encoding.GetBytes(formattedXmlDocument.ToString());

            using (MemoryStream m = new MemoryStream())
            {

                m.Write(bytes, 0, bytes.Length);
                m.Flush();
                m.Seek(0, SeekOrigin.Begin);

                XmlSerializer serializer =
                       new XmlSerializer(resultType);

                // A mismatch between the XML and the type makes Deserialize throw, and each caller
                // turns that into its format error.
                retVal = serializer.Deserialize(m);
            }
            return retVal;

        }

        private static XElement RemoveAllAttributes(XElement xmlDocument)
        {
            // A leaf keeps only its local name and text, which drops its attributes and its
            // namespace, including any nil marker.
            if (!xmlDocument.HasElements)
            {
                return new XElement(xmlDocument.Name.LocalName)
                {
                    Value = xmlDocument.Value
                };
            }

            var elements = new List<XElement>();
            foreach (var el in xmlDocument.Elements())
            {
                var e = RemoveAllAttributes(el);
                // A child whose combined text is empty is left out, so the serializer treats it as
                // absent rather than reading an empty string or failing on an empty number; for
                // example, a parent holding an empty child b and a child c with text 5 keeps only
                // c.
                if (!string.IsNullOrEmpty(e.Value))
                {
                    elements.Add(e);
                }
            }
            // Only child elements are rebuilt, so text that sits directly inside an element that
            // also has child elements is not carried over.
            string name = xmlDocument.Name.LocalName;

            return new XElement(name, elements);
        }


    }
}
