/*
 * Drives the whole program end to end. The ByName orderer sorts collections and test methods by
 * ordinal name, so the shown steps run as Step1, Step2, Step8. The static fields carry the window,
 * the Modbus link and the starting settings from one step to the next. Step1 opens the window and
 * checks the listeners and the I/O controller. Step2 drives a card charge through DeviceLine
 * commands and waits for central-system messages that arrive after a baseline. Step8 restarts the
 * device and checks that everything has closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Operations;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

[assembly: TestCollectionOrderer("ChargingStation.Tests.ByName", "ChargingStation.Tests")]

namespace ChargingStation.Tests
{
    /// <summary>Runs test classes, and the steps of a class, in the order of their names.</summary>
    public class ByName : ITestCollectionOrderer, ITestCaseOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
        }

        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // Ordinal order matches step order only while step numbers stay single digits; a
            // Step10_ method would sort between Step1_ and Step2_.
            return testCases.OrderBy(c => c.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// The whole program started as its window starts it, with the shipped settings, against the device stand-in; it
    /// runs after every other class, since a stopped station leaves the Modbus line closed.
    /// </summary>
    [TestCaseOrderer("ChargingStation.Tests.ByName", "ChargingStation.Tests")]
    public partial class StationTests : IClassFixture<CentralSystemFixture>
    {
        /// <summary>
        /// These are static because xUnit creates a new class instance for each test, so the steps
        /// can share state only through static fields.
        /// </summary>
        private static Operations _window;
        private static Modbus _modbus;
        /// <summary>The settings the station started with: its sockets keep reading these after a save reloads the settings.</summary>
        private static ChStatSettings _started;
        /// <summary>
        /// The fixture is created once and shared by every test in the class.
        /// </summary>
        private readonly CentralSystemFixture _cs;

        public StationTests(CentralSystemFixture centralSystem)
        {
            _cs = centralSystem;
        }

        [Fact]
        public void Step1_TheWindowStartsTheStationAndItsListeners()
        {
            Flash.Prepare();
            // This must be set before the window is created, so the station reports to the
            // fixture.
            ChStatSettings.Current.MonitoringWSAddress = _cs.Url;

            _window = new Operations();
            _window.Show();
            _started = ChStatSettings.Current;

            Assert.Equal("Operations 2.3.4.0", _window.Text);
            Assert.NotNull(Station.Instance);
            // A refused connection throws SocketException and fails the step.
            foreach (int port in new[] { 8001, 8002, 8008 })
                using (TcpClient client = new TcpClient("127.0.0.1", port))
                    Assert.True(client.Connected);
            byte[] configuration = null;
            _modbus = Modbus.Get();
            // Reads 4 registers from address 10 on the I/O controller slave; the first register,
            // taken as a short, must match the station type.
            Assert.True(_modbus.ReadRegistersSlower(ChStatSettings.Current.IOControllerSlaveNumber, 10, 4, ref configuration));
            Assert.Equal((short)IOController.StationTypeEnum.ETH_2, Modbus.BytesToShorts(configuration)[0]);
        }

        [Fact]
        public void Step2_ACardAndAReadyCarChargeUntilTheCableIsUnplugged()
        {
            // These baselines make WaitFor and Count consider only what happens after this point.
            int from = _cs.Count, closed = DeviceLine.Count("socket 2: contactor ON");
            DeviceLine.Send("car 2");
            DeviceLine.Send("card 04D4E5F6");
            DeviceLine.Send("ready 2");
            Assert.True(_cs.WaitFor("BeforeStartedCharging station ZV0001 socket 2 user identification 1102", from));
            Assert.True(DeviceLine.Count("socket 2: contactor ON") > closed);

            // the car pauses the charging (IEC 61851 state B) before the cable comes out
            DeviceLine.Send("notready 2");
            // Gives the station time to register the not-ready state before the unplug arrives.
            Thread.Sleep(2000);
            DeviceLine.Send("unplug 2");
            Assert.True(_cs.WaitFor("AfterFinishedCharging station ZV0001 socket 2 charging id", from));
        }

        [Fact]
        public void Step8_KillRestartStopsTheStationRestartsTheDeviceAndClosesTheWindow()
        {
            // Baseline counts, so the asserts detect a new restart and a new shutdown record.
            int restarts = DeviceLine.Count("I/O controller: RESTART ARM"), records = ShutdownRecords.Count;
            Station.Instance.RestartDevice(false, "Through Operations Form", false);

            Assert.True(DeviceLine.Count("I/O controller: RESTART ARM") > restarts);
            Assert.True(ShutdownRecords.WaitFor(records));
            foreach (int port in new[] { 8001, 8002, 8008 })
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
            byte[] values = null;
            // The read fails because the link opened in Step1 no longer answers.
            Assert.False(_modbus.ReadRegistersSlower(ChStatSettings.Current.IOControllerSlaveNumber, 10, 1, ref values));
        }
    }
}
