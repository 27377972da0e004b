/*
 * Runs the charging station from one instance, created when the type loads and reached through
 * Instance. Start loads a licence for each meter that uses Milevex communication, downloading the
 * file when it is missing or fails to load. It then creates and starts the station and calls
 * StartWeb. StartWeb opens two TcpIpServer listeners that share one WebSessionManager, plus an IEC
 * 15118 server. Quit is the shutdown path: it stops the web servers, stops the station, closes
 * Modbus and exits the application. Static flags make the shutdown work and Application.Exit each
 * run at most once.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.Resources;
using Zenvibex.ObraNia.ChargingStation.Peripherals;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.ChargingStation.WS;
using Zenvibex.ObraNia.ChargingStation.Operations.Web;
using MeterCommon.Licencing;
using Zenvibex.ObraNia.ChargingStation.IEC15118;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    internal class OperationsManager : IDisposable
    {
        #region Fields
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private static OperationsManager _service = new OperationsManager();
        private bool _isWebStarted;

        //all modules
        public Station _station = null;

        private Modbus _modbus = null;
        private List<TcpIpServer> _tcpServers = new List<TcpIpServer>();
        private TcpIpServer_IEC15118 _tcpServer15118 = null;

        private static WebSessionManager _sessionManager = null;
        private bool _disposed = false;

        /// <summary>
        /// Both flags are static, so they guard the single shutdown across all calls to Quit.
        /// </summary>
        private static bool _isStopped = false;
        private static bool _isExitCalled = false;

        #endregion Fields


        private OperationsManager()
        {

        }

        /// <summary>
        /// The URL is the monitoring address up to its last '/' plus "/Licence/" and the file name,
        /// e.g. "srv/mon/Service.asmx" gives "srv/mon/Licence/A1.lic". An address with no '/' makes
        /// Substring throw, which ends up as a false return. The file goes to folder: the Milevex folder at the start,
        /// the Landis folder (Const.LocalLicenceFolder) when the web console transfers a DLMS meter's licence.
        /// </summary>
        internal static bool DownloadLicenceFile(string fileName, string folder = @"NANDFlash\Zenvibex\Milevex\")
        {
            bool retValue = false;
            try
            {
                string licServer = ChStatSettings.Current.MonitoringWSAddress;
                string start = licServer.Substring(0, licServer.LastIndexOf('/'));
                start = start + "/Licence/" + fileName;

                string downloadFrom = start;
                string downloadTo = Path.Combine(folder, fileName);

                // Deletes any earlier copy first, so an old file is not left at the target path
                // when the new download fails.
                if (File.Exists(downloadTo))
                    File.Delete(downloadTo);

                Downloader fileDownloader = new Downloader(downloadFrom, folder);
                // An empty string from DownloadFile counts as failure; any other return value
                // counts as success.
                if (fileDownloader.DownloadFile() == "")
                    retValue = false;
                else
                    retValue = true;

            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                retValue = false;
            }
            // Every failure, thrown or returned, raises LicenceFileWasNotTransferedSuccessfuly with the file
            // name.
            if (!retValue)
                MonitoringHelper.SendEvent(EventType.LicenceFileWasNotTransferedSuccessfuly, "", fileName, null);

            return retValue;
        }


        public void Start(Modbus modbus, IOController ioController)
        {
            try
            {
                _modbus = modbus;

                LanguageRes res = LanguageRes.GetDefaultLanguage();

                LcdHelper.WriteFullScreen(res.CultureName, res.FullLcd_PleaseWait);

                Utils.Info(_log, "OperationsManager Starting");

                ChStatSettings.ChSpotSettings[] chspots = ChStatSettings.Current.ChargingSpots;

                foreach (ChStatSettings.ChSpotSettings spotSettings in chspots)
                {
                    // Only meters using Milevex communication need a licence; the file is named
                    // after the serial, e.g. serial "A1" gives "A1.lic".
                    if (spotSettings.MeterCommunicationTypeEnum == MeterCommunicationType.Milevex)
                    {
                        string fileName = spotSettings.MeterSerial + ".lic";

                        // This path uses the same folder as DownloadLicenceFile's default, so the
                        // file it downloads is the one loaded here.
                        string filePath = Path.Combine(@"NANDFlash\Zenvibex\Milevex\", fileName);

                        try
                        {
                            //Since we have locally saved files do not even try to download them
                            if (!File.Exists(filePath))
                                DownloadLicenceFile(fileName);

                            LicenceManager.f().LoadLicenceFromFile(filePath);
                        }
                        catch
                        {
                            // This download deletes the local file first, so a file that is
                            // present but fails to load is replaced. If the second load also
                            // fails, it is only logged and the station still starts.
                            DownloadLicenceFile(fileName);

                            try
                            {
                                LicenceManager.f().LoadLicenceFromFile(filePath);
                            }
                            catch (Exception loadEx)
                            {
                                _log.ErrorException("Problem loading licence file " + fileName, loadEx);
                            }

                        }
                    }

                }


                // The station is created only after every licence has been tried. StartWeb runs
                // after the station has started because it reads Station.Instance for the IEC
                // 15118 server.
                _station = Station.CreateStation(modbus, ioController);
                _station.Start();

                StartWeb();
            }
            catch (Exception ex)
            {
                // Reached when creating or starting the station, or writing to the LCD, throws. A
                // device restart is requested only if the station object already exists.
                _log.ErrorException("Sending event ErrorWhileStartingStation due to exception:", ex);
                MonitoringHelper.SendEvent(EventType.ErrorWhileStartingStation, "", "", ChargingStatusEnum.Abort);
                if (_station != null)
                    _station.RestartDevice(true, "Napaka pri zagonu postaje.", false);
            }
        }

        public bool IsWebStarted
        {
            get { return this._isWebStarted; }
            set { this._isWebStarted = value; }
        }

        public void StartWeb()
        {
            try
            {
                // Stops the listeners from any earlier call before new ones bind the same ports.
                foreach (var srv in _tcpServers)
                    srv.Stop();
                if (_tcpServer15118 != null)
                    _tcpServer15118.Stop();

                Utils.Info(_log, "Starting web server...");

                // Replaces the static session manager, and both listeners below receive this same
                // instance.
                _sessionManager = new WebSessionManager();

                ChStatSettings settings = ChStatSettings.Current;

                int serverPort = Const.WebServerPort;
                // Only logged; TcpIpServer binds to IPAddress.Any whatever address is configured.
                _log.Info("Ethernet adapter IP from config: " + settings.MyIP);
                // false makes this the web page listener on Const.WebServerPort; the listener
                // below passes true and serves the web service on Const.WebServicePort.
                TcpIpServer tcpServer = new TcpIpServer(_sessionManager, false);
                tcpServer.Start(serverPort);
                _tcpServers.Add(tcpServer);
             

                Utils.Info(_log, "Starting web service...");
                TcpIpServer tcpServerWS = new TcpIpServer(_sessionManager, true);
                tcpServerWS.Start(Const.WebServicePort);
                _tcpServers.Add(tcpServerWS);
                Utils.Info(_log, "Web stuff started.");

                _tcpServer15118 = new TcpIpServer_IEC15118(8008, false, new NullExiHelper(), Station.Instance.HighLevelCommSessionManager);
                _tcpServer15118.Start();

                // This is reached only if all three servers start without throwing. On any
                // exception the flag is left unchanged and ErrorInStationWebService is sent.
                IsWebStarted = true;
            }
            catch (Exception ex)
            {
                _log.ErrorException("Sending event ErrorInStationWebService due to exception:", ex);
                MonitoringHelper.SendEvent(EventType.ErrorInStationWebService, "", "Exception while starting Web Service.", null);
                _log.ErrorException("", ex);
            }
        }

        public void StopWeb()
        {
            try
            {
                Utils.Info(_log, "Web stopping...");

                foreach (var srv in _tcpServers)
                    srv.Stop();

                _tcpServer15118.Stop();

                _sessionManager = null;

                Utils.Info(_log, "Web stopped.");
            }
            catch (Exception ex)
            {
                _log.ErrorException("Sending ErrorInStationWebService due to exception while stopping web service: ", ex);
                MonitoringHelper.SendEvent(EventType.ErrorInStationWebService, "", "Exception while stopping web service.", null);
                _log.ErrorException("", ex);
            }
            // Cleared even when stopping threw, so the flag reports "not started" after every
            // StopWeb call.
            IsWebStarted = false;
        }

        public void Quit(bool hasPowerFailed, string caller)
        {
            try
            {
                // The lock and _isStopped make the shutdown work run once. Later calls skip
                // straight to the finally block.
                lock (this)
                {
                    if (!_isStopped)
                    {
                        _log.Info("OperationsManager.Quit from " + caller);

                        StopWeb();

                        // On power failure the station gets PowerLoss instead of the normal
                        // Stop(true).
                        if (hasPowerFailed)
                            _station.PowerLoss();
                        else
                            _station.Stop(true); //Normal shutdown.

                        if (_modbus != null)
                        {
                            _modbus.Close();
                            _modbus.Dispose();
                        }

                        Utils.Info(_log, "Service stopped.");
                    }

                    // This is set only after every step has succeeded. If StopWeb, the station or
                    // Modbus throws first, the flag stays false and a later Quit tries the whole
                    // shutdown again.
                    _isStopped = true;
                }
            }
            catch (Exception ex)
            {
               _log.ErrorException("", ex);
            }
            finally
            {
                // The null check lets the shutdown message be written even without a logger.
                if (_log != null)
                    _log.Info("Will call Application.Exit");
                else
                    Console.WriteLine("Will call Application.Exit. Log is null");

                // Application.Exit closes the window, whose Closing handler quits again; Mono, unlike .NET, does not
                // stop that second Exit, so it is called once.
                if (!_isExitCalled)
                {
                    _isExitCalled = true;
                    Application.Exit();
                }
            }
        }


        #region Properties

        public static OperationsManager Instance
        {
            get
            {
                return _service;
            }
        }

        #endregion Properties

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        ~OperationsManager()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        /// Each disposal is wrapped in an empty catch so that a throw, or a null station or session
        /// manager, does not stop the other disposal. The finalizer takes this same path.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _log.Debug("Disposing OperationsManager");

                try { _station.Dispose(); }
                catch { }
                try { _sessionManager.Dispose(); }
                catch { }

                _disposed = true;
            }

            if (disposing)
            {
                // Only the explicit Dispose call suppresses finalization, so the object is not
                // disposed a second time from the finalizer.
                GC.SuppressFinalize(this);
            }
        }
    }

}
