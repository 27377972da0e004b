/*
 * Drives the running station's web service over SOAP, with Soap.Zenvibex for the station's own
 * methods and Soap.Ocpp for OCPP 1.6 methods. Each effect is checked in two places: on the central
 * system _cs, where WaitFor looks only at messages received after a saved count, and on the device
 * line, where a text's count must grow past the value taken before the call. Tests that change
 * shared settings (power management type, protocol, lid locking, a configured max current) save
 * the old value and put it back in finally. Charges end through PullOutCable, so the next test
 * finds the cables out. WithOcpp switches the monitoring protocol around a test body, and
 * StartCardCharge starts a card charge from the device side.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common.BE;

namespace ChargingStation.Tests
{
    /// <summary>
    /// The running station's web service on port 8001, called over SOAP as a central system calls it; each test leaves
    /// the station as Step2 left it (cables out, in operation, shipped settings, no load profile).
    /// </summary>
    public partial class StationTests
    {
        /// <summary>
        /// Socket1 is the station and socket pair reused inside Zenvibex requests, and Cp is the
        /// namespace attribute put on the root element of every OCPP request.
        /// </summary>
        private const string Socket1 = "<ChStatCode>ZV0001</ChStatCode><ChSocCode>1</ChSocCode>", Cp = " xmlns=\"urn://Ocpp/Cp/2015/10/\"";

        [Fact]
        public void Step5_WebService_StartChargingAndStopCharging()
        {
            // These counts are taken before anything is sent. The assertions below compare with
            // ">", so lines and messages left by earlier tests cannot satisfy them.
            int from = _cs.Count, on = DeviceLine.Count("socket 1: contactor ON"), off = DeviceLine.Count("socket 1: contactor OFF");
            try
            {
                // 1: the user is authenticated and the socket waits for the cable
                Assert.Contains(">1</StartChargingResult>", Soap.Zenvibex("StartCharging", "<request>" + Socket1 + "<UserId>101</UserId><UserIdentificationId>1101</UserIdentificationId></request>"));
                // The car is plugged in only after StartCharging succeeded, and "ready" follows
                // "car", so the station has an authenticated user waiting when the car asks to
                // charge.
                DeviceLine.Send("car 1");
                DeviceLine.Send("ready 1");
                // WaitFor searches only the messages from index from onward, so this must be a
                // message caused by this charge.
                Assert.True(_cs.WaitFor("BeforeStartedCharging station ZV0001 socket 1 user identification 1101", from));
                Assert.True(DeviceLine.Count("socket 1: contactor ON") > on);

                // The two calls are asserted with different result codes: StartCharging must
                // answer 1 and StopCharging 0.
                Assert.Contains(">0</StopChargingResult>", Soap.Zenvibex("StopCharging", "<request>" + Socket1 + "</request>"));
                Assert.True(_cs.WaitFor("AfterFinishedCharging station ZV0001 socket 1", from));
                Assert.True(DeviceLine.Count("socket 1: contactor OFF") > off);
            }
            finally
            {
                // This runs in finally so the cable comes out even when an assertion failed,
                // keeping the Step2 state for the next test.
                PullOutCable();
            }
        }

        [Fact]
        public void Step5_WebService_LoadProfileSetsTheMaxCurrentOfAChargeUnderServiceProviderPlan()
        {
            // The power management type is saved here and restored in finally, since
            // ChStatSettings.Current is shared by every test.
            PowerManagementTypeEnum before = ChStatSettings.Current.PowerManagementType;
            ChStatSettings.Current.PowerManagementType = PowerManagementTypeEnum.ServiceProviderPlan;
            int from = _cs.Count;
            try
            {
                // StartCardCharge returns only once the central system has received
                // BeforeStartedCharging, so the charge is running before the profile arrives.
                StartCardCharge("BeforeStartedCharging station ZV0001 socket 1");
                // Both counts are taken after the charge started, so any 32 A line sent while
                // starting cannot pass the check after ClearLoadProfile.
                int limited = DeviceLine.Count("socket 1: max current = 10 A"), full = DeviceLine.Count("socket 1: max current = 32 A");
                // 2.3 kW on one phase at 230 V: 10 A
                Assert.Contains(">0</SetLoadProfileResult>", Soap.Zenvibex("SetLoadProfile", "<schedule><DsmSchedule><Id>9</Id><ChSocCode>1</ChSocCode><ScheduleType>Cyclic</ScheduleType>"
                    + "<ScheduleStart>2020-01-01T00:00:00</ScheduleStart><TimeSlotLength>60</TimeSlotLength><Power><float>2.3</float></Power></DsmSchedule></schedule>"));
                // The count must grow, which shows the profile reached the running charge and was
                // not only stored.
                Assert.True(DeviceLine.Count("socket 1: max current = 10 A") > limited);

                Assert.Contains(">0</ClearLoadProfileResult>", Soap.Zenvibex("ClearLoadProfile", "<request><ChSocCode>1</ChSocCode></request>"));
                // Clearing socket 1's profile must send the full 32 A back to the device.
                Assert.True(DeviceLine.Count("socket 1: max current = 32 A") > full);
            }
            finally
            {
                ChStatSettings.Current.PowerManagementType = before;
                Soap.Zenvibex("ClearLoadProfile", "<request></request>"); // no profile left on any socket, whatever failed
                PullOutCable();
            }
            // This wait sits after finally and only runs when the body passed. It checks that
            // PullOutCable ended the charge.
            Assert.True(_cs.WaitFor("AfterFinishedCharging station ZV0001 socket 1", from));
        }

        [Fact]
        public void Step5_WebService_CableLockingLocksAndUnlockConnectorUnlocksTheCable()
        {
            // Both device lines report the contactor as OFF, so the lock is tested without a
            // charge running.
            int locked = DeviceLine.Count("socket 1: contactor OFF, cable locked"), unlocked = DeviceLine.Count("socket 1: contactor OFF, cable unlocked");
            Assert.Contains(">0</CableLockingResult>", Soap.Zenvibex("CableLocking", "<request>" + Socket1 + "<ShouldLock>true</ShouldLock></request>"));
            Assert.True(DeviceLine.Count("socket 1: contactor OFF, cable locked") > locked);

            // UnlockConnector answers with a status element, unlike CableLocking's result element,
            // so a different text is asserted.
            Assert.Contains("<status>0</status>", Soap.Zenvibex("UnlockConnector", "<request>" + Socket1 + "</request>"));
            Assert.True(DeviceLine.Count("socket 1: contactor OFF, cable unlocked") > unlocked);
        }

        [Fact]
        public void Step5_WebService_SocketLidLockingLocksAndUnlocksTheLid()
        {
            // the settings object socket 1 of the running station reads: a socket with a lid lock
            _started.ChargingSpots[0].EnableSocketLidLocking = true;
            // The try starts right after the flag is set, so the finally always turns lid locking
            // off again for the later tests.
            try
            {
                // Lid state is read from the device line as "lid locking = 1" or "= 0"; each call
                // must add one more line of its kind.
                int locked = DeviceLine.Count("socket 1: lid locking = 1"), unlocked = DeviceLine.Count("socket 1: lid locking = 0");
                Assert.Contains(">0</SocketLidLockingResult>", Soap.Zenvibex("SocketLidLocking", "<request>" + Socket1 + "<ShouldLock>true</ShouldLock></request>"));
                Assert.True(DeviceLine.Count("socket 1: lid locking = 1") > locked);
                Assert.Contains(">0</SocketLidLockingResult>", Soap.Zenvibex("SocketLidLocking", "<request>" + Socket1 + "<ShouldLock>false</ShouldLock></request>"));
                Assert.True(DeviceLine.Count("socket 1: lid locking = 0") > unlocked);
            }
            finally
            {
                _started.ChargingSpots[0].EnableSocketLidLocking = false;
            }
        }

        [Fact]
        public void Step5_WebService_TakeOutOfOperationAndPutInOperation()
        {
            // One request, stamped in the sortable "s" format, is sent both to take the station
            // out and to put it back.
            string request = "<request><ChStatCode>ZV0001</ChStatCode><TStamp>" + DateTime.Now.ToString("s") + "</TStamp></request>";
            // Socket 2's released line is counted because taking the station out must unlock its
            // cable.
            int from = _cs.Count, released = DeviceLine.Count("socket 2: contactor OFF, cable unlocked");
            // This call is outside the try: if it fails, the station was never taken out and there
            // is nothing to undo.
            Assert.Contains(">0</TakeOutOfOperationResult>", Soap.Zenvibex("TakeOutOfOperation", request));
            try
            {
                Assert.True(_cs.WaitFor("StationOutOfOperation", from));
                Assert.True(DeviceLine.Count("socket 2: contactor OFF, cable unlocked") > released);
            }
            finally
            {
                // The counter is reset so the wait after finally sees only the status report that
                // follows PutInOperation.
                from = _cs.Count;
                Assert.Contains(">0</PutInOperationResult>", Soap.Zenvibex("PutInOperation", request));
            }
            // the status report the station sends a few seconds later
            Assert.True(_cs.WaitFor("socket 1: operation 1 ", from));
        }

        [Fact]
        public void Step5_WebService_OcppRemoteStartAndStopTransaction()
        {
            // OCPP methods are only answered while the station speaks OCPP 1.6, which WithOcpp
            // sets and undoes.
            WithOcpp(() =>
            {
                int from = _cs.Count;
                try
                {
                    // The remote start targets connector 1 with the same card tag StartCardCharge
                    // uses; the station must answer Accepted before the car is plugged in.
                    Assert.Contains("<status>Accepted</status>", Soap.Ocpp("RemoteStartTransaction", "ZV0001",
                        "<remoteStartTransactionRequest" + Cp + "><connectorId>1</connectorId><idTag>04A1B2C3</idTag></remoteStartTransactionRequest>"));
                    DeviceLine.Send("car 1");
                    DeviceLine.Send("ready 1");
                    Assert.True(_cs.WaitFor("StartTransaction ZV0001: connector 1 idTag 04A1B2C3", from));
                    // The transaction id comes from the first StartTransaction message since from,
                    // with the regex "transaction (\d+)". A message "... transaction 42 ..." gives
                    // "42".
                    string transaction = Regex.Match(_cs.Received(from, "StartTransaction ZV0001: connector 1")[0], "transaction (\\d+)").Groups[1].Value;

                    Assert.Contains("<status>Accepted</status>", Soap.Ocpp("RemoteStopTransaction", "ZV0001",
                        "<remoteStopTransactionRequest" + Cp + "><transactionId>" + transaction + "</transactionId></remoteStopTransactionRequest>"));
                    // The trailing space stops transaction 4 from matching a message about
                    // transaction 42.
                    Assert.True(_cs.WaitFor("StopTransaction ZV0001: transaction " + transaction + " ", from));
                }
                finally
                {
                    PullOutCable();
                }
            });
        }

        [Fact]
        public void Step5_WebService_OcppUnlockConnectorUnlocksTheCable()
        {
            WithOcpp(() =>
            {
                // Socket 2 is locked first, with the result unchecked, so the OCPP unlock below
                // has a lock to undo.
                Soap.Zenvibex("CableLocking", "<request><ChStatCode>ZV0001</ChStatCode><ChSocCode>2</ChSocCode><ShouldLock>true</ShouldLock></request>");
                // The count is taken after the lock, so only the unlock adds a line.
                int unlocked = DeviceLine.Count("socket 2: contactor OFF, cable unlocked");
                Assert.Contains("<status>Unlocked</status>", Soap.Ocpp("UnlockConnector", "ZV0001", "<unlockConnectorRequest" + Cp + "><connectorId>2</connectorId></unlockConnectorRequest>"));
                Assert.True(DeviceLine.Count("socket 2: contactor OFF, cable unlocked") > unlocked);
            });
        }

        [Fact]
        public void Step5_WebService_OcppChargingProfileSetsTheMaxCurrentOfAChargeUnderServiceProviderPlan()
        {
            PowerManagementTypeEnum before = ChStatSettings.Current.PowerManagementType;
            // ServiceProviderPlan is set before WithOcpp so it covers the whole OCPP body; it is
            // restored inside the finally, before the protocol is switched back.
            ChStatSettings.Current.PowerManagementType = PowerManagementTypeEnum.ServiceProviderPlan;
            WithOcpp(() =>
            {
                int from = _cs.Count;
                try
                {
                    // Under OCPP the start of a card charge shows up as StartTransaction rather
                    // than BeforeStartedCharging.
                    StartCardCharge("StartTransaction ZV0001: connector 1");
                    int limited = DeviceLine.Count("socket 1: max current = 12 A"), full = DeviceLine.Count("socket 1: max current = 32 A");
                    // The profile is a TxProfile in amperes with one period from 0 s at 12 A, so
                    // the socket's limit must become 12 A.
                    Assert.Contains("<status>Accepted</status>", Soap.Ocpp("SetChargingProfile", "ZV0001", "<setChargingProfileRequest" + Cp + "><connectorId>1</connectorId><csChargingProfiles>"
                        + "<chargingProfileId>8</chargingProfileId><chargingProfilePurpose>TxProfile</chargingProfilePurpose><chargingProfileKind>Recurring</chargingProfileKind><chargingSchedule>"
                        + "<chargingRateUnit>A</chargingRateUnit><chargingSchedulePeriod><startPeriod>0</startPeriod><limit>12</limit></chargingSchedulePeriod></chargingSchedule>"
                        + "</csChargingProfiles></setChargingProfileRequest>"));
                    Assert.True(DeviceLine.Count("socket 1: max current = 12 A") > limited);

                    // ClearChargingProfile removes the profile by the id 8 it was set with, and
                    // the socket must go back to 32 A.
                    Assert.Contains("<status>Accepted</status>", Soap.Ocpp("ClearChargingProfile", "ZV0001", "<clearChargingProfileRequest" + Cp + "><id>8</id></clearChargingProfileRequest>"));
                    Assert.True(DeviceLine.Count("socket 1: max current = 32 A") > full);
                }
                finally
                {
                    ChStatSettings.Current.PowerManagementType = before;
                    // An empty ClearLoadProfile request clears any profile still on a socket,
                    // whatever the OCPP calls left behind.
                    Soap.Zenvibex("ClearLoadProfile", "<request></request>");
                    PullOutCable();
                }
                // This runs after finally and checks that pulling the cable out ended the
                // transaction.
                Assert.True(_cs.WaitFor("StopTransaction ZV0001: transaction", from));
            });
        }

        [Fact]
        public void Step5_WebService_OcppChangeConfigurationIsReadBackAndLimitsTheMaxCurrentOfACharge()
        {
            PowerManagementTypeEnum before = ChStatSettings.Current.PowerManagementType;
            ChStatSettings.Current.PowerManagementType = PowerManagementTypeEnum.ServiceProviderPlan;
            WithOcpp(() =>
            {
                // changeMaxCurrent sets the OCPP key MaxChargeCurrent_Connector1; it is used both
                // for the test value and to restore the saved one.
                Func<int, string> changeMaxCurrent = value => Soap.Ocpp("ChangeConfiguration", "ZV0001",
                    "<changeConfigurationRequest" + Cp + "><key>MaxChargeCurrent_Connector1</key><value>" + value + "</value></changeConfigurationRequest>");
                // max is read from socket 1's settings before any change, and finally writes it
                // back through the same OCPP key.
                int from = _cs.Count, max = ChStatSettings.Current.ChargingSpots[0].CustomMaxCurrentForSocket;
                try
                {
                    StartCardCharge("StartTransaction ZV0001: connector 1");
                    Assert.Contains("<status>Accepted</status>", changeMaxCurrent(16));
                    // The regex allows whitespace between elements and checks that the key reads
                    // back as writable with the value 16.
                    Assert.Matches("<key>MaxChargeCurrent_Connector1</key>\\s*<readonly>false</readonly>\\s*<value>16</value>",
                        Soap.Ocpp("GetConfiguration", "ZV0001", "<getConfigurationRequest" + Cp + "><key>MaxChargeCurrent_Connector1</key></getConfigurationRequest>"));

                    // under a service provider plan a charging profile of 20 A gets the charge no more than the 16 A configured since it started
                    int limited = DeviceLine.Count("socket 1: max current = 16 A");
                    Assert.Contains("<status>Accepted</status>", Soap.Ocpp("SetChargingProfile", "ZV0001", "<setChargingProfileRequest" + Cp + "><connectorId>1</connectorId><csChargingProfiles>"
                        + "<chargingProfileId>8</chargingProfileId><chargingProfilePurpose>TxProfile</chargingProfilePurpose><chargingProfileKind>Recurring</chargingProfileKind><chargingSchedule>"
                        + "<chargingRateUnit>A</chargingRateUnit><chargingSchedulePeriod><startPeriod>0</startPeriod><limit>20</limit></chargingSchedulePeriod></chargingSchedule>"
                        + "</csChargingProfiles></setChargingProfileRequest>"));
                    // The count of 16 A lines must grow, so the 20 A profile caps the charge at
                    // the configured 16 A instead of raising it.
                    Assert.True(DeviceLine.Count("socket 1: max current = 16 A") > limited);
                }
                finally
                {
                    ChStatSettings.Current.PowerManagementType = before;
                    // The saved max current is written back before the profile is cleared and the
                    // cable pulled.
                    changeMaxCurrent(max);
                    Soap.Zenvibex("ClearLoadProfile", "<request></request>");
                    PullOutCable();
                }
                // This runs after finally and checks that the transaction stopped once the cable
                // came out.
                Assert.True(_cs.WaitFor("StopTransaction ZV0001: transaction", from));
            });
        }

        /// <summary>Runs a test with the running station speaking OCPP 1.6 to the central system, as one that calls OCPP methods expects.</summary>
        private static void WithOcpp(Action test)
        {
            // The protocol in use is saved so finally can restore it whether test passes or
            // throws.
            CentralSystemCommProtocolEnum before = ChStatSettings.Current.MonitoringCommunicationProtocol;
            CentralSystemTests.UseProtocol(CentralSystemCommProtocolEnum.OCPP1_6);
            try
            {
                test();
            }
            finally
            {
                CentralSystemTests.UseProtocol(before);
            }
        }

        /// <summary>A card charge on socket 1, started as Step2 starts one, until the central system receives the given text.</summary>
        private void StartCardCharge(string text)
        {
            // from is taken before anything is sent, so the wait sees only messages caused by this
            // charge.
            int from = _cs.Count;
            DeviceLine.Send("car 1");
            // The card is presented between plug-in and ready, in the order Step2 uses.
            DeviceLine.Send("card 04A1B2C3");
            DeviceLine.Send("ready 1");
            // The wait text is the caller's, because the station reports a started charge
            // differently under each protocol.
            Assert.True(_cs.WaitFor(text, from));
        }

        /// <summary>The car on socket 1 stops charging, then the cable comes out, as in Step2.</summary>
        private static void PullOutCable()
        {
            // "notready" ends the charge, and the 2 s pause gives the station time to open the
            // contactor before the cable is unplugged.
            DeviceLine.Send("notready 1");
            Thread.Sleep(2000);
            DeviceLine.Send("unplug 1");
        }
    }
}
