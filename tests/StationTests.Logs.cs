/*
 * Checks the station's operations logs in two ways. The web console's status page, reached after
 * an admin login, must link today's log with today's date and serve its contents. The OCPP
 * GetDiagnostics request must upload a zip that holds the log of each day the asked range touches;
 * that test plants a log for yesterday and puts back whatever was there in finally. A Reset for a
 * station code other than the running one must be refused.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common.BE;

namespace ChargingStation.Tests
{
    /// <summary>The running station's log files: the web console's status page and the OCPP diagnostics upload over two days; and a refused OCPP reset.</summary>
    public partial class StationTests
    {
        /// <summary>
        /// Today's log name, fixed once when the class loads: today's date as yyyy-MM-dd followed
        /// by -Operations.log.
        /// </summary>
        private static readonly string TodaysLog = DateTime.Now.ToString("yyyy-MM-dd") + "-Operations.log";

        [Fact]
        public void Step4_WebConsole_TheStatusPageLinksTheDaysLogWithItsDateAndTheLinkDownloadsIt()
        {
            string login = OperationsTests.Send(8002, "POST /login.htm HTTP/1.1\r\nContent-Type: application/x-www-form-urlencoded\r\n", "action=LOGIN&user=admin&password=admin");
            // The Cookie header carries the sessionId pair from the login answer, cut at the first
            // semicolon.
            string cookie = "Cookie: " + Regex.Match(login, "sessionId=[^;]*").Value + "\r\n";
            // The link is matched against the lowercase name; escaping keeps the dots and dashes
            // literal in the pattern below.
            string name = Regex.Escape(TodaysLog.ToLower());

            // Group 1 is the link's path, and group 2 is the text of the next table cell, which
            // must parse as a time on today's date.
            Match link = Regex.Match(OperationsTests.Send(8002, "GET /status.htm HTTP/1.1\r\n" + cookie, ""),
                "href=\"(/logs/operations/logs/" + name + ")\">" + name + "</a></td><td[^>]*>([^<]*)<");
            Assert.True(link.Success);
            Assert.Equal(DateTime.Today, DateTime.Parse(link.Groups[2].Value).Date);
            string file = OperationsTests.Send(8002, "GET " + link.Groups[1].Value + " HTTP/1.1\r\n" + cookie, "");
            Assert.StartsWith("HTTP/1.1 200 OK", file);
            // FileShare.ReadWrite lets the test open the log while the station still writes to it;
            // the download must contain the file's first line.
            using (StreamReader log = new StreamReader(new FileStream(Flash.Root + "operations/logs/" + TodaysLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains(log.ReadLine(), file);
        }

        [Fact]
        public void Step5_WebService_GetDiagnosticsUploadsTheLogsOfTheDaysAsked()
        {
            int from = _cs.Count;
            // yesterday's log, from just after midnight until just before the next: from 8:00 on it lies in a range that ends today
            string yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), log = Flash.Root + "operations/logs/" + yesterday + "-Operations.log";
            // Null means there was no such log, so finally deletes the planted file instead of
            // writing old text back.
            string kept = File.Exists(log) ? File.ReadAllText(log) : null;
            File.WriteAllText(log, yesterday + " 00:00:01.000 INFO  [1] first\r\n" + yesterday + " 23:59:59.000 INFO  [1] last\r\n");
            try
            {
                using (FtpServer ftp = new FtpServer())
                {
                    // The range runs from 08:00 yesterday to 23:59:59 today. Yesterday's planted
                    // entries span 00:00:01 to 23:59:59, so its log overlaps the range from 08:00
                    // on, and today's log lies wholly inside it.
                    string answer = Soap.Ocpp("GetDiagnostics", ChStatSettings.Current.StationCode, "<getDiagnosticsRequest xmlns=\"urn://Ocpp/Cp/2015/10/\"><location>" + ftp.Location + "</location>"
                        + "<startTime>" + XmlConvert.ToString(DateTime.Today.AddDays(-1).AddHours(8), XmlDateTimeSerializationMode.Local) + "</startTime>"
                        + "<stopTime>" + XmlConvert.ToString(DateTime.Today.AddDays(1).AddSeconds(-1), XmlDateTimeSerializationMode.Local) + "</stopTime></getDiagnosticsRequest>");
                    Assert.True(_cs.WaitFor("DiagnosticsStatusUploaded", from));
                    // The answer's fileName element names the zip, which the upload places under
                    // the FTP root's diag folder.
                    using (ZipFile zip = new ZipFile(Path.Combine(ftp.Root, "diag", Regex.Match(answer, "<fileName>(.*)</fileName>").Groups[1].Value)))
                    {
                        Assert.NotNull(zip.GetEntry(yesterday + "-Operations.log"));
                        Assert.NotNull(zip.GetEntry(TodaysLog));
                    }
                }
            }
            finally
            {
                if (kept == null)
                    File.Delete(log);
                else
                    File.WriteAllText(log, kept);
            }
        }

        [Fact]
        public void Step5_WebService_OcppResetForAnotherStationIsRejected()
        {
            // ZV9999 is a code other than the running station's, so the reset must come back
            // Rejected.
            Assert.Contains("<status>Rejected</status>", Soap.Ocpp("Reset", "ZV9999", "<resetRequest xmlns=\"urn://Ocpp/Cp/2015/10/\"><type>Hard</type></resetRequest>"));
        }
    }
}
