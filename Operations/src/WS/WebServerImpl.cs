/*
 * Serves files and HTML pages for the charging station's built-in web console. A request URL is
 * reduced to its virtual directory, mapped to a physical folder through data\VDirs.Dat (or the web
 * root for "/"), completed with a default document from data\Default.Dat, given a MIME type from
 * data\Mime.Dat, and read into bytes unless the caller's copy is at least as new. The three page
 * fillers work differently: each takes an HTML template as a byte array by ref, decodes it as
 * ASCII, replaces fixed placeholder text with live station data, status and log links, or current
 * settings, and writes the re-encoded result back into the same reference. The virtual directory
 * map is read once and cached in a static field shared by every caller, while the MIME and
 * default-file tables are reread on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Security.Cryptography;

using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Operations;

namespace Zenvibex.ObraNia.ChargingStation.WS
{
    /// <summary>
    /// All members are static; the only state kept between calls is the logger and the cached
    /// virtual-directory map.
    /// </summary>
    static class WebServerImpl
    {
        #region Constants
        /// <summary>
        /// Every data file and the "/" directory are built by plain string concatenation onto this
        /// prefix, so "data\\..." only lands inside the root when the constant ends with a path
        /// separator.
        /// </summary>
        public const string MyWebServerRoot = Const.ZenvibexWebServerRoot;

        #endregion

        #region methods

        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Maps lowercase virtual directory names to lowercase physical paths. Null means not yet
        /// loaded or the last load failed, so a failed read is simply retried on the next lookup.
        /// </summary>
        private static Dictionary<string, string> _physicalDirs = null;

        /// <summary>
        /// Resolves a virtual directory to its physical path, returning "" when the name is unknown
        /// or the table cannot be read. Both keys and lookup names are lowercased, so matching
        /// ignores case.
        /// </summary>
        public static string GetLocalPath(string sMyWebServerRoot, string sDirName)
        {
            sDirName.Trim();

            // Only "%20" is decoded; any other percent escape stays literal. Example:
            // "/My%20Docs/" is looked up as "/my docs/".
            sDirName = sDirName.Replace("%20", " ").ToLower();

            if (_physicalDirs == null)
            {
                StreamReader tr = null;
                String sLine = "";
                String sVDir = "";
                String sPDir = "";
                String sResPDir = "";

                int n = 0;

                _physicalDirs = new Dictionary<string, string>();

                sMyWebServerRoot = sMyWebServerRoot.ToLower();

                try
                {
                    // Each non-blank line holds "virtual;physical", for example
                    // "/Logs/;\\Data\\Logs\\" is stored as "/logs/" mapped to "\\data\\logs\\".
                    // The physical part is returned as is, so it needs a trailing separator if
                    // callers append file names to it.
                    tr = new StreamReader(MyWebServerRoot + "data\\VDirs.Dat");

                    while ((sLine = tr.ReadLine()) != null)
                    {
                        sLine = sLine.Trim();

                        if (sLine.Length > 0)
                        {
                            // The split is at the first semicolon, so later semicolons stay in the
                            // physical part. A non-blank line without one makes Substring throw,
                            // and a repeated virtual name makes Add throw; either way the catch
                            // below discards the whole map.
                            n = sLine.IndexOf(";");
                            sLine = sLine.ToLower();
                            sVDir = sLine.Substring(0, n);
                            sPDir = sLine.Substring(n + 1);

                            _physicalDirs.Add(sVDir, sPDir);
                        }
                    }
                }
                catch (Exception e)
                {
                    Utils.Error(_log, "An Exception Occurred : " + e.ToString());
                    // Dropping the partly filled map keeps half-loaded entries from being served
                    // and forces a fresh read on the next call.
                    _physicalDirs = null;
                }
                finally
                {
                    if (tr != null)
                        tr.Close();
                }
            }

            // When loading failed the map is null here and every name falls through to "".
            if (_physicalDirs != null)
            {
                if (_physicalDirs.ContainsKey(sDirName))
                    return _physicalDirs[sDirName];
            }

            return "";
        }

        /// <summary>
        /// Returns the first name listed in data\Default.Dat that exists in sLocalDirectory, or "".
        /// Lines are not trimmed, and the directory is concatenated directly, so it must end with a
        /// separator.
        /// </summary>
        public static string GetTheDefaultFileName(string sLocalDirectory)
        {
            StreamReader tr = null;
            String sLine = "";

            try
            {
                tr = new StreamReader(MyWebServerRoot + "data\\Default.Dat");

                while ((sLine = tr.ReadLine()) != null)
                {
                    // Example: directory "\\web\\" and lines "index.htm" then "default.htm"; if
                    // only default.htm exists the loop breaks with sLine holding "default.htm".
                    if (File.Exists(sLocalDirectory + sLine))
                    {
                        break;
                    }
                }

            }
            catch (Exception e)
            {
                Utils.Error(_log, "An Exception Occurred : " + e.ToString());
            }
            finally
            {
                if (tr != null)
                    tr.Close();
            }

            // sLine holds either the hit or null after end of file. Concatenating null gives just
            // the directory path, and File.Exists reports false for a directory, so that case
            // returns "".
            if (File.Exists(sLocalDirectory + sLine))
                return sLine;

            return "";
        }

        /// <summary>
        /// Looks up the MIME type for the file's extension in data\Mime.Dat, whose lines read
        /// "extension;type" with the leading dot, such as ".htm;text/html". Returns "" when the
        /// name has no dot or no line matches.
        /// </summary>
        public static string GetMimeType(string sRequestedFile)
        {
            StreamReader tr = null;
            String sLine = "", sMimeType = "", sFileExt = "", sMimeReaded = "", sFileExtReaded ="";

            sRequestedFile = sRequestedFile.ToLower();

            // The last dot is used, so "report.tar.gz" is matched as ".gz". The extension keeps
            // its dot, which is why the table entries must carry one too.
            int n = sRequestedFile.LastIndexOf(".");

            if (n < 0)
                return "";

            sFileExt = sRequestedFile.Substring(n);

            try
            {
                tr = new StreamReader(MyWebServerRoot + "data\\Mime.Dat");

                while ((sLine = tr.ReadLine()) != null)
                {
                    sLine = sLine.Trim();

                    if (sLine.Length > 0)
                    {
                        // As in GetLocalPath, a line without a semicolon makes Substring throw.
                        // The catch then leaves the previous line's values in place, and since
                        // those did not match, the method returns "".
                        n = sLine.IndexOf(";");
                        sLine = sLine.ToLower();
                        sFileExtReaded = sLine.Substring(0, n);
                        sMimeReaded = sLine.Substring(n + 1);

                        if (sFileExtReaded == sFileExt)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Error(_log, "An Exception Occurred : " + e.ToString());
            }
            finally
            {
                if (tr != null)
                    tr.Close();
            }

            // The comparison is repeated because the loop also ends at end of file, where the
            // variables hold the last line's values rather than a match.
            if (sFileExtReaded == sFileExt)
                return sMimeReaded;

            return "";
        }

        /// <summary>
        /// Outcome of GetFile; only ReturningFile comes with content set.
        /// </summary>
        public enum GetFileResult
        {
            FileNotFound=0,
            ReturningFile,
            FileNotModified
        };

        /// <summary>
        /// Resolves requestUrl to a file and returns its bytes, or reports that it is missing or
        /// not modified. mimeType and lastModified are filled before the date check, so a
        /// FileNotModified result still carries them; lastModified starts as the current time so
        /// early returns leave it set.
        /// </summary>
        public static GetFileResult GetFile(string requestUrl, string requestedFile, DateTime getIfNewerThan, out string mimeType, out byte[] content, out DateTime lastModified)
        {
            content = null;
            mimeType = "";
            lastModified = DateTime.Now;

            // The virtual directory runs from the first to the last slash inclusive. Example:
            // "/logs/a.txt" gives n 0, last slash 5, k 6, and virtualDir "/logs/". requestUrl must
            // contain a slash: with none, n is -1 and Substring throws.
            int n = requestUrl.IndexOf("/");
            int k = requestUrl.LastIndexOf("/") - n + 1;
           
            string virtualDir = requestUrl.Substring(n, k);

            string localDirectory = ""; 

            // Getting the local directory
            if (virtualDir == "/")
                localDirectory = MyWebServerRoot;
            else
            {
                // Anything other than the bare root goes through the cached map; an unknown
                // directory yields "" and is reported as not found below.
                localDirectory = GetLocalPath(MyWebServerRoot, virtualDir);
            }

            // Both an unmapped virtual directory and an unreadable VDirs.Dat end here as
            // FileNotFound.
            if (localDirectory.Length == 0)
            {
                _log.Warn("requestUrl: " + requestUrl + " FileNotFound: Physical directory does not exist.");
                return GetFileResult.FileNotFound; // Physical directory does not exist;
            }

            // If the client didn't specify a file then use the default file
            if (requestedFile.Length == 0)
            {
                // An empty file name means the URL named only a directory, so the first existing
                // entry from Default.Dat is served instead.
                requestedFile = GetTheDefaultFileName(localDirectory);
                if (requestedFile == "")
                {
                    _log.Warn("requestUrl: " + requestUrl + " FileNotFound: requestedFile is empty");
                    return GetFileResult.FileNotFound;
                }
            }

            // Getting the MimeType
            mimeType = GetMimeType(requestedFile);

            // Opening the file
            if (!IsRelativeWithinDirectory(requestedFile))
            {
                // Rejection happens before Path.Combine, which would otherwise drop localDirectory
                // and keep only a rooted requestedFile.
                _log.Warn("requestUrl: " + requestUrl + " FileNotFound: requested file is outside of the directory");
                return GetFileResult.FileNotFound;
            }

            // requestedFile has passed IsRelativeWithinDirectory, so the combined path stays below
            // localDirectory as far as the segment check reaches.
            string actualFile = Path.Combine(localDirectory, requestedFile);

            // A missing file still gets a logged warning with the full physical path, which helps
            // trace bad VDirs.Dat entries.
            if (!File.Exists(actualFile))
            {
                _log.Warn("requestUrl: " + requestUrl + " FileNotFound: " + actualFile);
                return GetFileResult.FileNotFound;
            }

            // i counts bytes copied into the buffer and is the write offset for each Read.
            int i = 0;

            {
                FileInfo info = new FileInfo(actualFile);

                lastModified = info.LastWriteTime;

                // An equal or later client time means its copy is current, and content stays null.
                // Example: a client time of 10:00:05 against a write at 10:00:00 gives
                // FileNotModified. The comparison uses full ticks, so if getIfNewerThan carries
                // whole seconds only, a write at 10:00:00.4 still compares later and the file is
                // resent.
                if (getIfNewerThan >= lastModified)
                    return GetFileResult.FileNotModified;

                _log.Debug("getIfNewerThan {0} {1} < lastModified {2} {3}",
                    getIfNewerThan.ToShortDateString(),
                    getIfNewerThan.ToShortTimeString(),
                    lastModified.ToShortDateString(),
                    lastModified.ToShortTimeString()
                    );
            }

            // We are going to use the BinaryReader class to help in obtaining a byte[] from the file content
            byte[] MyByteArray = null;
            // FileShare.ReadWrite lets files that another writer still holds open, such as an
            // active log, be opened and served.
            using (FileStream MyFile = new FileStream(actualFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                using (BinaryReader r = new BinaryReader(MyFile))
                {

                    // The buffer is sized from the length at open time. The loop stops when Read
                    // returns 0, which also happens once the buffer is full because the remaining
                    // count is then 0. A file that grows meanwhile is cut at the original length,
                    // and one that shrinks leaves zero bytes at the end.
                    MyByteArray = new byte[MyFile.Length];
                    int bytesRead;
                    while ((bytesRead = r.Read(MyByteArray, i, MyByteArray.Length - i)) != 0)
                    {
                        i = i + bytesRead;
                    }
                    r.Close();
                }
                MyFile.Close(); 
            }

            content = MyByteArray;

            return GetFileResult.ReturningFile;
        }

        /// <summary>
        /// Accepts a path only if it is not rooted and no segment consists solely of two or more
        /// dots, after trimming whitespace. Example: "logs/../x" and "a/ .. /b" fail, while "./a"
        /// and "a..b/c" pass, because "." is one character and "a..b" is not all dots.
        /// </summary>
        private static bool IsRelativeWithinDirectory(string relativePath)
        {
            if (Path.IsPathRooted(relativePath))
                return false;

            foreach (string segment in relativePath.Split('\\', '/'))
            {
                string part = segment.Trim();
                if (part.Length >= 2 && part.Trim('.').Length == 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Thin wrapper over the station singleton so the page fillers share one source for report
        /// data.
        /// </summary>
        public static DetailedStationReport GetStationReport()
        {
            return Station.Instance.CreateReportForWebConsole();
        }

        /// <summary>
        /// Replaces the STATION_REPORT placeholder in the template with two-column table rows of
        /// station, socket, Modbus and uptime data. Decoding is ASCII, so any template byte above
        /// 127 comes back as '?' in the rewritten page.
        /// </summary>
        internal static void FillInStationReport(ref Byte[] content)
        {
            DetailedStationReport stationReport = GetStationReport();

            // get old page
            String sOldContent = Encoding.ASCII.GetString(content, 0, content.Length);

            // define new string by copying first part of p4 template
            StringBuilder newContentSB = new StringBuilder(sOldContent);

            // general rows
            StringBuilder sbGeneral = new StringBuilder();

            // Row template: {0} is the label and {1} the value. Values are inserted without HTML
            // escaping, which is what lets the statistics methods return ready-made markup.
            String strReportRow = @"
                    <tr style=""margin:0;padding:0;"">
                        <td class=""contentSetting"" width=""50%"">{0}</td>
                        <td class=""contentSetting"" width=""50%"">{1}</td>
                    </tr>";
            // Section header row, used once per socket and once for the Modbus block.
            String strCsHeader = @"
						    <tr style=""margin:0;padding:0;""><!-- BIG HEADER -->
							    <td style=""padding-top:8px;"" align=""left"" class=""contentTitle"" nowrap>
								    {0}
							    </td>
							    <td align=""right"">
							    </td>
						    </tr>";
            String strCsFooter = @"
					    </table>
				    </td>
			    </tr>";

            // With a null report the station and socket rows are skipped, but the Modbus and
            // uptime rows are still built; they are then discarded because a single error row
            // replaces the placeholder.
            if (stationReport != null)
            {

                sbGeneral.AppendFormat(strReportRow,
                    "Is station downloading software?",
                    stationReport.IsDownloadingNewSoftware);

                // Every nullable timestamp is rendered as "never" when unset, otherwise in the
                // default DateTime format of the current culture.
                sbGeneral.AppendFormat(strReportRow,
                    "Last successful communication with Central System:",
                    stationReport.LastSucessfulWSConnection == null ? "never" :
                    stationReport.LastSucessfulWSConnection.Value.ToString());
                sbGeneral.AppendFormat(strReportRow,
                    "Last failed communication with Central System:",
                    stationReport.LastFailedWSConnection == null ? "never" :
                    stationReport.LastFailedWSConnection.Value.ToString());
                sbGeneral.AppendFormat(strReportRow,
                    "Last successful read of socket controller:",
                    stationReport.LastSucessfulSocketControllerPoll == null ? "never" :
                    stationReport.LastSucessfulSocketControllerPoll.Value.ToString());
                sbGeneral.AppendFormat(strReportRow,
                    "Last failed read of socket controller:",
                    stationReport.LastFailedSocketControllerPoll == null ? "never" :
                    stationReport.LastFailedSocketControllerPoll.Value.ToString());

                // socket specific rows
                foreach (DetailedChSpotReport csRep in stationReport.ChargingSpots)
                {
                    sbGeneral.AppendFormat(strCsHeader,
                        "Socket " + csRep.SocketCode);

                    sbGeneral.AppendFormat(strReportRow,
                        "Is cable plugged in?",
                        csRep.IsCablePluggedIn);

                    sbGeneral.AppendFormat(strReportRow,
                        "Is contactor on?",
                        csRep.IsContactorOn);

                    sbGeneral.AppendFormat(strReportRow,
                        "Is socket in working order?",
                        csRep.IsSocketInWorkingOrder);
                    sbGeneral.AppendFormat(strReportRow,
                        "Last successful meter read:",
                        csRep.LastSucessfulMeterRead == null ? "never" :
                        csRep.LastSucessfulMeterRead.Value.ToString());
                    sbGeneral.AppendFormat(strReportRow,
                        "Last failed meter read:",
                        csRep.LastFailedMeterRead == null ? "never" :
                        csRep.LastFailedMeterRead.Value.ToString());
                    // The timestamps are concatenated directly, so an unset nullable timestamp
                    // prints as nothing inside "(read at: )".
                    sbGeneral.AppendFormat(strReportRow,
                        "Last CurrentPower value:",
                        csRep.LastCurrentPowerValue + " (read at: " +
                        csRep.LastCurrentPowerValueTimestamp + ")");
                    sbGeneral.AppendFormat(strReportRow,
                        "Last MeterValue value:",
                        csRep.LastMeterValue + " (read at: " +
                        csRep.LastMeterValueTimestamp + ")");

                    String lastErrorStr = "never";

                    // Maps the socket code to the runtime array: "1" goes to index 0 and any other
                    // code to index 1. Example: code "2" reads _chargingSpots[1], so a station
                    // reporting a code other than "1" needs at least two runtime spots.
                    int csIndex = (csRep.SocketCode == "1") ? 0 : 1;
                    // The set-current and error-time rows come from the live runtime spot rather
                    // than from the report object.
                    ChargingSpot theSpot = Station.Instance._chargingSpots[csIndex];

                    // The current limit is shown only once a timestamp exists; the value is
                    // printed with an "A" unit suffix.
                    sbGeneral.AppendFormat(strReportRow,
                        "Last SetMaxCurrent value set:",
                        theSpot.LastSetMaxCurrentTimestamp == null ? "never" :
                        theSpot.LastSetMaxCurrent + " A (at: " +
                        theSpot.LastSetMaxCurrentTimestamp.ToString()+")");

                    // The error time is captured here but emitted as the socket's last row, after
                    // the status and user rows.
                    if(theSpot.chargingSpotHasErrorsTime.HasValue)
                        lastErrorStr = theSpot.chargingSpotHasErrorsTime.ToString();

                    sbGeneral.AppendFormat(strReportRow,
                        "ChargingStatus:",
                        csRep.ChargingStatus);
                    sbGeneral.AppendFormat(strReportRow,
                        "ChSpotAvailability:",
                        csRep.ChSpotAvailability);
                    sbGeneral.AppendFormat(strReportRow,
                        "OperationStatus:",
                        csRep.OperationStatus);
                    sbGeneral.AppendFormat(strReportRow,
                        "ProtectionStatus:",
                        csRep.ProtectionStatus);
                    sbGeneral.AppendFormat(strReportRow,
                        "ReservationStatusId:",
                        csRep.ReservationStatusId);
                    // Charged amount and reservation rows appear only while a user is on the
                    // socket; otherwise a single "none" row is written.
                    if (csRep.UserId == null)
                    {
                        sbGeneral.AppendFormat(strReportRow,
                            "Current user ID:",
                            "none");
                    }
                    else
                    {
                        sbGeneral.AppendFormat(strReportRow,
                            "Current user ID:",
                            csRep.UserId);
                        sbGeneral.AppendFormat(strReportRow,
                            "Charged amount (kWh):",
                            csRep.ChargedAmount == null ? "null" :
                            csRep.ChargedAmount.ToString());
                        sbGeneral.AppendFormat(strReportRow,
                            "Did user reserve this socket?",
                            csRep.UserHasReservation);
                    }

                    sbGeneral.AppendFormat(strReportRow,
                        "Socket error at:",
                        lastErrorStr);
                }
            }

            // modbus stats
            sbGeneral.AppendFormat(strCsHeader,
                "Modbus");

            String modbusStatistics = "";
            // Each statistics source is wrapped separately, so a failure in one shows a red notice
            // in its row while the rest of the page still renders.
            try
            {
                // The returned text is placed into the row as HTML without escaping.
                modbusStatistics = Modbus.Get().LogStatisticsToWebPage();
            }
            catch
            {
                modbusStatistics = "<div style='color:red'>Data retrieval failure</div>";
            }
            sbGeneral.AppendFormat(strReportRow,
                "Read / Preset registers statistics:",
                modbusStatistics);

            String listenerStatistics = "";
            try
            {
                // Same containment as the Modbus block, for the IO controller listener.
                listenerStatistics = ModbusListener.Get().IOControllerStatisticsToWebPage();
            }
            catch
            {
                listenerStatistics = "<div style='color:red'>Data retrieval failure</div>";
            }
            sbGeneral.AppendFormat(strReportRow,
                "IO Controller statistics:",
                listenerStatistics);

            // Uptime is read directly from the station and is not guarded, so an exception here
            // ends the page fill.
            sbGeneral.AppendFormat(strReportRow,
                "Uptime:",
                Station.Instance.GetUptime());

            // The placeholder is replaced exactly once: either with the error row or with all
            // collected rows.
            if(stationReport==null)
            {
                string sError = string.Format(strReportRow,
                        "<font color='red'>Error in report</font>",
                        "<font color='red'>No detailed data about station</font>"
                    );
                // string.Format fills the same row template the normal rows use, so the error
                // keeps the table layout.
                newContentSB.Replace("STATION_REPORT", sError);
            }
            else
                newContentSB.Replace("STATION_REPORT", sbGeneral.ToString());


            // put back
            content = Encoding.ASCII.GetBytes(newContentSB.ToString());
        }

        /// <summary>
        /// Fills the status template: station code, local time, software and IEC versions, a table
        /// of linked log files, and an optional alert.
        /// </summary>
        internal static void FillInStatusPage(ref Byte[] content, String action, bool rebootNeeded, String errorString, string myIp, int myPort)
        {
            // get old page
            String sOldContent = Encoding.ASCII.GetString(content, 0, content.Length);

            // define new string by copying first part of p4 template
            StringBuilder newContentSB = new StringBuilder(sOldContent);

            // replace general station id 
            newContentSB.Replace("GENERAL_STATION_ID_VALUE", ChStatSettings.Current.StationCode);

            #region Local time

            // Month abbreviation, two-digit day, four-digit year and 24-hour time; the month name
            // follows the current culture.
            string localTime = DateTime.Now.ToString("MMM dd, yyyy HH:mm:ss");

            newContentSB.Replace("LOCAL_TIME", localTime);

            #endregion

            #region Software version

            string softwareVersion = "2.3.4.0";
            // While an update is underway the target version from the persisted station state is
            // appended in parentheses.
            if (Station.Instance.IsNewSoftwareInstallUnderway())
                softwareVersion += " (waiting for download/installation "+ StationState.Current.NewVersion+")";

            newContentSB.Replace("SOFTWARE_VERSION", softwareVersion);

            // This call is not wrapped in a try, so a listener exception here ends the status page
            // fill.
            string IECVersion =  ModbusListener.Get().GetIecVersion();

            newContentSB.Replace("IEC_VERSION", IECVersion);

            #endregion

            #region Log files
            StringBuilder LogFilesSB = new StringBuilder();

            // Missing directories are skipped below, so the list may name fewer directories than
            // it returns.
            string[] logDirs = Utils.GetLogFileDirs(_log, true);

            // virt dir
            string val_dir = "/logs/";

            // Each existing directory gets a header row followed by one row per file with a link
            // and its last write time.
            for (int i = 0; i < logDirs.Length; i++)
            {
                string LocalDirectory = logDirs[i];

                if (!Directory.Exists(LocalDirectory))
                    continue;

                LogFilesSB.Append("<tr style=\"margin:0;padding:0;\"><td colspan=\"2\" style=\"padding-top:8px;\" align=\"left\" nowrap class=\"contentTitle\">");
                LogFilesSB.Append(logDirs[i]);
                LogFilesSB.Append("</td></tr>");

                string[] fileEntries = Directory.GetFiles(LocalDirectory);

                // Paths are sorted with the default string comparer and then lowercased before
                // FileInfo is built, so both the link text and the href come out lowercase.
                FileInfo[] files = fileEntries.OrderBy(f => f)
                    .Select(f => new FileInfo(f.ToLower())).ToArray();

                foreach (FileInfo file in files)
                {
                    LogFilesSB.Append("<tr style=\"margin:0;padding:0;\"><td class=\"contentSetting\" width=\"50%\">");

                    // Turns a physical log path, less the working folder (the device runs the program from
                    // the root), into a link below the "/logs/" virtual directory.
                    // "\nandflash\zenvibex\logs\a.txt" becomes "\logs\a.txt", then "logs/a.txt",
                    // and finally the href "/logs/logs/a.txt".
                    string path = ReplaceString(file.FullName.Substring(Directory.GetCurrentDirectory().Length), Const.ProgramFiles, "", StringComparison.InvariantCultureIgnoreCase);

                    // Backslashes become forward slashes so the remainder can be used as a URL
                    // path.
                    string htmlpath = path.Replace(@"\", @"/");

                    // Dropping the leading slash keeps the href from doubling the slash after
                    // "/logs/".
                    if (htmlpath.StartsWith(@"/")) htmlpath = htmlpath.Substring(1);

                    // target "_new" makes the browser open logs in a separate named window, reused
                    // across clicks.
                    LogFilesSB.AppendFormat(@"<a target=""_new"" href=""{0}{1}"">{2}</a>", val_dir, htmlpath, file.Name);

                    LogFilesSB.Append("</td><td class=\"contentSetting\" width=\"50%\">");
                    // Appended in the default DateTime format of the current culture.
                    LogFilesSB.Append(file.LastWriteTime);
                    LogFilesSB.Append("</td></tr>");
                }

            }

            // All log rows replace the single LOG_FILES placeholder in one step.
            newContentSB.Replace("LOG_FILES", LogFilesSB.ToString());

            #endregion

            // error string
            if (errorString != string.Empty)
            {
                // The alert placeholder is an HTML comment, so it stays invisible until replaced;
                // errorString is inserted without escaping.
                newContentSB.Replace("<!--div class='alert'>ALERT_HERE</div-->", "<div class='alert'>"+errorString+"</div>");
            }

            // put back
            content = Encoding.ASCII.GetBytes(newContentSB.ToString());

        }

        /// <summary>
        /// Replaces every occurrence of oldValue with newValue under the given comparison, scanning
        /// left to right. Returns str unchanged when str or oldValue is null or empty or newValue
        /// is null. Example: ("aXbxc", "x", "-", InvariantCultureIgnoreCase) finds index 1, appends
        /// "a" and "-", then index 3, appends "b" and "-", then appends the tail "c", giving
        /// "a-b-c".
        /// </summary>
        public static string ReplaceString(string str, string oldValue, string newValue, StringComparison comparison)
        {
            if (str == "" || str == null || oldValue == "" || oldValue == null || newValue == null)
                return str;

            StringBuilder sb = new StringBuilder();

            int previousIndex = 0;
            int index = str.IndexOf(oldValue, comparison);

            while (index != -1)
            {
                sb.Append(str.Substring(previousIndex, index - previousIndex));
                sb.Append(newValue);
                // Scanning resumes after the match, so text just inserted is never rescanned;
                // replacing "a" with "aa" therefore ends.
                index += oldValue.Length;

                previousIndex = index;
                index = str.IndexOf(oldValue, index, comparison);
            }
            sb.Append(str.Substring(previousIndex));

            return sb.ToString();
        }


        /// <summary>
        /// Fills the configuration form from the current settings. Text fields replace
        /// placeholders, checkboxes get "checked" or "", and drop-down choices are marked by
        /// replacing a literal option tag with one carrying SELECTED. Those option strings must
        /// match the template character for character, spacing included; otherwise no option is
        /// marked and the browser shows the first one.
        /// </summary>
        internal static void FillInConfPage(ref Byte[] content, String action, bool rebootNeeded, String errorString)
        {
            // replace codes by text entry boxes
            String sOldContent = Encoding.ASCII.GetString(content, 0, content.Length);
            
            // define new string by copying first part of p4 template
            StringBuilder newContentSB = new StringBuilder(sOldContent);

            // replace general station id 
            newContentSB.Replace("GENERAL_STATION_ID_VALUE", ChStatSettings.Current.StationCode);

            // replace general central system ws address
            newContentSB.Replace("GENERAL_CV_WS_ADDRESS_VALUE", ChStatSettings.Current.MonitoringWSAddress);

            // replace general plug and charge
            String generalPlugAndChargeValue = ChStatSettings.Current.RequiresAuthentication ? "" : "checked";
            // The checkbox is the inverse of RequiresAuthentication: a station needing no
            // authentication shows it ticked.
            newContentSB.Replace("GENERAL_CV_PLUG_AND_CHARGE", generalPlugAndChargeValue);

            // replace general max current for station
            newContentSB.Replace("GENERAL_MAX_CURRENT_FOR_STATION", ChStatSettings.Current.MaxCurrentForStation.ToString());

            // replace general auth comm timeout
            newContentSB.Replace("GENERAL_AUTHENTICATION_COMM_TIMEOUT_SECONDS", ChStatSettings.Current.AuthenticationCommTimeoutSeconds.ToString());

            // replace general card number
            newContentSB.Replace("GENERAL_CARD_NUMBER_FOR_FREE_CHARGING", ChStatSettings.Current.CardNumberForFreeCharging);
            // welcome screen
            newContentSB.Replace("GENERAL_WELCOME_SCREEN", ChStatSettings.Current.WelcomeScreen);
            // Numeric settings are written with ToString, so their format follows the current
            // culture.
            newContentSB.Replace("GENERAL_LIMITED_MAX_CURRENT", ChStatSettings.Current.LimitedMaxCurrent.ToString());

            // replace general enable selftest for station
            newContentSB.Replace("GENERAL_ENABLE_SELF_TEST", ChStatSettings.Current.EnableSelfTest ? "checked" : "");

            // replace communication protocol
            switch (ChStatSettings.Current.MonitoringCommunicationProtocol)
            {
                // Protocols without a case here leave every option unselected.
                case CentralSystemCommProtocolEnum.Zenvibex1_0:
                    newContentSB.Replace("<option id ='generalCentralSystemProtocol_1' value='1'>", "<option id ='generalCentralSystemProtocol_1' value='1' SELECTED >");
                    break;
                case CentralSystemCommProtocolEnum.OCPP1_6:
                    newContentSB.Replace("<option id ='generalCentralSystemProtocol_5' value='5'>", "<option id ='generalCentralSystemProtocol_5' value='5' SELECTED >");
                    break;
            }

            // replace PowerManagementType
            switch (ChStatSettings.Current.PowerManagementType)
            {
                // Only these two management types can be preselected; values 1 and 3 are the
                // option values in the template.
                case PowerManagementTypeEnum.LimitedWithMaxPower:
                    newContentSB.Replace("<option id ='generalPowerManagementType_1' value='1'>", "<option id ='generalPowerManagementType_1' value='1' SELECTED >");
                    break;
                case PowerManagementTypeEnum.ServiceProviderPlan:
                    newContentSB.Replace("<option id ='generalPowerManagementType_3' value='3'>", "<option id ='generalPowerManagementType_3' value='3' SELECTED >");
                    break;
            }

            // Authentication registry method
            switch (ChStatSettings.Current.AuthenticationMethodVersion)
            {
                // The version is a string, so any value other than "1", "2" or "3" selects
                // nothing.
                case "1":
                    newContentSB.Replace("<option id ='generalAuthenticationMethodVersion_1' value='1'>", "<option id ='generalAuthenticationMethodVersion_1' value='1' SELECTED >");
                    break;
                case "2":
                    newContentSB.Replace("<option id ='generalAuthenticationMethodVersion_2' value='2'>", "<option id ='generalAuthenticationMethodVersion_2' value='2' SELECTED >");
                    break;
                case "3":
                    newContentSB.Replace("<option id ='generalAuthenticationMethodVersion_3' value='3'>", "<option id ='generalAuthenticationMethodVersion_3' value='3' SELECTED >");
                    break;
            }

            // default culture / language
            string defaultCulture = ChStatSettings.Current.DefaultCulture;
            // Unlike the fixed options above, culture options are generated, one per culture found
            // among the language resource files.
            List<string> cultures = WebServerImpl.GetCultures();

            StringBuilder cultureBuilder = new StringBuilder();            
            int idIndex = 0;
            foreach (string cult in cultures)
            {
                // The id counter is incremented first, so ids start at 1 while the value is the
                // culture name itself.
                idIndex++;
                string selected = "";
                // An exact, case-sensitive match marks the default; if none matches, the first
                // generated option is shown.
                if (cult == defaultCulture)
                {
                    selected = "SELECTED";
                }
                string oneOption = string.Format(
                    "<option id ='defaultCulture_{0}' value='{1}' {2}>{1}</option>\n", 
                    idIndex,
                    cult, 
                    selected);
                cultureBuilder.Append(oneOption);
            }

            // The generated option tags replace a single placeholder inside the select element.
            newContentSB.Replace("GENERAL_DEFAULT_CULTURE", cultureBuilder.ToString());

            // replace communications
            // 1 - ethernet ip address
            newContentSB.Replace("COMM_ETH_IP_ADDRESS_VALUE", ChStatSettings.Current.MyIP);
            // 2 - ethernet mask
            newContentSB.Replace("COMM_ETH_MASK_VALUE", ChStatSettings.Current.Subnetmask);
            // 3 - dns
            newContentSB.Replace("COMM_ETH_DNS_VALUE", ChStatSettings.Current.DNS);
            // 4 - gateway
            newContentSB.Replace("COMM_ETH_GATEWAY_VALUE", ChStatSettings.Current.DefaultGateway);

            // replace socket-1 parameters
            // 1 - Socket type

            switch ((int)ChStatSettings.Current.ChargingSpots[0].SocketTypeEnum)
            {
                // The socket type is switched on as an int here and as the enum for socket 2, but
                // both use values 1 to 3. The value 1 option carries a space before ">" in the
                // template, so the search string keeps it.
                case 1:
                    newContentSB.Replace("<option id ='socket1type_1' value='1' >IECEE 7/4 (Schuko)</option>",
                        "<option id ='socket1type_1' value='1' SELECTED >IECEE 7/4 (Schuko)</option>");
                    break;
                case 2:
                    newContentSB.Replace("<option id ='socket1type_2' value='2'>IEC 62196-2 (Mennekes)</option>",
                        "<option id ='socket1type_2' value='2' SELECTED >IEC 62196-2 (Mennekes)</option>");
                    break;
                case 3:
                    newContentSB.Replace("<option id ='socket1type_3' value='3'>SAE J1772</option>",
                        "<option id ='socket1type_3' value='3' SELECTED >SAE J1772</option>");
                    break;
            }

            // 2 - meter communication type
            switch (ChStatSettings.Current.ChargingSpots[0].MeterCommunicationTypeEnum)
            {
                // Meter types map to option values 1 to 4 and 6; a type without a case leaves
                // every option unselected.
                case MeterCommunicationType.DLMS:
                    newContentSB.Replace("<option id ='socket1commtype_1' value='1'>",
                        "<option id ='socket1commtype_1' value='1' SELECTED >");
                    break;
                case MeterCommunicationType.ModbusOptical:
                    newContentSB.Replace("<option id ='socket1commtype_2' value='2'>",
                        "<option id ='socket1commtype_2' value='2' SELECTED >");
                    break;
                case MeterCommunicationType.ModbusDrs202m:
                    newContentSB.Replace("<option id ='socket1commtype_3' value='3'>",
                        "<option id ='socket1commtype_3' value='3' SELECTED >");
                    break;
                case MeterCommunicationType.ModbusDrt301cII:
                    newContentSB.Replace("<option id ='socket1commtype_4' value='4'>",
                        "<option id ='socket1commtype_4' value='4' SELECTED >");
                    break;
                case MeterCommunicationType.ModbusAlgodue:
                    newContentSB.Replace("<option id ='socket1commtype_6' value='6'>",
                        "<option id ='socket1commtype_6' value='6' SELECTED >");
                    break;
            }

            // 3 - meter ip
            newContentSB.Replace("SOCKET_1_COMM_COUNTER_ADDRESS_VALUE", ChStatSettings.Current.ChargingSpots[0].MeterIP);
            // 4 - meter port
            newContentSB.Replace("SOCKET_1_COMM_PORT_VALUE", ChStatSettings.Current.ChargingSpots[0].MeterPort.ToString());
            // 5 - meter serial
            string serial = ChStatSettings.Current.ChargingSpots[0].MeterSerial;
            newContentSB.Replace("SOCKET_1_COMM_SERIAL_VALUE", serial);
            // chSpot is reused for socket 2 below, so its value depends on which section ran last.
            var chSpot = ChStatSettings.Current.ChargingSpots[0];
            // 6 - custom max current
            newContentSB.Replace("SOCKET_1_CUSTOM_MAX_CURRENT_VALUE", chSpot.CustomMaxCurrentForSocket.ToString());
            newContentSB.Replace("SOCKET_1_CUSTOM_MAX_CURR_SINGLE_PHASE", chSpot.CustomMaxCurrentSinglePhase.ToString());
            newContentSB.Replace("SOCKET1_CHARGING_THREE_PHASE", chSpot.IsChargingPowerThreePhase ? "checked" : "");
            // 7 - licence
            string status = "No Licence!";
            // The licence counts as present when a file named after the meter serial with ".lic"
            // exists in the licence folder, resolved against the current directory; its creation
            // time is shown as the transfer time.
            if (serial != string.Empty)
            {
                string fileName = serial + ".lic";
                string fnWithPath = Path.Combine(@"NANDFlash\Zenvibex\Landis\", fileName);
                if (File.Exists(fnWithPath))
                {
                    DateTime dt = File.GetCreationTime(fnWithPath);
                    status = string.Format("Licence file OK (transfered: {0})", dt.ToShortDateString() + " " + dt.ToLongTimeString());
                }
            }
            newContentSB.Replace("SOCKET_1_LICENCE", status);
            // replace socket-2 parameters (if exist)
            if (ChStatSettings.Current.ChargingSpots.Length == 1)
            {
                // With a single socket these two marker fragments are removed. If the template
                // wraps the socket 2 block as "<!-- START_SOCKET_2 --> ... <!-- END_SOCKET_2 -->",
                // what remains is one comment spanning the block, which hides it.
                newContentSB.Replace("START_SOCKET_2 -->", "");
                newContentSB.Replace("<!-- END_SOCKET_2", "");
            }
            else
            {
                // 0 - Socket type
                switch (ChStatSettings.Current.ChargingSpots[1].SocketTypeEnum)
                {
                    // Socket 2 switches on the enum names, which correspond to option values 1 to
                    // 3.
                    case SocketType.Schuko:
                        newContentSB.Replace("<option id ='socket2type_1' value='1' >IECEE 7/4 (Schuko)</option>",
                            "<option id ='socket2type_1' value='1' SELECTED >IECEE 7/4 (Schuko)</option>");
                        break;
                    case SocketType.IEC62196_Type2_Mode3:
                        newContentSB.Replace("<option id ='socket2type_2' value='2'>IEC 62196-2 (Mennekes)</option>",
                            "<option id ='socket2type_2' value='2' SELECTED >IEC 62196-2 (Mennekes)</option>");
                        break;
                    case SocketType.SAE_J1772:
                        newContentSB.Replace("<option id ='socket2type_3' value='3'>SAE J1772</option>",
                            "<option id ='socket2type_3' value='3' SELECTED >SAE J1772</option>");
                        break;
                }
                // 1 - meter communication type
                switch (ChStatSettings.Current.ChargingSpots[1].MeterCommunicationTypeEnum)
                {
                    case MeterCommunicationType.DLMS:
                        newContentSB.Replace("<option id ='socket2commtype_1' value='1'>",
                            "<option id ='socket2commtype_1' value='1' SELECTED >");
                        break;
                    case MeterCommunicationType.ModbusOptical:
                        newContentSB.Replace("<option id ='socket2commtype_2' value='2'>",
                            "<option id ='socket2commtype_2' value='2' SELECTED >");
                        break;
                    case MeterCommunicationType.ModbusDrs202m:
                        newContentSB.Replace("<option id ='socket2commtype_3' value='3'>",
                            "<option id ='socket2commtype_3' value='3' SELECTED >");
                        break;
                    case MeterCommunicationType.ModbusDrt301cII:
                        newContentSB.Replace("<option id ='socket2commtype_4' value='4'>",
                            "<option id ='socket2commtype_4' value='4' SELECTED >");
                        break;
                    case MeterCommunicationType.ModbusAlgodue:
                        newContentSB.Replace("<option id ='socket2commtype_6' value='6'>",
                            "<option id ='socket2commtype_6' value='6' SELECTED >");
                        break;
                }
                // 2 - meter ip
                newContentSB.Replace("SOCKET_2_COMM_COUNTER_ADDRESS_VALUE", ChStatSettings.Current.ChargingSpots[1].MeterIP);
                // 3 - meter port
                newContentSB.Replace("SOCKET_2_COMM_PORT_VALUE", ChStatSettings.Current.ChargingSpots[1].MeterPort.ToString());
                // 4 - meter serial
                string serial2 = ChStatSettings.Current.ChargingSpots[1].MeterSerial;
                newContentSB.Replace("SOCKET_2_COMM_SERIAL_VALUE", serial2);
                // From here chSpot refers to the second socket for the custom current and
                // three-phase fields.
                chSpot = ChStatSettings.Current.ChargingSpots[1];
                // 5 - custom max current
                newContentSB.Replace("SOCKET_2_CUSTOM_MAX_CURRENT_VALUE", chSpot.CustomMaxCurrentForSocket.ToString());
                newContentSB.Replace("SOCKET_2_CUSTOM_MAX_CURR_SINGLE_PHASE", chSpot.CustomMaxCurrentSinglePhase.ToString());
                newContentSB.Replace("SOCKET2_CHARGING_THREE_PHASE", chSpot.IsChargingPowerThreePhase ? "checked" : "");
                // 7 - licence
                string status2 = "No Licence!";
                // Same licence lookup as socket 1, keyed on the second meter's serial.
                if (serial2 != string.Empty)
                {
                    string fileName = serial2 + ".lic";
                    string fnWithPath = Path.Combine(@"NANDFlash\Zenvibex\Landis\", fileName);
                    if (File.Exists(fnWithPath))
                    {
                        DateTime dt = File.GetCreationTime(fnWithPath);
                        status2 = string.Format("Licence file OK (transfered: {0})", dt.ToShortDateString() + " " + dt.ToLongTimeString());
                    }
                }
                newContentSB.Replace("SOCKET_2_LICENCE", status2);
            }

            // replace controller timeouts
            // 1 - prepare for charging
            newContentSB.Replace("PREP_FOR_CHARGING_EXPIRED_TIME", ChStatSettings.Current.PrepForChargingExpiredTime.ToString());
            // 2 - blockingTimeBeforeReservation
            newContentSB.Replace("BLOCKING_TIME_BEFORE_RESERVATION", ChStatSettings.Current.BlockingTimeBeforeReservation.ToString());
            // 3 - waitingTimeAfterReservationStarted
            newContentSB.Replace("WAITING_TIME_AFTER_RESERVATION_STARTED", ChStatSettings.Current.WaitingTimeAfterReservationStarted.ToString());
            // 4 - dataSendingIntervalWhileCharging
            newContentSB.Replace("DATA_SENDING_INTERVAL_WHILE_CHARGING", ChStatSettings.Current.DataSendingIntervalWhileCharging.ToString());
            // 5 - dataSendingIntervalWhileWaiting
            newContentSB.Replace("DATA_SENDING_INTERVAL_WHILE_WAITING", ChStatSettings.Current.DataSendingIntervalWhileWaiting.ToString());
            // 6 - eventBundlingInterval
            newContentSB.Replace("EVENT_BUNDLING_INTERVAL", ChStatSettings.Current.EventBundlingInterval.ToString());
            // 7 - warningTimeBeforeReservation
            newContentSB.Replace("WARNING_TIME_BEFORE_RESERVATION", ChStatSettings.Current.WarningTimeBeforeReservation.ToString());

            // communication watchdog
            CommunicationWatchdog wd = ChStatSettings.Current.CommunicationWatchdog;
            // Only the enabled flag is a checkbox; the address, interval and restart count are
            // filled as text.
            newContentSB.Replace("COMM_WDOG_ENABLED", wd.Enabled ? "checked" : "");
            newContentSB.Replace("COMM_WDOG_PING_ADDRESS", wd.PingAddress);
            newContentSB.Replace("COMM_WDOG_PING_INTERVAL", wd.PingInterval.ToString());
            newContentSB.Replace("COMM_WDOG_RESTART_AFTER", wd.RestartAfterFailedSubsequentPings.ToString());

            // digital io
            var diParams = ChStatSettings.Current.DigitalIO;
            // 1 - PO enable
            newContentSB.Replace("GENERAL_CB_PO_EN", diParams.ParkingOccupied ? "checked" : "");
            // 2 - PO NO
            newContentSB.Replace("GENERAL_CB_PO_NO", diParams.ParkingOccupiedNormallyOff ? "checked" : "");
            // 3 - DP enable
            newContentSB.Replace("GENERAL_CB_DP_EN", diParams.DecreasePower ? "checked" : "");
            // 4 - DP NO
            newContentSB.Replace("GENERAL_CB_DP_NO", diParams.DecreasePowerNormallyOff ? "checked" : "");
            // 5 - DP IN1
            newContentSB.Replace("GENERAL_CB_DP_IN1", diParams.DecreasePowerInput1 ? "checked" : "");
            // 6 - DP IN2
            newContentSB.Replace("GENERAL_CB_DP_IN2", diParams.DecreasePowerInput1 ? "" : "checked");
            // 7 - PT EN
            newContentSB.Replace("GENERAL_CB_PT_EN", diParams.ProtectionTripping ? "checked" : "");
            // 8 - PT NO
            newContentSB.Replace("GENERAL_CB_PT_NO", diParams.ProtectionTrippingNormallyOff ? "checked" : "");
            // 9 - RCD autoreclosure
            newContentSB.Replace("GENERAL_CB_PT_RCDFUNC", diParams.RCDAutoreclosure ? "checked" : "");

            // reboot on socket controller error
            newContentSB.Replace("GENERAL_CB_RBT_ON_SOCKERR", ChStatSettings.Current.AutoRebootOnSocketError ? "checked" : "");

            // message, button if needed
            if (action != "LOGIN" && action != "NAVCONF")
            {
                // LOGIN and NAVCONF only display the form, so no message is shown for them. After
                // any other action a message and, when rebootNeeded, the reboot button appear;
                // CONF and TRANSFER each have their own reboot text, and other actions get the
                // button alone.
                if (rebootNeeded)
                {
                    if(action=="CONF")
                    {
                        newContentSB.Replace("<!--div class='message'>MESSAGE_HERE</div-->",
                            "<div class='message'>Konfiguracija je bila uspesno shranjena.<br>Potreben je ponovni zagon, da konfiguracija pride v veljavo.</div>");
                    }
                    if(action=="TRANSFER")
                    {
                        newContentSB.Replace("<!--div class='message'>MESSAGE_HERE</div-->",
                            "<div class='message'>Konfiguracija je bila uspesno shranjena in licenca je bila uspesno prenesena.<br>Potreben je ponovni zagon, da licenca pride v veljavo.</div>");
                    }

                    // The button sits in the template as an HTML comment; swapping in the
                    // uncommented tag makes it visible.
                    newContentSB.Replace("<!--BUTTON TYPE='button' onclick='DoReboot();' title='Ponovni zagon' >Ponovni zagon</BUTTON-->",
                        "<BUTTON TYPE='button' onclick='DoReboot();' title='Ponovni zagon' >Ponovni zagon</BUTTON>");
                }
                else
                {
                    // Without a reboot the plain saved-successfully message is shown for any
                    // non-navigation action.
                    newContentSB.Replace("<!--div class='message'>MESSAGE_HERE</div-->",
                        "<div class='message'>Konfiguracija je bila uspesno shranjena.</div>");
                }
            }

            // error string
            if (errorString != string.Empty)
            {
                // The alert is applied after the messages, so a page can show both a success
                // message and an error.
                newContentSB.Replace("<!--div class='alert'>ALERT_HERE</div-->", "<div class='alert'>" + errorString + "</div>");
            }

            // put back
            content = Encoding.ASCII.GetBytes(newContentSB.ToString());
        }

        /// <summary>
        /// Derives culture names from the language resource files by taking the second-to-last
        /// dot-separated token of each path and keeping it only if it is five characters long.
        /// Example: "Strings.en-US.xml" yields "en-US", while "Strings.xml" has only two tokens and
        /// is skipped. Several files for one culture yield duplicate entries.
        /// </summary>
        internal static List<string> GetCultures()
        {
            // The folder is relative, so it resolves against the current directory; if it is
            // missing, GetFiles throws and the configuration page fill fails.
            string[] filePaths = Directory.GetFiles(@"NANDFlash\Zenvibex\LanguageRes");

            List<string> allCultures = new List<string>();

            foreach (string file in filePaths)
            {
                string[] tokens = file.Split('.');

                if (tokens.Length > 2)
                {
                    string fileCandidateCulture = tokens[tokens.Length - 2]; // cultures are second from the end 

                    if (fileCandidateCulture.Length == 5)
                    {
                        allCultures.Add(fileCandidateCulture);
                    }
                }
            }
            return allCultures;
        }

        #endregion
    }
}
