/*
 * Keeps an optional second log through a lazily created singleton. The first Instance access runs
 * the constructor, which reads the double-logging setting and, when it is on, opens a timestamped
 * text file. Write appends timestamped lines under a lock. After Close the writer is null, so
 * later writes are dropped.
 */
using System;
using System.IO;
using Zenvibex.ObraNia.ChargingStation.Common.BE;

namespace Zenvibex.ObraNia.ChargingStation.Common.Dal
{
    public class ExtraLoggingUtility
    {
        private ExtraLoggingUtility()
        {
            // The static flag starts as true, but this line overwrites it on first Instance
            // access. Before that access, its value does not reflect the setting.
            UseExtraLogging = ChStatSettings.Current.UseDoubleLogging;
            if (UseExtraLogging)
            {
                string fileName = @"NANDFlash\Zenvibex\operations\logs\ExtraLog" + DateTime.Now.ToString("dd-MM-yyyy-HH-mm-ss") + ".txt";
                _tw = new StreamWriter(fileName);
            }
        }

        public static ExtraLoggingUtility Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockInstance)
                    {
                        if (_instance == null)
                            _instance = new ExtraLoggingUtility();
                    }
                }

                return _instance;
            }
        }

        public void Write(string text)
        {
            if (UseExtraLogging == false)
                return;

            lock (_lockTextWriter)
            {
                if (_tw == null)
                    return;
                _tw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text);
                // Each line is flushed at once, so every entry reaches disk even if Close never
                // runs.
                _tw.Flush();
            }
        }

        public void Close()
        {
            lock (_lockTextWriter)
            {
                if (_tw != null)
                {
                    _tw.Close();
                    _tw = null;
                }
            }
        }

        public static bool UseExtraLogging = true;
        private static object _lockInstance = new object();
        private static ExtraLoggingUtility _instance = null;
        private TextWriter _tw;
        private object _lockTextWriter = new object();
    }
}
