using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.MonitoringWS;
using Zenvibex.ObraNia.ChargingStation.Ocpp.CentralSystemService1_6Client;

namespace ChargingStation.Tests
{
    /// <summary>Runs the central-system stand-in (stubs/CentralSystem) on a free loopback port, with its own files.</summary>
    public class CentralSystemFixture : IDisposable
    {
        public const int ClockOffsetSeconds = 120;
        public const string Package = "Zenvibex-2.3.5.0.zip";
        public readonly string Folder = Path.GetFullPath("centralsystem");
        public readonly int Port;
        private Process _process;

        public CentralSystemFixture()
        {
            // Starting from an empty folder keeps received.log lines from an earlier run from
            // matching the "from" counts.
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            Directory.CreateDirectory(Path.Combine(Folder, "Licence"));
            // The blocked card feeds the refusal tests. Ids 101/1101 and 102/1102 are what the
            // tests expect back for the first two cards.
            File.WriteAllLines(Path.Combine(Folder, "cards.txt"), new[]
            {
                "# card; state; user id; user identification id; culture; name",
                "04-A1-B2-C3; known; 101; 1101; en-GB; Ana",
                "04-D4-E5-F6; known; 102; 1102; sl-SI; Bor",
                "04-DE-AD-00; blocked; 103; 1103; en-GB; Cene",
                "00-00-00-00; known; 100; 1100; en-GB; Free charging",
            });
            string format = "yyyy-MM-dd HH:mm";
            // Reservation 7 has not started yet and 6 ended two hours ago. The status test expects
            // only 7 back.
            File.WriteAllLines(Path.Combine(Folder, "reservations.txt"), new[]
            {
                "7; 1; 101; " + DateTime.Now.AddHours(1).ToString(format) + "; " + DateTime.Now.AddHours(2).ToString(format),
                "6; 2; 102; " + DateTime.Now.AddHours(-3).ToString(format) + "; " + DateTime.Now.AddHours(-2).ToString(format),
            });
            // The licence test compares this exact text.
            File.WriteAllText(Path.Combine(Folder, "Licence", "12345678.lic"), "licence of meter 12345678");
            Directory.CreateDirectory(Path.Combine(Folder, "ZIP"));
            // The path is relative to the test's working directory, four levels below the folder
            // that holds stubs.
            File.Copy("../../../../stubs/CentralSystem/ZIP/" + Package, Path.Combine(Folder, "ZIP", Package));
            Port = OperationsTests.FreePort();
            Start();
        }

        public string Url
        {
            get { return "http://127.0.0.1:" + Port + "/Monitoring.asmx"; }
        }

        public bool IsRunning
        {
            get { return _process != null && !_process.HasExited; }
        }

