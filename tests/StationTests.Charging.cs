using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.MonitoringWS;
using Zenvibex.ObraNia.ChargingStation.Operations;

namespace ChargingStation.Tests
{
    /// <summary>Charging jobs of the running station: reservations, the self-check, free charging, refusals, faults, ISO 15118.</summary>
    public partial class StationTests
    {
        [Fact]
        public void Step6_Charging_ACablePulledOutOfAReadyCarEndsTheChargeWithItsReport()
        {
            int from = _cs.Count;
            StartRemotelyOnSocket1();
            DeviceLine.Send("car 1");
            DeviceLine.Send("ready 1");
            Assert.True(_cs.WaitFor("BeforeStartedCharging station ZV0001 socket 1 user identification 1101", from));

            // the car is no longer ready in the same poll as the cable is out: the phase change asks for a new current meanwhile
            DeviceLine.Send("unplug 1");
            Assert.True(_cs.WaitFor("AfterFinishedCharging station ZV0001 socket 1", from));
        }

        [Fact]
        public void Step6_Charging_ACarThatGetsReadyJustAsTheStationBeginsToWaitForItCharges()
        {
            int from = _cs.Count, readied = 0;
            long log = LogLength();
            string waiting = Station.Instance.CurrentLanguage.FullLcd_WaitingForCarReady;
            // the car gets ready after the station found it not ready, before the station waits for it
            LcdHelper.LcdWrittenHandler handler = (s, e) =>
            {
                if (e.FullScreenText == waiting && Interlocked.Exchange(ref readied, 1) == 0)
                {
                    DeviceLine.Send("ready 1");
                    SpinWait.SpinUntil(() => LogFrom(log).Contains("#1 CarReadyFlagChanged(True)"), 5000);
                }
            };
            LcdHelper.LcdWrittenTo += handler;
            try
            {
                StartRemotelyOnSocket1();
                DeviceLine.Send("car 1");
                Assert.True(_cs.WaitFor("BeforeStartedCharging station ZV0001 socket 1 user identification 1101", from));
                Assert.Equal(1, readied);
            }
            finally
            {
                LcdHelper.LcdWrittenTo -= handler;
                DeviceLine.Send("notready 1");
                Thread.Sleep(2000);
                DeviceLine.Send("unplug 1");
            }
            Assert.True(_cs.WaitFor("AfterFinishedCharging station ZV0001 socket 1", from));
        }

        [Fact]
        public void Step6_Charging_ACarReadyBeforeAnyCardIsTakenWithoutAnError()
        {
            ChargingSpot spot = WaitUntilSocket1IsFree();
            long log = LogLength();
            DeviceLine.Send("car 1");
            DeviceLine.Send("ready 1");
            try
            {
                // the car's phases change while the socket holds no session
                Assert.True(SpinWait.SpinUntil(() => LogFrom(log).Contains("#1 CarReadyFlagChanged(True)")
                    && (LogFrom(log).Contains("#1 RecalculateTargetCurrent") || LogFrom(log).Contains("SetSinglePhaseCurrent failed")), 5000));
                Assert.DoesNotContain("SetSinglePhaseCurrent failed", LogFrom(log));
            }
            finally
            {
                DeviceLine.Send("unplug 1");
                Assert.True(SpinWait.SpinUntil(() => !spot.Socket.IsCablePluggedInCar, 5000));
            }
        }

        [Fact]
        public void Step6_Charging_ACarThatNeverGetsReadyLeavesTheSocketFreeOnceUnplugged()
        {
            ChargingSpot spot = Station.Instance.GetChargingSpotBySocketCode("1");
            StartRemotelyOnSocket1();
            DeviceLine.Send("car 1");
            Assert.True(SpinWait.SpinUntil(() => spot.IsWaitingForCarReady && !spot.IsIgnoringSocketEvents, 20000));

            DeviceLine.Send("unplug 1");
            Assert.True(SpinWait.SpinUntil(() => spot.ChargingStatus == ChargingStatusEnum.NotCharging && spot.UserSession == null, 10000));
            Assert.False(spot.IsWaitingForCarReady);
        }

        [Fact]
        public void Step6_Charging_APlainStopOfAFreeSocketLeavesItAvailable()
        {
            ChargingSpot spot = Station.Instance.GetChargingSpotBySocketCode("2");
            // as the contactor-off handler stops a socket outside a charge
            Assert.True(spot.StopCharging(true));
            Assert.Equal(ChargingStatusEnum.NotCharging, spot.ChargingStatus);
        }

