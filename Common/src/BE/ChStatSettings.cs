using System;
using System.IO.Ports;
using System.IO;
using System.Xml.Serialization;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.Network;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class ChStatSettings : ICloneable, IComparable
    {

        public ChStatSettings()
        {
            LoggingLevel = ZenvibexLogger.LevelEnum.DebugZenvibex;
            DefaultCulture = "sl-SI";
            MonitoringCommunicationProtocol = CentralSystemCommProtocolEnum.Zenvibex1_0;
            MonitoringWSCertificateCheck = CertificateCheckEnum.NetFrameworkDefault;
            MonitoringCommunicationTimeoutSeconds = 20;
            AuthenticationCommTimeoutSeconds = 60;
            ProductModel = "Zenvibex G6";
            ModbusModePin = "B1";
            ModbusPort = "COM3";
            ModbusBaudrate = 19200;
            ModbusDatabits = 8;
            ModbusParity = Parity.None;
            ModbusStopBits = StopBits.One;
            ModbusVerboseLogs = false;
            UseDriverToSetLights = false;
            DefaultLightIntensity = 100;
            LightDriverSlaveAddress = 2;
            LightSettingsRegister = 1;
            IOControllerSlaveNumber = 10;
            IEC61851SlaveNumber = 1;
            ChSpotInputRegister = 5;
            IECAdditionalStatusRegister = 21;
            BorderTemperature = 50;
            FanPin = "E13";
            SupportedRfidCardType = RfidCardType.PolniSi;
            AuthenticationMethodVersion = "2";
            RequiresAuthentication = true;
            CardNumberForFreeCharging = "00-00-00-00";
            UseDoubleLogging = false;
            EnableIEC15118 = false;
            SmartV2G = false;
            PowerManagementType = PowerManagementTypeEnum.LimitedWithMaxPower;
            DummyUserId = 0;
            DummyUserIdentificationId = 0;
            EventBundlingInterval = 10;
            EventCountLimit = 50;
            AuthenticationCountLimit = 15;
            AuthenticationCountPeriodMinutes = 30;
            MaxCurrentForStation = 32;
            LimitedMaxCurrent = 10;
            EnableSelfTest = false;
            AutoRebootOnSocketError = false;
            ReportingIntervalDelay = 5;
            SystemHealthStatusInterval = 600;
            MaxUnsentWebServiceMessages = 500;
            CommunicationWatchdog = new CommunicationWatchdog { Enabled = false, PingAddress = "192.168.1.254", PingInterval = 60, RestartAfterFailedSubsequentPings = 3 };
            DigitalIO = new DigitalIOParameters { DecreasePowerInput1 = false, ParkingOccupiedNormallyOff = true, DecreasePowerNormallyOff = true, ProtectionTrippingNormallyOff = true };
        }
        public ZenvibexLogger.LevelEnum LoggingLevel { get; set; }
        /// <summary>
        /// Turns on smart V2G.
        /// </summary>
        public bool SmartV2G { get; set; }


        private readonly static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Aggregator will send the charging requests for dummy user and dummy user identification.
        /// </summary>
        public int DummyUserId { get; set; }
        public int DummyUserIdentificationId { get; set; }

        public bool EnableDHCP { get; set; }
        public string DefaultGateway { get; set; }
        public string MyIP { get; set; }
        public string Subnetmask { get; set; }
        public string DNS { get; set; }
        public CertificateCheckEnum MonitoringWSCertificateCheck { get; set; }
        /// <summary>
        /// IP of the charger that should appear on the plugsurfing server
        /// </summary>
        public string PublicChargerIP { get; set; }
        /// <summary>
        /// Returns non-empty and non-null IP of the charger
        /// </summary>
        public string GetPublicChargerIP()
        {
            if (PublicChargerIP == null || PublicChargerIP == "")
                return MyIP;
            else
                return PublicChargerIP;
        }
        /// <summary>
        /// Port of the charger that should appear on the plugsurfing server
        /// </summary>
        public int PublicChargerPort { get; set; }
        /// <summary>
        /// Returns port of the charger, 8001 if not set.
        /// </summary>
        public int GetPublicChargerPort()
        {
            if (PublicChargerPort == 0)
                return Const.WebServicePort;
            else
                return PublicChargerPort;
        }
        public string MonitoringWSAddress { get; set; }
        public CentralSystemCommProtocolEnum MonitoringCommunicationProtocol { get; set; }
        public int MonitoringCommunicationTimeoutSeconds { get; set; }
        public int AuthenticationCommTimeoutSeconds { get; set; }

        public string StationCode { get; set; }
        public string PowerPin { get; set; }
        public string ResetPin { get; set; }
        /// <summary>
        /// Set to true to enable IEC15118 functionality.
        /// </summary>
        public bool EnableIEC15118 { get; set; }

        public string ModbusModePin { get; set; }
        public string ModbusPort { get; set; }
        public int ModbusBaudrate { get; set; }
        public int ModbusDatabits { get; set; }
        public Parity ModbusParity { get; set; }
        public StopBits ModbusStopBits { get; set; }
        public bool ModbusVerboseLogs { get; set; }

        /// <summary>
        /// Time (in minutes) that user has before authentication expires when prep for charging is sent
        /// </summary>
        public int PrepForChargingExpiredTime { get; set; }
        /// <summary>
        /// Time (in minutes) that station is blocked before start of reservation
        /// </summary>
        public int BlockingTimeBeforeReservation { get; set; }
        /// <summary>
        /// Time (in minutes) that station waits before reservation starts (after blocking time)
        /// </summary>
        public int WaitingTimeAfterReservationStarted { get; set; }
        /// <summary>
        /// Time (in minutes) that user is warned before reservation starts
        /// </summary>
        public int WarningTimeBeforeReservation { get; set; }
        /// <summary>
        /// Interval in seconds, in which the data is sent to the server while the car is charging
        /// </summary>
        public int DataSendingIntervalWhileCharging { get; set; }
        /// <summary>
        /// Interval in seconds, in which the data is sent to the server while the car is not charging
        /// </summary>
        public int DataSendingIntervalWhileWaiting { get; set; }

        public int ReportingIntervalDelay { get; set; }
        public int SystemHealthStatusInterval { get; set; }
        public int EventBundlingInterval { get; set; }
        public int EventCountLimit { get; set; }
        public int AuthenticationCountLimit { get; set; }
        public int AuthenticationCountPeriodMinutes { get; set; }
        /// <summary>
        /// Culture to be set when reading settings from station.
        /// Remains set on server until reset.
        /// </summary>
        public string DefaultCulture { get; set; }

        /// <summary>
        /// If true ChStatIOControllerModbus driver is instantiated and used to
        /// send socket LEDs state to the motherboard via modbus.
        /// </summary>
        public bool UseDriverToSetLights { get; set; }
        /// <summary>
        /// Intensity of LEDs on sockets when they are deemed available:
        /// Range: from 0 to 100
        /// </summary>
        public int DefaultLightIntensity { get; set; }
        /// <summary>
        /// Slave Address that is sent to RealTime driver via modbus
        /// </summary>
        public byte LightDriverSlaveAddress { get; set; }
        /// <summary>
        /// Memory address on modbus began which charging stations modbus interface (driver) places led update commad.
        /// (Used when sending data to RealTime driver via modbus)
        /// </summary>
        public ushort LightSettingsRegister { get; set; }
        /// <summary>
        /// PIN to use for controling fans inside charging station
        /// </summary>
        public string FanPin { get; set; }
        /// <summary>
        /// Sets the ambient temperature (in Celsius) on or above which the fans 
        /// should be turned on while the station is charging.
        /// </summary>
        public int BorderTemperature { get; set; }
        /// <summary>
        /// If true then allow interruption of the process of opening lid if opening button is released.
        /// Button connected to pin 6.4
        /// </summary>
        public bool HasProtectionPins { get; set; }

        public ChSpotSettings[] ChargingSpots { get; set; }

        public bool RemoteDebugging { get; set; }

        public string WelcomeScreen { get; set; }

        public int LimitedMaxCurrent { get; set; }

        public bool EnableSelfTest { get; set; }

        public DigitalIOParameters DigitalIO { get; set; }

        public bool AutoRebootOnSocketError { get; set; }

        public PowerManagementTypeEnum PowerManagementType { get; set; }
        public int MaxCurrentForStation { get; set; }
        public int MaxUnsentWebServiceMessages { get; set; }

        public CommunicationWatchdog CommunicationWatchdog { get; set; }
        /// <summary>
        /// Supported RFID card type
        /// </summary>
        public RfidCardType SupportedRfidCardType { get; set; }
        public string AuthenticationMethodVersion { get; set; }
        public bool RequiresAuthentication { get; set; }

        /// <summary>
        /// Use this card number to start/stop charging for free (if RequiresAuthentication is true)
        /// </summary>
        public string CardNumberForFreeCharging { get; set; }
        /// <summary>
        /// Use 2 log files with different levels of logging
        /// </summary>
        public bool UseDoubleLogging { get; set; }
        /// <summary>
        /// Type of station hardware/software
        /// </summary>
        public string ProductModel { get; set; }

        private static ChStatSettings _current = null;
        public static ChStatSettings Current
        {
            get
            {
                if (_current == null)
                    _current = GetStationSettings();

                return _current;
            }
        }

        public static void ReloadCurrent()
        {
            _current = GetStationSettings();
        }

        /// <summary>
        /// Slave-address for IEC61851 series
        /// </summary>
        public byte IEC61851SlaveNumber { get; set; }
        /// <summary>
        /// Memory address of the first register that has information about chargings spots status and physical input.
        /// Information registers are only 1 byte long (2 fit in a ushort).
        /// </summary>
        public ushort ChSpotInputRegister { get; set; }
        /// <summary>
        /// Adress in the modbus slave at which information on additional contactors (that are not physically part of the socket), 
        /// lid locking and max supported current is held.
        /// </summary>
        /// <remarks>
        /// Otherwise information, occiping one byte each is spread as follows:
        /// High u_short:
        ///     1. Spot 3 Contactor Outputs
        ///     2. Spot 2 Contactor Outputs
        /// Low u_short:
        ///     1. Spot 1 Contactor Outputs
        ///     2. SpotStatus.LidLockDisabled|CableType|PadlockStatus|SpotLidStatus
        /// </remarks>
        public ushort IECAdditionalStatusRegister { get; set; }
        /// <summary>
        /// Slave-address of input output controller board inside the charger
        /// </summary>
        public byte IOControllerSlaveNumber { get; set; }

        #region Load and save to XML
        private static ChStatSettings GetStationSettings()
        {
            FileStream stationSettingsFS = null;
            ChStatSettings retVal = null;
            try
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(ChStatSettings));
                stationSettingsFS = File.OpenRead("NANDFlash\\Zenvibex\\ChargingStationSettings.xml");
                retVal = deserializer.Deserialize(stationSettingsFS) as ChStatSettings;
                CheckSettings(retVal);
            }
            finally
            {
                if (stationSettingsFS != null)
                    stationSettingsFS.Close();
            }
            return retVal;
        }

        private static void CheckSettings(ChStatSettings settings)
        {
            bool hasSocketWithPowerOfOwnUsage = false;
            for (int i = 0; i < settings.ChargingSpots.Length; i++)
            {
                ChSpotSettings spotSettings = settings.ChargingSpots[i];
                if (spotSettings.OwnUsagePhase < 1 || spotSettings.OwnUsagePhase > 3)
                {
                    _log.Warn("OwnUsagePhase is {0} (should be 1, 2 or 3). Phase 1 will be used instead.",
                        settings.ChargingSpots[i].OwnUsagePhase);
                    spotSettings.OwnUsagePhase = 1;
                }
                if (spotSettings.OwnUsageA > 0)
                    hasSocketWithPowerOfOwnUsage = true;

                //Temporary fix for settings that didn't have field SocketManufacturer
                if (spotSettings.SocketManufacturer == SocketManufacturerEnum.Unknown)
                {
                    if (spotSettings.SocketTypeEnum == SocketType.Schuko)
                        spotSettings.SocketManufacturer = SocketManufacturerEnum.Schuko_Any;
                    else if (spotSettings.SocketTypeEnum == SocketType.IEC62196_Type2_Mode3)
                        spotSettings.SocketManufacturer = SocketManufacturerEnum.Mennekes;
                    else if (spotSettings.SocketTypeEnum == SocketType.SAE_J1772)
                        spotSettings.SocketManufacturer = SocketManufacturerEnum.Yazaki;
                }
            }
            if (!hasSocketWithPowerOfOwnUsage)
                _log.Warn("None of the sockets have OwnUsageA greater than 0");
        }

        /// <returns>True if was able write and later to read the newly written file</returns>
        public bool WriteToFile(ZenvibexLogger log)
        {
            string oldFileName = "NANDFlash\\Zenvibex\\ChargingStationSettings.xml.old";
            try
            {
                if (File.Exists("NANDFlash\\Zenvibex\\ChargingStationSettings.xml"))
                {
                    if (File.Exists(oldFileName))
                        File.Delete(oldFileName);
                    File.Copy("NANDFlash\\Zenvibex\\ChargingStationSettings.xml", oldFileName);
                }
            }
            catch (Exception e)
            {
                log.ErrorException("Could not make copy of the old station settings", e);
            }
            try
            {
                BasicWriteToFile();
            }
            catch (Exception e)
            {
                log.ErrorException("Could not write settings to file", e);
                throw;
            }

            bool success = true;
            try
            {
                ChStatSettings currentRuntimeSettings = GetStationSettings();
            }
            catch (Exception e)
            {
                log.ErrorException("Settings file cannot be read. Trying to restore old settings from " + oldFileName, e);
                success = false;
                if (File.Exists(oldFileName))
                {
                    File.Delete("NANDFlash\\Zenvibex\\ChargingStationSettings.xml");
                    File.Move(oldFileName, "NANDFlash\\Zenvibex\\ChargingStationSettings.xml");
                }
                else
                    log.Error("Could not restore settings from .old file.");
            }
            return success;
        }

        private void BasicWriteToFile()
        {
            StreamWriter stationSettingsFS = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ChStatSettings));

                stationSettingsFS = File.CreateText("NANDFlash\\Zenvibex\\ChargingStationSettings.xml");

                serializer.Serialize(stationSettingsFS, this);
                stationSettingsFS.Flush();
            }
            finally
            {
                if (stationSettingsFS != null)
                    stationSettingsFS.Close();
            }
        }
        #endregion


        public object Clone()
        {
            ChStatSettings clone = (ChStatSettings)this.MemberwiseClone();
            clone.ChargingSpots = new ChSpotSettings[this.ChargingSpots.Length];
            for (int i = 0; i < this.ChargingSpots.Length; i++)
            {
                clone.ChargingSpots[i] = (ChSpotSettings)this.ChargingSpots[i].Clone();
            }
            return clone;
        }

        public int CompareTo(object obj)
        {
            ChStatSettings settings = obj as ChStatSettings;
            if (obj != null)
            {
                if (MyIP.CompareTo(settings.MyIP) == 0 &&
                    Subnetmask.CompareTo(settings.Subnetmask) == 0 &&
                    DefaultGateway.CompareTo(settings.DefaultGateway) == 0 &&
                   ChargingSpots.Length == settings.ChargingSpots.Length)
                {
                    bool towerCompared = true;
                    for (int i = 0; i < this.ChargingSpots.Length; i++)
                    {
                        if (ChargingSpots[i].CompareTo(settings.ChargingSpots[i]) != 0)
                        {
                            towerCompared = false;
                            break;
                        }
                    }
                    if (towerCompared)
                        return 0;
                    else
                        return 1;
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                throw new ArgumentException("Object is not ChStatSettings");
            }
        }

        public class ChSpotSettings : IComparable, ICloneable
        {
            /// <summary>
            /// Alphanumerical code of the socket (0-9A-Z) - one char per socket. Some examples:
            /// 11 - the socket is ment for connecting expansion
            /// AA - as soon as the driver discovers that the same station controller contains several such sockets it will match the sockets between themselves
            /// (i.e. the lsb of the address of one set of registers will match that of one subset of registers)
            /// S1 - (S=sl-SI, 1 = first chroniometer
            /// </summary>
            public string SocketCode { get; set; }
            public int SocketType { get; set; }
            public SocketType SocketTypeEnum
            {
                get
                {
                    return (SocketType)SocketType;
                }
            }
            public SocketManufacturerEnum SocketManufacturer { get; set; }
            public int MeterCommunicationType { get; set; }
            public MeterCommunicationType MeterCommunicationTypeEnum
            {
                get
                {
                    return (MeterCommunicationType)MeterCommunicationType;
                }
            }
            #region IO Controller Parameters
            /// <summary>
            /// At what place will contactors that actually allow electricity to flow be placed in
            /// IO (input/ouput) modbus slave
            /// </summary>
            public ushort ContactorOutputRegister { get; set; }
            /// <summary>
            /// Write (from the cs to IO controller modbus slave) current available to this socket for charging.
            /// (driver will constantly send this to socket controller modbus slaves)
            /// It can vary depending on how much power other sensors in chargers elektricity pipeline use.
            /// </summary>
            public ushort MaxCurrentRegister { get; set; }
            /// <summary>
            /// Read the maximum current for charging from the cable - read from the cs and write to socket controller
            /// (driver will constantly read this from socket controller modbus slaves)
            /// </summary>
            public ushort MaxCableCurrentRegister { get; set; }
            /// <summary>
            /// Update the LEDs status for this socket in RealTime driver modbus slave (from cs to modbus slave)
            /// (driver will constantly send this to socket controller modbus slaves)
            /// </summary>
            public ushort SocketLightsRegister { get; set; }

            public bool EnableSocketLidLocking { get; set; }

            /// <summary>
            /// Register in which lid locking commands will be written and where status will be read (both from and to IO controller)
            /// </summary>
            public ushort SocketLidLockingRegister { get; set; }
            #endregion
            /// <summary>
            /// Maximum current set in the factory
            /// </summary>
            public byte FactoryMaxCurrentForSocket { get; set; }
            /// <summary>
            /// Maximum current for the socket
            /// </summary>
            public int CustomMaxCurrentForSocket { get; set; }
            /// <summary>
            /// Maximum current for the single phase socket
            /// </summary>
            public int CustomMaxCurrentSinglePhase { get; set; }
            /// <summary>
            /// Minimial current at which charging for 3 phase will be started.
            /// </summary>
            public int MinChargingCurrentThreePhase { get; set; }
            /// <summary>
            /// Minimial current at which charging for 1 phase will be started.
            /// </summary>
            public int MinChargingCurrentOnePhase { get; set; }
            /// <summary>
            /// Number of phase that will be used for one phase charging
            /// </summary>
            public int PhaseUsedForOnePhaseCharging { get; set; }
            /// <summary>
            /// If true and IEC CP is not 1 phase, three phase communication protocol is used.
            /// </summary>
            public bool IsChargingPowerThreePhase { get; set; }
            public bool UseOnePhaseMeter
            {
                get
                {
                    return !IsChargingPowerThreePhase;
                }
            }
            /// <summary>
            /// If true then it's possible to change the socket max current for the duration of charging
            /// </summary>
            public bool EnableMaxCurrentChecking { get; set; }

            /// <summary>
            /// Electricity power that the station itself spends in logic for this socket
            /// </summary>
            public float OwnUsageA { get; set; }
            /// <summary>
            /// At which phase is the station spending its own electricity power
            /// </summary>
            public int OwnUsagePhase { get; set; }

            public int GetMinChargingCurrent()
            {
                if (IsChargingPowerThreePhase)
                    return MinChargingCurrentThreePhase;
                else
                    return MinChargingCurrentOnePhase;
            }
            /// <summary>
                        /// IP by which this socket's electricity sensor can be reached
            /// </summary>
            /// <remarks>
            /// Affects only for 3 phase sockets.
            /// </remarks>
            public string MeterIP { get; set; }
            /// <summary>
            /// Port on which socket's electricity sensor can be reached
            /// </summary>
            /// <remarks>
            /// Affects only for 3 phase sockets.
            /// </remarks>
            public int MeterPort { get; set; }
            /// <summary>
            /// Chronometer identification code on meter's display
            /// </summary>
            public string MeterSerial { get; set; }
            /// <summary>
            /// Slave-address for MODBUS RTU
            /// </summary>
            public byte MeterSlaveNumber { get; set; }
            public bool TurnOnMeterLogging { get; set; }

            public ChSpotSettings()
            {
                TurnOnMeterLogging = false;
                FactoryMaxCurrentForSocket = 32;
                CustomMaxCurrentForSocket = 32;
                CustomMaxCurrentSinglePhase = 32;
                MinChargingCurrentThreePhase = 13;
                MinChargingCurrentOnePhase = 6;
                PhaseUsedForOnePhaseCharging = 1;
                IsChargingPowerThreePhase = false;
                EnableMaxCurrentChecking = false;
                EnableSocketLidLocking = false;
            }

            public int CompareTo(object obj)
            {
                ChSpotSettings settings = obj as ChSpotSettings;
                if (obj != null)
                {
                    if (SocketTypeEnum == settings.SocketTypeEnum &&
                        MeterCommunicationTypeEnum == settings.MeterCommunicationTypeEnum &&
                        MeterIP == settings.MeterIP &&
                        MeterPort == settings.MeterPort &&
                        MeterSerial == settings.MeterSerial)
                    {
                        return 0;
                    }
                    else
                    {
                        return 1;
                    }

                }
                else
                {
                    throw new ArgumentException("Object is not ChSpotSettings");
                }
            }

            public object Clone()
            {
                return this.MemberwiseClone();
            }
        }
    }
}