        public void Start()
        {
            string exe = typeof(Zenvibex.CentralSystem.Program).Assembly.Location;
            // The OCPP boot test expects "--heartbeat 30" back as the heartbeat interval.
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" --heartbeat 30 --clock-offset {3}", exe, Port, Folder, ClockOffsetSeconds))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // Start runs again after Stop on the same log, so only a "listening" line written
            // after this point counts.
            int before = Count;
            _process = Process.Start(info);
            _process.OutputDataReceived += (sender, e) => { };
            _process.BeginOutputReadLine();
            Assert.True(WaitFor("listening", before), "the central-system stand-in did not start");
        }

        public void Stop()
        {
            _process.Kill();
            _process.WaitForExit();
        }

        public int Count
        {
            get { return Lines().Length; }
        }

        /// <summary>Lines the stand-in printed from line number 'from' on that hold all the given texts.</summary>
        public string[] Received(int from, params string[] texts)
        {
            // "from" is a line index, normally a Count taken before the action under test.
            return Lines().Skip(from).Where(line => texts.All(line.Contains)).ToArray();
        }

        /// <summary>What the stand-in printed, from its log, which it writes before it answers.</summary>
        private string[] Lines()
        {
            string path = Path.Combine(Folder, "received.log");
            if (!File.Exists(path))
                return new string[0];
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// This polls every 100 ms and gives false after the timeout instead of throwing, so
        /// callers assert on the result.
        /// </summary>
        public bool WaitFor(string text, int from, int timeoutMs = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (Received(from, text).Length == 0)
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            if (IsRunning)
                Stop();
        }
    }

    public class CentralSystemTests : IClassFixture<CentralSystemFixture>, IDisposable
    {
        /// <summary>
        /// This is a private static field of MonitoringHelper. If it is renamed, GetField gives
        /// null and every test fails at construction.
        /// </summary>
        private static readonly FieldInfo _commProtocol = typeof(MonitoringHelper).GetField("_commProtocol", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly CentralSystemFixture _cs;
        private readonly object _protocolBefore;

        public CentralSystemTests(CentralSystemFixture centralSystem)
        {
            _cs = centralSystem;
            Flash.Prepare();
            // The value is saved so Dispose can restore it for whatever runs after this class.
            _protocolBefore = _commProtocol.GetValue(null);
            Directory.CreateDirectory(Flash.Root + "Milevex");
            ChStatSettings.Current.StationCode = "TEST1";
            ChStatSettings.Current.MonitoringWSAddress = _cs.Url;
            ChStatSettings.Current.MonitoringCommunicationTimeoutSeconds = 5;
            ChStatSettings.Current.AuthenticationCommTimeoutSeconds = 5;
            ChStatSettings.Current.AuthenticationCountLimit = 1000;
            // A short bundling interval is set so bundled events reach the log within WaitFor's 20
            // s default.
            ChStatSettings.Current.EventBundlingInterval = 1;
            // A test that failed between Stop and Start can leave the shared fixture stopped.
            if (!_cs.IsRunning)
                _cs.Start();
            // Every test starts on Zenvibex1_0. The OCPP tests switch to OCPP1_6 themselves.
            UseProtocol(CentralSystemCommProtocolEnum.Zenvibex1_0);
        }

        /// <summary>The station reads MonitoringCommunicationProtocol once, when it starts; the tests switch it in between.</summary>
        internal static void UseProtocol(CentralSystemCommProtocolEnum protocol)
        {
            ChStatSettings.Current.MonitoringCommunicationProtocol = protocol;
            // The setting alone would not reach MonitoringHelper, which keeps its own copy in this
            // field.
            _commProtocol.SetValue(null, protocol);
        }

        public void Dispose()
        {
            _commProtocol.SetValue(null, _protocolBefore);
        }

        /// <summary>Fires the station's resend timer (every 5 minutes) until no unsent call is left.</summary>
        private static void ResendUnsentCalls()
        {
            MethodInfo tick = typeof(MonitoringHelper).GetMethod("ResendTimer_Tick", BindingFlags.NonPublic | BindingFlags.Static);
            Stopwatch watch = Stopwatch.StartNew();
            while (UnsentWebServiceParameters.Current.List.Count > 0 && watch.ElapsedMilliseconds < 60000)
            {
                // The timer handler is called directly with a null sender. The loop gives up after
                // 60 s and then fails on the non-empty list.
                tick.Invoke(null, new object[] { null });
                Thread.Sleep(200);
            }
            Assert.Empty(UnsentWebServiceParameters.Current.List);
        }

        private static string EventFile()
        {
            string path = Flash.Root + "EventList.xml";
            // A missing event file counts as empty, so the Contains and DoesNotContain checks
            // still work.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        [Fact]
        public void UrgentEventIsSentAtOnceOthersAreBundled()
        {
            string tag = Guid.NewGuid().ToString("N");
            int from = _cs.Count;
            MonitoringHelper.SendEvent(EventType.ErrorWhileStartingStation, "1", "urgent " + tag);
            Assert.Single(_cs.Received(from, "ErrorWhileStartingStation (202) 'urgent " + tag));

            MonitoringHelper.SendEvent(EventType.CablePluggedIn, "1", "bundled " + tag);
            // Straight after SendEvent the bundled event must not be in the log yet.
            Assert.Empty(_cs.Received(from, "bundled " + tag));
            Assert.True(_cs.WaitFor("CablePluggedIn (20) 'bundled " + tag, from));
        }

        [Fact]
        public void FlushEventsSendsQueuedEventsNow()
        {
            string tag = Guid.NewGuid().ToString("N");
            int from = _cs.Count;
            MonitoringHelper.QueueEventWithoutSending(EventType.CablePluggedOut, "2", "queued " + tag);
            MonitoringHelper.FlushEvents();
            Assert.Single(_cs.Received(from, "socket '2' CablePluggedOut", "queued " + tag));
        }

        [Fact]
        public void KnownCardIsAcceptedByEachAuthenticationMethodVersion()
        {
            foreach (string version in new[] { "1", "2", "3" })
            {
                ChStatSettings.Current.AuthenticationMethodVersion = version;
                int from = _cs.Count;
                UserAuthOnResponse answer = MonitoringHelper.AuthenticateUser("04-A1-B2-C3", "1", "RFID");
                Assert.Equal((int)UserAuthOnResponseErrorEnum.OK_0, answer.Error);
                Assert.Equal(101, answer.UserId);
                Assert.Equal(1101, answer.UserIdentificationId);
                Assert.Equal("en-GB", answer.UICulture);
                // Version 1 has no suffix. The trailing space keeps "GetRfidAuthentication " from
                // matching the V2 and V3 names.
                string method = version == "1" ? "GetRfidAuthentication " : "GetRfidAuthenticationV" + version + " ";
                Assert.Single(_cs.Received(from, method + "RFID 04-A1-B2-C3"));
            }
        }

        [Fact]
        public void UnknownAndBlockedCardsAreRefusedAndBlockedOneStaysRefusedOffline()
        {
            Assert.Equal((int)UserAuthOnResponseErrorEnum.LoginFailedUnknownUser_1, MonitoringHelper.AuthenticateUser("04-99-99-99", "1", "RFID").Error);
            Assert.Equal((int)UserAuthOnResponseErrorEnum.LoginFailedDisabledId_5, MonitoringHelper.AuthenticateUser("04-DE-AD-00", "1", "RFID").Error);
            // The online refusal put the card on the blacklist. That entry is what refuses it
            // below while the central system is stopped.
            Assert.True(UserBlackList.Current.IsBlacklisted(IdentificationType.RFID, "04-DE-AD-00"));

            _cs.Stop();
            try
            {
                Assert.Equal((int)UserAuthOnResponseErrorEnum.LoginFailedDisabledId_5, MonitoringHelper.AuthenticateUser("04-DE-AD-00", "1", "RFID").Error);
            }
            finally
            {
                _cs.Start();
            }
        }

        [Fact]
        public void ChargingStartAndEndAreReportedWithTheirEnergy()
        {
            bool isTemporary;
            UserChargStartResponse start = MonitoringHelper.GetStartChargingData("1", 1101, 101, false, 20.25f, DateTime.Now, null, out isTemporary);
            Assert.False(isTemporary);
            Assert.True(start.ChargId > 0);

            int from = _cs.Count;
            UserChargEndResponse end = MonitoringHelper.SendAfterFinishedCharging("1", start.ChargId, false, 27.5f, DateTime.Now, null);
            Assert.Equal(0, end.Error);
            // The energy is 27.5 − 20.25 = 7.25 kWh. The space after the id keeps, say, id 12 from
            // matching 123.
            Assert.Single(_cs.Received(from, "AfterFinishedCharging station TEST1 socket 1 charging id " + start.ChargId + " ", "charged 7.25 kWh"));
        }

        [Fact]
        public void StatusReportReturnsReservationsAndTimeThatIsSynchronizedThroughCoredll()
        {
            ChStatStatus status = new ChStatStatus
            {
                Code = ChStatSettings.Current.StationCode,
                Tstamp = DateTime.Now,
                Temp = 21.5f,
                Sockets = new[] { new Zenvibex.ObraNia.ChargingStation.Common.MonitoringWS.Socket { Number = "1", CurUserEnergy = 0f, LoadProfileVal = new LoadProfile { EnergyActive = 1234.5f, Tstamp = DateTime.Now } } }
            };
            ChStatStatusResponse response = MonitoringHelper.SendStationStatus(status);

            Reservation reservation = Assert.Single(response.Reserv);
            Assert.Equal(7, reservation.ReservId);
            Assert.Equal("1", reservation.SocketCode);
            Assert.InRange((response.TstampSynch - DateTime.Now).TotalSeconds, CentralSystemFixture.ClockOffsetSeconds - 10, CentralSystemFixture.ClockOffsetSeconds + 1);

            // Only coredll.log lines written by this call are searched, since the log keeps lines
            // from earlier tests.
            int recorded = File.Exists("coredll.log") ? File.ReadAllLines("coredll.log").Length : 0;
            DateTime before = DateTime.Now;
            Utils.SynchronizeTime(ZenvibexLogger.GetLogger(), response.TstampSynch);
            // SetSystemTime is asked for UTC, so the expected text is the UTC form of the
            // synchronized time.
            string asked = "SetSystemTime " + response.TstampSynch.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
            Assert.Contains(File.ReadAllLines("coredll.log").Skip(recorded), line => line.Contains(asked));
            // The call must return within 10 s, and the local clock must not jump by the 120 s
            // offset.
            Assert.InRange((DateTime.Now - before).TotalSeconds, 0, 10);
        }

        [Fact]
        public void EventsAndCallsAreKeptWhileCentralSystemIsDownAndSentWhenItIsBack()
        {
            string tag = Guid.NewGuid().ToString("N");
            int temporaryUser = 0, realUser = 0, realIdentification = 0, temporaryCharging = 0, realCharging = 0;
            // These callbacks record how the station swaps temporary ids for real ones once the
            // calls are resent.
            MonitoringHelper.SetMethodsToUpdateTemporaryIds((t, u, i) => { temporaryUser = t; realUser = u; realIdentification = i; }, (t, c) => { temporaryCharging = t; realCharging = c; });

            _cs.Stop();
            UserAuthOnResponse answer;
            UserChargStartResponse start;
            bool isTemporary;
            try
            {
                answer = MonitoringHelper.AuthenticateUser("04-D4-E5-F6", "1", "RFID");
                Assert.Equal((int)UserAuthOnResponseErrorEnum.OK_StationIsOffline, answer.Error);
                // An offline authentication gives a negative, temporary user id.
                Assert.True(answer.UserId < 0);
                start = MonitoringHelper.GetStartChargingData("1", answer.UserIdentificationId, answer.UserId.Value, true, 10.5f, DateTime.Now, null, out isTemporary);
                Assert.True(isTemporary);
                MonitoringHelper.SendAfterFinishedCharging("1", start.ChargId, true, 12f, DateTime.Now, null);
                MonitoringHelper.SendEvent(EventType.ErrorWhileStartingStation, "1", "offline " + tag);
                Assert.Contains("04-D4-E5-F6", File.ReadAllText(Flash.Root + "UnsentWebServiceParameters.xml"));
                // This gives the station time to write the event to EventList.xml before the file
                // is read.
                Thread.Sleep(500);
                Assert.Contains("offline " + tag, EventFile());
            }
            finally
            {
                _cs.Start();
            }

            int from = _cs.Count;
            ResendUnsentCalls();
            // The temporary ids handed out offline must be the ones replaced. The real user ids
            // come from cards.txt.
            Assert.Equal(answer.UserId, temporaryUser);
            Assert.Equal(102, realUser);
            Assert.Equal(1102, realIdentification);
            Assert.Equal(start.ChargId, temporaryCharging);
            Assert.True(realCharging > 0);
            Assert.Single(_cs.Received(from, "GetRfidAuthenticationV", "04-D4-E5-F6"));
            Assert.Single(_cs.Received(from, "BeforeStartedCharging", "user identification 1102 meter 10.5 kWh", "-> charging id " + realCharging));
            // The energy is 12 − 10.5 = 1.5 kWh, reported under the real charging id, not the
            // temporary one.
            Assert.Single(_cs.Received(from, "AfterFinishedCharging", "charging id " + realCharging + " ", "charged 1.5 kWh"));
            Assert.True(_cs.WaitFor("'offline " + tag, from));
            // Once the event has been sent it is removed from the event file.
            Assert.DoesNotContain("offline " + tag, EventFile());
        }

        [Fact]
        public void LicenceFileIsDownloadedFromTheCentralSystem()
        {
            // The address OperationsManager.DownloadLicenceFile builds for a meter with serial 12345678.
            string address = ChStatSettings.Current.MonitoringWSAddress;
            string url = address.Substring(0, address.LastIndexOf('/')) + "/Licence/12345678.lic";
            string path = new Downloader(url, @"NANDFlash\Zenvibex\Milevex\").DownloadFile();
            Assert.Equal("licence of meter 12345678", File.ReadAllText(path));
            Assert.Equal("", new Downloader(url.Replace("12345678", "87654321"), @"NANDFlash\Zenvibex\Milevex\").DownloadFile());
        }

        [Fact]
        public void OcppBootNotificationSetsHeartbeatAndTime()
        {
            UseProtocol(CentralSystemCommProtocolEnum.OCPP1_6);
            int from = _cs.Count;
            Assert.True(MonitoringHelper.OCPP1_6_SendBootNotification());
            Assert.Single(_cs.Received(from, "BootNotification TEST1", "Accepted, heartbeat every 30 s"));
            Assert.Equal(30, StationState.Current.Ocpp16Settings.HeartBeatInterval);
            // The wait is 5 s, well short of the 30 s interval, so the first heartbeat must go out
            // right after boot.
            Assert.True(_cs.WaitFor("Heartbeat TEST1", from, 5000));
            DateTime? centralTime = MonitoringHelper.OCPP1_6_GetCentralSystemTime();
            Assert.InRange((centralTime.Value - DateTime.Now).TotalSeconds, CentralSystemFixture.ClockOffsetSeconds - 10, CentralSystemFixture.ClockOffsetSeconds + 1);
        }

        [Fact]
        public void OcppAuthorizeAcceptsKnownAndRefusesBlockedAndUnknownTags()
        {
            UseProtocol(CentralSystemCommProtocolEnum.OCPP1_6);
            int from = _cs.Count;
            UserAuthOnResponse known = MonitoringHelper.OCPP1_6_Authorize("04-A1-B2-C3");
            Assert.Equal((int)UserAuthOnResponseErrorEnum.OK_0, known.Error);
            Assert.True(known.UserId >= 0);
            Assert.Single(_cs.Received(from, "Authorize TEST1: idTag 04A1B2C3 -> Accepted"));
            Assert.Equal((int)UserAuthOnResponseErrorEnum.LoginFailedDisabledId_5, MonitoringHelper.OCPP1_6_Authorize("04-DE-AD-00").Error);
            Assert.Equal((int)UserAuthOnResponseErrorEnum.LoginFailedUnknownUser_1, MonitoringHelper.OCPP1_6_Authorize("04-99-99-98").Error);
        }

        [Fact]
        public void OcppTransactionWithMeterValuesAndStatusNotifications()
        {
            UseProtocol(CentralSystemCommProtocolEnum.OCPP1_6);
            string tag = Guid.NewGuid().ToString("N").Substring(0, 12);
            int from = _cs.Count;
            bool isTemporary;
            int transaction = MonitoringHelper.OCPP1_6_StartTransaction("1", "04-A1-B2-C3", 10f, 0, DateTime.Now, false, out isTemporary).ChargId;
            Assert.False(isTemporary);
            Assert.True(transaction > 0);
            // The kWh value is sent in Wh: 10 kWh gives meterStart 10000.
            Assert.Single(_cs.Received(from, "StartTransaction TEST1: connector 1 idTag 04A1B2C3 meterStart 10000 Wh", "-> transaction " + transaction + ", Accepted"));

            MonitoringHelper.OCPP1_6_MeterValues("1", transaction, 12.5f, 7200f, 25f, DateTime.Now);
            Assert.Single(_cs.Received(from, "MeterValues TEST1: connector 1 transaction " + transaction + " Energy_Active_Import_Register=12.5 kWh Power_Active_Import=7200 W Temperature=25 Celsius"));

            MonitoringHelper.SendEvent(EventType.ErrorWhileStartingStation, "1", tag, ChargingStatusEnum.Charging);
            Assert.Single(_cs.Received(from, "StatusNotification TEST1: connector 1 Charging error OtherError info '" + tag + "'"));
            MonitoringHelper.QueueEventWithoutSending(EventType.DiagnosticsStatusUploaded);
            MonitoringHelper.FlushEvents();
            Assert.NotEmpty(_cs.Received(from, "DiagnosticsStatusNotification TEST1: Uploaded"));
            MonitoringHelper.OCPP1_6_FirmwareStatusNotification((int)FirmwareStatus.Installed);
            Assert.Single(_cs.Received(from, "FirmwareStatusNotification TEST1: Installed"));

            MonitoringHelper.OCPP1_6_StopTransaction(transaction, false, "04-A1-B2-C3", DateTime.Now, 15.5f);
            // 15.5 kWh gives meterStop 15500 Wh, and 15.5 − 10 = 5.5 kWh charged.
            Assert.Single(_cs.Received(from, "StopTransaction TEST1: transaction " + transaction + " idTag 04A1B2C3 meterStop 15500 Wh", "charged 5.5 kWh"));
        }

        [Fact]
        public void OcppTransactionOfflineIsSentWithItsRealIdWhenCentralSystemIsBack()
        {
            UseProtocol(CentralSystemCommProtocolEnum.OCPP1_6);
            int temporaryCharging = 0, realCharging = 0;
            MonitoringHelper.SetMethodsToUpdateTemporaryIds((t, u, i) => { }, (t, c) => { temporaryCharging = t; realCharging = c; });

            _cs.Stop();
            int temporaryTransaction;
            try
            {
                Assert.Equal((int)UserAuthOnResponseErrorEnum.OK_StationIsOffline, MonitoringHelper.OCPP1_6_Authorize("04-D4-E5-F6").Error);
                bool isTemporary;
                temporaryTransaction = MonitoringHelper.OCPP1_6_StartTransaction("2", "04-D4-E5-F6", 3f, 0, DateTime.Now, true, out isTemporary).ChargId;
                Assert.True(isTemporary);
                MonitoringHelper.OCPP1_6_StopTransaction(temporaryTransaction, true, "04-D4-E5-F6", DateTime.Now, 4.25f);
            }
            finally
            {
                _cs.Start();
            }

            int from = _cs.Count;
            ResendUnsentCalls();
            Assert.Equal(temporaryTransaction, temporaryCharging);
            Assert.Single(_cs.Received(from, "Authorize TEST1: idTag 04D4E5F6 -> Accepted"));
            Assert.Single(_cs.Received(from, "StartTransaction TEST1: connector 2 idTag 04D4E5F6 meterStart 3000 Wh", "-> transaction " + realCharging + ", Accepted"));
            // The stop is resent under the real transaction id. The energy is 4.25 − 3 = 1.25 kWh.
            Assert.Single(_cs.Received(from, "StopTransaction TEST1: transaction " + realCharging + " ", "charged 1.25 kWh"));
        }
    }
}