        [Fact]
        public void Step6_Charging_AfterAProtectionTripTheChargeRestartsAndEndsWithItsReport()
        {
            string started = "BeforeStartedCharging station ZV0001 socket 1 user identification 1101", ended = "AfterFinishedCharging station ZV0001 socket 1";
            int from = _cs.Count;
            // a protection trip is followed by the automatic restart, after the shipped 0 minutes
            ChStatSettings.Current.DigitalIO.RCDAutoreclosure = true;
            try
            {
                StartRemotelyOnSocket1();
                DeviceLine.Send("car 1");
                DeviceLine.Send("ready 1");
                Assert.True(_cs.WaitFor(started, from));
                DeviceLine.Send("rcd on");
                Assert.True(SpinWait.SpinUntil(() => _cs.Received(from, started).Length == 2 && _cs.Received(from, ended).Length == 1, 30000));
                DeviceLine.Send("rcd off");

                // the restarted charge keeps its session: its end is reported too
                DeviceLine.Send("notready 1");
                Thread.Sleep(2000);
                DeviceLine.Send("unplug 1");
                Assert.True(SpinWait.SpinUntil(() => _cs.Received(from, ended).Length == 2, 20000));
            }
            finally
            {
                ChStatSettings.Current.DigitalIO.RCDAutoreclosure = false;
                DeviceLine.Send("rcd off");
                DeviceLine.Send("unplug 1");
            }
        }

