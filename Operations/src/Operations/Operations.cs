/*
 * A maintenance form for the charging station that brings up the station's I/O controller and
 * OperationsManager over one shared Modbus connection, then offers menu and button commands for
 * manual testing. Operations_Load creates the logger and the IOController, configures the
 * controller for two sockets from ChStatSettings, starts OperationsManager and then unblocks the
 * watchdog. The form mirrors the physical LCD only after Show LCD is clicked: from then on
 * LcdHelper events reach LcdHelper_LcdWrittenTo, which keeps the last status and redraws the
 * labels on the UI thread. Closing the form, or using the kill and test-watchdog commands, goes
 * through StopTheProgram, which can block the watchdog and then asks OperationsManager to quit.
 * The remaining handlers read registers, meters and contactors directly through _modbus and
 * Station.Instance and show the results in message boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using Zenvibex.ObraNia.ChargingStation.Common;

using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

using Zenvibex.ObraNia.ChargingStation.Common.Resources;
using Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.ChargingStation.Peripherals.Pins;

using Zenvibex.WinCE.GPIO;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    /// <summary>
    /// Hosts both the startup sequence and the test commands, so the form must stay open for
    /// OperationsManager to keep running under it.
    /// </summary>
    public class Operations : System.Windows.Forms.Form
    {
        #region Delete in Production
        /// <summary>
        /// Builds only the controls; all hardware and logger setup waits for the Load event.
        /// </summary>
        public Operations()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The order matters here: the logger must exist before ConfigureIOController logs, and the
        /// controller must exist before Start and UnblockWatchdog use it.
        /// </summary>
        private void Operations_Load(object sender, EventArgs e)
        {
            // The version text is written into the title and into the startup log line below, so
            // both need changing together.
            this.Text = "Operations 2.3.4.0";

            // _log is static, so the logger assigned here is also the one used by the static
            // StopAllServices.
            _log = Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger.GetLogger();
            Utils.Info(_log, "Operations {0} started", "2.3.4.0");
            // The controller shares the form's single _modbus instance, so the controller,
            // OperationsManager and the menu commands all talk over one Modbus object.
            _ioController              = new IOController(_modbus, ChStatSettings.Current.IOControllerSlaveNumber);
            // Configuration does not throw. On failure it logs the problem and sends an
            // OperationsIsStarting event, and startup continues with the controller unconfigured.
            ConfigureIOController(_ioController, _modbus);
            _log.Info("RequiresAuthentication = " + ChStatSettings.Current.RequiresAuthentication);

            // Setting the checkbox fires cbModbusVerbose_CheckStateChanged only if the value
            // changes, and that handler writes the same flag back to _modbus, so either way both
            // agree.
            _modbus.MakeVerboseLogs      = ChStatSettings.Current.ModbusVerboseLogs;
            cbModbusVerbose.Checked      = ChStatSettings.Current.ModbusVerboseLogs;

            // OperationsManager is given the same Modbus and controller objects the form uses, so
            // the form's direct reads and writes share the bus with it.
            OperationsManager.Instance.Start(_modbus, _ioController);
            
            // This allows one to see the last written status of the LCD.
            btnShowLCD.Enabled           = true;

            // The watchdog is unblocked only after startup has finished; StopTheProgram can block
            // it again on the way out.
            _ioController.UnblockWatchdog();

            // Checking the box here fires cbDebugMessages_CheckStateChanged, which re-applies the
            // Debug level and writes the settings file; leaving it unchecked fires nothing and
            // keeps the configured level.
            cbDebugMessages.Checked      = ChStatSettings.Current.LoggingLevel == ZenvibexLogger.LevelEnum.Debug;
            cbModbusVerbose.Checked      = ChStatSettings.Current.ModbusVerboseLogs;
        }

        /// <summary>
        /// Runs on whatever thread wrote to the LCD, and catches every exception so that a failing
        /// redraw is logged instead of reaching that thread.
        /// </summary>
        private void LcdHelper_LcdWrittenTo(object sender, LcdHelper.LcdWrittenToEventArgs args)
        {
            try
            {
                // This way, Operations will only update the LCD if texts have changed.
                bool isNew = false;
                // Any difference in mode or in one of the three texts marks the status as new.
                // Example: the same left and right text with IsFullScreen changing from false to
                // true counts as new.
                if (_lastLcdStatus          == null)                       isNew = true; else
                if (_lastLcdStatus.IsFullScreen != args.IsFullScreen)       isNew = true; else
                if (_lastLcdStatus.FullScreenText != args.FullScreenText)   isNew = true; else
                if (_lastLcdStatus.LeftSideText != args.LeftSideText)       isNew = true; else
                if (_lastLcdStatus.RightSideText != args.RightSideText)     isNew = true;
                // The latest args are kept even when nothing changed, so UpdateLcd always draws
                // from the most recent status.
                _lastLcdStatus        = args;

                // Skipping unchanged statuses avoids a cross-thread Invoke and a redraw for every
                // repeated write.
                if (isNew == false)
                {
                    return;
                }

                // If we came from the work thread, we need to show the new messages within the UI thread
                // because .NET forbids anything else.
                if (this.InvokeRequired)
                {
                    UpdateLcdDelegate del = new UpdateLcdDelegate(UpdateLcd);
                    // Invoke is synchronous, so the writing thread waits until UpdateLcd has run
                    // on the UI thread.
                    Invoke(del);
                }
                else
                {
                    UpdateLcd();
                }
            }
            catch (Exception err)
            {
                _log.ErrorException("", err);
            }
        }

        /// <summary>
        /// Must run on the UI thread and needs _lastLcdStatus to be set; only
        /// LcdHelper_LcdWrittenTo calls it.
        /// </summary>
        private void UpdateLcd()
        {
            // The full-screen label sits at the same position as the left and right labels, so the
            // code shows either the full-screen label or the pair, never both.
            if (_lastLcdStatus.IsFullScreen)
            {
                lblLcdFullScreen.Visible = true;
                lblLcdLeft.Visible       = false;
                lblLcdRight.Visible      = false;
                lblLcdFullScreen.Text    = _lastLcdStatus.FullScreenText;
            }
            else
            {
                lblLcdFullScreen.Visible = false;
                lblLcdLeft.Visible       = true;
                lblLcdRight.Visible      = true;
                lblLcdLeft.Text          = _lastLcdStatus.LeftSideText;
                lblLcdRight.Text         = _lastLcdStatus.RightSideText;
            }
        }

        /// <summary>
        /// e.Cancel is not set, so the form still closes after the program has been stopped.
        /// </summary>
        private void Operations_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The title change shows that shutdown has begun while StopTheProgram runs.
            this.Text = "Closing...";

            // Passes true so that a normal close blocks the watchdog before OperationsManager
            // quits.
            StopTheProgram(false, true);
        }

        private void btnKillOperations_Click(object sender, EventArgs e)
        {
            this.Text = "Closing...";
            // Handles pending messages so the new title is painted before the blocking stop call.
            Application.DoEvents();

            StopTheProgram(false, true);
        }

        /// <summary>
        /// Stops services in two phases: each one is asked to quit, and then its executable is
        /// killed. It relies on the static _log already being set by Operations_Load.
        /// </summary>
        private static void StopAllServices()
        {
            List<Service> services = Service.ReadServices();
            foreach (Service service in services)
            {
                try
                {
                    // Failures are ignored so that one service that cannot be signalled does not
                    // keep the others from being asked to quit.
                    Service.ChangeServiceState(service.ServiceGuid, Const.UM_QUIT_SERVICE);
                }
                catch {}
            }
            // Gives the services five seconds to exit on their own before the forced kill below.
            Thread.Sleep(5000);

            foreach (Service service in services)
            {
                // Stays "unknown" if reading Executable throws, so the error log still names
                // something.
                string executableName = "unknown";
                try 
                {
                    executableName = service.Executable; 
                    Utils.KillProcess(executableName, _log);
                }
                catch (Exception err) 
                { 
                    _log.ErrorException("Problems while killing " + executableName, err); 
                }
            }

        }

        private void btnFeedWatchdog_Click(object sender, EventArgs e)
        {
        }

        private void btnDisableWatchdog_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Shows the last written status of the LCD and keeps showing every new status from then on.
        /// </summary>
        private void btnShowLCD_Click(object sender, EventArgs e)
        {
            // _lastLcdStatus is only ever set by LcdHelper_LcdWrittenTo, and that handler is not
            // yet subscribed at the first click, so this replay always counts as new and draws the
            // last known status.
            LcdHelper_LcdWrittenTo(null, LcdHelper.LastLcdStatus);

            // After you clicked the button, there's no need to keep the button visible, 
            // because Operations will always update the LCD with the new written status.
            btnShowLCD.Visible    = false;

            // Subscribes only after the replay above, and because the button is now hidden this
            // runs once, giving a single subscription.
            LcdHelper.LcdWrittenTo += new LcdHelper.LcdWrittenHandler(LcdHelper_LcdWrittenTo);
        }

        private void cbModbusVerbose_CheckStateChanged(object sender, EventArgs e)
        {
            // Applies the checkbox to the shared Modbus object straight away; nothing is saved to
            // the settings file.
            _modbus.MakeVerboseLogs = cbModbusVerbose.Checked;
        }

        private void btnSuspend_Click(object sender, EventArgs e)
        {
        }

        private void btnReset_Click(object sender, EventArgs e)
        {
        }

        private void btnTestWatchdog_Click(object sender, EventArgs e)
        {
            this.Text = "Closing...";
            Application.DoEvents();

            // Passes false so that, unlike the kill commands, the watchdog is not blocked before
            // quitting.
            StopTheProgram(false, false);
        }

        /// <summary>
        /// hasPowerFailed is passed on to OperationsManager.Quit, and every caller in this form
        /// passes false. Blocking the watchdog comes first so it happens before Quit runs.
        /// </summary>
        private void StopTheProgram(bool hasPowerFailed,
                                    bool shouldBlockWatchdog)
        {
            if (shouldBlockWatchdog)
            {
                _ioController.BlockWatchdog();
            }
            OperationsManager.Instance.Quit(hasPowerFailed, "Operations.StopTheProgram");

        }

        private void cbPinVerboseLogs_CheckStateChanged(object sender, EventArgs e)
        {
            // A runtime switch on the shared PinListener only; it is not saved to settings.
            PinListener.Instance.VerbosePinLogging = cbPinVerboseLogs.Checked;
        }

        private void mnuRestart_Click(object sender, EventArgs e)
        {
            // The title and DoEvents make the message visible before RestartDevice takes over.
            this.Text = "Resetting ARM...";
            Application.DoEvents();

            Station.Instance.RestartDevice(false, "Through Operations Form", false);
        }

        private void mnuShutdown_Click(object sender, EventArgs e)
        {
            this.Text = "Simulate PowerLoss...";
            Application.DoEvents();

            // Calls the program's power-loss path with a High pin value, as if the pin had
            // changed.
            Program.PowerLoss(PinValue.High);
        }

        private void mnuTestWatchdog_Click(object sender, EventArgs e)
        {
            this.Text = "Closing...";
            Application.DoEvents();

            StopTheProgram(false, false);
        }

        private void mnuKillOperations_Click(object sender, EventArgs e)
        {
            this.Text = "Closing...";
            Application.DoEvents();

            StopTheProgram(false, true);
        }

        private void mnuGeneralReport_Click(object sender, EventArgs e)
        {
            // Only triggers the reporting timer; the report itself is written to the log by
            // Station.
            Station.Instance.TriggerReportingTimer();

            MessageBox.Show("Report was written to log file.");

        }

        /// <summary>
        /// Reads one register from the IEC slave at ChSpotInputRegister and shows its low and high
        /// bytes as 8-digit binary strings. Any exception is shown in a message box instead of
        /// being thrown.
        /// </summary>
        private void mnuIecFlags_Click(object sender, EventArgs e)
        {
            try
            {
                bool res = true;
                // The 8-byte buffer is filled by BuildMessage through ref and then sent as is by
                // ReadRegisters.
                byte[] queryMessage = new byte[8];
                _modbus.BuildMessage(
                    ChStatSettings.Current.IEC61851SlaveNumber,
                    3,
                    ChStatSettings.Current.ChSpotInputRegister,1,
                    ref queryMessage);

                byte[] resBytes;
                short[] res_shorts=null;
                // The 1 asks for one register, so only res_shorts[0] is used below.
                res = _modbus.ReadRegisters(queryMessage, 1, out resBytes);
                if (res)
                {
                    res_shorts = Modbus.BytesToShorts(resBytes);
                }
                else
                {
                    Console.WriteLine("ModbusListener can't read register ");
                    _log.Error("ModbusListener can't read register ");
                    return;
                }
                // Guards against an empty conversion before index 0 is read.
                if (res_shorts == null || res_shorts.Length == 0)
                {
                    _log.Error("ModbusListener: reading register returned 0 results");
                    return;
                }

                // Padding to 16 digits keeps the split below aligned with the two bytes. Example:
                // 0x0103 becomes "0000000100000011".
                string iecStrValBinWhole = Convert.ToString(res_shorts[0], 2).PadLeft(16,'0');
                // This debug line logs the unpadded binary string, so leading zeros are missing
                // there.
                _log.Debug("IEC new val (whole): " + Convert.ToString(res_shorts[0], 2));
                // The last 8 digits are the low byte, labelled soc1; for 0x0103 this is
                // "00000011".
                string iecStrValBinSoc1 = iecStrValBinWhole.Substring(iecStrValBinWhole.Length - 8, 8);
                // The first 8 digits are the high byte, labelled soc2; for 0x0103 this is
                // "00000001".
                string iecStrValBinSoc2 = iecStrValBinWhole.Substring(0, iecStrValBinWhole.Length - 8);

                string s = string.Format("IEC new val soc1: {0}  soc 2: {1} ", iecStrValBinSoc1, iecStrValBinSoc2);
                Utils.Info(_log, s);
                MessageBox.Show(s);
            }
            catch (Exception err)
            {
                MessageBox.Show(err.ToString());
            }
        }

        /// <summary>
        /// Same read pattern as mnuIecFlags, but for register 2 on the IO controller slave, showing
        /// the value as two decimal bytes.
        /// </summary>
        private void mnuInputsOutputs_Click(object sender, EventArgs e)
        {
            try
            {
                bool res = true;
                byte[] queryMessage = new byte[8];
                _modbus.BuildMessage(
                    ChStatSettings.Current.IOControllerSlaveNumber,
                    3,
                                                        2 ,1,
                                                        ref queryMessage);
                byte[] resBytes;
                short[] res_shorts = null;
                res = _modbus.ReadRegisters(queryMessage, 1, out resBytes);
                if (res)
                {
                    res_shorts = Modbus.BytesToShorts(resBytes);
                }
                else
                {
                    Console.WriteLine("ModbusListener can't read register ");
                    _log.Error("ModbusListener can't read register ");
                    return;
                }
                if (res_shorts == null || res_shorts.Length == 0)
                {
                    _log.Error("ModbusListener: reading register returned 0 results");
                    return;
                }

                // Masking keeps the low byte and the shift gives the high byte. Example: 0x1234
                // gives aValue 18 (0x12) and bValue 52 (0x34); for -1 the byte casts give 255 for
                // both.
                byte bValue = (byte)(res_shorts[0] & 0x00FF);
                byte aValue = (byte)(res_shorts[0] >> 8);

                _log.Debug("IOStringValue bValue: {0}", bValue);

                string s = string.Format("InputOutput values: {0} , {1} ", aValue, bValue);
                Utils.Info(_log, s);
                MessageBox.Show(s);
            }
            catch (Exception err)
            {
                MessageBox.Show(err.ToString());
            }
        }

        /// <summary>
        /// Reads each socket's MaxCableCurrentRegister from the IEC slave, one message box per
        /// socket. An exception ends the loop and shows the error, so any sockets not yet read are
        /// skipped.
        /// </summary>
        private void mnuMaxCableCurrent_Click(object sender, EventArgs e)
        {
            try
            {
                byte[] bs_readMaxCableCurrent = null;
                short[] s_readMaxCableCurrent = null;

                ChStatSettings chStatSettings = ChStatSettings.Current;
                for (int x = 0; x < chStatSettings.ChargingSpots.Count(); x++)
                {
                    // Uses ReadRegistersSlower with a slave and register number rather than a
                    // prebuilt query, filling the buffer through ref.
                    bool res = _modbus.ReadRegistersSlower(chStatSettings.IEC61851SlaveNumber,
                                                    chStatSettings.ChargingSpots[x].MaxCableCurrentRegister, 1,
                                                    ref bs_readMaxCableCurrent);
                    string s;
                    if (res)
                    {
                        s_readMaxCableCurrent = Modbus.BytesToShorts(bs_readMaxCableCurrent);
                        s = "Socket " + chStatSettings.ChargingSpots[x].SocketCode + " max cable current: " + s_readMaxCableCurrent[0].ToString();
                    }
                    else
                        s = "Socket " + chStatSettings.ChargingSpots[x].SocketCode + " could not read max cable current";
                    Console.WriteLine(s);
                    MessageBox.Show(s);
                }
            }

            catch (Exception err)
            {
                MessageBox.Show(err.ToString());
            }
        }

        private void mnuCarReady_Click(object sender, EventArgs e)
        {
            // Index 0 is the first charging spot, which the menu text calls socket 1.
            Contactor contactor = Station.Instance._chargingSpots[0].Contactor;
            bool res = false;
            res = contactor.SignalCarToGetReady(CableLocking.Unlock);

            if (res)
                MessageBox.Show("Done");
            else MessageBox.Show("There was an error. Check logs.");
        }

        private void mnuContactorOn_Click(object sender, EventArgs e)
        {
            Contactor contactor = Station.Instance._chargingSpots[0].Contactor;
            // Uses CableLocking.Lock, whereas the C1/C2 contactor commands below turn on with
            // Unlock.
            string err = contactor.TurnOn(CableLocking.Lock, "mnuContactorOn_Click") ? "Success" : "Error! Check logs";
        }

        private void mnuContactorOff_Click(object sender, EventArgs e)
        {
            Contactor contactor = Station.Instance._chargingSpots[0].Contactor;
            string err = contactor.TurnOff(CableLocking.Unlock, "mnuContactorOff_Click") ? "Success" : "Error! Check logs";
        }


        /// <summary>
        /// Reads each socket's meter and shows null and NaN as "NULL" and "NAN" to tell them apart
        /// from real readings. The settings index x is also used to index
        /// Station.Instance._chargingSpots, so both lists must be in the same order.
        /// </summary>
        private void mnuReadMeterValue_Click(object sender, EventArgs e)
        {
            try
            {
                ChStatSettings settings = ChStatSettings.Current;
                for (int x = 0; x < settings.ChargingSpots.Count(); x++)
                {
                    float? meterValue = Station.Instance._chargingSpots[x].MeterReadingManager.ReadMeterValue(TaskPriority.Normal);
                    string s;
                    if (meterValue == null) s = "NULL";
                    else if (float.IsNaN((float)meterValue)) s = "NAN";
                    else s = meterValue.ToString();

                    MessageBox.Show("Socket " + settings.ChargingSpots[x].SocketCode + " Meter value: " + s);
                }
            }
            catch (Exception err)
            {
                MessageBox.Show(err.ToString());
            }
        }

        /// <summary>
        /// Writes the value 10 to each socket's MaxCurrentRegister on the IEC slave, logging and
        /// showing SUCCESS or FAILED per socket.
        /// </summary>
        private void mnuSetMaxCurrent_Click(object sender, EventArgs e)
        {
            try
            {
                ChStatSettings settings = ChStatSettings.Current;
                for (int x = 0; x < settings.ChargingSpots.Count(); x++)
                {
                    Utils.Debug(_log, "========== Socket " + settings.ChargingSpots[x].SocketCode + " =========");

                    bool res = _modbus.PresetSingleRegister(
                                                       settings.IEC61851SlaveNumber, 
                                                       settings.ChargingSpots[x].MaxCurrentRegister,
                                                       10);
                    string s = "Socket " + settings.ChargingSpots[x].SocketCode +": " + (res ? "SUCCESS" : "FAILED");
                    Utils.Debug(_log, s);
                    MessageBox.Show(s);

                }
            }
            catch (Exception err)
            {
                MessageBox.Show(err.ToString());
            }
        }

        /// <summary>
        /// Switches only between Debug and Info. It applies the level to the logger right away and
        /// writes it to the settings file, so the choice holds for the next start too.
        /// </summary>
        private void cbDebugMessages_CheckStateChanged(object sender, EventArgs e)
        {
            try
            {
                if (cbDebugMessages.Checked)
                    ChStatSettings.Current.LoggingLevel =  ZenvibexLogger.LevelEnum.Debug;
                else
                    ChStatSettings.Current.LoggingLevel =  ZenvibexLogger.LevelEnum.Info;

                _log.SetLogLevel (ChStatSettings.Current.LoggingLevel);

                ChStatSettings.Current.WriteToFile(_log);
            }
            catch (Exception err)
            {
                _log.ErrorException("", err);
            }
        }

        /// <summary>
        /// Counter used only by HungarianLeftText; it moves through 0 to 8 across calls.
        /// </summary>
        int _leftTextCounter = 0;
        /// <summary>
        /// Each call returns the next of nine Hungarian half-LCD texts filled with sample values,
        /// always with the Charging availability. Example: when the counter is 8 it gives
        /// WaitingForCarReady, then goes to 9 and is reset to 0.
        /// </summary>
        private ChSpotAvailabilityEnum HungarianLeftText(out string text, out string culture)
        {
            culture = "hu-HU";
            LanguageRes hu = LanguageRes.GetLanguage(culture);

            if (_leftTextCounter == 0) text = string.Format(hu.HalfLcd_ChargingEnded);
            else if (_leftTextCounter == 1) text = string.Format(hu.HalfLcd_ChargingEndedUnplugTheCable);
            else if (_leftTextCounter == 2) text = string.Format(hu.HalfLcd_ChargingPaused, "1");
            else if (_leftTextCounter == 3) text = string.Format(hu.HalfLcd_ChargingStatus, "1", "2,3");
            else if (_leftTextCounter == 4) text = string.Format(hu.HalfLcd_SocketAvailable, "1");
            else if (_leftTextCounter == 5) text = string.Format(hu.HalfLcd_SocketNotWorking, "1");
            else if (_leftTextCounter == 6) text = string.Format(hu.HalfLcd_SocketReservedAvailable, "1", "12:35");
            else if (_leftTextCounter == 7) text = string.Format(hu.HalfLcd_SocketReservedBlocked, "1");
            else text = string.Format(hu.HalfLcd_WaitingForCarReady, "1");

            _leftTextCounter++;
            if (_leftTextCounter > 8) _leftTextCounter = 0;


            return ChSpotAvailabilityEnum.Charging;
        }
        /// <summary>
        /// Always returns the English SocketAvailable text for socket "2" and Available; the
        /// culture comes from the loaded resource's CultureName rather than the literal.
        /// </summary>
        private ChSpotAvailabilityEnum EnglishRightText(out string text, out string culture)
        {
            LanguageRes en = LanguageRes.GetLanguage("en-GB");
            culture        = en.CultureName;

            text           = string.Format(en.HalfLcd_SocketAvailable, "2");
            return ChSpotAvailabilityEnum.Available;
        }

        private void btnTestLanguage_Click(object sender, EventArgs e)
        {
            LanguageRes lang = LanguageRes.GetLanguage("sl-SI");
            // Writes the Slovenian charged-amount text with a sample "1,2" straight to the LCD
            // through LcdHelper.
            LcdHelper.WriteFullScreen(lang.CultureName, lang.FullLcd_ChargedAmount, "1,2");
        }

        /// <summary>
        /// If the listener from ModbusListener.Create already reports a fake mode other than None,
        /// that mode is only shown; otherwise Async is switched on.
        /// </summary>
        private void mnuFakeIecCommunicationProblems_Click(object sender, EventArgs e)
        {
            ModbusListener ml = ModbusListener.Create(_modbus);
            if (ml.FakeIecProblems != ModbusListener.FakingIecProblemsEnum.None)
                MessageBox.Show("ml.FakeIecProblems = " + ml.FakeIecProblems);
            else
            {
                ml.FakeIecProblems = ModbusListener.FakingIecProblemsEnum.Async;
                MessageBox.Show("Faking started");
            }
        }

        /// <summary>
        /// Every failure stays inside this method. A spot count other than two throws into the
        /// catch below, and a Configure result of false is logged; both send an
        /// OperationsIsStarting event with different texts.
        /// </summary>
        private void ConfigureIOController(IOController ioController, Modbus modbus)
        {
            try
            {
                // meterTypes has exactly two entries, and Configure reads entries 0 and 1, so the
                // configuration must list exactly two spots.
                if (ChStatSettings.Current.ChargingSpots.Length != TWO_SOCKET_SUPPORT)        
                {
                    throw new ApplicationException("Configuration has " + ChStatSettings.Current.ChargingSpots.Length + 
                                                   " ChargingSpots settings. Expected: " + TWO_SOCKET_SUPPORT);
                }

                IOController.MeterTypeEnum[]   meterTypes = new IOController.MeterTypeEnum[TWO_SOCKET_SUPPORT];
                
                for (int i = 0; i < ChStatSettings.Current.ChargingSpots.Length; i++)        
                {
                    ChStatSettings.ChSpotSettings chSpotSettings = ChStatSettings.Current.ChargingSpots[i];
                    switch(chSpotSettings.MeterCommunicationTypeEnum)        
                    {
                        case MeterCommunicationType.None:    
                            meterTypes[i] = IOController.MeterTypeEnum.None;
                            break;
                        case MeterCommunicationType.RS232_CNS:
                            meterTypes[i] = IOController.MeterTypeEnum.CNS;
                            break;
                        case MeterCommunicationType.RS485_26_28_GT:
                            meterTypes[i] = IOController.MeterTypeEnum.H26_28;
                            break;
                        case MeterCommunicationType.RS485_B4_65_GT:
                            meterTypes [i] = IOController.MeterTypeEnum.B4_65;
                            break;
                        case MeterCommunicationType.Wago6843:
                            meterTypes[i] = IOController.MeterTypeEnum.Wago6843;
                            break;
                        // An unrecognised meter type is logged and then treated as B4_65, so
                        // configuration still goes ahead.
                        default:
                            _log.Error("Got unrecognized meter type on socket #{0}: {1}",chSpotSettings.SocketCode, chSpotSettings.MeterCommunicationTypeEnum.ToString());        
                            meterTypes[i] = IOController.MeterTypeEnum.B4_65;
                            break;
                    }
                }

                byte ver_V1 = 0;
                byte ver_V2 = 0;
                byte ver_V3 = 0;
                byte ver_V4 = 0;
                // The slave's raw version bytes come back through ref. On failure only an error is
                // logged, and the values the variables hold then are used below.
                bool res = modbus.GetRawVersionOfSlave(ChStatSettings.Current.IEC61851SlaveNumber,ref ver_V1, ref ver_V2, ref ver_V3, ref ver_V4);
                if(!res)
                    _log.Error( "Couldn't read version of IEC. Cannot configure IO Controller correctly.");
        
                // Configure Station using version of IEC
                res = ioController.Configure(IOController.StationTypeEnum.ETH_2, meterTypes[0], meterTypes[1], ver_V3);
                if(!res)
                {
                    _log.Error("Error: Could not configure IO Controller.");
                    MonitoringHelper.SendEvent(EventType.OperationsIsStarting, "", "Could not configure IO Controller.", null);
                }
            }
            catch (Exception err)
            {
                _log.Error("ERROR: Could not configure IO Controller" + err.ToString());
                MonitoringHelper.SendEvent(EventType.OperationsIsStarting, "", "Exception while configuring IO Controller.", null);
            }
        }

        private void mnuSendTestEvent_Click(object sender, EventArgs e)
        {

            // Flushing right after sending pushes the test event out now instead of leaving it
            // queued.
            MonitoringHelper.SendEvent(EventType.SystemDebugMessage, "", "This is a test event", null);
            MonitoringHelper.FlushEvents();
        }

        /// <summary>
        /// Same display rules as mnuReadMeterValue, but it calls ReadCurrent and shows the result
        /// per socket.
        /// </summary>
        private void mnuReadMeterCurrent_Click(object sender, EventArgs e)
        {
            try
            {
                ChStatSettings settings = ChStatSettings.Current;
                for (int x = 0; x < settings.ChargingSpots.Count(); x++)
                {
                    float? meterValue = Station.Instance._chargingSpots[x].MeterReadingManager.ReadCurrent(
                                                                                                  TaskPriority.Normal,
                                                                                                  true);
                    string s;
                    if (meterValue == null) s = "NULL";
                    else if (float.IsNaN((float)meterValue)) s = "NAN";
                    else s = meterValue.ToString();

                    MessageBox.Show("Socket " + settings.ChargingSpots[x].SocketCode + " Current: " + s);

                }

            }
            catch (Exception err)
            {
                MessageBox.Show(err.ToString());
            }
        }

        private void mnuCreateEnGbFile_Click(object sender, EventArgs e)
        {
            LanguageRes.Create_en_GB();
        }

        private void mnuUnlockCableSoc1_Click(object sender, EventArgs e)
        {
            // A request for socket "1" of this station with ShouldLock false, which asks for the
            // cable to be unlocked.
            SocketLockingRequest locking = new SocketLockingRequest
            {
                ChSocCode = "1",
                ChStatCode = ChStatSettings.Current.StationCode ,
                ShouldLock = false
            };
            int err = Station.Instance.PerformCableLocking(locking);
        }

        private void mnuSelfCheckSoc1_Click(object sender, EventArgs e)
        {
            byte feedbackValue = Station.Instance.StartSelfTest("1");
            // Shows the feedback byte as 8 binary digits. Example: 5 is shown as "00000101".
            MessageBox.Show(Convert.ToString(feedbackValue, 2).PadLeft(8, '0'), "SelfTest feedbacks");
        }

        private void btnShowCharCapabilities_Click(object sender, EventArgs e)
        {
            LcdHelper.ShowCharacterCapabilities();
        }

        private void mnuContactor1On_Click(object sender, EventArgs e)
        {
            // The C1 and C2 commands use spot indices 0 and 1 and always pass CableLocking.Unlock.
            Contactor contactor = Station.Instance._chargingSpots[0].Contactor;
            bool error = contactor.TurnOn(CableLocking.Unlock, "Contactor1_On_Click");
        }

        private void mnuContactor1Off_Click(object sender, EventArgs e)
        {
            Contactor contactor = Station.Instance._chargingSpots[0].Contactor;
            bool error = contactor.TurnOff(CableLocking.Unlock, "Contactor1_Off_Click");
        }

        private void mnuContactor2On_Click(object sender, EventArgs e)
        {
            Contactor contactor = Station.Instance._chargingSpots[1].Contactor;
            bool error = contactor.TurnOn(CableLocking.Unlock, "Contactor2_On_Click");
        }

        private void mnuContactor2Off_Click(object sender, EventArgs e)
        {
            Contactor contactor = Station.Instance._chargingSpots[1].Contactor;
            bool error = contactor.TurnOff(CableLocking.Unlock, "Contactor2_Off_Click");
        }

        /// <summary>
        /// Allows us to have directly access to the modbus object within Operations context.
        /// </summary>
        Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom.Modbus _modbus = Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom.Modbus.Create();
        /// <summary>
        /// Stays null until Operations_Load creates it, so StopTheProgram needs Load to have run
        /// first.
        /// </summary>
        IOController _ioController = null;
        /// <summary>
        /// Static so that StopAllServices can log; it is null until Operations_Load assigns it.
        /// </summary>
        static ZenvibexLogger _log = null;

        /// <summary>
        /// Stores the last status of the LCD that's been sent by the worker thread.
        /// </summary>
        Zenvibex.ObraNia.ChargingStation.Common.LcdHelper.LcdWrittenToEventArgs _lastLcdStatus = null;

        /// <summary>
        /// Parameterless delegate that matches UpdateLcd, so it can be handed to Control.Invoke.
        /// </summary>
        private delegate void UpdateLcdDelegate();

        #endregion

        #region Windows Form Designer generated code

        private System.Windows.Forms.Label lblLcdLeft;
        private System.Windows.Forms.Label lblLcdRight;
        private System.Windows.Forms.Label lblLcdFullScreen;
        private System.Windows.Forms.Button btnShowLCD;
        private System.Windows.Forms.CheckBox cbModbusVerbose;
        private System.Windows.Forms.CheckBox cbPinVerboseLogs;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem mnuKill;
        private System.Windows.Forms.MenuItem mnuRestart;
        private System.Windows.Forms.MenuItem mnuShutdown;
        private System.Windows.Forms.MenuItem mnuTestWatchdog;
        private System.Windows.Forms.MenuItem mnuKillOperations;
        private System.Windows.Forms.MenuItem mnuKillSeparator;
        private System.Windows.Forms.MenuItem mnuCmd;
        private System.Windows.Forms.MenuItem mnuGeneralReport;
        private System.Windows.Forms.MenuItem mnuIecFlags;
        private System.Windows.Forms.MenuItem mnuContactorOn;
        private System.Windows.Forms.MenuItem mnuContactorOff;
        private System.Windows.Forms.MenuItem mnuCarReady;
        private System.Windows.Forms.MenuItem mnuMaxCableCurrent;
        private System.Windows.Forms.MenuItem mnuReadMeterValue;
        private System.Windows.Forms.MenuItem mnuSetMaxCurrent;
        private System.Windows.Forms.MenuItem mnuRead;
        private System.Windows.Forms.CheckBox cbDebugMessages;
        private System.Windows.Forms.Button btnTestLanguage;
        private System.Windows.Forms.MenuItem mnuFakeIecCommunicationProblems;
        private System.Windows.Forms.MenuItem mnuSendTestEvent;
        private System.Windows.Forms.MenuItem mnuReadMeterCurrent;
        private System.Windows.Forms.MenuItem mnuCreateEnGbFile;
        private System.Windows.Forms.MenuItem mnuUnlockCableSoc1;
        private System.Windows.Forms.MenuItem mnuInputsOutputs;
        private System.Windows.Forms.MenuItem mnuSelfCheckSoc1;
        private System.Windows.Forms.Button btnShowCharCapabilities;
        private System.Windows.Forms.MenuItem mnuContactors;
        private System.Windows.Forms.MenuItem mnuContactor1On;
        private System.Windows.Forms.MenuItem mnuContactor1Off;
        private System.Windows.Forms.MenuItem mnuContactor2On;
        private System.Windows.Forms.MenuItem mnuContactor2Off;

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The full-screen label, the left label and the Show LCD button all start
        /// at (8,31), so the visibility settings in UpdateLcd and btnShowLCD_Click decide what is
        /// seen. btnShowLCD starts disabled until Operations_Load enables it.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblLcdLeft = new System.Windows.Forms.Label();
            this.lblLcdRight = new System.Windows.Forms.Label();
            this.lblLcdFullScreen = new System.Windows.Forms.Label();
            this.btnShowLCD = new System.Windows.Forms.Button();
            this.cbModbusVerbose = new System.Windows.Forms.CheckBox();
            this.cbPinVerboseLogs = new System.Windows.Forms.CheckBox();
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.mnuKill = new System.Windows.Forms.MenuItem();
            this.mnuKillOperations = new System.Windows.Forms.MenuItem();
            this.mnuRestart = new System.Windows.Forms.MenuItem();
            this.mnuKillSeparator = new System.Windows.Forms.MenuItem();
            this.mnuTestWatchdog = new System.Windows.Forms.MenuItem();
            this.mnuShutdown = new System.Windows.Forms.MenuItem();
            this.mnuRead = new System.Windows.Forms.MenuItem();
            this.mnuIecFlags = new System.Windows.Forms.MenuItem();
            this.mnuMaxCableCurrent = new System.Windows.Forms.MenuItem();
            this.mnuReadMeterValue = new System.Windows.Forms.MenuItem();
            this.mnuReadMeterCurrent = new System.Windows.Forms.MenuItem();
            this.mnuInputsOutputs = new System.Windows.Forms.MenuItem();
            this.mnuCmd = new System.Windows.Forms.MenuItem();
            this.mnuGeneralReport = new System.Windows.Forms.MenuItem();
            this.mnuCarReady = new System.Windows.Forms.MenuItem();
            this.mnuContactorOn = new System.Windows.Forms.MenuItem();
            this.mnuContactorOff = new System.Windows.Forms.MenuItem();
            this.mnuSetMaxCurrent = new System.Windows.Forms.MenuItem();
            this.mnuFakeIecCommunicationProblems = new System.Windows.Forms.MenuItem();
            this.mnuSendTestEvent = new System.Windows.Forms.MenuItem();
            this.mnuCreateEnGbFile = new System.Windows.Forms.MenuItem();
            this.mnuUnlockCableSoc1 = new System.Windows.Forms.MenuItem();
            this.mnuSelfCheckSoc1 = new System.Windows.Forms.MenuItem();
            this.mnuContactors = new System.Windows.Forms.MenuItem();
            this.mnuContactor1On = new System.Windows.Forms.MenuItem();
            this.mnuContactor1Off = new System.Windows.Forms.MenuItem();
            this.mnuContactor2On = new System.Windows.Forms.MenuItem();
            this.mnuContactor2Off = new System.Windows.Forms.MenuItem();
            this.cbDebugMessages = new System.Windows.Forms.CheckBox();
            this.btnTestLanguage = new System.Windows.Forms.Button();
            this.btnShowCharCapabilities = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblLcdLeft
            // 
            this.lblLcdLeft.BackColor = System.Drawing.Color.Blue;
            this.lblLcdLeft.ForeColor = System.Drawing.Color.White;
            this.lblLcdLeft.Location = new System.Drawing.Point(8, 31);
            this.lblLcdLeft.Name = "lblLcdLeft";
            this.lblLcdLeft.Size = new System.Drawing.Size(99, 54);
            this.lblLcdLeft.Text = "LCD Left";
            // 
            // lblLcdRight
            // 
            this.lblLcdRight.BackColor = System.Drawing.Color.Blue;
            this.lblLcdRight.ForeColor = System.Drawing.Color.White;
            this.lblLcdRight.Location = new System.Drawing.Point(122, 31);
            this.lblLcdRight.Name = "lblLcdRight";
            this.lblLcdRight.Size = new System.Drawing.Size(100, 54);
            this.lblLcdRight.Text = "LCD Right";
            // 
            // lblLcdFullScreen
            // 
            this.lblLcdFullScreen.BackColor = System.Drawing.Color.Blue;
            this.lblLcdFullScreen.ForeColor = System.Drawing.Color.White;
            this.lblLcdFullScreen.Location = new System.Drawing.Point(8, 31);
            this.lblLcdFullScreen.Name = "lblLcdFullScreen";
            this.lblLcdFullScreen.Size = new System.Drawing.Size(214, 54);
            this.lblLcdFullScreen.Text = "LCD Full Screen";
            // 
            // btnShowLCD
            // 
            this.btnShowLCD.Enabled = false;
            this.btnShowLCD.Location = new System.Drawing.Point(8, 31);
            this.btnShowLCD.Name = "btnShowLCD";
            this.btnShowLCD.Size = new System.Drawing.Size(214, 54);
            this.btnShowLCD.TabIndex = 3;
            this.btnShowLCD.Text = "Show LCD";
            this.btnShowLCD.Click += new System.EventHandler(this.btnShowLCD_Click);
            // 
            // cbModbusVerbose
            // 
            this.cbModbusVerbose.Location = new System.Drawing.Point(8, 162);
            this.cbModbusVerbose.Name = "cbModbusVerbose";
            this.cbModbusVerbose.Size = new System.Drawing.Size(214, 20);
            this.cbModbusVerbose.TabIndex = 7;
            this.cbModbusVerbose.Text = "Modbus Verbose Logs";
            this.cbModbusVerbose.CheckStateChanged += new System.EventHandler(this.cbModbusVerbose_CheckStateChanged);
            // 
            // cbPinVerboseLogs
            // 
            this.cbPinVerboseLogs.Location = new System.Drawing.Point(8, 183);
            this.cbPinVerboseLogs.Name = "cbPinVerboseLogs";
            this.cbPinVerboseLogs.Size = new System.Drawing.Size(214, 20);
            this.cbPinVerboseLogs.TabIndex = 16;
            this.cbPinVerboseLogs.Text = "Verbose Pin Logs";
            this.cbPinVerboseLogs.CheckStateChanged += new System.EventHandler(this.cbPinVerboseLogs_CheckStateChanged);
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.mnuKill);
            this.mainMenu1.MenuItems.Add(this.mnuRead);
            this.mainMenu1.MenuItems.Add(this.mnuCmd);
            // 
            // mnuKill
            // 
            this.mnuKill.MenuItems.Add(this.mnuKillOperations);
            this.mnuKill.MenuItems.Add(this.mnuRestart);
            this.mnuKill.MenuItems.Add(this.mnuKillSeparator);
            this.mnuKill.MenuItems.Add(this.mnuTestWatchdog);
            this.mnuKill.MenuItems.Add(this.mnuShutdown);
            this.mnuKill.Text = "Kill";
            // 
            // mnuKillOperations
            // 
            this.mnuKillOperations.Text = "Kill Oper + WS";
            this.mnuKillOperations.Click += new System.EventHandler(this.mnuKillOperations_Click);
            // 
            // mnuRestart
            // 
            this.mnuRestart.Text = "Restart";
            this.mnuRestart.Click += new System.EventHandler(this.mnuRestart_Click);
            // 
            // mnuKillSeparator
            // 
            this.mnuKillSeparator.Text = "-";
            // 
            // mnuTestWatchdog
            // 
            this.mnuTestWatchdog.Text = "Test watchdog (kills Oper+WS)";
            this.mnuTestWatchdog.Click += new System.EventHandler(this.mnuTestWatchdog_Click);
            // 
            // mnuShutdown
            // 
            this.mnuShutdown.Text = "Shutdown";
            this.mnuShutdown.Click += new System.EventHandler(this.mnuShutdown_Click);
            // 
            // mnuRead
            // 
            this.mnuRead.MenuItems.Add(this.mnuIecFlags);
            this.mnuRead.MenuItems.Add(this.mnuMaxCableCurrent);
            this.mnuRead.MenuItems.Add(this.mnuReadMeterValue);
            this.mnuRead.MenuItems.Add(this.mnuReadMeterCurrent);
            this.mnuRead.MenuItems.Add(this.mnuInputsOutputs);
            this.mnuRead.Text = "Read";
            // 
            // mnuIecFlags
            // 
            this.mnuIecFlags.Text = "IEC flags";
            this.mnuIecFlags.Click += new System.EventHandler(this.mnuIecFlags_Click);
            // 
            // mnuMaxCableCurrent
            // 
            this.mnuMaxCableCurrent.Text = "Max Cable Current";
            this.mnuMaxCableCurrent.Click += new System.EventHandler(this.mnuMaxCableCurrent_Click);
            // 
            // mnuReadMeterValue
            // 
            this.mnuReadMeterValue.Text = "Meter Value";
            this.mnuReadMeterValue.Click += new System.EventHandler(this.mnuReadMeterValue_Click);
            // 
            // mnuReadMeterCurrent
            // 
            this.mnuReadMeterCurrent.Text = "Meter Current";
            this.mnuReadMeterCurrent.Click += new System.EventHandler(this.mnuReadMeterCurrent_Click);
            // 
            // mnuInputsOutputs
            // 
            this.mnuInputsOutputs.Text = "Inputs/Outputs";
            this.mnuInputsOutputs.Click += new System.EventHandler(this.mnuInputsOutputs_Click);
            // 
            // mnuCmd
            // 
            this.mnuCmd.MenuItems.Add(this.mnuGeneralReport);
            this.mnuCmd.MenuItems.Add(this.mnuCarReady);
            this.mnuCmd.MenuItems.Add(this.mnuContactorOn);
            this.mnuCmd.MenuItems.Add(this.mnuContactorOff);
            this.mnuCmd.MenuItems.Add(this.mnuSetMaxCurrent);
            this.mnuCmd.MenuItems.Add(this.mnuFakeIecCommunicationProblems);
            this.mnuCmd.MenuItems.Add(this.mnuSendTestEvent);
            this.mnuCmd.MenuItems.Add(this.mnuCreateEnGbFile);
            this.mnuCmd.MenuItems.Add(this.mnuUnlockCableSoc1);
            this.mnuCmd.MenuItems.Add(this.mnuSelfCheckSoc1);
            this.mnuCmd.MenuItems.Add(this.mnuContactors);
            this.mnuCmd.Text = "Cmd";
            // 
            // mnuGeneralReport
            // 
            this.mnuGeneralReport.Text = "General Report";
            this.mnuGeneralReport.Click += new System.EventHandler(this.mnuGeneralReport_Click);
            // 
            // mnuCarReady
            // 
            this.mnuCarReady.Text = "Set Car Ready (soc 1)";
            this.mnuCarReady.Click += new System.EventHandler(this.mnuCarReady_Click);
            // 
            // mnuContactorOn
            // 
            this.mnuContactorOn.Text = "Contactor ON";
            this.mnuContactorOn.Click += new System.EventHandler(this.mnuContactorOn_Click);
            // 
            // mnuContactorOff
            // 
            this.mnuContactorOff.Text = "Contactor OFF";
            this.mnuContactorOff.Click += new System.EventHandler(this.mnuContactorOff_Click);
            // 
            // mnuSetMaxCurrent
            // 
            this.mnuSetMaxCurrent.Text = "Set Max Current";
            this.mnuSetMaxCurrent.Click += new System.EventHandler(this.mnuSetMaxCurrent_Click);
            // 
            // mnuFakeIecCommunicationProblems
            // 
            this.mnuFakeIecCommunicationProblems.Text = "Fake IEC Comm Problems";
            this.mnuFakeIecCommunicationProblems.Click += new System.EventHandler(this.mnuFakeIecCommunicationProblems_Click);
            // 
            // mnuSendTestEvent
            // 
            this.mnuSendTestEvent.Text = "Send Test Event";
            this.mnuSendTestEvent.Click += new System.EventHandler(this.mnuSendTestEvent_Click);
            // 
            // mnuCreateEnGbFile
            // 
            this.mnuCreateEnGbFile.Text = "Generate EN-GB file";
            this.mnuCreateEnGbFile.Click += new System.EventHandler(this.mnuCreateEnGbFile_Click);
            // 
            // mnuUnlockCableSoc1
            // 
            this.mnuUnlockCableSoc1.Text = "UnlockCable (Socket 1)";
            this.mnuUnlockCableSoc1.Click += new System.EventHandler(this.mnuUnlockCableSoc1_Click);
            // 
            // mnuSelfCheckSoc1
            // 
            this.mnuSelfCheckSoc1.Text = "SelfCheck(Socket1)";
            this.mnuSelfCheckSoc1.Click += new System.EventHandler(this.mnuSelfCheckSoc1_Click);
            // 
            // mnuContactors
            // 
            this.mnuContactors.MenuItems.Add(this.mnuContactor1On);
            this.mnuContactors.MenuItems.Add(this.mnuContactor1Off);
            this.mnuContactors.MenuItems.Add(this.mnuContactor2On);
            this.mnuContactors.MenuItems.Add(this.mnuContactor2Off);
            this.mnuContactors.Text = "Contactor 1/2 On/Off";
            // 
            // mnuContactor1On
            // 
            this.mnuContactor1On.Text = "C1 on";
            this.mnuContactor1On.Click += new System.EventHandler(this.mnuContactor1On_Click);
            // 
            // mnuContactor1Off
            // 
            this.mnuContactor1Off.Text = "C1  off";
            this.mnuContactor1Off.Click += new System.EventHandler(this.mnuContactor1Off_Click);
            // 
            // mnuContactor2On
            // 
            this.mnuContactor2On.Text = "C2 on";
            this.mnuContactor2On.Click += new System.EventHandler(this.mnuContactor2On_Click);
            // 
            // mnuContactor2Off
            // 
            this.mnuContactor2Off.Text = "C2 off";
            this.mnuContactor2Off.Click += new System.EventHandler(this.mnuContactor2Off_Click);
            // 
            // cbDebugMessages
            // 
            this.cbDebugMessages.Location = new System.Drawing.Point(8, 136);
            this.cbDebugMessages.Name = "cbDebugMessages";
            this.cbDebugMessages.Size = new System.Drawing.Size(214, 20);
            this.cbDebugMessages.TabIndex = 20;
            this.cbDebugMessages.Text = "Log Level = Debug";
            this.cbDebugMessages.CheckStateChanged += new System.EventHandler(this.cbDebugMessages_CheckStateChanged);
            // 
            // btnTestLanguage
            // 
            this.btnTestLanguage.Location = new System.Drawing.Point(8, 92);
            this.btnTestLanguage.Name = "btnTestLanguage";
            this.btnTestLanguage.Size = new System.Drawing.Size(99, 20);
            this.btnTestLanguage.TabIndex = 24;
            this.btnTestLanguage.Text = "Test Language";
            this.btnTestLanguage.Click += new System.EventHandler(this.btnTestLanguage_Click);
            // 
            // btnShowCharCapabilities
            // 
            this.btnShowCharCapabilities.Location = new System.Drawing.Point(113, 92);
            this.btnShowCharCapabilities.Name = "btnShowCharCapabilities";
            this.btnShowCharCapabilities.Size = new System.Drawing.Size(99, 20);
            this.btnShowCharCapabilities.TabIndex = 32;
            this.btnShowCharCapabilities.Text = "LCD char cap.";
            this.btnShowCharCapabilities.Click += new System.EventHandler(this.btnShowCharCapabilities_Click);
            // 
            // Operations
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(638, 455);
            this.Controls.Add(this.btnShowCharCapabilities);
            this.Controls.Add(this.btnTestLanguage);
            this.Controls.Add(this.cbDebugMessages);
            this.Controls.Add(this.cbPinVerboseLogs);
            this.Controls.Add(this.cbModbusVerbose);
            this.Controls.Add(this.btnShowLCD);
            this.Controls.Add(this.lblLcdFullScreen);
            this.Controls.Add(this.lblLcdRight);
            this.Controls.Add(this.lblLcdLeft);
            this.Menu = this.mainMenu1;
            this.Name = "Operations";
            this.Text = "Operations";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.Operations_Load);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Operations_Closing);
            this.ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// The number of charging spots ConfigureIOController requires, and the size of its
        /// meterTypes array.
        /// </summary>
        private const int TWO_SOCKET_SUPPORT = 2;
    }
}
