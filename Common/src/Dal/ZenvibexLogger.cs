using System;
using System.IO;
using System.Threading;

namespace Zenvibex.ObraNia.ChargingStation.Common.Dal
{
    /// <summary>
    /// The program's log: one file a day per program in the operations log folder (Const.OperationsLogs), named
    /// yyyy-MM-dd-program.log (Station.GetLogs reads the date from the start of the name), written by every class
    /// through the one shared logger that GetLogger returns. Messages below the level are dropped.
    /// </summary>
    public class ZenvibexLogger
    {
        public enum LevelEnum
        {
            Debug,
            DebugZenvibex,
            Info
        }

        private static readonly ZenvibexLogger _logger = new ZenvibexLogger();
        private static readonly object _fileLock = new object();
        private static string _appName = "Operations";
        private static LevelEnum _level = LevelEnum.DebugZenvibex;
        private static bool _closed;

        public static ZenvibexLogger GetLogger()
        {
            return _logger;
        }

        public static void SetLoggerName(string appName, LevelEnum logLevel)
        {
            lock (_fileLock)
            {
                _appName = appName;
                _level = logLevel;
                _closed = false;
            }
        }

        /// <summary>After this nothing more is written until SetLoggerName opens the log again.</summary>
        public static void CloseLogger(string reason)
        {
            _logger.Write("INFO", "Logger closed: {0}", new object[] { reason });
            lock (_fileLock)
                _closed = true;
        }

        public void SetLogLevel(LevelEnum level)
        {
            _level = level;
        }

        public void Debug(string format, params object[] args)
        {
            if (_level != LevelEnum.Info)
                Write("DEBUG", format, args);
        }

        public void Info(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public void Warn(string format, params object[] args)
        {
            Write("WARN", format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public void ErrorException(string message, Exception exception)
        {
            Write("ERROR", "{0} {1}", new object[] { message, exception });
        }

        public void DebugException(string message, Exception exception)
        {
            Debug("{0} {1}", message, exception);
        }

        private void Write(string level, string format, object[] args)
        {
            string message = format;
            if (args != null && args.Length > 0)
            {
                try
                {
                    message = string.Format(format, args);
                }
                catch (FormatException)
                {
                    message = format + " | " + string.Join(" | ", Array.ConvertAll(args, a => Convert.ToString(a)));
                }
            }
            string folder = Const.OperationsLogs;
            lock (_fileLock)
            {
                if (_closed)
                    return;
                try
                {
                    Directory.CreateDirectory(folder);
                    // every line, also within a message, starts with the time (Station.GetLogs reads it from there)
                    string head = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} [{2}] ", DateTime.Now, level, Thread.CurrentThread.ManagedThreadId);
                    File.AppendAllText(Path.Combine(folder, string.Format("{1:yyyy-MM-dd}-{0}.log", _appName, DateTime.Now)),
                        head + message.Replace("\n", "\n" + head) + Environment.NewLine);
                }
                catch (IOException)
                {
                    // a full or missing flash folder must not stop the program
                }
            }
        }
    }
}
