/*
 * Checks the window's Read and Cmd menus and its debug log box against the simulated devices.
 * Reads are rebuilt through the shared Modbus object _modbus as the menus issue them. A command is
 * either clicked through Click or run by calling the station objects its handler calls. Effects
 * are confirmed by growing device-line counts or by messages at the central system. Each test
 * restores what it changed in finally, such as plugs, inputs, meter energy, max current registers
 * and the settings file.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Operations;
using Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace ChargingStation.Tests
{
    /// <summary>
    /// The window's Read and Cmd menus and its log-level box on the running station: a menu item whose handler shows a
    /// MessageBox is run through the code its handler calls, any other one is clicked.
    /// </summary>
    public partial class StationTests
    {
        [Fact]
        public void Step3_Window_ReadShowsTheIecFlagsTheMaxCableCurrentsAndTheInputs()
        {
            ChStatSettings settings = ChStatSettings.Current;
            // A plugged socket 1 and input 2 set are what the two register reads below must
            // reflect; both are undone in finally.
            DeviceLine.Send("plug 1");
            DeviceLine.Send("input 2 on");
            try
            {
                // Read ▸ IEC flags and Read ▸ Inputs/Outputs: one register each, built and read as the menu reads it
                Assert.Equal(0x0001, ReadAsTheMenu(settings.IEC61851SlaveNumber, settings.ChSpotInputRegister));
                // The inputs are read from register 2 of the IO controller slave, with only input
                // 2's bit set.
                Assert.Equal(0x0002, ReadAsTheMenu(settings.IOControllerSlaveNumber, 2));
                // Read ▸ Max Cable Current, of each socket
                foreach (ChStatSettings.ChSpotSettings spot in settings.ChargingSpots)
                {
                    byte[] value = null;
                    // The slower read fills value by ref with one register, and every socket's max
                    // cable current must read 32.
                    Assert.True(_modbus.ReadRegistersSlower(settings.IEC61851SlaveNumber, spot.MaxCableCurrentRegister, 1, ref value));
                    Assert.Equal(32, Modbus.BytesToShorts(value)[0]);
                }
            }
            finally
            {
                // The plug and the input are removed in finally, so later tests see the Step2
                // state.
                DeviceLine.Send("unplug 1");
                DeviceLine.Send("input 2 off");
            }
        }

        [Fact]
        public void Step3_Window_CmdSwitchesTheContactorsAndTheMetersMeasure()
        {
            ChStatSettings settings = ChStatSettings.Current;
            // spot1 is the station's own first charging spot, whose meter and contactor the Cmd
            // handlers use.
            ChargingSpot spot1 = Station.Instance._chargingSpots[0];
            // Each socket's max current register is read now so finally can write the same values
            // back.
            short[] maxCurrents = settings.ChargingSpots.Select(s => ReadAsTheMenu(settings.IEC61851SlaveNumber, s.MaxCurrentRegister)).ToArray();
            // The meter energy is saved so finally can restore it in "R" invariant format, which
            // round-trips the float exactly.
            float energy = spot1.MeterReadingManager.ReadMeterValue(TaskPriority.Normal).Value;
            // Both sockets get a car that is ready, so the contactor commands below act on plugged
            // sockets.
            foreach (string command in new[] { "car 1", "ready 1", "car 2", "ready 2" })
                DeviceLine.Send(command);
            try
            {
                // Read ▸ Meter Value
                DeviceLine.Send("energy 1 123.25");
                // The energy set through the device line must come back exactly through the meter
                // reader.
                Assert.Equal(123.25f, spot1.MeterReadingManager.ReadMeterValue(TaskPriority.Normal));

                // Cmd ▸ Set Car Ready (soc 1)
                int before = DeviceLine.Count("socket 1: contactor OFF, PWM, cable unlocked");
                // Signalling the car with CableLocking.Unlock must leave socket 1 with the
                // contactor off, PWM on and the cable unlocked.
                Assert.True(spot1.Contactor.SignalCarToGetReady(CableLocking.Unlock));
                Assert.True(DeviceLine.Count("socket 1: contactor OFF, PWM, cable unlocked") > before);

                // Cmd ▸ Set Max Current: 10 A into each socket's register
                before = DeviceLine.Count("max current = 10 A");
                foreach (ChStatSettings.ChSpotSettings spot in settings.ChargingSpots)
                    Assert.True(_modbus.PresetSingleRegister(settings.IEC61851SlaveNumber, spot.MaxCurrentRegister, 10));
                // The exact count before + 2 expects one new device line per register write, which
                // holds when two charging spots are configured.
                Assert.Equal(before + 2, DeviceLine.Count("max current = 10 A"));

                // Contactor ON locks the cable, so the next click must unlock it while the
                // contactor stays on.
                ClickShowsOnTheDevices("socket 1: contactor ON, cable locked", "Cmd", "Contactor ON");
                ClickShowsOnTheDevices("socket 1: contactor ON, cable unlocked", "Cmd", "UnlockCable (Socket 1)");
                // Read ▸ Meter Current: the closed contactor's meter measures the current allowed
                Thread.Sleep(1000);
                // With the contactor closed and the register at 10 A, the meter's current must
                // read 10.
                Assert.Equal(10f, spot1.MeterReadingManager.ReadCurrent(TaskPriority.Normal, true));
                ClickShowsOnTheDevices("socket 1: contactor OFF, cable unlocked", "Cmd", "Contactor OFF");
                // The nested menu toggles each socket's contactor in turn, and each click must add
                // its socket's ON or OFF line.
                ClickShowsOnTheDevices("socket 1: contactor ON, cable unlocked", "Cmd", "Contactor 1/2 On/Off", "C1 on");
                ClickShowsOnTheDevices("socket 1: contactor OFF, cable unlocked", "Cmd", "Contactor 1/2 On/Off", "C1  off");
                ClickShowsOnTheDevices("socket 2: contactor ON, cable unlocked", "Cmd", "Contactor 1/2 On/Off", "C2 on");
                ClickShowsOnTheDevices("socket 2: contactor OFF, cable unlocked", "Cmd", "Contactor 1/2 On/Off", "C2 off");
            }
            finally
            {
                // Cars are unready and unplugged before the saved energy goes back on socket 1's
                // meter.
                foreach (string command in new[] { "notready 1", "notready 2", "unplug 1", "unplug 2", "energy 1 " + energy.ToString("R", CultureInfo.InvariantCulture) })
                    DeviceLine.Send(command);
                // The saved shorts are written back as ushort into each socket's max current
                // register.
                for (int i = 0; i < maxCurrents.Length; i++)
                    _modbus.PresetSingleRegister(settings.IEC61851SlaveNumber, settings.ChargingSpots[i].MaxCurrentRegister, (ushort)maxCurrents[i]);
            }
        }

        [Fact]
        public void Step3_Window_CmdReportsToTheCentralSystem()
        {
            // Cmd ▸ General Report: a status report comes within the reporting delay (once a report already due has gone)
            Thread.Sleep(ChStatSettings.Current.ReportingIntervalDelay * 1000 + 1000);
            int from = _cs.Count;
            Station.Instance.TriggerReportingTimer();
            // The timeout is the reporting delay plus 3 s, in milliseconds.
            Assert.True(_cs.WaitFor("StoreChStatStatus station ZV0001", from, (ChStatSettings.Current.ReportingIntervalDelay + 3) * 1000));

            // Cmd ▸ Send Test Event
            from = _cs.Count;
            Click("Cmd", "Send Test Event");
            Assert.True(_cs.WaitFor("SystemDebugMessage (", from));
            // Exactly one message with the test event text must arrive, so a click that sends
            // twice fails.
            Assert.Single(_cs.Received(from, "'This is a test event'"));
        }

        [Fact]
        public void Step3_Window_LogLevelDebugIsWrittenToTheSettingsFile()
        {
            // The shipped settings file is read first and written back last in finally.
            string file = Flash.Root + "ChargingStationSettings.xml", shipped = File.ReadAllText(file);
            ZenvibexLogger.LevelEnum level = ChStatSettings.Current.LoggingLevel;
            // The box is found by control name on the window.
            CheckBox debug = (CheckBox)_window.Controls["cbDebugMessages"];
            try
            {
                debug.CheckState = CheckState.Checked; // as a click sets it (under Mono, setting Checked raises only CheckedChanged)
                Assert.Contains("<LoggingLevel>Debug</LoggingLevel>", File.ReadAllText(file));
            }
            finally
            {
                // Unchecking comes first and the shipped file is written last, so whatever the
                // unchecking saved is replaced.
                debug.CheckState = CheckState.Unchecked;
                ChStatSettings.Current.LoggingLevel = level;
                // The logger's level is set apart from the settings, so both are put back.
                ZenvibexLogger.GetLogger().SetLogLevel(level);
                File.WriteAllText(file, shipped);
            }
        }

        /// <summary>One register as Read ▸ IEC flags and Read ▸ Inputs/Outputs read it.</summary>
        private static short ReadAsTheMenu(byte slave, ushort register)
        {
            // The query is built with Modbus function 3 for one register, then sent, and the first
            // short of the reply is returned.
            byte[] query = new byte[8], values;
            _modbus.BuildMessage(slave, 3, register, 1, ref query);
            Assert.True(_modbus.ReadRegisters(query, 1, out values));
            return Modbus.BytesToShorts(values)[0];
        }

        private static void ClickShowsOnTheDevices(string deviceLine, params string[] menu)
        {
            // The count is taken before the click, so only a line caused by it passes; the assert
            // message is the menu path.
            int before = DeviceLine.Count(deviceLine);
            Click(menu);
            Assert.True(DeviceLine.Count(deviceLine) > before, string.Join(" ▸ ", menu));
        }

        private static void Click(params string[] menu)
        {
            // Each text picks exactly one item among the current item's children (Single throws on
            // none or several), and the last one found is clicked.
            Menu item = _window.Menu;
            foreach (string text in menu)
                item = item.MenuItems.Cast<MenuItem>().Single(m => m.Text == text);
            ((MenuItem)item).PerformClick();
        }
    }
}
