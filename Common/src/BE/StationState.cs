/*
 * Keeps the station's persistent runtime state in one process-wide instance backed by an XML file:
 * the operation flag, restart counters, software installation status, per-socket charging and
 * load-profile data, reservations and OCPP 1.6 settings. Current loads that file lazily on first
 * access and falls back to defaults if the file cannot be read. The charging-data methods change
 * their list and then call WriteToFile, which rewrites the whole file and also makes the written
 * instance the shared one. Loading and writing the file both run under the same static lock.
 */
using System;
using System.Collections.Generic;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.MonitoringWS;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class StationState
    {
        /// <summary>
        /// If station is in operation.
        /// </summary>
        public bool IsInOperation
        { get; set; }

        /// <summary>
        /// The number of recent restarts.
        /// </summary>
        public byte NumberOfRecentRestarts
        { get; set; }

        /// <summary>
        /// The number of restarts due to socket communication error. 
        /// </summary>
        public byte NumberOfSocketErrorRestarts
        { get; set; }


        /// <summary>
        /// Load profile values per socket.
        /// </summary>
        public List<LoadProfileData> LoadProfileData
        {
            get;
            set;
        }

        /// <summary>
        /// The last status of the SW installation.
        /// </summary>
        public SwInstallationSection SwInstallation
        {
            get;
            set;
        }
        
        /// <summary>
        /// Per socket status of the current charging.
        /// </summary>
        public List<CurrentChargingData> CurrentChargingData
        {
            get;
            set;
        }

        /// <summary>
        /// The currently installed version.
        /// </summary>
        [Obsolete()]
        public string InstalledVersion
        {
            get;
            set;
        }

        /// <summary>
        /// True if we already initiated a new version download.
        /// </summary>
        [Obsolete()]
        public bool IsNewVersionDownloaded
        {
            get;
            set;
        }

        /// <summary>
        /// A new version we wanted get/install.
        /// </summary>
        [Obsolete()]
        public string NewVersion
        {
            get;
            set;
        }

        /// <summary>
        /// The number of restarts performed by Installer.
        /// </summary>
        [Obsolete()]
        public int InstallerRestarts
        {
            get;
            set;
        }

        /// <summary>
        /// The current reservations.
        /// </summary>
        public List<Reservation> Reservations
        {
            get;
            set;
        }

        public int CommunicationWatchdogRestarts
        {
            get;
            set;
        }

        /// <summary>
        /// Stays null unless it is set, because the constructor gives it no default.
        /// </summary>
        public ushort? RebootReasonCode { get; set; }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor. GetStationState also returns a fresh
        /// object from it when the file cannot be read, so these are the values a station starts
        /// from without a saved state.
        /// </summary>
        public StationState()
        {
            this.IsInOperation = true;
            this.NumberOfRecentRestarts = 0;
            this.NumberOfSocketErrorRestarts = 0;

            this.SwInstallation = new SwInstallationSection();
            this.SwInstallation.Status = SwInstallationStatusEnum.NotDownloading;

            this.IsNewVersionDownloaded = false;
            this.NewVersion = "";
            this.InstallerRestarts = 0;
            this.Reservations = new List<Reservation>();
            this.CurrentChargingData = new List<CurrentChargingData>();
            this.LoadProfileData = new List<BE.LoadProfileData>();
            this.Ocpp16Settings = new BE.Ocpp16Settings();

            this.CommunicationWatchdogRestarts = 0;
        }

        /// <summary>
        /// Guards creation of the shared instance and every load or write of the state file;
        /// because it is static, it serializes these across all instances.
        /// </summary>
        private static object _lockCurrent = new object();
        /// <summary>
        /// Null until the first Current access or the first WriteToFile call.
        /// </summary>
        private static StationState _current = null;

        #region public methods

        /// <summary>
        /// Sets current charging process for the given socket.
        /// </summary>
        public void SetCurrentChargingForSocket(string socketCode, int userId, bool isTemporaryUserId,
            int chargingId, bool isTemporaryChargingId, int userIdentificationId, 
            float? startMeterValue, Reservation reservation, string cultureId, string cardSerial,
            ZenvibexLogger log   )
        {
            log.Debug("SetCurrentChargingForSocket(socketCode={0}, userId={1}, isTemporaryUserId={2}, chargingId={3}, " 
                + "isTemporaryChargingId={4}, userIdentificationId={5}, startMeterValue={6}",
                 socketCode, userId, isTemporaryUserId, chargingId, isTemporaryChargingId, userIdentificationId, startMeterValue);
            try
            {
                CurrentChargingData data = new CurrentChargingData();
                data.SocketCode = socketCode;
                data.UserId = userId;
                data.IsTemporaryUserId = isTemporaryUserId;
                data.ChargingId = chargingId;
                data.IsTemporaryChargingId = isTemporaryChargingId;
                data.UserIdentificationId = userIdentificationId;
                data.CultureId = cultureId;
                data.CardSerial = cardSerial;
                data.StartMeterValue = startMeterValue;

                // check for slot with same socketcode and use that
                bool alreadyUsed = false;
                // Replaces the first entry with the same socket code, so each socket keeps a
                // single slot. For example, with entries for sockets A and B, a new record for B
                // overwrites index 1 and the count stays 2.
                for (int i = 0; i < this.CurrentChargingData.Count; i++)
                {
                    if (this.CurrentChargingData[i].SocketCode == socketCode)
                    {
                        this.CurrentChargingData[i] = data;
                        alreadyUsed = true;
                        break;
                    }
                }

                // otherwise add new
                if (!alreadyUsed)
                    this.CurrentChargingData.Add(data);

                // Persists after every change so the charging state survives a restart.
                WriteToFile(log);
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so the caller gets no signal that the
                // record was not stored or saved.
                log.ErrorException("", ex);
            }
        }


        /// <summary>
        /// Removes the current charging data for socket.
        /// </summary>
        public void RemoveCurrentChargingData(string socketCode, ZenvibexLogger log)
        {
            // Only the first matching entry is removed; if no socket matches, nothing changes and
            // the file is not rewritten.
            for (int i = 0; i < this.CurrentChargingData.Count; i++)
            {
                if (this.CurrentChargingData[i].SocketCode == socketCode)
                {
                    RemoveCurrentChargingData(i, log);
                    return;
                }
            }
        }

        /// <summary>
        /// Removes the current charging data at the given position in the list.
        /// </summary>
        public void RemoveCurrentChargingData(int socket, ZenvibexLogger log)
        {
            log.Debug("RemoveCurrentChargingData on socket #{0}", socket);
            try
            {
                // The argument is a list position, not a socket code. An out-of-range position
                // throws here, the exception is logged, and the file write is skipped.
                this.CurrentChargingData.RemoveAt(socket);
                WriteToFile(log);
            }
            catch (Exception ex)
            {
                log.ErrorException("", ex);
            }
        }

        public Ocpp16Settings Ocpp16Settings
        {
            get;
            set;
        }

        #endregion


        #region private methods

        /// <summary>
        /// This is a double-checked lazy load: the outer null test avoids taking the lock once the
        /// state is loaded, and the inner test stops two threads that both saw null from loading
        /// twice.
        /// </summary>
        public static StationState Current
        {
            get
            {
                if (_current == null)
                {
                    lock (_lockCurrent)
                    {
                        if (_current == null)
                            _current = GetStationState();
                    }
                }

                return _current;
            }
        }

        
        /// <summary>
        /// Takes the same lock again; Monitor locks are re-entrant, so this nested acquisition from
        /// Current does not block.
        /// </summary>
        private static StationState GetStationState()
        {
            lock (_lockCurrent)
            {
                System.IO.FileStream fs = null;
                try
                {
                    System.Xml.Serialization.XmlSerializer xs =
                        new System.Xml.Serialization.XmlSerializer(typeof(StationState));
                    // Reads the same relative path that WriteToFile writes to.
                    fs = System.IO.File.OpenRead(@"NANDFlash\Zenvibex\CurrentState.xml");
                    StationState state = xs.Deserialize(fs) as StationState;
                    return state;
                }
                catch
                {
                    // Any failure, such as a missing file or unreadable XML, yields a default
                    // state instead of an exception.
                    return new StationState();
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }
            }
        }

        public void WriteToFile(ZenvibexLogger log)
        {
            lock (_lockCurrent)
            {
                // Makes the instance being written the shared one, so Current returns it from now
                // on even if it was created separately.
                _current = this;
                System.IO.StreamWriter sw = null;
                try
                {
                    System.Xml.Serialization.XmlSerializer xs =
                        new System.Xml.Serialization.XmlSerializer(typeof(StationState));
                    // CreateText creates the file, or truncates an existing one, before the new
                    // XML is written.
                    sw = System.IO.File.CreateText(@"NANDFlash\Zenvibex\CurrentState.xml");
                    xs.Serialize(sw, this);
                    sw.Flush();
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, so callers carry on even if nothing was
                    // saved.
                    log.ErrorException("", ex);
                }
                finally
                {
                    if (sw != null)
                        sw.Close();
                }
            }
        }

        #endregion

    }
}
