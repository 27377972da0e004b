/*
 * Runs the station as a separate program and drives it through the SOAP services, the device line
 * and the GPIO files. It checks what happens when the station restarts or shuts down: a replaced
 * VNC server, a failed and a finished software installation, a charge resumed after power loss,
 * and restarts on a socket error or on failed pings. Tests that start a program first save
 * CurrentState.xml, write settings that point at the fixture's central system, and take the
 * message and shutdown record counts. They then wait for the program to exit and for a new
 * shutdown record, and each finally puts the state file back and calls Flash.Prepare.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Operations;

namespace ChargingStation.Tests
{
    /// <summary>Restarting and shutting down: the device's VNC server, software installation, power loss.</summary>
    public partial class StationTests
    {
        private const string Settings = Flash.Root + "ChargingStationSettings.xml", State = Flash.Root + "CurrentState.xml";

        [Fact]
        public void Step5_WebService_RestartVncReplacesTheRunningVncServer()
        {
            Assert.Contains("<RestartVncResult>0<", Soap.Zenvibex("RestartVnc", ""));
            uint[] first = VncServers();
            Assert.Contains("<RestartVncResult>0<", Soap.Zenvibex("RestartVnc", ""));
            uint[] second = VncServers();

            // Each restart must leave exactly one winvnc.exe process, and the second one's id must
            // differ from the first, so the old server is replaced rather than kept.
            Assert.Single(first);
            Assert.Single(second);
            Assert.NotEqual(first[0], second[0]);
            // Ends the last server so no winvnc.exe is left running after the test.
            Utils.KillProcess("winvnc.exe", ZenvibexLogger.GetLogger());
        }

        [Fact]
        public void Step5_WebService_QueueSwInstallOfAMissingPackageIsReportedAndTheStationGoesOn()
        {
            int from = _cs.Count;
            Assert.Contains("<QueueSwInstallResult>0<", Soap.Zenvibex("QueueSwInstall", "<url>missing.zip</url>"));

            // The package download must fail with a 404 and be reported. The status must then be
            // DownloadError, with no installation left underway.
            Assert.True(_cs.WaitFor("GET /ZIP/missing.zip -> 404", from));
            Assert.True(_cs.WaitFor("ApplicationUpdateCouldNotBeDownloaded", from));
            Assert.Equal(SwInstallationStatusEnum.DownloadError, StationState.Current.SwInstallation.Status);
            Assert.False(Station.Instance.IsNewSoftwareInstallUnderway());
        }

        [Fact]
        public void Step9_ASoftwareInstallationEndsInTheRestart()
        {
            string state = File.ReadAllText(State);
            // Null changes only the central system address and keeps the shipped socket types.
            WriteSettings(null);
            int from = _cs.Count, records = ShutdownRecords.Count;
            try
            {
                using (ProgramRun program = new ProgramRun())
                {
                    // no answer to wait for: under Mono the download may finish, and the program restart, before it is written
                    try
                    {
                        // The connection can drop when the program restarts mid-request, so an
                        // IOException is expected and ignored.
                        Soap.Zenvibex("QueueSwInstall", "<url>" + CentralSystemFixture.Package + "</url>");
                    }
                    catch (IOException)
                    {
                    }
                    Assert.True(program.WaitForExit());
                }
                Assert.True(_cs.WaitFor("ApplicationUpdateDowloaded", from));
                Assert.True(_cs.WaitFor("NotifyingReadyForNewSoftwareInstallation", from));
                // The downloaded package is unpacked into NovaInstalacija, and the first line of
                // its version.txt must be the new version. The state file must record preparation
                // as complete for that version.
                Assert.Equal("2.3.5.0", File.ReadAllLines(Flash.Root + "NovaInstalacija/version.txt")[0]);
                Assert.Contains("<Status>PreparationComplete</Status>", File.ReadAllText(State));
                Assert.Contains("<NewVersion>2.3.5.0</NewVersion>", File.ReadAllText(State));
                Assert.True(ShutdownRecords.WaitFor(records));
            }
            finally
            {
                // The program rewrote CurrentState.xml during the installation, so the saved text
                // goes back before Flash.Prepare.
                File.WriteAllText(State, state);
                Flash.Prepare();
            }
        }

        [Fact]
        public void Step9_APowerLossDuringAChargeOnASchukoSocketIsResumedAtTheNextStart()
        {
            string state = File.ReadAllText(State);
            WriteSettings("<SocketType>1</SocketType>");
            int from = _cs.Count, records = ShutdownRecords.Count;
            try
            {
                using (ProgramRun program = new ProgramRun())
                {
                    // the card reader's line is still held by the stopped in-process station, so the charge starts remotely; the
                    // cable goes in once the station has read the socket controller (a cable in at the start is no plug-in)
                    Soap.Zenvibex("StartCharging", "<request><ChStatCode>ZV0001</ChStatCode><ChSocCode>2</ChSocCode><UserId>102</UserId>"
                        + "<UserIdentificationId>1102</UserIdentificationId><Name>Bor</Name><UiCulture>sl-SI</UiCulture></request>");
                    // Gives the program time to read the socket controller before the car is
                    // reported, so the cable is not already in at the start.
                    Thread.Sleep(2000);
                    DeviceLine.Send("car 2");
                    DeviceLine.Send("ready 2");
                    Assert.True(_cs.WaitFor("BeforeStartedCharging station ZV0001 socket 2", from));
                    // Setting GPIO/G10 to 1 is what ends this run; the program must exit while the
                    // charge is under way.
                    File.WriteAllText("GPIO/G10", "1");
                    Assert.True(program.WaitForExit());
                }
                Assert.True(ShutdownRecords.WaitFor(records));
                File.WriteAllText("GPIO/G10", "0");
                // Baseline count of contactor-on lines for socket 2; a new one after the restart
                // shows the charge resumed.
                int closed = DeviceLine.Count("socket 2: contactor ON");
                using (ProgramRun program = new ProgramRun())
                {
                    // Polls once a second, at most 20 times, until the count grows, which gives
                    // the resumed charge about 20 seconds to close the contactor.
                    for (int i = 0; i < 20 && DeviceLine.Count("socket 2: contactor ON") == closed; i++)
                        Thread.Sleep(1000);
                    Assert.True(DeviceLine.Count("socket 2: contactor ON") > closed);
                    File.WriteAllText("GPIO/G10", "1");
                    Assert.True(program.WaitForExit());
                }
            }
            finally
            {
                // Clears the GPIO line and socket 2's car state even when an assertion fails, so
                // later tests find the socket empty.
                File.WriteAllText("GPIO/G10", "0");
                DeviceLine.Send("notready 2");
                DeviceLine.Send("unplug 2");
                File.WriteAllText(State, state);
                Flash.Prepare();
            }
        }

        /// <summary>The shipped settings with the central system of the fixture and, if given, socket 2's type.</summary>
        private void WriteSettings(string socketType)
        {
            // The fixture's Url replaces the shipped central system address.
            string text = File.ReadAllText(Settings).Replace("http://127.0.0.1:8090/Monitoring.asmx", _cs.Url);
            if (socketType != null)
                text = Regex.Replace(text, @"(<SocketCode>2</SocketCode>\s*)<SocketType>.</SocketType>", "${1}" + socketType);
            File.WriteAllText(Settings, text);
        }

        private static uint[] VncServers()
        {
            // Waits a second for the restarted server to appear before its process ids are listed.
            Thread.Sleep(1000);
            return Utils.GetProcessIds("winvnc.exe");
        }

        [Fact]
        public void Step9_AStationWithOneSocketRestartsOnASocketErrorAndWhenItsPingsFail()
        {
            string state = File.ReadAllText(State), languages = Flash.Root + "LanguageRes/LanguageRes.";
            // the shipped settings without socket 2; a station with one socket reads the single-socket language files
            string settings = Regex.Replace(File.ReadAllText(Settings).Replace("http://127.0.0.1:8090/Monitoring.asmx", _cs.Url),
                @"\s*<ChSpotSettings>\s*<SocketCode>2</SocketCode>.*?</ChSpotSettings>", "", RegexOptions.Singleline);
            foreach (string culture in new[] { "en-GB", "sl-SI" })
                File.Copy(languages + culture + ".xml", languages + culture + ".SS.xml", true);
            int from = _cs.Count, records = ShutdownRecords.Count;
            try
            {
                // the socket's meter does not answer when a charge starts: the socket has errors and the station restarts
                File.WriteAllText(Settings, settings.Replace("<AutoRebootOnSocketError>false<", "<AutoRebootOnSocketError>true<"));
                // Changes meter 1's setting on the device line; finally sends it back with 11.
                DeviceLine.Send("meter 1 drs202m 99");
                using (ProgramRun program = new ProgramRun())
                {
                    Soap.Zenvibex("StartCharging", "<request>" + Socket1 + "<UserId>101</UserId><UserIdentificationId>1101</UserIdentificationId></request>");
                    Thread.Sleep(2000);
                    DeviceLine.Send("car 1");
                    DeviceLine.Send("ready 1");
                    Assert.True(program.WaitForExit());
                }
                Assert.True(_cs.WaitFor("StationInRestartSequence", from));
                Assert.True(ShutdownRecords.WaitFor(records));

                // the communication watchdog's ping gets no answer: the station restarts the device
                DeviceLine.Send("notready 1");
                DeviceLine.Send("unplug 1");
                File.WriteAllText(State, state);
                // Replaces the whole watchdog element with a one-second ping interval and a
                // restart after one failed ping, so the restart comes quickly.
                File.WriteAllText(Settings, Regex.Replace(settings, "<CommunicationWatchdog>.*?</CommunicationWatchdog>", "<CommunicationWatchdog><Enabled>true</Enabled>"
                    + "<PingAddress>203.0.113.5</PingAddress><PingInterval>1</PingInterval><RestartAfterFailedSubsequentPings>1</RestartAfterFailedSubsequentPings></CommunicationWatchdog>", RegexOptions.Singleline));
                // A new baseline, since the first run has already added a shutdown record.
                records = ShutdownRecords.Count;
                using (ProgramRun program = new ProgramRun())
                    Assert.True(program.WaitForExit());
                Assert.True(ShutdownRecords.WaitFor(records));
            }
            finally
            {
                DeviceLine.Send("notready 1");
                DeviceLine.Send("unplug 1");
                DeviceLine.Send("meter 1 drs202m 11");
                foreach (string culture in new[] { "en-GB", "sl-SI" })
                    File.Delete(languages + culture + ".SS.xml");
                File.WriteAllText(State, state);
                Flash.Prepare();
            }
        }
    }
}
