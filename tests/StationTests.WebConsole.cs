/*
 * Tests the station's web console over HTTP on port 8002. It covers the configuration page's
 * selected options, saving settings and transferring a licence through its form, the report and
 * status pages, and a missing page. Every request goes through WebConsole, which logs in as admin
 * afresh and sends the session cookie, so no session is kept between calls. Tests that post
 * configuration first save the settings file text and the running values; in finally they post the
 * old values back and rewrite the file.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace ChargingStation.Tests
{
    /// <summary>The running station's web console on port 8002, logged in as admin.</summary>
    public partial class StationTests
    {
        /// <summary>The shipped settings' checked boxes: a posted form leaves out a box that is not checked.</summary>
        private const string ShippedCheckBoxes = "&cbPoNo=on&cbDpNo=on&cbPtNo=on";

        [Fact]
        public void Step4_WebConsole_ConfigurationPageSelectsTheSettingsOptions()
        {
            // Each of the seven options must be marked SELECTED, as must the en-GB language.
            string page = WebConsole("GET /conf.htm", "");
            foreach (string option in new[] { "generalCentralSystemProtocol_1' value='1'", "generalPowerManagementType_1' value='1'",
                "generalAuthenticationMethodVersion_2' value='2'", "socket1type_2' value='2'", "socket1commtype_3' value='3'",
                "socket2type_2' value='2'", "socket2commtype_3' value='3'" })
                Assert.Contains("<option id ='" + option + " SELECTED >", page);
            Assert.Contains("value='en-GB' SELECTED>", page);
            // Seven options and one language give 8; any further SELECTED would be an extra
            // selection.
            Assert.Equal(8, Regex.Matches(page, "SELECTED").Count);
        }

        [Fact]
        public void Step4_WebConsole_SavedConfigurationGoesToTheFileAndTheStation()
        {
            string file = Flash.Root + "ChargingStationSettings.xml", shipped = File.ReadAllText(file);
            string warning = ChStatSettings.Current.WarningTimeBeforeReservation.ToString();
            try
            {
                // The posted form carries the shipped check boxes, since a box left out of the
                // form is taken as unchecked.
                string page = WebConsole("POST /conf.htm", "action=CONF&warningTimeBeforeReservation=29" + ShippedCheckBoxes);
                Assert.Contains("<div class='message'>Konfiguracija je bila uspesno shranjena.</div>", page);
                Assert.Contains("<WarningTimeBeforeReservation>29</WarningTimeBeforeReservation>", File.ReadAllText(file));
                // the page shows the settings the station runs with, reloaded from the file
                Assert.Contains("name=\"warningTimeBeforeReservation\" value=\"29\"", WebConsole("GET /conf.htm", ""));
            }
            finally
            {
                // Posting the old value back restores the running station; rewriting the file
                // restores its exact shipped text.
                WebConsole("POST /conf.htm", "action=CONF&warningTimeBeforeReservation=" + warning + ShippedCheckBoxes);
                File.WriteAllText(file, shipped);
            }
        }

        [Fact]
        public void Step4_WebConsole_TransferBringsTheDlmsMetersLicenceFromTheCentralSystem()
        {
            string file = Flash.Root + "ChargingStationSettings.xml", shipped = File.ReadAllText(file);
            // Socket 1's comm type and meter serial as the station started with them, posted back
            // in finally.
            string socket1 = "&socket1commtype=" + _started.ChargingSpots[0].MeterCommunicationType + "&socket1CommSerial=" + _started.ChargingSpots[0].MeterSerial;
            // The comm type is the DLMS value as an integer; each request appends its own serial.
            string dlms = "action=TRANSFER" + ShippedCheckBoxes + "&socket1commtype=" + (int)MeterCommunicationType.DLMS + "&socket1CommSerial=";
            try
            {
                string page = WebConsole("POST /conf.htm", dlms + "12345678");
                Assert.Contains("licenca je bila uspesno prenesena", page);
                Assert.Contains("Licence file OK (transfered: ", page);
                // A transferred licence is stored under Landis, named by the serial followed by
                // .lic.
                Assert.Equal("licence of meter 12345678", File.ReadAllText(Flash.Root + "Landis/12345678.lic"));

                int from = _cs.Count;
                // A serial whose transfer fails must show the alert, not the success message, and
                // must be reported to the central system.
                page = WebConsole("POST /conf.htm", dlms + "87654321");
                Assert.Contains("<div class='alert'>Licence file 87654321.lic could not be transferred. </div>", page);
                Assert.DoesNotContain("licenca je bila", page);
                Assert.True(_cs.WaitFor("LicenceFileWasNotTransferedSuccessfuly", from));
            }
            finally
            {
                // Posting the saved comm type and serial, rewriting the file and deleting the
                // licence undo the transfer's changes.
                WebConsole("POST /conf.htm", "action=CONF" + ShippedCheckBoxes + socket1);
                File.WriteAllText(file, shipped);
                File.Delete(Flash.Root + "Landis/12345678.lic");
            }
        }

        [Fact]
        public void Step4_WebConsole_ReportPageShowsTheStation()
        {
            DeviceLine.Send("car 1");
            try
            {
                Thread.Sleep(1000); // the station's next poll of the socket controller
                // Captures the word after each socket's cable label in page order: socket 1 must
                // read True and socket 2 False.
                MatchCollection plugged = Regex.Matches(WebConsole("GET /report.htm", ""), @"Is cable plugged in\?</td>\s*<td[^>]*>(\w+)<");
                Assert.Equal(new[] { "True", "False" }, plugged.Cast<Match>().Select(m => m.Groups[1].Value));
            }
            finally
            {
                DeviceLine.Send("unplug 1");
            }
        }

        [Fact]
        public void Step4_WebConsole_MissingPageIsNotFound()
        {
            Assert.StartsWith("HTTP/1.1 404 Not Found", WebConsole("GET /missing.htm", ""));
        }

        [Fact]
        public void Step4_WebConsole_PutsTheStationBackInOperationAfterFakeIecCommProblems()
        {
            // Cmd ▸ Fake IEC Comm Problems: the socket controller seems to answer no more, and the station goes out of order
            int from = _cs.Count;
            // The listener made from _modbus fakes IEC problems until the station reports that it
            // is out of operation.
            ModbusListener listener = ModbusListener.Create(_modbus);
            listener.FakeIecProblems = ModbusListener.FakingIecProblemsEnum.Async;
            try
            {
                Assert.True(_cs.WaitFor("StationOutOfOperation (", from));
            }
            finally
            {
                // Faking stops in finally, so the controller answers again before the station is
                // put back in operation.
                listener.FakeIecProblems = ModbusListener.FakingIecProblemsEnum.None;
            }

            from = _cs.Count;
            // Putting the station back in operation must show no alert.
            Assert.DoesNotContain("<div class='alert'>", WebConsole("POST /status.htm", "action=PUTINOPERATION"));
            // the report that follows has the sockets available again
            Assert.True(_cs.WaitFor("socket 1: operation 1 ", from));
        }

        /// <summary>One request to the web console (request line less its version), after logging in.</summary>
        private static string WebConsole(string request, string form)
        {
            // The request line is passed without its version; this header completes it and marks
            // the body as a form.
            const string head = " HTTP/1.1\r\nContent-Type: application/x-www-form-urlencoded\r\n";
            string login = OperationsTests.Send(8002, "POST /login.htm" + head, "action=LOGIN&user=admin&password=admin");
            // The session id runs up to the first semicolon or carriage return in the login
            // answer's cookie.
            string session = Regex.Match(login, "sessionId=([^;\r]+)").Groups[1].Value;
            return OperationsTests.Send(8002, request + head + "Cookie: sessionId=" + session + "\r\n", form);
        }
    }
}
