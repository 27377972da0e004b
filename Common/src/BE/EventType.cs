/*
 * Numbers the kinds of events a charging station can record, grouped into numeric ranges by topic:
 * authentication, charging, reservation, protection and security, operating status, and OCPP.
 * Every member has an explicit value, so inserting or reordering members does not change existing
 * numbers. Changing an existing number, though, changes which member an already recorded number
 * maps to. Gaps inside each range leave room for new events of that topic.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// This enum defines the ID-s used in "EventLog" table. A method that determines event priority based on its type must be updated when new type is added.
    /// </summary>
    public enum EventType
    {
        /// <summary>
        /// Zero marks the absence of an event and is also the value of an unset EventType field.
        /// </summary>
        None = 0, // no event
        #region Authentication events (IDs from 1 to 19)

        /// <summary>
        /// The authentication range is 1–19, but only 1 to 8 are used, so new authentication events
        /// can take 9–19 without crossing into another range.
        /// </summary>
        UserLogInWithRFID = 1,
        UserLogOutWithRFID = 2,
        ChargingStartedRemotely = 3,
        RemoteStopOfCharging = 4,
        ChargingStarted = 5,
        ChargingEnded = 6,
        AuthenticationWithoutFreeSocket = 7, // when plugging in the cable no connector available 
        AuthenticationUnsuccessfull = 8,

        #endregion

        #region Charging events (IDs from 20 to 49)

        /// <summary>
        /// Charging events here use 20 to 29.
        /// </summary>
        CablePluggedIn = 20,
        CablePluggedOut = 21,
        UnexpectedEndOfCharging = 22,
        ErrorInCommunicationWithEnergyMeter = 23,
        NoEnergyFlowAfterChargingStarted = 24,
        NoEnergyFlowWhileCharging = 25,
        PlugWasNotPluggedInTimelyFashion = 26,
        PlugInsertedButNoAuthentication = 27,
        ContactorDidntTurnOn = 28,
        ContactorDidntTurnOff = 29,
        #endregion

        #region Reservation events (IDs from 30 to 49)
        /// <summary>
        /// Reservation members use 30 to 39.
        /// </summary>
        ReservationBecameActive = 30,
        NewReservationAccepted = 31,
        ReservationWasDropped = 32, // or was deleted due to not being claimed by the user or somehow else
        ReservationUserAuthenticated = 33,
        AuthenticationPeriodElapsed = 34,
        UserDidntUnplugVehicleAfterCharging = 35,
        AuthenticatedUserDoesntHaveReservation = 36,
        RemoteStartOfChargingNotSuccessfull = 37,
        NoElectricalFeedbackDuringCharging = 38,
        SomePhasesDontHaveFeedback = 39,
        #endregion

        #region Protection and security events (IDs from 50 to 199)

        /// <summary>
        /// Protection errors sit at 50–53 and environment and door events at 100–104; the numbers
        /// in between have no member.
        /// </summary>
        ProtectionError = 50,
        OvercurrentProtectionError = 51, // Error device ovecurrent protection
        GroundProtectionError = 52, // Error device ground protection
        OvervoltageProtectionError = 53, // Error device overvoltage protection

        DoorsOpen = 100,
        TemperatureHigh = 101,
        TemperatureLow = 102,
        MoistureHigh = 103,
        MechanicalBreakingError = 104,

        #endregion

        #region Operating status events (IDs from 200 to 499)

        /// <summary>
        /// Operating status events run from 200 to 283 with no member at 209. Casting an unused
        /// number yields an unnamed value whose name is just the number.
        /// </summary>
        SystemDebugMessage = 200, //For debugging or ad-hoc notifications to CS
        ErrorWhileSettingConfiguration = 201,
        ErrorWhileStartingStation = 202,
        ErrorInCommunicationWithControlCenter = 203,
        ErrorInMsmq = 204,
        ErrorInStationWebService = 205,
        ErrorInCommunicationWithRFID = 206,
        StationInRestartSequence = 207,
        GeneralFaultOnStation = 208,
        StationOutOfOperation = 210,  // Station taken offline out of operation
        ApplicationUpdateDowloaded = 211,
        ApplicationUpdateCouldNotBeDownloaded = 212,
        InstallationStarted = 213,
        LicenceFileWasNotTransferedSuccessfuly = 214,
        BeforeStartedCharging_ChargingIdWasZero = 215,
        BeforeStartedCharging_ReturnedNull = 216,
        OperationsIsStarting = 217,
        ErrorDuringInstallation = 218,
        MissingLanguageFile = 219,
        CouldNotOpenPortForModbusCommunication = 220,
        ModbusSlaveDidntAcknowledgeCommandToLights = 221,
        CouldNotSetMaximumCurrent = 222,
        CouldNotSendSignalForCarToGetReady = 223,
        BadCurrentReadings = 224,
        CurrentTooHighButNooneIsCharging = 225,
        CurrentTooHigh = 226,
        CouldNotCloseChargingRecord = 227,
        CouldNotConfigureOpticalMeterReader = 228,
        CouldNotReadIecFlags = 229,
        ContactorWasOnWhileNotCharging = 230,
        /// <summary>
        /// Three separate numbers keep the authentication failure reasons apart instead of one
        /// general failure code.
        /// </summary>
        UserAuthenticationFailed_UserBlocked = 231,
        UserAuthenticationFailed_ContractExpired = 232,
        UserAuthenticationFailed_UnknownIdentification = 233,
        NetworkSettingsWereResetToDefaultValues = 234,
        CouldNotStartChargingDueToPowerLimit = 235,
        PausedChargingDueToPowerLimit = 236,
        DsmPlanInEffectDuringCharging = 237,
        DsmPlanEndedDuringCharging = 238,
        UnexpectedException = 239,
        PutInOperationSuccessful = 240,
        PutInOperationFailed = 241,
        ConnectionWithControlCenterRestored = 242,
        FeedbackRemainedWhileNotCharging = 243,
        DatabaseError = 244,
        RestartStationFailed = 245,
        EventLimitReached = 246,
        AuthenticationLimitReached = 247,
        SocketLidLockingChangeRequested = 248,
        CableLockingChangeRequested = 249,
        InstallationSuccessful = 250,
        DiagnosticsStatusUploaded = 251,
        DiagnosticStatusUploadFailed = 252,
        DiagnosticsStatusUploading = 253,
        ApplicationUpdateDownloading = 254,
        /// <summary>
        /// Lost and regained form a pair, like the DecreaseChargingPower start and end and the
        /// RCDAutoreclosure start with its two outcomes below.
        /// </summary>
        PowerSupplyPhaseLost = 255,
        PowerSupplyPhaseRegained = 256,
        ProtectionStateOK = 257,
        ProtectionStateFailed = 258,
        SelfTestOK = 259,
        SelfTestError = 260,
        ParkingFree = 261,              // parkirno mesto je prosto
        ParkingOccupied = 262,          // parkirno mesto je zasedeno
        DecreaseChargingPowerStart = 263,
        DecreaseChargingPowerEnd = 264,
        RCDAutoreclosureStart = 265,
        RCDAutoreclosureFinishedOK = 266,
        RCDAutoreclosureError = 267,
        ErrFeedback = 268,
        Hardware_Error_Undefined_1 = 269,
        Hardware_Error_Undefined_5 = 270,
        RemoteStopChargingFailed = 271,
        StationScheduleWindow = 272,
        NotifyingReadyForNewSoftwareInstallation = 273,
        CouldNotCheckFeedbackAfterContactorOff = 274,
        StopChargingErrorWhenContactorIsOnAfterSpecifiedTime = 275,
        IEC_ExternProb = 276,
        ServiceSupported = 277,
        OverLoading = 278,
        ModbusProblem = 279,
        ContactorFail = 280,
        AuthenticationFailedDuringSystemBoot = 281,
        SocketErrorTryAgain = 282,
        UnlockConnectorUsingWebMethod = 283,
        #endregion

        #region OCPP events (IDs from 1000 to 1099)
        /// <summary>
        /// Only member of the OCPP range 1000–1099, leaving the rest of that range free.
        /// </summary>
        OcppStatusNotification = 1000
        #endregion
    };
}