        [Fact]
        public void Step6_Charging_AReservingUserPlugsInFirstThenHoldsTheCard()
        {
            // a reservation without a start, as the central system may send one, leaves the socket's status readable
            ChargingSpot other = Station.Instance.GetChargingSpotBySocketCode("2");
            other.UpdateReservation(new Reservation { ReservId = 500, SocketCode = "2", UserId = 101, To = DateTime.Now.AddHours(1) });
            Assert.Equal(ChSpotAvailabilityEnum.Available, other.GetChSpotStatus().Status);

            string file = Path.Combine(_cs.Folder, "reservations.txt");
            string[] reservations = File.ReadAllLines(file);
            int from = _cs.Count;
            try
            {
                // begun 13 minutes ago: should no charge take it, the station drops it within 2 minutes (15 after its start)
                File.AppendAllText(file, "501; 1; 102; " + DateTime.Now.AddMinutes(-13).ToString("yyyy-MM-dd HH:mm") + "; " + DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm") + "\n");
                // the station reads reservations from the answer to its status report, which Cmd > General Report triggers
                // (again if the trigger fell into a report then being sent, whose end sets the timer anew)
                bool received = false;
                for (int i = 0; i < 3 && !received; i++)
                {
                    Station.Instance.TriggerReportingTimer();
                    received = _cs.WaitFor("[501 socket 1 user 102", from, 8000);
                }
                Assert.True(received);
            }
            finally
            {
                File.WriteAllLines(file, reservations);
            }

            DeviceLine.Send("car 1");
            // the card comes once the station has taken the cable in
            Assert.True(SpinWait.SpinUntil(() => Station.Instance.PrepareForCharging.State == PfcStateEnum.CableFirst, 5000));
            DeviceLine.Send("card 04D4E5F6");
            DeviceLine.Send("ready 1");
            Assert.True(_cs.WaitFor("reservation 501 -> charging id", from));
            DeviceLine.Send("notready 1");
            Thread.Sleep(2000);
            DeviceLine.Send("unplug 1");
            Assert.True(_cs.WaitFor("AfterFinishedCharging station ZV0001 socket 1", from));
        }

        [Fact]
        public void Step6_Charging_TheSelfCheckPassesOnAHealthySinglePhaseSocket()
        {
            ChargingSpot spot = Station.Instance.GetChargingSpotBySocketCode("1");
            ChargingStatusEnum before = spot.ChargingStatus;
            int from = _cs.Count;
            DeviceLine.Send("phases 1 1");
            try
            {
                // as Cmd > SelfCheck(Socket1) calls it: the self-test bit and the one phase the meter measures
                Assert.Equal(0x09, Station.Instance.StartSelfTest("1"));
            }
            finally
            {
                DeviceLine.Send("phases 1 3");
            }
            Assert.True(_cs.WaitFor("SelfTestOK", from));
            Assert.Equal(before, spot.ChargingStatus);
        }

        [Fact]
        public void Step6_Charging_WithoutAuthenticationTheCableStartsACharge()
        {
            int from = _cs.Count;
            RequireAuthentication(false);
            try
            {
                DeviceLine.Send("car 1");
                DeviceLine.Send("ready 1");
                Assert.True(_cs.WaitFor("BeforeStartedCharging station ZV0001 socket 1 user identification 1100", from));
                DeviceLine.Send("notready 1");
                Thread.Sleep(2000);
                DeviceLine.Send("unplug 1");
                Assert.True(_cs.WaitFor("AfterFinishedCharging station ZV0001 socket 1", from));
            }
            finally
            {
                RequireAuthentication(true);
            }
        }

        [Fact]
        public void Step6_Charging_AnUnknownCardIsRefused()
        {
            int from = _cs.Count;
            ConcurrentQueue<string> shown = new ConcurrentQueue<string>();
            LcdHelper.LcdWrittenHandler handler = (s, e) => shown.Enqueue(e.FullScreenText);
            LcdHelper.LcdWrittenTo += handler;
            try
            {
                DeviceLine.Send("card 04998877");
                Assert.True(_cs.WaitFor("04-99-88-77 station ZV0001 socket  -> 1 (LoginFailedUnknownUser_1)", from));
                Assert.True(SpinWait.SpinUntil(() => shown.Contains(Station.Instance.CurrentLanguage.FullLcd_LoginFailedUnknownUser), 5000));
            }
            finally
            {
                LcdHelper.LcdWrittenTo -= handler;
            }
        }

        [Fact]
        public void Step6_Charging_TheIecControllersFaultTakesTheStationOutOfOperation()
        {
            int from = _cs.Count;
            DeviceLine.Send("fault 1 on");
            Assert.True(_cs.WaitFor("StationOutOfOperation", from));
            Assert.True(Station.Instance.IsOutOfOrder);

            DeviceLine.Send("fault 1 off");
            Assert.Equal(0, Station.Instance.PutInOperationFromWebUI());
        }

        [Fact]
        public void Step6_Charging_AVehicleChargesOverIso15118()
        {
            int from = _cs.Count;
            ChargeVehicleOnSocket2(() =>
            {
                Assert.True(_cs.WaitFor("BeforeStartedCharging station ZV0001 socket 2 user identification 1101", from));
                Assert.True(_cs.WaitFor("AfterFinishedCharging station ZV0001 socket 2", from));
            });
        }

        [Fact]
        public void Step6_Charging_AVehicleLoggedInByItsCarIdUnderOcppStartsAndStopsItsTransactionWithThatId()
        {
            WithOcpp(() =>
            {
                int from = _cs.Count;
                ChargeVehicleOnSocket2(() =>
                {
                    Assert.True(_cs.WaitFor("StartTransaction ZV0001: connector 2 idTag 04A1B2C3 ", from));
                    Assert.True(_cs.WaitFor("StopTransaction ZV0001: transaction", from));
                    Assert.Contains(" idTag 04A1B2C3 ", _cs.Received(from, "StopTransaction ZV0001: transaction")[0]);
                });
            });
        }

        /// <summary>
        /// With ISO 15118 enabled, a car on socket 2 plays its session with the car id 04A1B2C3 to the end; the check runs
        /// before the car stops being ready and the cable comes out.
        /// </summary>
        private static void ChargeVehicleOnSocket2(Action check)
        {
            EnableIec15118(true);
            try
            {
                DeviceLine.Send("car 2");
                DeviceLine.Send("ready 2");
                ProcessStartInfo info = new ProcessStartInfo("mono", "../../../../stubs/Vehicle/bin/Debug/net48/Vehicle.exe localhost 8008 04A1B2C3 2")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                using (Process vehicle = Process.Start(info))
                {
                    string dialogue = vehicle.StandardOutput.ReadToEnd();
                    vehicle.WaitForExit();
                    Assert.True(vehicle.ExitCode == 0, dialogue);
                }
                check();
            }
            finally
            {
                DeviceLine.Send("notready 2");
                DeviceLine.Send("unplug 2");
                EnableIec15118(false);
            }
        }

        /// <summary>
        /// As the central system starts a charge for user 101 (card 04A1B2C3) on socket 1, which then waits for the cable: the
        /// station checks no card, so these tests leave the count of authentications the station allows in 30 minutes alone.
        /// </summary>
        private static void StartRemotelyOnSocket1()
        {
            WaitUntilSocket1IsFree();
            Assert.Contains(">1</StartChargingResult>", Soap.Zenvibex("StartCharging", "<request>" + Socket1 + "<UserId>101</UserId><UserIdentificationId>1101</UserIdentificationId></request>"));
        }

        /// <summary>Socket 1 once the station has seen the cable out and ended what the last test left on it.</summary>
        private static ChargingSpot WaitUntilSocket1IsFree()
        {
            ChargingSpot spot = Station.Instance.GetChargingSpotBySocketCode("1");
            Assert.True(SpinWait.SpinUntil(() => spot.ChargingStatus == ChargingStatusEnum.NotCharging && spot.UserSession == null && !spot.Socket.IsCablePluggedInCar, 10000));
            return spot;
        }

        private static string LogFile
        {
            get { return Flash.Root + "operations/logs/" + TodaysLog; }
        }

        private static long LogLength()
        {
            return new FileInfo(LogFile).Length;
        }

        /// <summary>What the station has logged from the given length of its log on.</summary>
        private static string LogFrom(long length)
        {
            using (FileStream stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(length, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>As the web console's save applies a setting: written to the settings file, then reloaded by the running station.</summary>
        private static void RequireAuthentication(bool required)
        {
            ChStatSettings.Current.RequiresAuthentication = required;
            Assert.True(ChStatSettings.Current.WriteToFile(null));
            Station.Instance.HandleConfigUpdate(new ConfigUpdateRequest { WasConfigUpdated = true });
        }

        /// <summary>The station reads EnableIEC15118 when it goes into operation: taken out of order and put back in.</summary>
        private static void EnableIec15118(bool enabled)
        {
            ChStatSettings.Current.EnableIEC15118 = enabled;
            Station.Instance.TakeOutOfOrder("test: EnableIEC15118 " + enabled);
            Assert.Equal(0, Station.Instance.PutInOperationFromWebUI());
        }
    }
}
