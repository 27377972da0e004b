/*
 * Gathers static helpers for the device: output wrappers that write to both the console and the
 * log, setting the clock and time zone through native coredll calls, finding, creating and
 * stopping processes, reading settings and version files from flash storage, deleting directory
 * trees, and converting energy to current. Setting the time flows from SynchronizeTime into
 * SetTime. SetTime changes the UTC system clock, then notifies the schedule manager and the event
 * queue, and finally raises SystemTimeChanged. A separate static provider hands out one shared
 * StopwatchHistory, which records labelled elapsed times and prints each one with the gap since
 * the previous event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using System.Diagnostics;
using Microsoft.Win32;
using Zenvibex.ObraNia.ChargingStation.Common.MonitoringWS;

namespace Zenvibex.ObraNia.ChargingStation.Common
{
    public class Utils
    {
        /// <summary>
        /// Field order and types match the native memory status record that GlobalMemoryStatus
        /// fills in. dwLength must be set to the struct size before the call, as MemoryReport does.
        /// </summary>
        public struct MEMORYSTATUS {
		    public uint dwLength; 
		    public uint dwMemoryLoad; 
		    public uint dwTotalPhys; 
		    public uint dwAvailPhys; 
		    public uint dwTotalPageFile; 
		    public uint dwAvailPageFile; 
		    public uint dwTotalVirtual; 
		    public uint dwAvailVirtual; 
	    }
		
		[DllImport("coredll")]
		static extern void GlobalMemoryStatus(ref MEMORYSTATUS ms);

        [DllImport("coredll.dll")]
        private static extern int SetSystemPowerState(string psState, int StateFlags, int Options);
                
        private const int POWER_STATE_RESET = 0x800000;

        /// <summary>
        /// Raised with a null sender after SetTime has changed the clock and notified the scheduler
        /// and the event queue. It is not raised when SetTime hits an exception.
        /// </summary>
        public static event EventHandler SystemTimeChanged;

        [DllImport("coredll.dll")]
        private static extern uint SetSystemTime(ref SYSTEMTIME lpSystemTime);
       
        // http://www.pinvoke.net/default.aspx/coredll/SystemTime.html
        // http://msdn.microsoft.com/en-us/library/ms724950(VS.85).aspx
        private struct SYSTEMTIME {
            /// <summary>
            /// The eight 16-bit fields must stay in this order, because the struct is passed by
            /// reference to native code and embedded in the time-zone structures.
            /// </summary>
            public UInt16 wYear;
            public UInt16 wMonth;
            public UInt16 wDayOfWeek;
            public UInt16 wDay;
            public UInt16 wHour;
            public UInt16 wMinute;
            public UInt16 wSecond;
            public UInt16 wMilliseconds;
        }

        /// <summary>
        /// Uses Unicode with both names as inline 32-character buffers, so the marshalled layout
        /// matches the native time-zone record passed to SetTimeZoneInformation.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TIME_ZONE_INFORMATION
        {
            public int Bias;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string StandardName;

            public SYSTEMTIME StandardDate;
            public int StandardBias;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DaylightName;

            public SYSTEMTIME DaylightDate;
            public int DaylightBias;
        }

        /// <summary>
        /// Mirrors the binary TZI registry value, whose field order (three biases, then the two
        /// dates) differs from TIME_ZONE_INFORMATION. That is why SetTimeZone copies field by field
        /// instead of marshalling one structure into the other.
        /// </summary>
        private struct REGTZI
        {
            public int Bias;
            public int StandardBias;
            public int DaylightBias;

            public SYSTEMTIME StandardDate;
            public SYSTEMTIME DaylightDate;
        }
        
        [DllImport("coredll.dll", CharSet = CharSet.Auto)]
        private static extern bool SetTimeZoneInformation(
            ref TIME_ZONE_INFORMATION lpTimeZoneInformation);



        private static void OnSystemTimeChanged()
        {
            if (SystemTimeChanged != null)
                SystemTimeChanged(null, new EventArgs());
        }

        public static void ConfigureLogging(string appName, ZenvibexLogger.LevelEnum logLevel)
        {
            ZenvibexLogger.SetLoggerName(appName, logLevel);
        }

        /// <summary>
        /// Writes to the console and to the logger at debug level; calls to it are dropped unless
        /// the calling code is built with DEBUG defined. Called with no arguments, parameters is an
        /// empty array, not null; it is null only when the caller passes null explicitly. A format
        /// such as "{0} {1}" given one argument makes Console.WriteLine throw FormatException, so
        /// nothing is printed and the bad format is logged as an error instead.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Debug(ZenvibexLogger logger, string format, params object[] parameters)
        {
            try
            {
                if (parameters != null)
                {
                    Console.WriteLine(format, parameters);
                    logger.Debug(format, parameters);
                }
                else
                {
                    Console.WriteLine(format);
                    logger.Debug(format, new object[] { });
                }
            }
            catch (FormatException fex)
            {
                Console.WriteLine("FormatException while using format: " + format);
                logger.ErrorException("FormatException while using format: " + format, fex);
            }
            catch (Exception e)
            {
                logger.ErrorException("", e);
            }
        }
        /// <summary>
        /// Follows the same flow as Debug at error level, but is kept in every build.
        /// </summary>
        public static void Error(ZenvibexLogger logger, string format, params object[] parameters)
        {
            try
            {
                if (parameters != null)
                {
                    Console.WriteLine(format, parameters);
                    logger.Error(format, parameters);
                }
                else
                {
                    Console.WriteLine(format);
                    logger.Error(format, new object[] { });
                }
            }
            catch (FormatException fex)
            {
                Console.WriteLine("FormatException while using format: " + format);
                logger.ErrorException("FormatException while using format: " + format, fex);
            }
            catch (Exception e)
            {
                logger.ErrorException("", e);
            }

        }
        /// <summary>
        /// Follows the same flow as Debug at info level, and is also kept in every build.
        /// </summary>
        public static void Info(ZenvibexLogger logger, string format, params object[] parameters)
        {
            try
            {
                if (parameters != null)
                {
                    Console.WriteLine(format, parameters);
                    logger.Info(format, parameters);
                }
                else
                {
                    Console.WriteLine(format);
                    logger.Info(format, new object[] { });
                }
            }
            catch (FormatException fex)
            {
                Console.WriteLine("FormatException while using format: " + format);
                logger.ErrorException("FormatException while using format: " + format, fex);
            }
            catch (Exception e)
            {
                logger.ErrorException("", e);
            }

        }

        /// <summary>
        /// Runs two collections and waits for finalizers between the before and after readings, and
        /// GetTotalMemory(true) collects again, so the second figure shows the memory that survives
        /// collection. The native status then adds the load percentage and the physical and virtual
        /// totals.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void MemoryReport(ZenvibexLogger logger)
        {
            Debug(logger, "Memory before GC:" +GC.GetTotalMemory(false));
            GC.Collect();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Debug(logger, "Memory after  GC:" + GC.GetTotalMemory(true));

            MEMORYSTATUS ms = new MEMORYSTATUS();
            ms.dwLength = (uint)Marshal.SizeOf(ms);
            GlobalMemoryStatus(ref ms);

            Debug(logger, "MemoryLoad  : " + ms.dwMemoryLoad + "%");
            Debug(logger, "TotalPhysMem: {0:0,0} bytes", ms.dwTotalPhys);
            Debug(logger, "AvailPhysMem: {0:0,0} bytes", ms.dwAvailPhys);
            Debug(logger, "TotalVirtMem: {0:0,0} bytes", ms.dwTotalVirtual);
            Debug(logger, "AvailVirtMem: {0:0,0} bytes", ms.dwAvailVirtual);
        }

        /// <summary>
        /// Returns local time, not UTC.
        /// </summary>
        public static DateTime GetTimeStamp()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// The warning fires when the change exceeds one minute in either direction, since Duration
        /// makes the difference positive. The target is converted to UTC because SetSystemTime
        /// takes UTC, and milliseconds are set to zero. The schedule manager and the event queue
        /// timer are told only after the clock is set, so they work from the new time. Any
        /// exception is logged together with the intended time, and the event is not raised.
        /// </summary>
        public static void SetTime(ZenvibexLogger logger, DateTime otherRegionTime)
        {
            try
            {
                logger.Info("Changing time to " + otherRegionTime.ToLongTimeString());

                TimeSpan timeDifference = DateTime.Now.Subtract(otherRegionTime).Duration();

                if (timeDifference > new TimeSpan(0, 1, 0))
                    logger.Warn("Updated time by " + timeDifference.ToString());


                SYSTEMTIME systime = new SYSTEMTIME();
                DateTime date = otherRegionTime.ToUniversalTime();

                systime.wYear = (ushort)date.Year;
                systime.wMonth = (ushort)date.Month;
                systime.wDayOfWeek = (ushort)date.DayOfWeek;
                systime.wDay = (ushort)date.Day;
                systime.wHour = (ushort)date.Hour;
                systime.wMinute = (ushort)date.Minute;
                systime.wSecond = (ushort)date.Second;
                systime.wMilliseconds = 0;

                SetSystemTime(ref systime);

                DsmScheduleManager.TriggerScheduleChange("System time changed");

                EventQueue.Instance.RescheduleTimer();
                OnSystemTimeChanged();
            }
            catch (Exception e)
            {
                logger.Error("System time could not be updated. New time should be {0:HH:mm:ss}. Exception: {1}", otherRegionTime, e.ToString());
            }
        }

        /// <summary>
        /// A null time does nothing. A time behind the clock is applied only when it is more than
        /// one second behind; a time equal to or ahead of the clock is applied at once. With the
        /// clock at 12:00:05, a time of 12:00:03 is applied (2 s behind), 12:00:04.5 is skipped
        /// (0.5 s behind), and 12:00:05.2 is applied.
        /// </summary>
        public static void SynchronizeTime(ZenvibexLogger log, DateTime? newTime)
        {
            if (newTime == null)
                return;

            TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(newTime.Value);
            DateTime startTime = newTime.Value.Subtract(offset);
            
            TimeSpan delta = new TimeSpan(0, 0, 1);

            TimeSpan timeDifference = DateTime.Now.Subtract(newTime.Value);

            if (newTime.Value < DateTime.Now)
            {
                if (timeDifference > delta)
                    SetTime(log, newTime.Value);
            }
            else
            {
                SetTime(log, newTime.Value);
            }
        }

        /// <summary>
        /// Loads the TZI bytes from a fixed time-zone registry key and copies them into unmanaged
        /// memory, so they can be read as REGTZI. It then builds the API structure, taking the
        /// standard and daylight names from the Std and Dlt values. Returns false when the key is
        /// missing, when the native call fails, or on any exception, which is logged; true means
        /// the time zone was applied.
        /// </summary>
        public static bool SetTimeZone(ZenvibexLogger logger)
        {
            RegistryKey regKey = null;
            try
            {
                regKey = Registry.LocalMachine.OpenSubKey(@"Time Zones\Central Europe Standard Time");

                if (regKey == null)
                {
                    return false;
                }

                object obj = regKey.GetValue("TZI");
                byte[] buffer = obj as byte[];
                int length = buffer.Length;
                // PtrToStructure reads from a pointer, so the managed byte array is copied into a
                // temporary native block, which is freed right after the read.
                IntPtr pBytes = Marshal.AllocHGlobal(length);
                Marshal.Copy(buffer, 0, pBytes, length);

                REGTZI regTzi = (REGTZI)Marshal.PtrToStructure(pBytes, typeof(REGTZI));

                Marshal.FreeHGlobal(pBytes);

                TIME_ZONE_INFORMATION timeZoneInformation = new TIME_ZONE_INFORMATION();

                // Transfer binary TZI regsitry structure to API TIME_ZONE_INFORMATION structure
                timeZoneInformation.Bias = regTzi.Bias;
                timeZoneInformation.StandardBias = regTzi.StandardBias;
                timeZoneInformation.DaylightBias = regTzi.DaylightBias;
                timeZoneInformation.StandardDate = regTzi.StandardDate;
                timeZoneInformation.DaylightDate = regTzi.DaylightDate;
                timeZoneInformation.StandardName = (string)regKey.GetValue("Std");
                timeZoneInformation.DaylightName = (string)regKey.GetValue("Dlt");

                regKey.Close();

                if (!SetTimeZoneInformation(ref timeZoneInformation))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                logger.ErrorException("", e);
                return false;
            }
            finally
            {
                if (regKey != null)
                    regKey.Close();
            }
            return true;
        }

        /// <summary>
        /// Returns a configured but not started Process, so the caller must call Start; a missing
        /// executable is logged and gives null. Setting UseShellExecute to false runs the file
        /// directly with the given arguments.
        /// </summary>
        public static Process CreateProcess(ZenvibexLogger _log, string exePath, string arguments)
        {

            Info(_log, "Creating process: {0}", exePath);
            if (!File.Exists(exePath))
            {
                _log.Error("File " + exePath + " does not exist.");
                Debug(_log, "File " + exePath + " does not exist.");
            }
            else
            {
                ProcessStartInfo processInfo = new ProcessStartInfo();
                processInfo.FileName = exePath;
                processInfo.Arguments = arguments;
                processInfo.UseShellExecute = false;

                Process process = new Process();
                process.StartInfo = processInfo;
                process.EnableRaisingEvents = false;

                return process;
            }
            return null;
        }

        /// <summary>
        /// Returns null when the file is missing or unreadable, after logging the exception, so
        /// callers must handle a null result.
        /// </summary>
        public static ServiceInfo[] GetStationServices(ZenvibexLogger log)
        {
            ServiceInfo[] servicesInfo = null;
            FileStream fs = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ServiceInfo[]));
                fs = System.IO.File.OpenRead(@"NANDFlash\Zenvibex\ChargingStationServices.xml");
                servicesInfo = serializer.Deserialize(fs) as ServiceInfo[];
            }
            catch (Exception e)
            {
                log.ErrorException("", e);
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
            return servicesInfo;
        }

        
        private static string[] _logFileDirs = null;

        /// <summary>
        /// Returns the first line of the version file, or "unknown" when the file is absent or
        /// reading fails. An empty file gives null, because ReadLine returns null at the end of the
        /// stream.
        /// </summary>
        public static string GetQueuedSwVersion(ZenvibexLogger log)
        {
            string queuedSwVersion = "unknown";
            string versionPath = System.IO.Path.Combine(@"NANDFlash\Zenvibex\NovaInstalacija\", "version.txt");
            StreamReader sr = null;
            try
            {
                if (File.Exists(versionPath))
                {
                    sr = File.OpenText(versionPath);
                    queuedSwVersion = sr.ReadLine();
                }
            }
            catch (Exception e)
            {
                log.ErrorException("", e);
            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }
            return queuedSwVersion;
        }

        /// <summary>
        /// Builds a new array on each call, so callers may change it. includeInstLog adds the
        /// installation log directory as a fourth entry.
        /// </summary>
        public static string[] GetLogFileDirs(ZenvibexLogger log, bool includeInstLog)
        {
            string[] logFileDirs;
            if (includeInstLog)
            {
                logFileDirs = new string[] { @"NANDFlash\Zenvibex\servicestarter\logs", @"NANDFlash\Zenvibex\operations\logs", @"NANDFlash\Zenvibex\Landis\logs", @"NANDFlash\Zenvibex\NovaInstalacija\logs" };
            }
            else
            {
                logFileDirs = new string[] { @"NANDFlash\Zenvibex\servicestarter\logs", @"NANDFlash\Zenvibex\operations\logs", @"NANDFlash\Zenvibex\Landis\logs" };
            }

            return logFileDirs;
        }

        /// <summary>
        /// Kills every process whose name matches; a single failure sets the result to false, but
        /// the remaining processes are still tried. No matching process counts as success, so the
        /// method returns true.
        /// </summary>
        public static bool KillProcess(string executable, ZenvibexLogger log)
        {
            bool ret = true;
            uint[] pIds = GetProcessIds(executable);
            if (pIds.Length == 0)
                log.Info("No process to kill: " + executable);

            for (int i = 0; i < pIds.Length; i++)
            {
                if (!ProcessEnumerator.KillProcess(pIds[i]))
                {
                    log.Error("Could not kill process " + executable);
                    ret = false;
                }
                else
                {
                    Info(log, "Killed process " + executable);
                }
            }
            return ret;
        }

        /// <summary>
        /// Compares only the file name, in lower case: "\Programs\Tool.EXE" becomes "tool.exe",
        /// which matches a running "Tool.exe". If enumeration fails, the result is an empty array,
        /// which callers cannot tell apart from having no matching process.
        /// </summary>
        public static uint[] GetProcessIds(string executable)
        {
            string processName = executable.ToLower();

            int idx = processName.LastIndexOf('\\');

            if (idx > -1)
                processName = processName.Substring(idx + 1);

            idx = processName.LastIndexOf('/');
            if (idx > -1)
                processName = processName.Substring(idx + 1);

            List<uint> pIds = new List<uint>();
            List<ProcEntry> pList = new List<ProcEntry>();
            if (ProcessEnumerator.Enumerate(ref pList))
            {
                foreach (ProcEntry pi in pList)
                {
                    if (pi.ExeName.ToLower() == processName)
                        pIds.Add(pi.ID);
                }
            }

            return pIds.ToArray();
        }

        /// <summary>
        /// Divides the energy in watt-hours by the phase count and then by the voltage. For
        /// example, 11 kWh at 230 V with three phases gives 11000 / 3 / 230 ≈ 15.94, and one phase
        /// gives ≈ 47.83. Zero or negative energy or voltage returns 0, which also avoids dividing
        /// by zero.
        /// </summary>
        public static float KWhToAmpers(float kWh, float volts, bool hasThreePhases)
        {
            if (volts <= 0 || kWh <= 0)
                return 0;

            int numPhases = hasThreePhases ? 3 : 1;
 
            float amperes = (kWh * 1000.0f)/numPhases/volts;
            return amperes;
        }

        /// <summary>
        /// Deletes files first, clearing each read-only flag and ignoring any file that still
        /// fails. It then clears the read-only flag on each subdirectory and recurses into it, and
        /// finally removes the directory itself. Directory.Delete without the recursive flag fails
        /// on a non-empty directory; that failure is ignored too, so a leftover file leaves the
        /// directory in place without an error. A path that does not exist returns at once.
        /// </summary>
        public static void DeleteRecursively(string path)
        {
            if (!Directory.Exists(path))
                return;

            string[] files = Directory.GetFiles(path);
            foreach (string file in files)
            {
                FileInfo fi = new FileInfo(file);
                // clear readonly flag
                try
                {
                    fi.Attributes &= ~FileAttributes.ReadOnly;
                    fi.Delete();
                }
                catch
                {}
            }

            String[] dirs = Directory.GetDirectories(path);
            foreach (string dir in dirs)
            {
                var di = new DirectoryInfo(dir);

                // clear readonly flag
                 di.Attributes &= ~FileAttributes.ReadOnly;

                DeleteRecursively(dir);
            }

            try
            {
                Directory.Delete(path);
            }
            catch
            {}
        }

        /// <summary>
        /// A null response gives AuthResponseIsNull, and a response without an error code gives
        /// ErrorIsNull, which is logged as an error. Otherwise the numeric code is cast straight to
        /// the enum, so codes map by the enum's numeric values.
        /// </summary>
        public static UserAuthOnResponseErrorEnum GetUserAuthOnResponseErrorEnum(ZenvibexLogger log, UserAuthOnResponse authResponse)
        {
            UserAuthOnResponseErrorEnum error = UserAuthOnResponseErrorEnum.AuthResponseIsNull;

            if (authResponse == null)
                error = UserAuthOnResponseErrorEnum.AuthResponseIsNull;

            else if (!(authResponse.Error.HasValue))
            {
                log.Error("Received null error code in UserAuthOnResponse");
                error = UserAuthOnResponseErrorEnum.ErrorIsNull;
            }
            else
            {
                try
                {
                    error = (UserAuthOnResponseErrorEnum)(authResponse.Error.Value);
                }
                catch (Exception e)
                {
                    log.ErrorException("Received unknown error code in UserAuthOnResponse: " + authResponse.Error, e);
                    error = UserAuthOnResponseErrorEnum.UnknownErrorCode;
                }
            }
            return error;
        }

        /// <summary>
        /// The logger is closed before the shutdown tool is started with the argument "s", so the
        /// log entry is written first. With a null logger nothing is logged, and the process is
        /// started without waiting for it.
        /// </summary>
        public static void SuspendWindows(ZenvibexLogger logger)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = @"NANDFlash\Zenvibex\Shutdown\Shutdown.exe";
            psi.Arguments = "s";
            if (logger != null)
            {
                Utils.Info(logger, "Calling {0} {1}", psi.FileName, psi.Arguments);
                Common.Dal.ZenvibexLogger.CloseLogger("Suspend Windows");
            }
            Process.Start(psi);
        }

        /// <summary>
        /// Always includes the status. An HTTP response adds its status code and description, while
        /// any other response adds its type name, for example "webException.Status=ProtocolError
        /// webResponse.StatusCode=NotFound webResponse.StatusDescription=Not Found".
        /// </summary>
        public static string GetWebExceptionDescription(WebException webException)
        {
            string description = "webException.Status=" + webException.Status;
            if (webException.Response == null)
                description += " webException.Response=null";
            else
            {
                HttpWebResponse webResponse = webException.Response as System.Net.HttpWebResponse;
                if (webResponse == null)
                    description += " webException.Response is " + webException.Response.GetType().Name;
                else
                    description += " webResponse.StatusCode=" + webResponse.StatusCode + " webResponse.StatusDescription=" + webResponse.StatusDescription;

            }
            return description;

        }

        /// <summary>
        /// Unlike the other file readers in this class, exceptions from opening or parsing the file
        /// reach the caller; only the stream is closed.
        /// </summary>
        public static InstFolder GetInstallationFilesData()
        {
            string instfilesPath = System.IO.Path.Combine(@"NANDFlash\Zenvibex\NovaInstalacija\", "InstallationFiles.xml");
            FileStream fs = null;
            InstFolder installationFilesData = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(InstFolder));
                fs = System.IO.File.OpenRead(instfilesPath);
                installationFilesData = serializer.Deserialize(fs) as InstFolder;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
            return installationFilesData;
        }
    }


    /// <summary>
    /// Shares one StopwatchHistory across the process. ResetStopwatch swaps in a new object, so a
    /// reference taken earlier keeps recording into the old one.
    /// </summary>
    public static class StopwatchHistoryProvider
    {
        private static StopwatchHistory _stopwatch;

        static StopwatchHistoryProvider()
        {
            _stopwatch = new StopwatchHistory();
        }

        public static StopwatchHistory GetStopwatch()
        {
            return _stopwatch;
        }

        public static void ResetStopwatch()
        {
            _stopwatch = new StopwatchHistory();
        }
    }

    /// <summary>
    /// Records labelled points as the milliseconds elapsed on an internal stopwatch. The stopwatch
    /// total builds up across Start and Stop pairs until Reset.
    /// </summary>
    public class StopwatchHistory
    {
        private class StopwatchEvent
        {
            public long Milliseconds;
            public string Description;
        }

        private System.Diagnostics.Stopwatch _stopwatch = new System.Diagnostics.Stopwatch();

        private List<StopwatchEvent> _events = new List<StopwatchEvent>();

        /// <summary>
        /// The event is added before the stopwatch runs, so on a fresh instance Start is logged at
        /// 0; after a Stop, it shows the time built up so far.
        /// </summary>
        public void Start()
        {
            AddEvent("Start");
            _stopwatch.Start();
        }

        public void AddEvent(string description)
        {
            StopwatchEvent span = new StopwatchEvent();
            span.Milliseconds = _stopwatch.ElapsedMilliseconds;
            span.Description = description;
            _events.Add(span);
        }

        /// <summary>
        /// Logs the final elapsed time before stopping, so the Stop entry carries the full
        /// duration.
        /// </summary>
        public void Stop()
        {
            AddEvent("Stop");
            _stopwatch.Stop();
        }

        /// <summary>
        /// Clears both the stopwatch and the event list, so the next ToString starts with no lines.
        /// </summary>
        public void Reset()
        {
            _stopwatch.Reset();
            _events.Clear();
        }

        /// <summary>
        /// Prints one line per event: the total milliseconds, the gap since the previous event in
        /// parentheses, then the description. Events at 0, 120 and 450 ms print "0 (0) - Start",
        /// "120 (120) - Load" and "450 (330) - Stop".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            long previousTime = 0;
            foreach (StopwatchEvent e in _events)
            {
                long duration = e.Milliseconds - previousTime;
                sb.AppendFormat("{0} ({1}) - {2}", e.Milliseconds, duration, e.Description);
                sb.AppendLine();

                previousTime = e.Milliseconds;
            }

            return sb.ToString();
        }


        private static Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger _log = Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger.GetLogger();
    }
}
