/*
 * Exercises the Modbus connection and the peripherals built on it, with the line's behaviour set
 * by DeviceLine commands. Each test gets its own Modbus from Modbus.Create after Flash.Prepare.
 * Register tests write and read slave registers directly; others go through IOController, a
 * ModbusListener's IEC flag callbacks, or the PinListener singleton watching a pin file in
 * Gpio.PinFolder. Tests that subscribe to shared instances or change the line's state undo it in
 * finally.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.ChargingStation.Peripherals.Pins;
using Zenvibex.WinCE.GPIO;

namespace ChargingStation.Tests
{
    /// <summary>Peripherals against the device stand-in on a real pty line (COM3).</summary>
    public class PeripheralsTests
    {
        private readonly Modbus _modbus;

        public PeripheralsTests()
        {
            Flash.Prepare();
            _modbus = Modbus.Create();
        }

        [Fact]
        public void RegisterWrittenIsReadBack()
        {
            // socket 1's max current register of the socket controller
            Assert.True(_modbus.PresetSingleRegister(1, 31, 16));
            byte[] query = null, values;
            // Function code 3 reads holding registers: the query asks slave 1 for one register
            // starting at 31.
            _modbus.BuildMessage(1, 3, 31, 1, ref query);
            Assert.True(_modbus.ReadRegisters(query, 1, out values));
            Assert.Equal(new short[] { 16 }, Modbus.BytesToShorts(values));
        }

        [Fact]
        public void ReplyWithBadCrcIsRefused()
        {
            byte[] values = null;
            DeviceLine.Send("badcrc");
            // The damaged reply is rejected and values stays null.
            Assert.False(_modbus.ReadRegistersSlower(1, Modbus.VersionRegister, 2, ref values));
            Assert.Null(values);
            // Only one reply is damaged: the next read of the same registers succeeds.
            Assert.True(_modbus.ReadRegistersSlower(1, Modbus.VersionRegister, 2, ref values));
        }

        [Fact]
        public void ExceptionReplyAndNoReplyFail()
        {
            DeviceLine.Send("exception");
            // An exception reply makes the write report false.
            Assert.False(_modbus.PresetSingleRegister(1, 31, 10));
            byte v1 = 0, v2 = 0, v3 = 0, v4 = 0;
            // Slave 99 gets no reply, so reading its version fails.
            Assert.False(_modbus.GetRawVersionOfSlave(99, ref v1, ref v2, ref v3, ref v4));
        }

        [Fact]
        public void ConfigureWritesWhatTheIOControllerHolds()
        {
            IOController ioController = new IOController(_modbus, ChStatSettings.Current.IOControllerSlaveNumber);
            Assert.True(ioController.Configure(IOController.StationTypeEnum.ETH_2, IOController.MeterTypeEnum.CNS,
                IOController.MeterTypeEnum.Wago6843, 2));
            byte[] values = null;
            Assert.True(_modbus.ReadRegistersSlower(ChStatSettings.Current.IOControllerSlaveNumber, IOController.StationTypeRegister, 4, ref values));
            // Four registers from StationTypeRegister are read back; the last argument, 2, comes
            // back as the fourth.
            Assert.Equal(new short[] { 1, 1, 4, 2 }, Modbus.BytesToShorts(values));
        }

        [Fact]
        public void BlockingTheWatchdogReachesTheIOController()
        {
            // what Kill > Kill Oper + WS and closing the window do before the program quits
            int blocked = DeviceLine.Count("watchdog BLOCKED");
            new IOController(_modbus, ChStatSettings.Current.IOControllerSlaveNumber).BlockWatchdog();
            Assert.True(DeviceLine.Count("watchdog BLOCKED") > blocked);
        }

        [Fact]
        public void CarReadyAtTheSocketControllerReachesTheFlagCallback()
        {
            ManualResetEvent carReady = new ManualResetEvent(false);
            DeviceLine.Send("unplug 1");
            ModbusListener listener = ModbusListener.Create(_modbus);
            // Index 0 is watched for socket 1; the callback's object is cast to bool and only true
            // sets the event.
            listener.AddIECFlag(0, ModbusListener.IECFlagType.CableInCarRequestEnd, ready => { if ((bool)ready) carReady.Set(); });
            listener.Start();
            try
            {
                // Waits up to 5 s for the listener's first flag read, so that 'ready 1' is seen as
                // a change.
                for (int i = 0; i < 50 && !listener.AreIECFlagsUpToDate; i++)
                    Thread.Sleep(100);
                DeviceLine.Send("ready 1");
                Assert.True(carReady.WaitOne(5000));
                Assert.True(listener.GetIsCableInCar(0));
            }
            finally
            {
                listener.Stop();
                // Unplugs socket 1 again so later tests start with no car.
                DeviceLine.Send("unplug 1");
            }
        }

        [Fact]
        public void PowerSensePinChangeReachesTheSubscriber()
        {
            string pinFile = Path.Combine(Gpio.PinFolder, Const.PowerSensePin.Name);
            Directory.CreateDirectory(Gpio.PinFolder);
            // The pin starts at 0 so that writing 1 is a change.
            File.WriteAllText(pinFile, "0");
            ManualResetEvent powerLost = new ManualResetEvent(false);
            Action<PinValue> subscriber = value => { if (value == Const.PowerSense_PowerLoss) powerLost.Set(); };
            // PinListener.Instance is shared, so the subscriber is removed again in finally.
            PinListener.Instance.PowerSenseChanged += subscriber;
            try
            {
                // the listener reads the pin every 100 ms
                Thread.Sleep(500);
                File.WriteAllText(pinFile, "1");
                // Waits up to 3 s for the listener to see the new value and report the power loss.
                Assert.True(powerLost.WaitOne(3000));
            }
            finally
            {
                PinListener.Instance.PowerSenseChanged -= subscriber;
                // Sets the pin back to 0 for later tests.
                File.WriteAllText(pinFile, "0");
            }
        }
    }
}
