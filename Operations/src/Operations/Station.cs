/*
 * Runs a charging station of one or two charging spots, wiring each ChargingSpot to Modbus, the
 * IEC listener, the RFID reader, the light signal and the LCD, and answering the central system.
 * CreateStation builds the single instance. Start then runs once to choose in or out of operation,
 * resume interrupted sessions and start three timers: a self-rescheduling reporting timer, a
 * periodic health timer and a ping watchdog. Remote start and stop, reservations, lid locks,
 * configuration, diagnostics and software updates are checked against the station code and spot
 * status, then passed to ChargingSpot or PrepareForCharging. Locks serialize going out of order,
 * going back into operation and restarting.
 */
using System;
using OpenNETCF.Net.NetworkInformation;
using System.IO;
using System.Linq;
using System.Text;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.Resources;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using MSG = Zenvibex.ObraNia.ChargingStation.Common.Dal.MonitoringHelper;
using Zenvibex.ObraNia.ChargingStation.Common.MonitoringWS;
using Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid;
using Zenvibex.ObraNia.ChargingStation.Peripherals.Sound;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.ChargingStation.Peripherals;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using System.Windows.Forms;
using Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService;
using Zenvibex.ObraNia.ChargingStation.IEC15118.BE;
using Zenvibex.ObraNia.ChargingStation.IEC15118;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Core;
using Zenvibex.ObraNia.ChargingStation.Ocpp;
using Zenvibex.ObraNia.ChargingStation.Common.Network;
using Zenvibex.ObraNia.ChargingStation.Operations.FTP;
using Timer = System.Threading.Timer;
using ErrorEventArgs = Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid.ErrorEventArgs;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
	/// <summary>
	/// Other code reaches it through the static Instance; the constructor is private, so
	/// CreateStation is the only way to build it. Dispose releases spots and timers, while Stop,
	/// RestartDevice and PowerLoss are the orderly shutdown paths.
	/// </summary>
	internal class Station : Common.IStation, IDisposable
	{
		#region Fields
		/// <summary>
		/// Static, so every path shares one logger; RestartDevice fetches a new one if this field
		/// is found null.
		/// </summary>
		private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
		/// <summary>
		/// Null until CreateStation runs; Instance reads it without locking.
		/// </summary>
		private static Station _instance = null;
		/// <summary>
		/// Guards the second null check in CreateStation, so two concurrent first calls build only
		/// one Station.
		/// </summary>
		private static object _lockInstance = new object();

		private LanguageRes _defaultLanguage;
		/// <summary>
		/// Started in Start and never stopped here. Its elapsed time feeds GetUptime, the tick log
		/// lines, and RestartDevice's rule that only error restarts within the first five minutes
		/// count toward NumberOfRestarts.
		/// </summary>
		private Stopwatch _startupWatch = new Stopwatch();
		/// <summary>
		/// Set by Stop and PowerLoss. The timer ticks, the RFID error handler and the status report
		/// check it and return early instead of touching hardware that is shutting down. A second
		/// Stop call sees it set and does nothing.
		/// </summary>
		private bool _isStationStopping = false;
		/// <summary>
		/// Starts at the minimum date, so the first health tick sees a different calendar date and
		/// runs DeleteOldLogFiles. After that, deletion runs once per calendar day.
		/// </summary>
		private DateTime _deletingLogFilesTimestamp = new DateTime(1, 1, 1);
		/// <summary>
		/// Built in the constructor from the per-socket SocketInfo array and handed to each
		/// PrepareForCharging instance. Cable plug-in events record the last used socket on it.
		/// </summary>
		private HighLevelCommSessionManager _hlcManager;
		/// <summary>
		/// Used for hardware resets: Modbus node reboots, and the system or ARM restart command
		/// sent when the application exits.
		/// </summary>
		private IOController _ioController;

		/// <summary>
		/// instance of chargingSpots represented with charging spot class.
		/// can be 1 or 2.
		/// </summary>
		public ChargingSpot[] _chargingSpots;

		/// <summary>
		/// timer that restarts station 10s later.
		/// </summary>
		private Timer _restartingTimer = null;


		/// <summary>
		/// key operation for ocpp. key tells if any authenticaion is needed or not.
		/// </summary>
		private bool _requiresAuthentication = true;

		/// <summary>
		/// Tells us whether the station is in operation and how many times it has restarted.
		/// </summary>
		private OperationData _operationData = OperationsDal.Get();

		/// <summary>
		/// Check if station is out of operation.
		/// </summary>
		private bool _isOutOfOrder = false;

		/// <summary>
		/// Any action that takes a socket or station into or out of operation needs exclusive lock to allow such action
		/// </summary>
		private object _lockGoingInOrOutOfOrder = new object();

		/// <summary>
		/// System timer to gather all information.
		/// </summary>
		private Timer _reportingTimer;

		/// <summary>
		/// Another system timer to gather all health information.
		/// </summary>
		private Timer _systemHealthStatusTimer;

		/// <summary>
		/// checking network config for ping purpose. pings the configured watchdog address to test if connection is there.
		/// </summary>
		private Timer _routerCheckerTimer;
		/// <summary>
		/// These flags make each Dispose...Timer method run only once. TriggerReportingTimer also
		/// checks the first flag, so a late event cannot call Change on a disposed timer.
		/// </summary>
		private bool _isReportingTimerDisposed = false;
		private bool _isSystemHealthStatusTimerDisposed = false;
		private bool _isRouterCheckerTimerDisposed = false;


		/// <summary>
		/// Held whenever _prepareForCharging is reset, replaced or driven through the multi-step
		/// remote start. This keeps a card swipe or cable authentication from interleaving with
		/// those steps.
		/// </summary>
		private object _lockPFC = new object();
		/// <summary>
		/// Holds the user session being authenticated before it moves onto a charging spot.
		/// TakeOutOfOrder disposes it and sets it to null, and PutInOperationInternal creates a
		/// fresh one, so handlers check it for null before use.
		/// </summary>
		private PrepareForCharging _prepareForCharging = null;

		/// <summary>
		/// tells us if reader is present or not.
		/// </summary>
		bool _useRfidReader = true;

		/// <summary>
		/// instance of modbus class.
		/// </summary>
		private Modbus _modbus = null;

		/// <summary>
		/// Monitors the IEC controller
		/// </summary>
		private ModbusListener _modbusListener = null;

		/// <summary>
		/// RFID reader, needs a card for authentication.
		/// </summary>
		private IRfidReader _rfidReader = null;

		/// <summary>
		/// Light hand and circle on front controll.
		/// </summary>
		private LightSignal _lightSignal = null;

		/// <summary>
		/// Created only when ExtraLoggingUtility.UseExtraLogging is set; it calls ExtraLogging with
		/// null state once a minute.
		/// </summary>
		private Timer _extraLoggingTimer;
		private ExtraLoggingUtility _extraLogger;

		/// <summary>
		/// _resetTimer is null while no socket-error reset is pending. _lastResetConditionsCheck
		/// holds, per spot, the time the spot was first seen NotCharging, or null. Its two entries
		/// match the cap of two spots.
		/// </summary>
		private bool _isResetTimerDisposed = false;
		private Timer _resetTimer;
		private DateTime?[] _lastResetConditionsCheck = { null, null };

		/// <summary>
		/// Serializes ping watchdog ticks so two ticks cannot update the failure counter at once.
		/// nRouterFailedPings counts consecutive ticks in which all three pings failed.
		/// </summary>
		private object _lockRouterCheckerExecution = new object();
		private int nRouterFailedPings = 0;

		/// <summary>
		/// Serializes the body of ReportingTimer_Tick, which NewSoftwareInstallationCheck can also
		/// enter directly.
		/// </summary>
		private object _lockReportingTimerExecution = new object();

		/// <summary>
		/// Counts consecutive CannotOpenComPortException errors from the RFID reader; any other
		/// error type sets it back to zero. More than five in a row ends in a device restart.
		/// </summary>
		private int _cannotOpenComPortExceptions = 0;

		/// <summary>
		/// Itshould be 'true' while downloader hasn't been completed yet.
		/// </summary>
		private bool _isDownloadingSoftware = false;
		/// <summary>
		/// Protects the check-and-set of _isDownloadingSoftware, so only one download runs at a
		/// time.
		/// </summary>
		private object _lockIsDownloadingSoftware = new object();
		/// <summary>
		/// Taken by NewSoftwareInstallationCheck. The bool next to it lets later callers return at
		/// once while a check is running, or after a check has begun a restart.
		/// </summary>
		private object _lockNewSoftwareInstallationCheck = new object();
		private bool _isNewSoftwareInstallationCheckRunning = false;

		/// <summary>
		/// RestartDevice and PowerLoss each hold their own lock, so concurrent triggers run that
		/// shutdown sequence one after another rather than interleaved.
		/// </summary>
		private object _lockRestartDevice = new object();
		private object _lockPowerLoss = new object();

		/// <summary>
		/// Internal protection settings.
		/// </summary>
		private bool _restartAlsoModbusDevices = false;
		/// <summary>
		/// Cached results of GetSelfishMaxChSpotCurrent for spots 0 and 1, filled on demand by
		/// GetMaxChSpotCurrent. Setting it to null after a configuration change forces
		/// recomputation with the new limits.
		/// </summary>
		private int[] _selfishMaxCurrent = null;
		
		/// <summary>
		/// Remembers whether lids were last locked or unlocked, so HandleIecReset can reapply the
		/// same state after the IEC controller resets.
		/// </summary>
		private Socket.LidLocking _lastLidLockingCommand = Socket.LidLocking.Unlock;

		/// <summary>
		/// Whole minutes read from settings when the class loads; HandleConfigUpdate rebuilds them
		/// after a settings reload. GetActiveReservationForUser uses BlockingTimeBeforeReservation
		/// as its look-ahead.
		/// </summary>
		public static TimeSpan BlockingTimeBeforeReservation = new TimeSpan(0, ChStatSettings.Current.BlockingTimeBeforeReservation, 0);
		public static TimeSpan WarningTimeBeforeReservation = new TimeSpan(0, ChStatSettings.Current.WarningTimeBeforeReservation, 0);
		public static TimeSpan WaitingTimeAfterReservationStarted = new TimeSpan(0, ChStatSettings.Current.WaitingTimeAfterReservationStarted, 0);

		/// <summary>
		/// Reporting intervals while waiting and while charging.
		/// </summary>
		private static int DataSendingIntervalWhileWaitingInMs = ChStatSettings.Current.DataSendingIntervalWhileWaiting * StationConstants.MS_IN_SEC;
		/// <summary>
		/// Seconds from settings multiplied by MS_IN_SEC; for example, a setting of 60 gives 60000
		/// ms. HandleConfigUpdate rebuilds these values, and new values apply at the next reporting
		/// reschedule.
		/// </summary>
		private static int DataSendingIntervalWhileChargingInMs = ChStatSettings.Current.DataSendingIntervalWhileCharging * StationConstants.MS_IN_SEC;

		/// <summary>
		/// When Reporting Timer is triggered (either by internal timer schedule, charging status change or reservation manipulation)
		/// the nr of sec to wait before sending report is determined by this static variable.
		/// </summary>
		private static int ReportingIntervalDelayInMs = ChStatSettings.Current.ReportingIntervalDelay * StationConstants.MS_IN_SEC;

		/// <summary>
		/// Interval of the system health status timer.
		/// </summary>
		private static int SystemHealthStatusIntervalInMs = ChStatSettings.Current.SystemHealthStatusInterval * StationConstants.MS_IN_SEC;

		/// <summary>
		/// Number of charging spots = 2.
		/// </summary>
		public static int NrOfChSpots = 2;

		/// <summary>
		///Used for updating of temporary charging ids
		/// </summary>
		internal Zenvibex.ObraNia.ChargingStation.IEC15118.HighLevelCommSessionManager HighLevelCommSessionManager
		{
			get
			{
				return _hlcManager;
			}
		}


		public OperationData OperationData
		{
			get
			{
				// Reloads from OperationsDal only when the cached object is null. Otherwise every
				// caller shares the same instance, so IsInOperation or NumberOfRestarts set on it
				// is seen everywhere in this class.
				if (_operationData == null)
					_operationData = OperationsDal.Get();
				return _operationData;
			}
		}


		public bool IsOutOfOrder { get { return _isOutOfOrder; } }

		internal PrepareForCharging PrepareForCharging { get { return _prepareForCharging; } }

		/// <summary>
		/// Language settings.
		/// </summary>
		public LanguageRes CurrentLanguage
		{
			get
			{
				// The language chosen by the user being authenticated wins over the station
				// default. With no PrepareForCharging, or no session language, the default from
				// settings is used.
				if (_prepareForCharging != null)
				{
					UserSession us = _prepareForCharging.OrphanUserSession;

					if (us != null && us.Language != null)
						return us.Language;
				}
				return _defaultLanguage;
			}
		}

		#endregion

		#region Startup and Stop

		public static Station Instance { get { return _instance; } }

		/// <summary>
		/// Static method for creation of station.
		/// if there is no station instance created inside class, instance will be created and bindings between chargingspots, modbuses, light signals
		/// and other peripherals will be made here.
		/// </summary>
		/// <returns>instance of station for GUI</returns>
		public static Station CreateStation(Modbus modbus, IOController ioController)
		{
			// Double-checked creation: the outer test skips the lock once an instance exists, and
			// the inner test stops a thread that waited on the lock from building another. Later
			// calls ignore their arguments and return the first instance.
			if (_instance == null)
			{
				lock (_lockInstance)
				{
					if (_instance == null)
						_instance = new Station(modbus, ioController);
				}
			}

			return _instance;
		}

		/// <summary>
		/// Station object constructor which is called one from static creatation method.
		/// for initialization of station components modbus and io controller are needed as parameters.
		/// </summary>
		/// <param name="modbus">with this parameter station obtains modbus manager instance instantiated in ServiceStarter/program.cs </param>
		/// <param name="ioController">io controller gives us frontend systemreset option.</param>
		private Station(Modbus modbus, IOController ioController)
		{
			// Order matters: the listener and light signal are built from the same Modbus object
			// before any ChargingSpot, because each spot is constructed with all three.
			_defaultLanguage = LanguageRes.GetDefaultLanguage();

			_modbus = modbus;
			_modbusListener = ModbusListener.Create(_modbus);
			_ioController = ioController;

			_lightSignal = LightSignal.Create(modbus);

			_requiresAuthentication = ChStatSettings.Current.RequiresAuthentication;

			// No user session exists yet, so CurrentLanguage resolves to the default language
			// loaded just above.
			LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_PleaseWait);

			// The handler is attached before the current alert status is read, so an alert raised
			// after this point is still handled. A PrepareForRestart status returns from the
			// constructor before spots, PrepareForCharging and listener handlers are created.
			Alerter.Instance.Alert += new EventHandler<Alerter.AlertEventArgs>(Alerter_Alert);
			if (Alerter.Instance.AlertStatus == Alerter.AlertEnum.Restart)
			{
				RestartDevice(true, "Alerter restart request", false);
			}
			else if (Alerter.Instance.AlertStatus == Alerter.AlertEnum.PrepareForRestart)
			{
				TakeOutOfOrder("Alerter prepare for restart request");
				return;
			}

			// Capped at two because the rest of the class indexes spots 0 and 1; for example,
			// three configured spots leave only the first two in use. LcdHelper gets the same
			// count for its split screen.
			NrOfChSpots = ChStatSettings.Current.ChargingSpots.Length;
			if (NrOfChSpots > 2)
				NrOfChSpots = 2;
			LcdHelper.NrOfChSpots = NrOfChSpots;

			ChStatSettings.ChSpotSettings[] chSpotSettings = ChStatSettings.Current.ChargingSpots;

			// socketInfo carries each spot's phase and socket code to the
			// HighLevelCommSessionManager built after the loop.
			SocketInfo[] socketInfo = new SocketInfo[NrOfChSpots];
			_chargingSpots = new ChargingSpot[NrOfChSpots];
			for (int i = 0; i < NrOfChSpots; i++)
			{
				// A failure on one spot is reported as ErrorWhileStartingStation with HasErrors
				// and followed by a restart request; the loop then moves on to the next spot.
				try
				{
					socketInfo[i] = new SocketInfo();
					socketInfo[i].IsThreePhase = chSpotSettings[i].IsChargingPowerThreePhase;
					socketInfo[i].SocketCode = chSpotSettings[i].SocketCode;

					_chargingSpots[i] = new ChargingSpot(chSpotSettings[i], i, ChStatSettings.Current.HasProtectionPins,
										_modbus, _modbusListener, _lightSignal);

					// Protection and cable events from each spot come back into this class, which
					// routes them to PrepareForCharging or to the spot itself.
					_chargingSpots[i].ProtectionActivated += new ChargingSpot.ProtectionActivatedHandler(ChargingSpot_ProtectionActivated);
					_chargingSpots[i].Socket.CablePluggedInCar += new EventHandler(Socket_CablePluggedInCar);
					_chargingSpots[i].Socket.CablePluggedOutOfCar += new EventHandler(Socket_CablePluggedOut);
				}
				catch (Exception e)
				{
					_log.ErrorException("Sending ErrorWhileStartingStation due to exception:", e);
					MSG.SendEvent(EventType.ErrorWhileStartingStation, chSpotSettings[i].SocketCode, "Could not initialize socket due to exception.", ChargingStatusEnum.HasErrors);
					RestartDevice(true, "Could not initialize socket", false);
				}
			}

			// Registers HandleIecReset as the callback for an IEC controller reset; it reapplies
			// the last lid locking command.
			_modbusListener.AddIecResetStationMethodCall(new WaitCallback(HandleIecReset));

			_hlcManager = new HighLevelCommSessionManager(socketInfo, false);
			// PrepareForCharging receives the lid lock and unlock methods as callbacks, along with
			// its timeout and whether authentication is required.
			_prepareForCharging = new PrepareForCharging(ChStatSettings.Current.PrepForChargingExpiredTime,
														_hlcManager, this,
														LockSocketLids, UnlockSocketLids, _requiresAuthentication);

			_modbusListener.PowerLossDetected += new EventHandler(_modbusListener_PowerLossDetected);
			_modbusListener.IECError += new EventHandler(ModbusListener_IECError);

			// Socket codes are passed in spot order, so the light signal uses the same indexes as
			// _chargingSpots. A failure here is only logged, and startup continues.
			try
			{
				string[] socketNames = new string[_chargingSpots.Length];
				for (int i = 0; i < socketNames.Length; i++)
				{
					socketNames[i] = _chargingSpots[i].Socket.SocketCode;
				}
				_lightSignal.SetUpChargingSpots(socketNames);
			}
			catch (Exception e)
			{
				_log.ErrorException("", e);
			}

			// The left LCD half shows spot 0; the right half is bound only when a second spot
			// exists.
			LcdHelper.LeftTextMethod = new LcdHelper.GetLcdTextDelegate(_chargingSpots[0].GetStatusForLcd);
			if (NrOfChSpots > 1)
				LcdHelper.RightTextMethod = new LcdHelper.GetLcdTextDelegate(_chargingSpots[1].GetStatusForLcd);
			LcdHelper.NewSoftwareInstallationCheck = new LcdHelper.NewSoftwareInstallationCheckDelegate(NewSoftwareInstallationCheck);

			// Due time 0 writes the first extra log entry immediately, then one every 60000 ms.
			// The null state tells ExtraLogging to report IEC flags.
			if (ExtraLoggingUtility.UseExtraLogging)
			{
				_extraLogger = ExtraLoggingUtility.Instance;
				_extraLoggingTimer = new Timer(ExtraLogging, null, 0, 60000);
			}

			// Lets MonitoringHelper replace temporary user and charging ids in this station's
			// sessions once the central system assigns real ones.
			MonitoringHelper.SetMethodsToUpdateTemporaryIds(UpdateTemporaryUserId, UpdateTemporaryChargingId);
		}

		void _modbusListener_PowerLossDetected(object sender, EventArgs e)
		{
			// A power loss reported by the listener is passed to OperationsManager to quit the
			// process, not handled here.
			OperationsManager.Instance.Quit(true, "Station - PowerLoss was reported by ModbusListener");
		}

		void Alerter_Alert(object sender, Alerter.AlertEventArgs e)
		{
			// Restart goes straight to RestartDevice as an error restart. PrepareForRestart only
			// takes the station out of order.
			if (e.Alert == Alerter.AlertEnum.Restart)
				RestartDevice(true, e.Reason, false);
			else if (e.Alert == Alerter.AlertEnum.PrepareForRestart)
				TakeOutOfOrder(e.Reason);
		}


		void ModbusListener_IECError(object sender, EventArgs e)
		{
			try
			{
				// Goes through the static Instance. The exception is caught and logged, so a
				// failure here does not propagate into the listener that raised the event.
				Station.Instance.TakeOutOfOrder("IEC malfunction/communication breakdown");
			}
			catch (Exception ex)
			{
				_log.ErrorException("", ex);
			}
		}

		void ChargingSpot_ProtectionActivated(object sender, EventArgs e)
		{
			try
			{
				ChargingSpot cs = sender as ChargingSpot;

				// The not-working screen is shown only when the user being authenticated has
				// plugged into the spot whose protection tripped. Otherwise the screen is left
				// unchanged.
				if (_prepareForCharging.OrphanUserSession != null && _prepareForCharging.OrphanUserSession.PluggedInSocket == cs.Socket)
				{
					LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_SocketNotWorking, cs.Socket.SocketCode);
					LcdHelper.TurnOnHalfScreenDisplay();
				}
			}
			catch (Exception ex)
			{
				_log.ErrorException("", ex);
			}
		}

		/// <summary>
		/// Called when a cable is plugged into a car.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void Socket_CablePluggedInCar(object sender, EventArgs e)
		{
			try
			{
				// While out of order the event is dropped entirely, without even triggering a
				// report.
				if (_isOutOfOrder)
					return;

				// Triggered before the filters below, so a plug-in is reported even when the event
				// is then ignored.
				TriggerReportingTimer();

				var socket = sender as Socket;

				// Records the plug-in on the shared stopwatch history; Reset clears what was
				// recorded on that stopwatch before.
				var sleepWatch = StopwatchHistoryProvider.GetStopwatch();
				sleepWatch.Reset();
				sleepWatch.Start();
				sleepWatch.AddEvent("Socket #" + socket.SocketCode + " Socket_CablePluggedInCar");

				// Set before the ignore and resume checks, so the HLC manager learns the socket
				// even when PrepareForCharging never sees the event.
				_hlcManager.SetLastUsedSocket(socket.SocketCode);
				if (socket.ChargingSpot.IsIgnoringSocketEvents)
				{
					_log.Debug("Socket_CablePluggedInCar {0}, but IsIgnoringSocketEvents = true", socket.SocketCode);
					return;
				}
				// A spot resuming a session from before the restart is handled by Start, which
				// calls StartCharging directly. PrepareForCharging must not open a second
				// authentication for it.
				if (socket.ChargingSpot.HasChargingSessionToResume)
				{
					_log.Debug("Socket_CablePluggedInCar {0}, but HasChargingSessionToResume = true", socket.SocketCode);
					return;
				}

				// Checked again because another thread may have taken the station out of order
				// while the steps above ran.
				if (_isOutOfOrder)
					return;

				// _prepareForCharging is null after TakeOutOfOrder; the exception is caught below
				// and only logged.
				if (_prepareForCharging == null)
					throw new ApplicationException("_prepareForCharging was null");

				_prepareForCharging.CablePluggedInCar(socket);
			}
			catch (Exception ex)
			{
				_log.ErrorException("", ex);
			}
		}

		/// <summary>
		/// Called when cable is unplugged from the car.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void Socket_CablePluggedOut(object sender, EventArgs e)
		{
			try
			{
				// Unlike the plug-in handler, this runs even while the station is out of order.
				TriggerReportingTimer();

				var socket = sender as Socket;

				if (socket.ChargingSpot.IsIgnoringSocketEvents)
				{
					_log.Debug("Socket_CablePluggedOut {0}, but IsIgnoringSocketEvents = true", socket.SocketCode);
					return;
				}

				// If the spot is NotCharging, the unplug belongs to an authentication in progress
				// or to nothing, so PrepareForCharging decides. Any other status means a session
				// on the spot, which ends through CableUnplugged.
				var chStatus = socket.ChargingSpot.ChargingStatus;
				if (chStatus == ChargingStatusEnum.NotCharging)
				{
					if (_prepareForCharging == null)
						throw new ApplicationException("_prepareForCharging was null");
					// An unplug with no PrepareForCharging flow running is logged for tracing, but
					// it is still passed on.
					if (_prepareForCharging.State == PfcStateEnum.NoPfc)
					{
						_log.Info("Socket_CablePluggedOut on socket {0}. ChargingStatus={1}, PrepareForCharging.State={2}", socket.SocketCode,
							chStatus, _prepareForCharging.State);
					}


					_prepareForCharging.CablePluggedOut(socket);
				}
				else
					socket.ChargingSpot.CableUnplugged();
			}
			catch (Exception ex)
			{
				_log.ErrorException("", ex);
			}
		}


		#endregion

		#region isInternetAvailable


		#region Charging

		/// <summary>
		/// Determines the nr of sec to wait before sending report, depending on whether a charging is in progress
		/// </summary>
		private ChargingStatusEnum ChargingStatus
		{
			// Summarizes the station for outgoing events: OutOfOrder when not in operation,
			// NotCharging if at least one spot is NotCharging, otherwise Charging. For example,
			// spot 0 Charging and spot 1 NotCharging gives NotCharging. Two spots with HasErrors
			// give Charging, since only NotCharging is tested.
			get
			{
				// if station is out of operation
				if (!OperationData.IsInOperation)
					return ChargingStatusEnum.OutOfOrder;

				// if any of the sockets is ready for charging, return 'ReadyForCharging'
				if (_chargingSpots[0].ChargingStatus == ChargingStatusEnum.NotCharging ||
					(_chargingSpots.Length > 1 && _chargingSpots[1].ChargingStatus == ChargingStatusEnum.NotCharging))
				{
					return ChargingStatusEnum.NotCharging;
				}

				// else
				return ChargingStatusEnum.Charging;
			}//get{}
		}//ChargingStatus()

		#endregion

		/// <summary>
		/// This call is made once upon startup.
		/// </summary>
		public void Start()
		{
			// Holding this lock keeps TakeOutOfOrder and PutInOperation from running while startup
			// decides the operating state.
			lock (_lockGoingInOrOutOfOrder)
			{
				_startupWatch.Start();

				// Three or more counted restarts keep the station out of operation. RestartDevice
				// counts a restart only when forced, or when it is an error restart within five
				// minutes of startup.
				if (OperationData.IsInOperation
					&& OperationData.NumberOfRestarts >= 3)
				{
					OperationData.IsInOperation = false;
				}

				// this is sent so servers can appear online
				MSG.SendEvent(EventType.OperationsIsStarting, "", "", ChargingStatus);
				// Flushed at once so the central system sees the station come online before the
				// slower steps below.
				MSG.FlushEvents();


				bool wasBootNotificationResponseOk = false;



				_log.Info("IEC controller version :: " + _modbusListener.GetIecVersion());

				_log.Info("MonitoringWSAddress = " + ChStatSettings.Current.MonitoringWSAddress);
				_log.Info("MonitoringWSCertificateCheck = " + ChStatSettings.Current.MonitoringWSCertificateCheck);

				CertificatePolicySetting.SetCertificateCheckType(ChStatSettings.Current.MonitoringWSCertificateCheck);

				if (OperationData.IsInOperation
					&& OperationData.NumberOfRestarts >= 3)
				{
					OperationData.IsInOperation = false;
				}

				// The 1.0 protocol sends the starting event again, while OCPP 1.6 sends a boot
				// notification instead; any other value is only logged.
				switch (ChStatSettings.Current.MonitoringCommunicationProtocol)
				{
					case CentralSystemCommProtocolEnum.Zenvibex1_0:
						MSG.SendEvent(EventType.OperationsIsStarting, "", "", ChargingStatus);
						break;
					case CentralSystemCommProtocolEnum.OCPP1_6:
						wasBootNotificationResponseOk = MSG.OCPP1_6_SendBootNotification();
						break;
					default:
						_log.Error("This protocol is not currently supported: " + ChStatSettings.Current.MonitoringCommunicationProtocol);
						break;
				}


				// Handlers are attached in either operating state; the handlers themselves return
				// early while out of order. Listening starts only in the in-operation branch
				// below.
				if (_useRfidReader)
				{
					_rfidReader = RfidReader.Instance;
					_rfidReader.CardSwiped += new EventHandler<CardSwipedArgs>(RfidReader_CardSwiped);
					_rfidReader.ErrorOccurred += new EventHandler<ErrorEventArgs>(RfidReader_ErrorOccurred);
				}

				if (_modbusListener != null)
				{
					_log.Info("IEC controller version :: " + _modbusListener.GetIecVersion());
					// Tells the listener that wiring is finished; the listener is started further
					// down, and only in the in-operation branch.
					_modbusListener.InitializationComplete();
				}

				// In operation: saved reservations are restored before RFID listening starts, so a
				// card or cable event already sees them.
				if (OperationData.IsInOperation)
				{
					_isOutOfOrder = false;
					// Restore last known reservation list from file
					RestoreSavedReservationList();

					if (_useRfidReader)
					{
						bool hasStartedRfid = _rfidReader.StartListening("Starting up station");
						_log.Debug("hasStartedRfid = " + hasStartedRfid.ToString());
					}

					if (_modbusListener != null)
						_modbusListener.Start();

					LcdHelper.TurnOnHalfScreenDisplay();

					// sockets has car plugged, GUI is locked, but charging is not yet started
					// so we have to proceed with charging

					if (_requiresAuthentication)
					{
						// Resume is attempted only when authentication is required. For each spot
						// with a stored session, the code waits up to three seconds, one second
						// per try, for the listener to read the IEC flags so IsCablePluggedInCar
						// reflects the hardware.
						for (int i = 0; i < _chargingSpots.Length; i++)
						{
							if (_chargingSpots[i].HasChargingSessionToResume)
							{
								// I want to wait until modbusListener has read the IEC bits at least once.
								int ixWait = 0;
								while (!_modbusListener.AreIECFlagsUpToDate && ixWait < 3)
								{
									_log.Debug("AreIECFlagsUpToDate = false. Waiting 1s...");
									Thread.Sleep(1000);
									ixWait++;
								}
								_log.Debug("Final: AreIECFlagsUpToDate = " + _modbusListener.AreIECFlagsUpToDate);
								// Cable still in: charging restarts with the stored session. Cable
								// gone: the stored session and its saved charging data are
								// discarded, so nothing resumes later.
								if (_chargingSpots[i].Socket.IsCablePluggedInCar)
								{
									_log.Debug("Station: Socket {0} HasChargingSessionToResume. Cable plugged in.", i + 1);
									_chargingSpots[i].StartCharging.Invoke();
								}
								else
								{
									_log.Debug("Station: Socket {0} HasChargingSessionToResume. Cable NOT plugged in. Charging session will NOT resume.", i + 1);
									_chargingSpots[i].HasChargingSessionToResume = false;
									_chargingSpots[i].UserSession = null;
									StationState.Current.RemoveCurrentChargingData(i, _log);
								}
							}
						}
					}
				}
				else
				{
					// Out of operation: each spot is taken out and the LCD shows the not-working
					// screen. Neither RFID listening nor the listener is started.
					_isOutOfOrder = true;
					foreach (ChargingSpot cs in _chargingSpots)
					{
						cs.TakeOutOfOperation();
					}

					LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_StationNotWorking);
				}

				// Due time 0 with an infinite period makes a one-shot that fires at once.
				// ReportingTimer_Tick reschedules it on each run, and TriggerReportingTimer can
				// pull the next tick forward.
				_reportingTimer = new Timer(new TimerCallback(ReportingTimer_Tick), null, 0, Timeout.Infinite);
				// Fires immediately, then every SystemHealthStatusIntervalInMs.
				_systemHealthStatusTimer = new Timer(new TimerCallback(SystemHealthStatusTimer_Tick), null, 0, SystemHealthStatusIntervalInMs);


				CommunicationWatchdog watchdog = ChStatSettings.Current.CommunicationWatchdog;

				// With the watchdog disabled, both due time and period are infinite, so the timer
				// never fires until SetCommWatchdogTimer changes it. With it enabled, a
				// PingInterval of 60 gives 60000 ms.
				int pingInterval = (watchdog.Enabled ? watchdog.PingInterval * StationConstants.MS_IN_SEC : Timeout.Infinite);
				_routerCheckerTimer = new Timer(new TimerCallback(RouterCheckerTimer_Tick), null, pingInterval, pingInterval);

				Utils.Info(_log, "Station started.");
			}//lock
		}//Start()

		public void TriggerResetTimer()
		{
			// The checks run in order: timer disposed, reset already pending, then the persisted
			// limit of three socket-error restarts.
			if (_isResetTimerDisposed)
			{
				_log.Warn("Reset timer cannot be triggered because it has been disposed");
				return;
			}

			if (_resetTimer != null)
			{
				_log.Warn("Reset timer is already running");
				return;
			}

			// we reset station only a couple of times -> then if the problem remains it's hw problem
			if (_operationData.NumberOfSocketErrorRestarts >= 3)
			{
				_log.Warn("Reset timer will not be triggerred, because NumberOfSocketErrorRestarts = {0}", _operationData.NumberOfSocketErrorRestarts);
				return;
			}

			// Checks every 10 seconds. A spot already NotCharging when the timer starts begins its
			// one-minute wait now; any other spot has no start time yet.
			int intervalMs = 10000;
			_resetTimer = new Timer(new TimerCallback(ResetTimer_Tick), null, intervalMs, intervalMs);
			_log.Warn("Reset timer was triggered at {0}", DateTime.Now);

			for (int i = 0; i < _chargingSpots.Length; i++)
			{
				if (_chargingSpots[i].ChargingStatus == ChargingStatusEnum.NotCharging)
					_lastResetConditionsCheck[i] = DateTime.Now;
				else
					_lastResetConditionsCheck[i] = null;
			}
		}

		public void ResetNumberOfSocketErrorRestarts()
		{
			// Clears the persisted counter so TriggerResetTimer can schedule socket-error resets
			// again.
			_operationData.NumberOfSocketErrorRestarts = 0;
			_log.Warn("NumberOfSocketErrorRestarts was reset to 0");
		}

		private void ResetTimer_Tick(object state)
		{
			// A spot allows a reset when it has errors, or when it has stayed NotCharging for over
			// a minute across ticks; leaving NotCharging clears its start time. For example, spot
			// 0 HasErrors and spot 1 NotCharging since 10:00:00 both allow a reset on the first
			// tick after 10:01:00.
			DateTime now = DateTime.Now;
			bool[] canReset = { false, false };

			for (int i = 0; i < _chargingSpots.Length; i++)
			{
				if (_chargingSpots[i].ChargingStatus == ChargingStatusEnum.NotCharging)
				{
					if (_lastResetConditionsCheck[i] == null)
						_lastResetConditionsCheck[i] = now;
				}
				else
					_lastResetConditionsCheck[i] = null;

				if (_chargingSpots[i].ChargingStatus == ChargingStatusEnum.HasErrors)
					canReset[i] = true;

				if (_lastResetConditionsCheck[i] != null && _chargingSpots[i].ChargingStatus == ChargingStatusEnum.NotCharging && now > _lastResetConditionsCheck[i].Value.AddMinutes(1))
					canReset[i] = true;
			}

			// Every spot must allow the reset; a single-spot station needs only spot 0. The timer
			// is stopped and cleared before restarting, so no second tick can run this again.
			if (canReset[0] && (_chargingSpots.Length == 1 || canReset[1]))
			{
				_log.Warn("Both spots allow reset, now executing reset on socket error!");
				_resetTimer.Change(Timeout.Infinite, Timeout.Infinite);
				_resetTimer.Dispose();
				_resetTimer = null;

				// Counted before the restart, so TriggerResetTimer stops scheduling after three
				// such resets.
				_operationData.NumberOfSocketErrorRestarts++;

				// RestartStation only schedules the restart, ten seconds later, with the Modbus
				// devices included.
				RestartStation("Need to restart due to HasErrors on at least 1 chargingSpot");
			}
		}

		public void TriggerReportingTimer()
		{
			// After Stop or PowerLoss has disposed the timer, calls are refused with a warning.
			if (_isReportingTimerDisposed)
			{
				_log.Warn("Reporting timer cannot be triggered because it has been disposed");
				return;
			}

			try
			{
				// Charging and ChargingPaused both count as charging, which selects the period
				// used while charging instead of the one used while waiting.
				int nrOfChSpotsCharging = _chargingSpots.Where(cs => cs.ChargingStatus == ChargingStatusEnum.Charging
										|| cs.ChargingStatus == ChargingStatusEnum.ChargingPaused)
										.Count();

				// Locks on the timer object, the same object the tick and DisposeReportingTimer
				// lock. The next tick comes after ReportingIntervalDelayInMs; for example, a delay
				// setting of 5 gives 5000 ms. The tick then replaces the period passed here and
				// reschedules as a one-shot.
				lock (_reportingTimer)
				{
					if (nrOfChSpotsCharging == 0)
						_reportingTimer.Change(ReportingIntervalDelayInMs, DataSendingIntervalWhileWaitingInMs);
					else
						_reportingTimer.Change(ReportingIntervalDelayInMs, DataSendingIntervalWhileChargingInMs);
				}
			}
			catch (Exception e)
			{
				_log.ErrorException("", e);
			}

		}

		public void SetCommWatchdogTimer()
		{
			// The watchdog setting decides the final schedule: enabled gives PingInterval seconds
			// for both due time and period, disabled stops the timer. Both branches call Change,
			// so the call on this line never lasts.
			_routerCheckerTimer.Change(ReportingIntervalDelayInMs, DataSendingIntervalWhileWaitingInMs);
			if (ChStatSettings.Current.CommunicationWatchdog.Enabled)
			{
				int pingInterval = ChStatSettings.Current.CommunicationWatchdog.PingInterval * StationConstants.MS_IN_SEC;
				_routerCheckerTimer.Change(pingInterval, pingInterval);
			}
			else
			{
				_routerCheckerTimer.Change(Timeout.Infinite, Timeout.Infinite);
			}

		}



		void SystemHealthStatusTimer_Tick(object state)
		{
			try
			{
				// this will be an indicator of station status sent e.g. every 30s
				if (_isStationStopping)
					return; // safeguard

				Utils.Info(_log, "SystemHealthStatus timer tick... Operations 2.3.4.0 running time: " + _startupWatch.Elapsed.ToString());

				// 1. log stats
				_modbus.LogStatistics();
				// Writes Modbus and listener statistics first, then process and memory figures,
				// then purges old logs once a day.
				_modbusListener.WriteStatistics();

				// 2. record current health status into file
				RecordSystemHealthStatus();

				// 3. delete log files in every 24 hours
				if (_deletingLogFilesTimestamp.Date != DateTime.Now.Date)
				{
					// Compares calendar dates only, so deletion runs on the first tick of each new
					// day. It also runs on the first tick after startup, because the field starts
					// at the minimum date.
					DeleteOldLogFiles();
				}

				Utils.Debug(_log, "Ended SystemHealthStatusTimer Tick");
			}
			catch (Exception e)
			{
				_log.ErrorException("", e);
			}
		}

		/// <summary>
		/// Routine for checking router ping. Then if ping fails 3x, we attemt to reboot router.
		/// </summary>
		/// <param name="state"></param>
		void RouterCheckerTimer_Tick(object state)
		{
			try
			{
				// The watchdog settings are read again on each tick, so a changed address or
				// threshold applies without a restart.
				_log.Debug("RouterCheckerTimer_Tick");

				if (_isStationStopping)
					return; // safeguard

				lock (_lockRouterCheckerExecution)
				{
					_log.Debug("RouterCheckerTimer_Tick execution");
					// 1. run ping
					bool didPingOk = false;

					// read again every time
					CommunicationWatchdog watchdog = ChStatSettings.Current.CommunicationWatchdog;

					string ip = watchdog.PingAddress;

					// Up to three pings per tick, each with a 1000 ms timeout; the tick counts as
					// failed only if all three fail.
					for (int i = 0; i < 3; i++)
					{
						didPingOk = RunPing(ip);
						if (didPingOk)
						{
							break;
						}
					}
					_log.Info("Ping {0} result:{1}", ip, didPingOk);

					// 4. read current station state
					StationState stationState = StationState.Current;

					// 5. update station state
					if (didPingOk)
					{
						// A successful ping clears both the in-memory failure count and the
						// persisted reboot count, so the reboot budget refills.
						nRouterFailedPings = 0;

						// fix state if necessary
						if (stationState.CommunicationWatchdogRestarts != 0)
						{
							stationState.CommunicationWatchdogRestarts = 0;
							stationState.WriteToFile(_log);
							_log.Info("CommunicationWatchdogRestarts reset to 0");
						}
					}
					else
					{
						// Counts failed ticks, not single pings. With
						// RestartAfterFailedSubsequentPings at 5 and a 60 s interval, five failed
						// ticks in a row, about five minutes, lead to the reboot decision.
						nRouterFailedPings++;

						ChargingStatusEnum[] ignoreStatus = new ChargingStatusEnum[] { 
																ChargingStatusEnum.Charging, 
																ChargingStatusEnum.ChargingPaused, 
																ChargingStatusEnum.WaitingForCarReady
															};

						if (nRouterFailedPings >= watchdog.RestartAfterFailedSubsequentPings)
						{
							// No reboot while either spot is Charging, ChargingPaused or
							// WaitingForCarReady. The counter keeps its value, so the next failed
							// tick after charging ends can reboot.
							if (!ignoreStatus.Contains(_instance._chargingSpots[0].ChargingStatus) &&
								(_instance._chargingSpots.Length == 1 || !ignoreStatus.Contains(_instance._chargingSpots[1].ChargingStatus)))
							{
								// 6. if we have n restarts, do nothing
								if (stationState.CommunicationWatchdogRestarts < 3)
								{
									// Persisted before rebooting so the count survives the
									// restart. After three reboots without a successful ping,
									// further failures are only logged until a ping succeeds.
									nRouterFailedPings = 0;
									stationState.CommunicationWatchdogRestarts++;
									stationState.WriteToFile(_log);

									// 7. we do reboot, and increase counter
									_log.Info("Will reboot due to CommunicationWatchdogRestarts <3");
									// A non-error restart, so RestartDevice resets
									// NumberOfRestarts instead of counting it.
									RestartDevice(false, "Will reboot due to CommunicationWatchdogRestarts <3", false);
								}
								else
								{
									_log.Info("No reboot: CommunicationWatchdogRestarts = {0}", stationState.CommunicationWatchdogRestarts);
								}
							}
							else
								_log.Info("Station is filling: will not reboot due to CommunicationWatchdogRestarts <3");
						}
					}
				}
			}
			catch (Exception e)
			{
				_log.ErrorException("", e);
			}
		}



		private bool RunPing(string adr)
		{
			Ping pingSender = new Ping();

			try
			{
				// Any exception during the ping, such as an unresolvable address, is reported as a
				// failed ping rather than thrown.
				OpenNETCF.Net.NetworkInformation.PingReply reply = pingSender.Send(adr, 1000);
				if (reply.Status == OpenNETCF.Net.NetworkInformation.IPStatus.Success)
				{
					return true;
				}

				return false;
			}
			catch
			{
				return false;
			}
		}



		/// <summary>
		/// Called from GUI for system health status purpose
		/// </summary>
		/// <returns></returns>
		public string GetUptime()
		{
			TimeSpan span = _startupWatch.Elapsed;
			// Days are not padded; for example, 1 day, 2 h, 3 min and 4 s give 1.02:03:04.
			return String.Format("{0}.{1:00}:{2:00}:{3:00}", span.Days, span.Hours, span.Minutes, span.Seconds);
		}


		/// <summary>
		/// This timer will ensure a connection with Central System.
		/// </summary>
		/// <param name="state"></param>
		private void ReportingTimer_Tick(object state)
		{
			try
			{
				Utils.Info(_log, "Reporting timer tick... Operations 2.3.4.0 running time: " + _startupWatch.Elapsed.ToString());


				// The shutdown check comes before the lock and nothing is rescheduled, so the
				// reporting chain ends here.
				if (_isStationStopping)
					return; // safeguard


				lock (_lockReportingTimerExecution)
				{


					// With two spots that are both HasErrors or OutOfOrder, the whole station is
					// taken out of order; a single faulty spot is tolerated. A single-spot station
					// skips this check.
					try
					{
						// important thing here: station might have been stopped by "normal root"
						// no need for a timer to stop it. anyway, this "2sockets err" might be created due
						// to cable fault in previous charging
						if (!_isOutOfOrder && _chargingSpots.Length == 2)
						{
							// if one is broken, we can work around it
							// but this is permanent error of both -> station breakdown
							bool firstChSpotInError = _chargingSpots[0].ChargingStatus == ChargingStatusEnum.HasErrors ||
													  _chargingSpots[0].ChargingStatus == ChargingStatusEnum.OutOfOrder;
							if (firstChSpotInError)
							{
								bool secondChSpotInError = _chargingSpots[1].ChargingStatus == ChargingStatusEnum.HasErrors ||
														   _chargingSpots[1].ChargingStatus == ChargingStatusEnum.OutOfOrder;
								if (secondChSpotInError)
								{
									TakeOutOfOrder("ReportingTimer determined that both sockets have errors or are out of order");
								}
							}
						}
					}
					catch (Exception exc)
					{
						_log.ErrorException("While checking socket state", exc);
					}


					// 1. Send Status
					DateTime? ts = null;

					// Only the 1.0 protocol sends a status report and takes reservations and
					// server time from its reply; under OCPP 1.6 a tick only reschedules.
					if (ChStatSettings.Current.MonitoringCommunicationProtocol == CentralSystemCommProtocolEnum.Zenvibex1_0)
					{
						ChStatStatusResponse response = SendGeneralReport_Zenvibex1_0();
						if (response != null)
						{
							ts = response.TstampSynch;
							UpdateReservations(response.Reserv);
						}
					}


					try
					{
						// 2. synhronize time if needed
						if (ts != null)
						{
							// Uses the reply's timestamp; skipped when no reply arrived.
							Utils.SynchronizeTime(_log, ts);
						}
					}
					catch (Exception e)
					{
						_log.ErrorException("", e);
					}
					finally
					{
						// 3. schedule new reportstatus
						if (!_isStationStopping)
						{
							// Runs in finally, so the next tick is scheduled even when no reply
							// came or time sync failed. For example, with
							// DataSendingIntervalWhileWaiting at 300 and no spot charging, the
							// next one-shot tick is due in 300000 ms.
							int nrOfChSpotsCharging = _chargingSpots.Where(cs => cs.ChargingStatus == ChargingStatusEnum.Charging
																		|| cs.ChargingStatus == ChargingStatusEnum.ChargingPaused)
																.Count();

							int newInterval = 0;
							if (nrOfChSpotsCharging == 0)
								newInterval = DataSendingIntervalWhileWaitingInMs;
							else
								newInterval = DataSendingIntervalWhileChargingInMs;

							lock (_reportingTimer)
							{
								_reportingTimer.Change(newInterval, Timeout.Infinite);
							}

							DateTime nextReport = DateTime.Now.AddMilliseconds(newInterval);

							Utils.Debug(_log, "Nxt rpt due: " + nextReport.ToLongTimeString());
						}
						else
							Utils.Debug(_log, "Station is stopping, so we will not schedule another reporting timer");
					}
				}

				Utils.Debug(_log, "Ended ReportingTimer Tick");
			}
			catch (Exception e)
			{
				_log.ErrorException("", e);
			}
		}



		private ChStatStatusResponse SendGeneralReport_Zenvibex1_0()
		{
			// Stays null on any exception, or when shutdown starts mid-report, which the caller
			// treats as no reply.
			ChStatStatusResponse response = null;

			try
			{
				ChStatStatus statusInfo = new ChStatStatus();
				statusInfo.Code = ChStatSettings.Current.StationCode;
				statusInfo.Door = 0; // not currently used
				statusInfo.Moist = 0; // not currently used
				// The temperature comes from the IEC listener and may be null, in which case the
				// log prints 0.
				statusInfo.Temp = _modbusListener.Temperature;
				_log.Debug("Temperature: {0}", statusInfo.Temp ?? 0);
				statusInfo.Tstamp = Utils.GetTimeStamp();

				var sockets = new Common.MonitoringWS.Socket[_chargingSpots.Length];
				for (int i = 0; i < _chargingSpots.Length; i++)
				{
					sockets[i] = new Common.MonitoringWS.Socket();
					sockets[i].Number = _chargingSpots[i].Socket.SocketCode;

					// shutting down application, so don't want to do these calls anymore.
					if (_isStationStopping)
						return null;

					// Optical meters are read into their cache first; other meter types skip this.
					// Shutdown is checked between meter calls, so a report in progress stops at
					// the next check once Stop begins.
					OpticalMeterReadingManager omrm = _chargingSpots[i].MeterReadingManager as OpticalMeterReadingManager;
					if (omrm != null)
						omrm.ReadValuesIntoCache();

					if (_isStationStopping)
						return null;

					// We need to send charged energy inside CurUserEnergy field while charging or waiting for cable to be unplugged
					if ((_chargingSpots[i].ChargingStatus == ChargingStatusEnum.Charging || _chargingSpots[i].ChargingStatus == ChargingStatusEnum.ChargingPaused) && _chargingSpots[i].UserSession != null)
						sockets[i].CurUserEnergy = _chargingSpots[i].GetChargedAmount();
					else
						sockets[i].CurUserEnergy = 0f;


					if (_isStationStopping)
						return null;

					// Current power is reported only while Charging. ChargingPaused reports 0
					// power, even though the charged energy above is still reported.
					if (_chargingSpots[i].ChargingStatus == ChargingStatusEnum.Charging)
						sockets[i].CurPower = _chargingSpots[i].MeterReadingManager.LastCurrentPowerValue;
					else
						sockets[i].CurPower = 0f;

					if (_isStationStopping)
						return null;

					sockets[i].LoadProfileVal = new LoadProfile();
					// Energy is read with high priority. The timestamp sent is the meter manager's
					// time for the energy value.
					sockets[i].LoadProfileVal.EnergyActive = _chargingSpots[i].MeterReadingManager.ReadEnergyActive(TaskPriority.HighPriority);

					if (_isStationStopping)
						return null;

					sockets[i].LoadProfileVal.EnergyReactive = null;

					if (_isStationStopping)
						return null;

					sockets[i].LoadProfileVal.Tstamp = _chargingSpots[i].MeterReadingManager.EnergyActiveTimestamp;

					// Charging and reservation ids are set only when a session exists; ReservId
					// stays null for a session without a reservation.
					if (_chargingSpots[i].UserSession != null)
					{
						sockets[i].ChargId = _chargingSpots[i].UserSession.ChargingId;
						long? reservId = null;
						if (_chargingSpots[i].UserSession.Reservation != null)
							reservId = _chargingSpots[i].UserSession.Reservation.ReservId;
						sockets[i].ReservId = reservId;
					}

					sockets[i].ReservStatId = _chargingSpots[i].GetReservationStatusId();
					sockets[i].ProtStatId = (short)_chargingSpots[i].ProtectionStatus;
					sockets[i].OperStatId = (short)_chargingSpots[i].GetOperationStatus();
					// ParkStatId is always sent as 1.
					sockets[i].ParkStatId = 1;

					Utils.Info(_log, "Socket number: " + sockets[i].Number);
					Utils.Info(_log, "OperStatId: " + sockets[i].OperStatId);
					Utils.Info(_log, "CommStatId: " + sockets[i].CommStatId);
					Utils.Info(_log, "ChargStatId: " + sockets[i].ChargStatId);
				}
				statusInfo.Sockets = sockets;

				if (_isStationStopping)
					return null;

				// Sent once every socket is filled in; the reply carries reservations and server
				// time.
				response = MSG.SendStationStatus(statusInfo);
			}
			catch (Exception e)
			{
				_log.ErrorException("", e);
			}

			return response;
		}


		public void DeleteOldLogFiles()
		{
			// The last folder in the returned list (serviceStarterLogFolderIdx) keeps files for 24
			// hours; every other folder keeps them for 30 days.
			string[] folders = Utils.GetLogFileDirs(_log, false);

			int serviceStarterLogFolderIdx = folders.Length - 1;
			TimeSpan toKeepNonIISFilesFor = new TimeSpan(30, 0, 0, 0);
			TimeSpan toKeepIISFilesFor = new TimeSpan(24, 0, 0);

			DateTime nonIISFilesWhereDeletedBefore = DateTime.Now.Subtract(toKeepNonIISFilesFor);
			DateTime IISFilesWhereDeletedBefore = DateTime.Now.Subtract(toKeepIISFilesFor);

			for (int i = 0; i < folders.Length; i++)
			{
				string folder = folders[i];
				if (!Directory.Exists(folder))
					continue;

				string[] files = Directory.GetFiles(folder);
				foreach (string fileName in files)
				{
					FileInfo file = new FileInfo(fileName);

					// Takes the text after the last dot, lower-cased. A name without a dot yields
					// the whole name and is skipped.
					string fileNameExtension = fileName.Substring(fileName.LastIndexOf('.') + 1).ToLower();
					if (fileNameExtension != "log" && fileNameExtension != "txt")
					{
						_log.Warn("Got a non-log file to delete: " + file.FullName + ". File was NOT deleted.");
						continue; // skip it!
					}

					// && binds tighter than ||, so a file is deleted if it is older than 30 days
					// anywhere, or older than 24 hours in the last folder. For example, a .log
					// written two days ago is deleted from the last folder and kept elsewhere.
					if (file.LastWriteTime < nonIISFilesWhereDeletedBefore || i == serviceStarterLogFolderIdx && file.LastWriteTime < IISFilesWhereDeletedBefore)
					{
						// delete file
						try
						{
							// Read-only is cleared before deleting. A failure on one file is
							// logged, and the loop goes on.
							file.Attributes &= ~FileAttributes.ReadOnly;
							file.Delete();
							_log.Info("Deleted log file " + file.FullName);
						}
						catch (Exception e)
						{
							_log.ErrorException("Problems while deleting " + fileName, e);
						}
					}
				}
			}

			// Stamped after the pass whether or not anything was deleted, so the health tick skips
			// deletion until the next calendar day.
			_deletingLogFilesTimestamp = DateTime.Now;
		}

		/// <summary>
		/// Writes system health status info into ZenvibexLogger
		/// </summary>
		private void RecordSystemHealthStatus()
		{
			List<ProcEntry> procs = new List<ProcEntry>();
			// If enumeration fails, only the failure line and the memory report are logged.
			bool gotProcs = ProcessEnumerator.Enumerate(ref procs);

			if (gotProcs)
			{
				ProcEntry operationsProc = null;
				ProcEntry serviceStarterProc = null;

				uint numTotalThreads = 0;
				foreach (ProcEntry proc in procs)
				{
					// Names are matched in lower case. Thread counts of all processes are summed,
					// not just those of the two matched processes.
					string exeName = proc.ExeName.ToLower();
					if (exeName == "operations.exe")
						operationsProc = proc;
					else if (exeName == "servicestarter.exe")
						serviceStarterProc = proc;

					numTotalThreads += proc.Threads;
				}

				Utils.Debug(_log, GetProcessHealthText(operationsProc, "operations.exe"));
				Utils.Debug(_log, GetProcessHealthText(serviceStarterProc, "serviceStarter.exe"));
				Utils.Debug(_log, "Total threads running on the system: " + numTotalThreads);
			}
			else
			{
				Utils.Debug(_log, "Could not read process info for SystemHealthStatus");
			}

			Utils.MemoryReport(_log);
		}

		private string GetProcessHealthText(ProcEntry proc, string exeName)
		{
			if (proc == null)
				return exeName + " is not running";

			return exeName + " has " + proc.Threads + " threads";
		}

		public void RemoveReservation(Reservation cancelledReservation)
		{
			// A null reservation is ignored. Otherwise the reservation is removed from each spot
			// whose socket code matches, compared case-sensitively.
			if (cancelledReservation != null)
			{
				for (int i = 0; i < _chargingSpots.Length; i++)
				{
					if (_chargingSpots[i].Socket.SocketCode == cancelledReservation.SocketCode)
						_chargingSpots[i].RemoveReservation(cancelledReservation);
				}
			}
		}

		private void UpdateReservations(Reservation[] newReservations)
		{
			// A null list is treated as zero reservations and changes nothing.
			int nReservations = 0;
			if (newReservations != null)
				nReservations = newReservations.Length;
			_log.Debug("Updating with {0} reservation(s)", nReservations);

			// While a downloaded software version waits to install, incoming reservations are only
			// counted and logged, not applied.
			if (IsNewSoftwareInstallUnderway())
			{
				if (newReservations != null)
					_log.Info(nReservations + " reservation(s) were not accepted because a new version of software is waiting to be downloaded.");
			}
			else
			{
				if (newReservations != null)
				{
					for (int i = 0; i < newReservations.Length; i++)
					{
						// Reservations for unknown socket codes are logged and skipped. The
						// accepted event is sent only when the spot's UpdateReservation returns
						// true.
						ChargingSpot cs = GetChargingSpotBySocketCode(newReservations[i].SocketCode);
						if (cs == null)
						{
							string sc = newReservations[i].SocketCode;
							if (sc == null) sc = "null";
							Utils.Info(_log, "Could not add reservation for socket '" + sc + "'");
						}
						else
						{
							if (cs.UpdateReservation(newReservations[i]))
								MonitoringHelper.SendEvent(EventType.NewReservationAccepted, newReservations[i].SocketCode, "", ChargingStatus);
						}
					}

					// must do this to remove old reservations and enter the ones into ongoing charging
					bool updated = PurgeReservationLists();

					// The purge runs after all updates to drop expired entries. The combined list
					// is then saved, and a report is triggered only if the purge changed
					// something.
					SaveReservationList();

					if (updated)
						TriggerReportingTimer();
				}//if newReservations != null

			}//if not new software pending
		}


		/// <summary>
		/// Saves _chargingSpots.ReservationList for both charging spots to "station state".
		/// This is used to restore list if station is turned off by user by mistake or is restarted.
		/// </summary>
		public void SaveReservationList()
		{
			// Reservations of all spots are merged into one list in spot order;
			// RestoreSavedReservationList splits them back by socket code.
			List<Reservation> list = new List<Reservation>();

			foreach (ChargingSpot cs in _chargingSpots)
			{
				list.AddRange(cs.GetReservationList());
			}

			// Replaces the saved list and writes the station state file at once, so the file
			// matches memory after each save.
			StationState.Current.Reservations = list;
			StationState.Current.WriteToFile(_log);
		}

		/// <summary>
		/// Restores reservation list from station state file.
		/// </summary>
		private void RestoreSavedReservationList()
		{
			// load last saved reservations

			if (StationState.Current.Reservations == null)
				return;

			// Called from Start. Reservations whose socket no longer exists are logged and
			// dropped, and the purge afterwards removes those that expired while the station was
			// down.
			foreach (Reservation r in StationState.Current.Reservations)
			{
				ChargingSpot cs = GetChargingSpotBySocketCode(r.SocketCode);
				if (cs == null)
				{
					string sc = r.SocketCode;
					if (sc == null) sc = "null";
					Utils.Info(_log, "Could not add reservation for socket '" + sc + "'");
				}
				else
				{
					cs.UpdateReservation(r);
				}
			}

			// get rid of expired reservations and start charging if necessary
			PurgeReservationLists();
		}

		/// <summary>
		/// Sets the system time to the given time if it differs from the current time.
		/// </summary>
		private void SynchronizeTime(DateTime? newTime)
		{
			// A null time leaves the clock alone. A server time later than local time is applied
			// at once; an earlier one only when it lags by more than one second. For example,
			// local 12:00:05 against server 12:00:03 differs by 2 s, so the clock is set back;
			// server 12:00:04.5 changes nothing.
			if (newTime == null)
				return;

			// station has to use local time (DST awareness)
			// Backoffice return UTC, so we need to convert it here
			TimeSpan timeZoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(newTime.Value);
			DateTime localTime = newTime.Value.Subtract(timeZoneOffset);

			// do not synchronize time if time difference is less than tolerance
			TimeSpan toleranceForTimeSynchronization = new TimeSpan(0, 0, 1);
			TimeSpan timeDifference = (TimeSpan)(DateTime.Now - newTime); // if server time is later, then this difference will be positive

			if (newTime < DateTime.Now)
			{
				if (timeDifference > toleranceForTimeSynchronization)
					// It has happened that date turned 23:09 to 23:08 which means lost event records in the socket controller.
					Utils.SetTime(_log, (DateTime)newTime);
			}
			else
			{
				Utils.SetTime(_log, (DateTime)newTime);
			}
		}




		#endregion

		#region RFID


		/// <summary>
		/// When user swippes card, RFID raises this event.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void RfidReader_CardSwiped(object sender, CardSwipedArgs e)
		{
			try
			{
				// Swipes are ignored while out of order, and, a few lines down, while an RFID
				// authentication is already running.
				if (_isOutOfOrder)
					return;

				Utils.Info(_log, "Card identifier: " + e.CardIdentifier);

				if (_prepareForCharging == null)
					throw new ApplicationException("_prepareForCharging was null");
				if (_prepareForCharging.IsRfidAuthenticationInProgress) return;

				// A card that matches a spot's session belongs to a user already on that spot. Any
				// other card starts a new authentication.
				ChargingSpot cs = GetChargingSpotByCard(e.CardIdentifier);
				// if the card is not blocked for charging, we perform authentication

				// authentication is canceled when 1. authentication fails or 2. authentication succeeds and charging is stopped normally
				// authentication HAS to be initiated -> RFID card must be present

				if (cs == null)
				{
					// When the station needs no authentication, an unmatched card is replaced by
					// the configured free-charging card number, and authentication proceeds with
					// that number.
					if (!ChStatSettings.Current.RequiresAuthentication)
					{
						e.CardIdentifier = ChStatSettings.Current.CardNumberForFreeCharging;
						_log.Warn("Card swipped, but station doesnt need authentication. CardIdentifier is set to id for free charging: {0}", e.CardIdentifier);
					}

					// we need to reset "requires authentication state"
					PrepareForCharging.AuthenticateUserResult aur = _prepareForCharging.AuthenticateUser(AuthenticationTypeEnum.RfidCard, e.CardIdentifier);
					// StartChargingIfAppropriate uses the authentication result to decide whether
					// charging begins now.
					_prepareForCharging.StartChargingIfAppropriate(aur);
				}
				else
				{
					// So RFID card is registered to authentication even though we are in the middle of charging.

					if (cs.ChargingStatus == ChargingStatusEnum.Charging
						|| cs.ChargingStatus == ChargingStatusEnum.ChargingPaused
						|| cs.ChargingStatus == ChargingStatusEnum.WaitingForCarReady)
					{
						// we must queue this event before we call StopCharging, otherwise following process will cause restart
						MonitoringHelper.QueueEventWithoutSending(EventType.UserLogOutWithRFID, cs.Socket.SocketCode, "", ChargingStatus);
						// A second swipe of the same card during Charging, ChargingPaused or
						// WaitingForCarReady stops that session; in any other status the swipe is
						// ignored.
						cs.StopCharging(true, null, null, false);
					}
					else
					{
						Utils.Info(_log, "This user is using charging spot " + cs.Socket.SocketCode + ", but is not charging. We'll ignore the RFID swipe.");
					}
				}
			}
			catch (Exception ex)
			{
				_log.ErrorException("", ex);
			}
		}

		/// <summary>
		/// When RFID reader reports an error, we try to restart listening.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void RfidReader_ErrorOccurred(object sender, ErrorEventArgs e)
		{
			try
			{
				if (_isOutOfOrder)
					return;

				// A ThreadAbortException means the reader thread is being torn down, so no
				// recovery is attempted.
				if (e.Exception is ThreadAbortException)
					return;

				if (e.Exception is CannotOpenComPortException)
					_cannotOpenComPortExceptions++;
				else
					_cannotOpenComPortExceptions = 0;

				// The sixth consecutive COM port failure raises the count to 6 and throws; the
				// catch below reports the error and restarts the device.
				if (_cannotOpenComPortExceptions > 5)
				{
					throw new ApplicationException("Število zaporednih napak (" + _cannotOpenComPortExceptions + ") pri odpiranju COM porta je preseglo dovoljeno mejo.");
				}

				if (_isStationStopping)
					return;

				MonitoringHelper.SendEvent(EventType.ErrorInCommunicationWithRFID, "", e.Exception.ToString(), ChargingStatus);

				// Frame errors get a six-second pause before the reader restarts; shutdown is
				// checked again after the pause.
				if (e.Exception is RfidFrameException)
				{
					Thread.Sleep(6000);
					if (_isStationStopping)
						return;
				}

				// Listening is stopped and paused for one second before the error is cleared and
				// listening restarts.
				if (_rfidReader.IsListening)
				{
					_rfidReader.StopListening("Rfid Reader Error Occurred");
					Thread.Sleep(1000);
				}

				_rfidReader.CleanError();
				_rfidReader.StartListening("After ErrorOccurred");
			}
			catch (Exception ex)
			{
				// Any failure during recovery, including the COM port limit, ends in an error
				// restart.
				_log.ErrorException("Could not fix RFID reader error. Sending event ErrorInCommunicationWithRFID. Reason:", ex);
				MonitoringHelper.SendEvent(EventType.ErrorInCommunicationWithRFID, "", "Could not fix RFID reader error.", ChargingStatus);
				RestartDevice(true, "Could not fix RFID reader error.", false);
			}
		}
		#endregion

		#region Load Profiles and Reports

		public int SetLoadProfile(DsmSchedule[] dsmSchedule)
		{
			// Returns 0 on success and 1 on any failure; the exception is only logged.
			try
			{
				DsmScheduleManager.Add(dsmSchedule);
				return 0;
			}
			catch (Exception e)
			{
				_log.ErrorException("", e);
				return 1;
			}
		}

		public int ClearLoadProfiles(int? ChSocCode, int? id)
		{
			// Null arguments are passed to DsmScheduleManager.Remove unchanged; the result codes
			// match SetLoadProfile.
			try
			{
				_log.Debug("delete load profile {0} {1}", ChSocCode, id);
				DsmScheduleManager.Remove(ChSocCode, id);
				return 0;
			}
			catch (Exception e)
			{
				_log.ErrorException("", e);
				return 1;
			}
		}

		/// <summary>
		/// Creates a detailed report of station and charging spots for the web console.
		/// </summary>
		/// <returns></returns>
		public DetailedStationReport CreateReportForWebConsole()
		{
			// Builds a snapshot for the web console without changing any state.
			DetailedStationReport report = new DetailedStationReport();
			report.ChargingSpots = new DetailedChSpotReport[_chargingSpots.Length];
			report.IsDownloadingNewSoftware = _isDownloadingSoftware;
			report.LastFailedSocketControllerPoll = _modbusListener.LastFailedSocketControllerPoll();
			report.LastSucessfulSocketControllerPoll = _modbusListener.LastSucessfulSocketControllerPoll();
			report.LastFailedWSConnection = MonitoringHelper.GetLastFailedConnection();
			report.LastSucessfulWSConnection = MonitoringHelper.GetLastSucessfulConnection();

			for (int i = 0; i < _chargingSpots.Length; i++)
			{
				ChargingSpot cs = _chargingSpots[i];
				DetailedChSpotReport chSpotReport = new DetailedChSpotReport();
				chSpotReport.SocketCode = cs.Socket.SocketCode;
				chSpotReport.ChargingStatus = cs.ChargingStatus;
				chSpotReport.ChSpotAvailability = cs.GetChSpotStatus().Status;
				chSpotReport.IsContactorOn = cs.SocketControllerStates.FeedbackState != FeedbackStateEnum.AllOff;
				chSpotReport.IsSocketInWorkingOrder = cs.Socket.IsInWorkingOrder;
				chSpotReport.IsCablePluggedIn = cs.Socket.IsCablePluggedInCar;
				chSpotReport.ProtectionStatus = cs.ProtectionStatus;
				chSpotReport.OperationStatus = cs.GetOperationStatus();
				chSpotReport.LastMeterValue = cs.MeterReadingManager.LastMeterValue;
				chSpotReport.LastMeterValueTimestamp = cs.MeterReadingManager.LastMeterValueTimestamp;
				chSpotReport.LastCurrentPowerValue = cs.MeterReadingManager.LastCurrentPowerValue;
				chSpotReport.LastCurrentPowerValueTimestamp = cs.MeterReadingManager.LastCurrentPowerValueTimestamp;
				chSpotReport.LastSucessfulMeterRead = cs.MeterReadingManager.LastSucessfulMeterRead();
				chSpotReport.LastFailedMeterRead = cs.MeterReadingManager.LastFailedMeterRead();

				// User id, reservation flag and charged amount are filled in only when the spot's
				// session carries a user id.
				if (cs.UserSession != null && cs.UserSession.UserId.HasValue)
				{
					chSpotReport.UserId = cs.UserSession.UserId;
					chSpotReport.UserHasReservation = cs.UserSession.Reservation != null;
					chSpotReport.ChargedAmount = cs.GetChargedAmount();
				}

				chSpotReport.ReservationStatusId = cs.GetReservationStatusId();
				report.ChargingSpots[i] = chSpotReport;
			}

			return report;
		}

		#endregion

		#region Get(al)Stuff

		/// <summary>
		/// Transforms list of charging spot class for messaging and code readibility
		/// </summary>
		/// <param name="chSpots">returns list of socket names to which reservation cannot be made</param>
		/// <returns></returns>
		public string GetSocketNames(List<ChargingSpot> chSpots)
		{
			// Joins socket codes with a comma and a space, so spots 1 and 2 give "1, 2"; an empty
			// list gives an empty string.
			string socketNames = "";
			foreach (ChargingSpot cs in chSpots)
			{
				if (socketNames == "")
					socketNames = cs.Socket.SocketCode;
				else
					socketNames += ", " + cs.Socket.SocketCode;
			}

			return socketNames;
		}

		/// <summary>
		/// Gets list of available chargingSpots.
		/// if reservation is not expired, we can't make another reservation.
		/// </summary>
		/// <returns>returns list of available charging spots</returns>
		public List<ChargingSpot> GetAvailableChargingSpots()
		{
			List<ChargingSpot> freeChSpots = new List<ChargingSpot>();

			// Expired reservations are purged first so the availability below is current, and a
			// report is triggered if anything was purged.
			if (PurgeReservationLists())
				TriggerReportingTimer();

			foreach (ChargingSpot cs in _chargingSpots)
			{
				// Both Available and ReservedAvailable count as free.
				ChSpotStatus status = cs.GetChSpotStatus();
				if (status.Status == ChSpotAvailabilityEnum.Available ||
					status.Status == ChSpotAvailabilityEnum.ReservedAvailable)
					freeChSpots.Add(cs);
			}

			return freeChSpots;
		}

		/// <summary>
		/// Finds charging spot using it's socket code.
		/// </summary>
		/// <param name="socketCode">codes are 1 and 2, but obtained from web service</param>
		/// <returns>found socket</returns>
		public ChargingSpot GetChargingSpotBySocketCode(string socketCode)
		{
			// Exact, case-sensitive match; returns null when no spot has that code.
			return _chargingSpots.Where(cs => cs.Socket.SocketCode == socketCode).FirstOrDefault();
		}

		/// <summary>
		/// Gets reservation of user if found.
		/// </summary>
		/// <param name="userId">variable comes from backoffice after authentication</param>
		/// <returns>returns reservation for requested user</returns>
		public Reservation GetActiveReservationForUser(int userId)
		{
			// remove expired reservations
			if (PurgeReservationLists())
				TriggerReportingTimer();

			// get reservation of user that is closest to current time
			Reservation activeReservation = null;
			// Only the first reservation of each spot is examined. Among those belonging to this
			// user, the one starting earliest wins.
			foreach (ChargingSpot cs in _chargingSpots)
			{
				Reservation nextReservation = cs.GetFirstReservation();
				if (nextReservation != null)
				{
					if (nextReservation.UserId == userId)
					{
						if (activeReservation == null)
							activeReservation = nextReservation;
						else
							if (nextReservation.From < activeReservation.From)
								activeReservation = nextReservation;
					}
				}
			}//foreach

			// A reservation is returned only if it starts before now plus
			// BlockingTimeBeforeReservation. For example, with 15 minutes at 10:00, a reservation
			// from 10:10 is returned and one from 10:20 gives null.
			if (activeReservation == null)
				return null;

			// validate period of reservation
			if (activeReservation.From < DateTime.Now.Add(BlockingTimeBeforeReservation))
				return activeReservation;

			return null;
		}//GetActiveReservationForUser()


		/// <summary>
		/// List of reservations is volotile. It needs to be sorted while used.
		/// </summary>
		/// <returns></returns>
		private bool PurgeReservationLists()
		{
			bool updated = false;
			foreach (ChargingSpot cs in _chargingSpots)
			{
				// The purge call comes first in the expression so || never skips it once updated
				// is true; every spot is purged.
				updated = cs.PurgeReservationList() || updated;
			}

			return updated;
		}

		private ChargingSpot GetChargingSpotByCard(string cardNumber)
		{
			// Finds the spot whose session was started with this card serial, or null when none
			// was.
			return _chargingSpots.Where(cs => cs.UserSession != null && cs.UserSession.CardSerial == cardNumber).FirstOrDefault();
		}

		#endregion

		/// <summary>
		/// Takes the station and all charging spots out of order.
		/// </summary>
		/// <param name="reason"></param>
		public void TakeOutOfOrder(string reason)
		{
			// Shares its lock with Start and PutInOperation, so going in and out of order do not
			// interleave.
			lock (_lockGoingInOrOutOfOrder)
			{
				try
				{
					Utils.Info(_log, "TakeOutOfOrder Started. Reason: " + reason);

					// The flag is set first, so card, cable and remote handlers stop accepting
					// work while the rest of this method runs.
					_isOutOfOrder = true;
					LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_StationNotWorking);

					lock (_lockPFC)
					{
						// A running flow is reset first so it leaves no pending actions; a few
						// steps later it is disposed and nulled.
						if (_prepareForCharging != null && _prepareForCharging.State != PfcStateEnum.NoPfc)
						{
							_prepareForCharging.Reset("TakeOutOfOrder", true); // otherwise this still has awaiting actions
						}
					}

					for (int i = 0; i < _chargingSpots.Length; i++)
					{
						// Null entries are skipped, since construction can fail before every spot
						// is created.
						if (_chargingSpots[i] != null)
							_chargingSpots[i].TakeOutOfOperation();
					}

					_log.Debug("Station.TakeOutOfOrder: after taking charging spots out of order");

					LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_StationNotWorking);

					if (_prepareForCharging != null)
					{
						_prepareForCharging.Dispose();
						_prepareForCharging = null;
					}
					_log.Debug("### TakeOutOfOrder: _prepareForCharging disposed");

					_lightSignal.RedCircle();
					_log.Debug("### TakeOutOfOrder: _lightSignal.RedCircle()");
					_log.Debug("### TakeOutOfOrder: Skipping _rfidReader.StopListening");

					_log.Debug("### TakeOutOfOrder: Before _modbusListener.Stop()");
					// The RFID reader keeps listening, and its events are dropped through
					// _isOutOfOrder. The listener is stopped so it reports nothing further.
					_modbusListener.Stop();
					_log.Debug("### TakeOutOfOrder: After _modbusListener.Stop()");

					// Queued, then flushed, so the out-of-operation event goes out now, after any
					// events queued earlier.
					MonitoringHelper.QueueEventWithoutSending(EventType.StationOutOfOperation, "", "", ChargingStatus);
					MonitoringHelper.FlushEvents();

					Utils.Info(_log, "TakeOutOfOrder Finished");
				}
				catch (Exception e)
				{
					_log.ErrorException("TakeOutOfOrder Finished with exception", e);
				}
				finally
				{
					// In finally, so the central system gets a fresh status report even when a
					// step above failed.
					TriggerReportingTimer();
				}
			}//lock
		}

		/// <summary>
		/// Applies a configuration update, either by restarting or by reloading the settings.
		/// </summary>
		/// <param name="request"></param>
		public void HandleConfigUpdate(ConfigUpdateRequest request)
		{
			// A change that needs a restart also resets the Modbus devices. Otherwise the settings
			// are reloaded and each derived value is pushed to PrepareForCharging and the spots.
			if (request.NeedsRestart)
			{
				_restartAlsoModbusDevices = true;
				RestartDevice(false, "Due to configuration update", false);
			}
			else if (request.WasConfigUpdated)
			{
				ChStatSettings.ReloadCurrent();
				// Nulling the cache makes GetMaxChSpotCurrent recompute each spot's limits from
				// the new settings.
				_selfishMaxCurrent = null;

				BlockingTimeBeforeReservation = new TimeSpan(0, ChStatSettings.Current.BlockingTimeBeforeReservation, 0);
				WarningTimeBeforeReservation = new TimeSpan(0, ChStatSettings.Current.WarningTimeBeforeReservation, 0);
				WaitingTimeAfterReservationStarted = new TimeSpan(0, ChStatSettings.Current.WaitingTimeAfterReservationStarted, 0);

				if (_prepareForCharging != null)
					_prepareForCharging.UpdatePrepForChargingExpiredTime(ChStatSettings.Current.PrepForChargingExpiredTime);

				// The new reporting intervals take effect at the next reporting reschedule or
				// trigger.
				DataSendingIntervalWhileWaitingInMs = ChStatSettings.Current.DataSendingIntervalWhileWaiting * StationConstants.MS_IN_SEC;
				DataSendingIntervalWhileChargingInMs = ChStatSettings.Current.DataSendingIntervalWhileCharging * StationConstants.MS_IN_SEC;
				ReportingIntervalDelayInMs = ChStatSettings.Current.ReportingIntervalDelay * StationConstants.MS_IN_SEC;
				SystemHealthStatusIntervalInMs = ChStatSettings.Current.SystemHealthStatusInterval * StationConstants.MS_IN_SEC;

				// The default culture is set before the default language is reloaded, so the
				// language follows the new culture.
				LanguageRes.DefaultCulture = ChStatSettings.Current.DefaultCulture;
				_defaultLanguage = LanguageRes.GetDefaultLanguage();

				if (_prepareForCharging != null)
					_prepareForCharging.HandleConfigUpdate(ChStatSettings.Current);
				_requiresAuthentication = ChStatSettings.Current.RequiresAuthentication;

				foreach (ChargingSpot cs in _chargingSpots)
				{
					cs.HandleConfigUpdate(ChStatSettings.Current);
				}
			}
		}

		/// <summary>
		/// Takes station out of operation on request from web service.
		/// </summary>
		/// <param name="request"></param>
		/// <returns>0 == OK, 1 == already out of operation, 2 == wrong ChStatCode</returns>
		public int TakeOutOfOperation(TakeOutOfOperationRequest request)
		{
			// Code 2 is checked after code 1 and overrides it, so an out-of-operation station with
			// a wrong code returns 2. Station codes are compared case-insensitively.
			int returnValue = 0;

			if (!OperationData.IsInOperation)
			{
				returnValue = 1;
			}

			if (request.ChStatCode.ToLower() != ChStatSettings.Current.StationCode.ToLower())
			{
				returnValue = 2;
			}

			if (returnValue == 0)
			{
				// The persisted flag is cleared before TakeOutOfOrder, so its event reports
				// OutOfOrder, and Start keeps the station out after a restart.
				OperationData.IsInOperation = false;
				TakeOutOfOrder("TakeOutOfOperationRequest from web service");
			}

			return returnValue;
		}

		/// <summary>
		/// Puts station into operation on request from web service.
		/// </summary>
		/// <param name="request"></param>
		/// <returns>0 == OK, 1 == already in operation, 2 == wrong ChStatCode, 3 == failed</returns>
		public int PutInOperation(PutInOperationRequest request)
		{
			lock (_lockGoingInOrOutOfOrder)
			{
				int returnValue = 0;

				// Returns 1 only when both the persisted flag and the runtime flag say in
				// operation. A station taken out of order at runtime, for example after an IEC
				// error, can therefore be put back. A wrong station code still overrides with 2.
				if (OperationData.IsInOperation && !_isOutOfOrder)
				{
					returnValue = 1;
				}

				if (request.ChStatCode.ToLower() != ChStatSettings.Current.StationCode.ToLower())
				{
					returnValue = 2;
				}

				if (returnValue == 0)
					returnValue = PutInOperationInternal("PutInOperationRequest from web service");

				return returnValue;
			}//lock
		}

		/// <summary>
		/// Puts station into operation on request from web UI.
		/// </summary>
		/// <returns>0 == OK, 1 == already in operation, 3 == failed</returns>
		public int PutInOperationFromWebUI()
		{
			lock (_lockGoingInOrOutOfOrder)
			{
				int returnValue = 0;

				// Same rule as PutInOperation but without a station code check, so the result is
				// 0, 1 or 3.
				if (OperationData.IsInOperation && !_isOutOfOrder)
				{
					returnValue = 1;
				}

				if (returnValue == 0)
					returnValue = PutInOperationInternal("PutInOperationFromWebUI");

				return returnValue;
			}//lock
		}

		/// <summary>
		/// Must be called while holding _lockGoingInOrOutOfOrder.
		/// </summary>
		private int PutInOperationInternal(string logText)
		{
			// path records how far the sequence got, for the failure log; for example, a failure
			// while putting spot 1 into operation logs ABC01.
			string path = "A";
			try
			{
				_log.Info(logText);
				path += "B";

				// A new PrepareForCharging replaces the old one, which is disposed first; after
				// TakeOutOfOrder the field is null, and this restores it.
				lock (_lockPFC)
				{
					if (_prepareForCharging != null)
						_prepareForCharging.Dispose();
					_prepareForCharging = new PrepareForCharging(ChStatSettings.Current.PrepForChargingExpiredTime,
																_hlcManager, this,
																LockSocketLids, UnlockSocketLids, _requiresAuthentication);
				}
				path += "C";

				for (int i = 0; i < _chargingSpots.Length; i++)
				{
					path += i;
					_chargingSpots[i].PutInOperation();
				}
				path += "D";

				_lightSignal.GreenFlashingCircle();
				path += "E";

				if (_useRfidReader)
					_rfidReader.StartListening("PutInOperation");
				// The listener is started whether or not the RFID reader is in use.
				_modbusListener.Start();
				path += "F";

				MonitoringHelper.QueueEventWithoutSending(EventType.PutInOperationSuccessful, "", "", ChargingStatus);

				// Both flags are set only after every step succeeded. On failure, TakeOutOfOrder
				// takes _lockGoingInOrOutOfOrder again, which works because a monitor is
				// re-entrant for the thread holding it, and 3 is returned.
				OperationData.IsInOperation = true;
				_isOutOfOrder = false;

				LcdHelper.WriteWelcomeScreen();

				Utils.Info(_log, "PutInOperation Finished");
				TriggerReportingTimer();
				return 0;
			}
			catch (Exception e)
			{
				_log.ErrorException("PutInOperation failed. Path:" + path, e);
				MonitoringHelper.QueueEventWithoutSending(EventType.PutInOperationFailed, "", "", ChargingStatus);
				TakeOutOfOrder("PutInOperation failed");
				return 3;
			}
		}

		/// <summary>
		/// Must be accessible to be called from ServiceStarter
		/// </summary>
		public void Stop(bool beginStoppingModbus)
		{

			// The flag is checked and set without a lock; the first caller proceeds, and later
			// callers log and return.
			if (_isStationStopping)
			{
				_log.Info("Station is stopping or is already stopped");
				return;
			}

			_log.Info("Station Stopping");

			_isStationStopping = true;

			try
			{
				// The listener, spots and contactors are shut down here only when the station is
				// persisted as in operation.
				if (OperationData.IsInOperation)
				{
					if (!_isOutOfOrder)
						TakeOutOfOrder("Station Stopping");

					_modbusListener.Stop();

					for (int i = 0; i < _chargingSpots.Length; i++)
					{
						_chargingSpots[i].Contactor.Dispose();
					}
				}

				// RestartDevice passes false, because it stops, closes and disposes Modbus itself
				// afterwards.
				if (beginStoppingModbus)
					_modbus.BeginStopping();

				DisposeReportingTimer();
				DisposeSystemHealthStatusTimer();
				DisposeRouterCheckerTimer();

				// DLMS meter queues are told to stop, polled every 500 ms until they report
				// shutdown, then disposed. Other meter types need no wait.
				for (int i = 0; i < _chargingSpots.Length; i++)
				{
					if (_chargingSpots[i].MeterReadingManager is DlmsMeterReadingManager)
					{
						MeterTaskQueue mtq = (_chargingSpots[i].MeterReadingManager as DlmsMeterReadingManager).ReadingQueue;
						if (!mtq.HasShutDown)
							mtq.StopProcessingTasks();

						while (!mtq.HasShutDown)
						{
							System.Threading.Thread.Sleep(500);
						}

						mtq.Dispose();
					}
				}

				DisposeLightSignal();

				SoundHelper.DisposeResources();

				// Flushed last, so events from the steps above are sent before exit.
				MonitoringHelper.FlushEvents();
			}
			catch (Exception e)
			{
				_log.ErrorException("", e);
			}

			Utils.Info(_log, "Station.Stop Finished");
		}

		public void RestartModbusNode(int slave)
		{
			// Retries once when the first reboot command reports failure; the second result is not
			// checked.
			if (!_ioController.RebootModbusNode(slave))
				_ioController.RebootModbusNode(slave);
		}

		public void RestartDeviceAfterPutInOperation()
		{
			// Includes the Modbus devices in the reset, as a non-error restart.
			_restartAlsoModbusDevices = true;
			RestartDevice(false, "PutInOperationFromWebUI", false);
		}

		public void RestartDevice(bool dueToError, string explanation, bool forceNrOfRestartsIncrement = false)
		{
			lock (_lockRestartDevice)
			{
				try
				{
					if (_log == null)
					{
						_log = ZenvibexLogger.GetLogger();
					}
					Utils.Info(_log, "RestartDevice Started");

					// NumberOfRestarts grows only for forced increments or for error restarts
					// within five minutes of startup; any other restart sets it to 0. For example,
					// three error restarts each two minutes after start bring it to 3, and Start
					// then keeps the station out of operation.
					bool incrementRestarts = false;
					if (forceNrOfRestartsIncrement)
					{
						incrementRestarts = true;
					}
					else
					{
						TimeSpan sinceLastRestart = new TimeSpan(0, 5, 0);
						if (dueToError && _startupWatch.Elapsed < sinceLastRestart)
							incrementRestarts = true;
					}

					if (incrementRestarts)
						OperationData.NumberOfRestarts++;
					else
						OperationData.NumberOfRestarts = 0;

					string message = "";
					if (dueToError)
						message = "Restart due to error: " + explanation;
					else
						message = "Normal restart: " + explanation;

					// Sent before Stop, which flushes events and disposes the helpers.
					MonitoringHelper.SendEvent(EventType.StationInRestartSequence, "", message, ChargingStatus);

					Stop(false);
				}
				catch (System.Threading.ThreadAbortException) { }
				catch (Exception e)
				{
					_log.ErrorException("", e);
				}
				finally
				{
					// The finally runs even when Stop threw. With _restartAlsoModbusDevices set, a
					// full system reset is sent; otherwise only the ARM restart. Each command is
					// retried once on failure, and the flag is cleared after use.
					if (_restartAlsoModbusDevices)
					{
						if (!_ioController.SendResetSystemCommand())
						{
							_ioController.SendResetSystemCommand();
						}
						_restartAlsoModbusDevices = false;
					}
					else
					{
						if (!_ioController.SendRestartARMCommand())
							_ioController.SendRestartARMCommand();
					}

					// Errors from the Modbus and helper cleanup are swallowed, so execution
					// reaches the suspend and exit below.
					try
					{
						_modbus.BeginStopping();
						_modbus.Close();
						_modbus.Dispose();
					}
					catch { }

					try
					{
						LcdHelper.DisposeResources();
						SoundHelper.DisposeResources();
						MonitoringHelper.DisposeResources();
					}
					catch { }

					// Suspends Windows and ends the application, whichever path led here.
					Utils.SuspendWindows(_log);
					Application.Exit();
				}
			}//lock
		}

		private void ExtraLogging(object objMsg)
		{
			if (!ExtraLoggingUtility.UseExtraLogging)
				return;

			try
			{
				string message;

				// Null state comes from the minute timer and logs the IEC flags in binary, so
				// flags 5 become 101. Any other state is logged through ToString.
				if (objMsg == null)
				{
					short flags = 0;
					int nrOfFailedReadings = 0;
					_modbusListener.GetIecReadingStatus(ref flags, ref nrOfFailedReadings);
					string flagsStr = Convert.ToString(flags, 2);
					if (nrOfFailedReadings == 0)
					{
						message = string.Format("ModbusListener flags: {0}", flagsStr);
					}
					else
					{
						message = string.Format("{0} failed IEC readings. Last flags were {1}", nrOfFailedReadings, flagsStr);
					}
				}
				else
				{
					message = objMsg.ToString();
				}
				_extraLogger.Write(message);
			}
			catch (Exception e)
			{
				_log.ErrorException("", e);
			}
		}

		internal void PowerLoss()
		{
			lock (_lockPowerLoss)
			{
				try
				{
					Utils.Info(_log, "Station Power Loss Procedure starting...");

					// Shutdown timers
					_isStationStopping = true;

					// Timers are disposed first, with the stopping flag already set, so no report
					// or watchdog action starts during power loss.
					DisposeReportingTimer();
					DisposeSystemHealthStatusTimer();
					DisposeRouterCheckerTimer();

					// Shut down modbus listener (because we don't want it to report anything)
					_modbusListener.IsStationOutOfOrder = true;
					// The listener is marked out of order and stopped so it reports nothing.
					// Modbus only begins stopping here, and is closed after the spots.
					_modbusListener.Stop();
					// Shut down modbus manager
					_modbus.BeginStopping();

					_log.Debug("Foregoing Rfid reader");
					// Attension: we do not shutdown Rfid since reading takes place in different subroutine

					// Take Station and all Charging Spots out of order so they don't send any DI/CI messages
					if (!_isOutOfOrder)
					{
						// Spots get PowerLoss instead of TakeOutOfOperation, and only if the
						// station was still in order; the spots of an out-of-order station are
						// left as they are.
						_isOutOfOrder = true;
						for (int i = 0; i < _chargingSpots.Length; i++)
						{
							if (_chargingSpots[i] != null)
								_chargingSpots[i].PowerLoss();
						}
					}

					_log.Debug("### Closing modbus");
					_modbus.Close();
					_modbus.Dispose();

					_log.Debug("### Disposing LightSignal");
					DisposeLightSignal();
					_log.Debug("### Disposing LcdHelper");
					LcdHelper.DisposeResources();
					_log.Debug("### Disposing SoundHelper");
					SoundHelper.DisposeResources();
					_log.Debug("### Disposing MonitoringHelper");
					MonitoringHelper.DisposeResources();
				}
				catch (Exception e)
				{
					_log.ErrorException("", e);
				}
				finally
				{
					// Logs the end, suspends Windows and exits even when a step failed.
					Utils.Info(_log, "Station Power Loss Procedure Finished");
					Utils.SuspendWindows(_log);
					Application.Exit();
				}
			}//lock
		}

		private void DisposeLightSignal()
		{
			// A second call finds the field null and does nothing.
			if (_lightSignal != null)
			{
				_lightSignal.TurnCircleOff();
				_lightSignal.Dispose();
				_lightSignal = null;
			}
		}

		private void DisposeReportingTimer()
		{
			// Locks on the timer, so a concurrent Change from TriggerReportingTimer or the tick
			// does not run during disposal; the flag turns later calls into no-ops.
			if (!_isReportingTimerDisposed)
			{
				lock (_reportingTimer)
				{
					_log.Info("Disposing _reportingTimer");
					_reportingTimer.Change(Timeout.Infinite, Timeout.Infinite);
					_reportingTimer.Dispose();

					_isReportingTimerDisposed = true;
				}
			}
		}

		private void DisposeSystemHealthStatusTimer()
		{
			// Same pattern as DisposeReportingTimer, for the health timer.
			if (!_isSystemHealthStatusTimerDisposed)
			{
				lock (_systemHealthStatusTimer)
				{
					_log.Info("Disposing _systemHealthStatusTimer");
					_systemHealthStatusTimer.Change(Timeout.Infinite, Timeout.Infinite);
					_systemHealthStatusTimer.Dispose();

					_isSystemHealthStatusTimerDisposed = true;
				}
			}
		}

		private void DisposeRouterCheckerTimer()
		{
			// Same pattern as DisposeReportingTimer, for the ping watchdog timer.
			if (!_isRouterCheckerTimerDisposed)
			{
				lock (_routerCheckerTimer)
				{
					_log.Info("Disposing _routerCheckerTimer");
					_routerCheckerTimer.Change(Timeout.Infinite, Timeout.Infinite);
					_routerCheckerTimer.Dispose();

					_isRouterCheckerTimerDisposed = true;
				}
			}
		}

		public void RestartStation(string reason)
		{
			try
			{
				_log.Info("RestartStation, reason: {0}", reason);
				// The ten-second one-shot calls RestartStationAction, which restarts with the
				// Modbus devices included. The timer is kept in _restartingTimer so Dispose can
				// release it.
				_restartAlsoModbusDevices = true;
				_restartingTimer = new Timer(new TimerCallback(RestartStationAction), null, 10000, Timeout.Infinite);
			}
			catch (Exception e)
			{
				_log.ErrorException("RestartStation failed", e);
				MonitoringHelper.QueueEventWithoutSending(EventType.RestartStationFailed, "", "Could not start timer", ChargingStatus);
				TakeOutOfOrder("Restart station failed");
			}
		}

		/// <summary>
		/// This task is triggered by Backoffice
		/// </summary>
		/// <param name="request"></param>
		/// <returns></returns>
		internal int RestartStation(RestartStationRequest request)
		{
			int returnValue = 0;
			// Returns 0 when the restart is scheduled and 2 for a wrong station code, compared
			// case-insensitively. It returns 3 when the timer could not be created, in which case
			// the station is taken out of order.
			if (request.ChStatCode.ToLower() != ChStatSettings.Current.StationCode.ToLower())
			{
				returnValue = 2; // wrong ChStatCode
			}

			if (returnValue == 0)
			{
				try
				{
					_log.Info("RestartStationRequest from web service will be executed after a 10s wait");
					_restartAlsoModbusDevices = true;
					_restartingTimer = new Timer(new TimerCallback(RestartStationAction), null, 10000, Timeout.Infinite);
				}
				catch (Exception e)
				{
					_log.ErrorException("RestartStation failed", e);
					MonitoringHelper.QueueEventWithoutSending(EventType.RestartStationFailed, "", "Could not start timer", ChargingStatus);
					TakeOutOfOrder("Restart station failed");
					returnValue = 3;
				}
			}
			return returnValue;
		}

		internal RemoteGetConfigurationResponse GetConfiguration(RemoteGetConfigurationRequest request)
		{
			RemoteGetConfigurationResponse response = new RemoteGetConfigurationResponse();
			// An empty key list returns every supported key: the two OCPP intervals, then for each
			// spot a writable MaxChargeCurrent and a read-only DefaultChargeCurrent.
			if (request.ConfigurationKeys.Count == 0)
			{
				KeyValue HeartBeatInterval = new KeyValue();
				HeartBeatInterval.Key = "HeartBeatInterval";
				HeartBeatInterval.ReadOnly = false;
				HeartBeatInterval.Value = Convert.ToString(StationState.Current.Ocpp16Settings.HeartBeatInterval);
				response.ConfigurationKeys.Add(HeartBeatInterval);

				KeyValue MeterValueSampleInterval = new KeyValue();
				MeterValueSampleInterval.Key = "MeterValueSampleInterval";
				MeterValueSampleInterval.ReadOnly = false;
				MeterValueSampleInterval.Value = Convert.ToString(StationState.Current.Ocpp16Settings.MeterValueSampleInterval);
				response.ConfigurationKeys.Add(MeterValueSampleInterval);

				foreach (ChStatSettings.ChSpotSettings chSpot in ChStatSettings.Current.ChargingSpots)
				{

					KeyValue maxChargeCurrent = new KeyValue();
					maxChargeCurrent.Key = "MaxChargeCurrent_Connector" + chSpot.SocketCode;
					maxChargeCurrent.Value = Convert.ToString(chSpot.CustomMaxCurrentForSocket);
					maxChargeCurrent.ReadOnly = false;
					response.ConfigurationKeys.Add(maxChargeCurrent);

					KeyValue defaultChargeCurrent = new KeyValue();
					defaultChargeCurrent.Key = "DefaultChargeCurrent_Connector" + chSpot.SocketCode;
					defaultChargeCurrent.Value = Convert.ToString(chSpot.FactoryMaxCurrentForSocket);
					defaultChargeCurrent.ReadOnly = true;
					response.ConfigurationKeys.Add(defaultChargeCurrent);
				}
			}
			else
			{
				foreach (String requestKey in request.ConfigurationKeys)
				{
					KeyValue requestedKey = new KeyValue();
					// Keys match case-insensitively. The connector id is the key's last character,
					// so MaxChargeCurrent_Connector2 looks up socket code 2; only single-character
					// socket codes can be found.
					String key = requestKey.ToLower();

					if (key.Contains("maxchargecurrent_connector"))
					{
						String connectorId = key.Substring(key.Length - 1);
						ChStatSettings.ChSpotSettings setting = ChStatSettings.Current.ChargingSpots.Where(x => x.SocketCode == connectorId).FirstOrDefault();
						if (setting != null)
						{
							requestedKey.Key = "MaxChargeCurrent_Connector" + setting.SocketCode;
							requestedKey.Value = Convert.ToString(setting.CustomMaxCurrentForSocket);
							requestedKey.ReadOnly = false;
						}
						else
						{
							// An unknown connector aborts the whole request with an exception
							// instead of adding an entry.
							throw new ApplicationException(String.Format("BM: Could not find charging spot with socket code: {0}", connectorId));
						}
					}
					else if (key.Contains("defaultchargecurrent_connector"))
					{
						String connectorId = key.Substring(key.Length - 1);
						ChStatSettings.ChSpotSettings setting = ChStatSettings.Current.ChargingSpots.Where(x => x.SocketCode == connectorId).FirstOrDefault();
						if (setting != null)
						{
							requestedKey.Key = "DefaultChargeCurrent_Connector" + setting.SocketCode;
							requestedKey.Value = Convert.ToString(setting.FactoryMaxCurrentForSocket);
							requestedKey.ReadOnly = true;
						}
						else
						{
							throw new ApplicationException(String.Format("BM: Could not find charging spot with socket code: {0}", connectorId));
						}
					}
					else
					{
						switch (key)
						{
							case "heartbeatinterval":
								requestedKey.Key = "HeartBeatInterval";
								requestedKey.ReadOnly = false;
								requestedKey.Value = Convert.ToString(StationState.Current.Ocpp16Settings.HeartBeatInterval);
								break;
							case "metervaluesampleinterval":
								requestedKey.Key = "MeterValueSampleInterval";
								requestedKey.ReadOnly = false;
								requestedKey.Value = Convert.ToString(StationState.Current.Ocpp16Settings.MeterValueSampleInterval);
								break;
							default:
								// An unrecognised key comes back as UnknownKey with no value, one
								// entry per requested key.
								requestedKey.Key = "UnknownKey";
								break;
						}
					}
					response.ConfigurationKeys.Add(requestedKey);
				}
			}
			return response;
		}

		internal RemoteChangeConfigurationResponse ChangeConfiguration(RemoteChangeConfigurationRequest request)
		{
			RemoteChangeConfigurationResponse response = new RemoteChangeConfigurationResponse();
			String key = request.Key.ToLower();
			// Same key parsing as GetConfiguration. The new custom max current is written into the
			// settings array and the selfish-current cache is cleared, so the next
			// GetMaxChSpotCurrent uses it.
			if (key.Contains("maxchargecurrent_connector"))
			{
				String connectorId = key.Substring(key.Length - 1);
				ChStatSettings.ChSpotSettings chSpot = ChStatSettings.Current.ChargingSpots.Where(x => x.SocketCode == connectorId).FirstOrDefault();
				if (chSpot != null)
				{
					int i = Array.IndexOf(ChStatSettings.Current.ChargingSpots, chSpot);
					chSpot.CustomMaxCurrentForSocket = Convert.ToInt32(request.Value);
					ChStatSettings.Current.ChargingSpots[i] = chSpot;
					_selfishMaxCurrent = null;
					response.Status = ConfigurationStatusEnum.Accepted;
				}
				else
				{
					response.Status = ConfigurationStatusEnum.Rejected;
					throw new ApplicationException(String.Format("BM: Could not find charging spot with socket code: {0}", connectorId));
				}
			}
			else if (key.Contains("defaultchargecurrent_connector"))
			{
				// The default current comes from the factory value and cannot be changed here.
				response.Status = ConfigurationStatusEnum.NotSupported;
			}
			else
			{
				switch (request.Key.ToLower())
				{
					case "heartbeatinterval":
						{
							// An unparsable interval throws instead of returning Rejected. A
							// parsed value is Accepted only if
							// MonitoringHelper.SetHeartBeatInterval reports success.
							int interval;
							try
							{
								interval = Int32.Parse(request.Value);
							}
							catch (Exception ex)
							{
								_log.Error("OCPP ChangeConfiguration: Could not parse value for {0}: {1}", request.Key, request.Value);
								throw new ArgumentException("OCPP ChangeConfiguration: Could not parse value. Details: {0}", ex);
							}
							bool success = MonitoringHelper.SetHeartBeatInterval(interval);
							if (success)
							{
								response.Status = ConfigurationStatusEnum.Accepted;
							}
							else
							{
								response.Status = ConfigurationStatusEnum.Rejected;
							}
							break;
						}
					case "metervaluesampleinterval":
						{
							// Stored in StationState without a range check; a non-numeric value
							// throws from Convert.ToInt32.
							StationState.Current.Ocpp16Settings.MeterValueSampleInterval = Convert.ToInt32(request.Value);
							response.Status = ConfigurationStatusEnum.Accepted;
							break;
						}
					default:
						response.Status = ConfigurationStatusEnum.NotSupported;
						break;
				}
			}
			return response;
		}

		internal void GetDiagnostics(RemoteGetDiagnosticsRequest request, string zipedFileName)
		{
			_log.Info("BM: Zipping start");
			// Collects logs that overlap the requested window into an in-memory zip. An empty
			// stream ends the call without any diagnostics event.
			MemoryStream ms = GetLogs(request.StartTime, request.StopTime);

			if (ms.Length == 0)
			{
				_log.Info("BM: There are no logs for selected date");
				return;
			}

			MonitoringHelper.SendEvent(EventType.DiagnosticsStatusUploading, "", "", null);

			try
			{
				// The zip is written to the given file, then uploaded over FTP on port 21 to the
				// location's host and path. The login and password come from the URI user info,
				// split at the colon.
				if (SaveStreamToFile(ms, zipedFileName))
				{
					Uri location = new Uri(request.Location);
					string[] userPass = location.UserInfo.Split(':');
					string login = userPass[0];
					string password = userPass[1];
					if (string.IsNullOrEmpty(location.Authority))
					{
						throw new ApplicationException(String.Format("Could not parse url.Authority from location string", request.Location));
					}
					FtpClient ftpClient = new FtpClient(location.Authority, 21, location.LocalPath, login, password);
					FileInfo file = new FileInfo(zipedFileName);
					ftpClient.SendFiles(file);
					MonitoringHelper.SendEvent(EventType.DiagnosticsStatusUploaded, "", "", null);
				}
				else
				{
					_log.Info("BM: Could not save stream to file.");
					MonitoringHelper.SendEvent(EventType.DiagnosticStatusUploadFailed, "", "", null);
				}

			}
			catch (Exception e)
			{
				MonitoringHelper.SendEvent(EventType.DiagnosticStatusUploadFailed, "", "", null);
				_log.ErrorException("Diagnostic Status Upload Failed:", e);
			}
			finally
			{
				// The local zip file is deleted whether or not the upload succeeded.
				if (File.Exists(zipedFileName))
					File.Delete(zipedFileName);
			}
		}

		internal bool SaveStreamToFile(Stream dataStream, String fileName)
		{
			FileStream targetStream = null;
			try
			{
				// Copies from the stream's current position in 4096-byte chunks; GetLogs returns
				// its stream at position 0. FileMode.Create overwrites any existing file.
				targetStream = new FileStream(fileName, FileMode.Create);
				byte[] buffer = new byte[4096];
				int read;

				while ((read = dataStream.Read(buffer, 0, buffer.Length)) > 0)
				{
					targetStream.Write(buffer, 0, read);
				}
				return true;
			}
			catch (Exception ex)
			{
				_log.Error("BM: Error while saving stream to file: {0}", ex);
				return false;
			}
			finally
			{
				if (targetStream != null)
					targetStream.Close();
			}
		}

		internal MemoryStream GetLogs(DateTime startTime, DateTime endTime)
		{
			MemoryStream memStreamToZip = new MemoryStream();

			try
			{
				Stopwatch sw = new Stopwatch();
				sw.Start();

				ZipOutputStream zipOutput = new ZipOutputStream(memStreamToZip);

				// Choose compression level, from 0 (speedy) to 9 (highest, but slowest)
				int compressionLevel = 5;
				zipOutput.SetLevel(compressionLevel);

				// Open the 2 folders with operations and servicestarter logs and compress only files that we need
				string[] pathsToZip = new string[] { StationConstants.ROOT_FOLDER + "servicestarter" + "\\" + "logs",
												StationConstants.ROOT_FOLDER + "operations" + "\\" + "logs" };

				// Two log folders under ROOT_FOLDER are scanned. If CompressFolder reports a
				// socket-related I/O failure, the remaining folders are skipped.
				foreach (string curPath in pathsToZip)
				{
					// The offset skips the folder path and its separator, so entries are named
					// relative to the folder; for example, a 10-character path without a trailing
					// backslash gives offset 11.
					int pathOffset = curPath.Length + (curPath.EndsWith("\\") ? 0 : 1);
					try
					{
						if (!CompressFolder(curPath, zipOutput, pathOffset, startTime, endTime))
							break;
					}
					catch (Exception ex)
					{
						Utils.Error(_log, "Could not zip folder " + curPath + ": " + ex.ToString());
					}
				}

				// finish, close
				zipOutput.IsStreamOwner = false;
				// IsStreamOwner was set to false just above, so closing the zip leaves the
				// MemoryStream open; its position is rewound before returning.
				zipOutput.Finish();
				zipOutput.Close();

				sw.Stop();
				_log.Debug("Zip Level: " + compressionLevel + " Elapsed ms: " + sw.ElapsedMilliseconds);

			}
			catch (Exception e)
			{
				_log.ErrorException("", e);
			}

			memStreamToZip.Position = 0;
			return memStreamToZip;
		}

		// Composes all of the above methods into the one statement.
		private static bool CompressFolder(string path, ZipOutputStream zipStream, int folderOffset, DateTime startTime, DateTime endTime)
		{
			// Each file is read to its end to get its first and last line. The file is then judged
			// by the date in its name and by the timestamps of those two lines.
			string[] files = Directory.GetFiles(path);
			String firstRow;
			String lastRow;
			foreach (String filename in files)
			{
				firstRow = "";
				lastRow = "";
				try
				{
					using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						using (StreamReader sr = new StreamReader(fileStream))
						{
							firstRow = sr.ReadLine(); //first row
							lastRow = firstRow;
							while (!sr.EndOfStream)  //total rows
								lastRow = sr.ReadLine(); //last row

							// After the folder offset, a file name must start with a date in its
							// first ten characters, and each log line with a timestamp in its
							// first nineteen. A parse failure throws, is caught below, and skips
							// only that file.
							string stringDate = filename.Substring(folderOffset);
							stringDate = ZipEntry.CleanName(stringDate);

							DateTime fileDate;
							try
							{
								fileDate = DateTime.Parse(stringDate.Substring(0, 10));
							}
							catch (Exception ex)
							{
								_log.ErrorException("BM: Could not parse file string date to date object.", ex);
								throw new ApplicationException("Could not parse string date to date object.", ex);
							}

							DateTime rowDateStart;
							try
							{
								rowDateStart = DateTime.Parse(firstRow.Substring(0, 19));
							}
							catch (Exception ex)
							{
								_log.ErrorException("BM: Could not parse first line string date to date object.", ex);
								throw new ApplicationException("Could not parse first line string date to date object.", ex);
							}
							DateTime rowDateEnd;
							try
							{
								rowDateEnd = DateTime.Parse(lastRow.Substring(0, 19));
							}
							catch (Exception ex)
							{
								_log.ErrorException("BM: Could not parse last line string date to date object.", ex);
								throw new ApplicationException("Could not parse last line string date to date object.", ex);
							}
							startTime = startTime.ToLocalTime();
							endTime = endTime.ToLocalTime();

							// A file is zipped when its name date lies within the requested dates
							// and its line span overlaps the time window. For example, a window of
							// 08:00 to 09:00 includes a file spanning 07:30 to 08:15, but not one
							// spanning 09:10 to 10:00.
							if (fileDate.Date >= startTime.Date && fileDate.Date <= endTime.Date && rowDateEnd >= startTime && rowDateStart <= endTime)
							{
								_log.Info("BM: File to zip not IN time range: {0}.\r\nFile date: {1}. Server Start time: {2}. Server End time: {3}. First line start time: {4}. First line end time: {5}.", filename, fileDate, startTime, endTime, rowDateStart, rowDateEnd);
								string entryName = filename.Substring(folderOffset); // Makes the name in zip based on the folder
								entryName = ZipEntry.CleanName(entryName); // Removes drive from name and fixes slash direction
								ZipEntry newEntry = new ZipEntry(entryName);
								newEntry.DateTime = new FileInfo(filename).LastWriteTime; // Note the zip format stores 2 second granularity
								// Zip64 is switched off before each entry. The file stream is
								// rewound below, because the reader above consumed it.
								zipStream.UseZip64 = UseZip64.Off;

								// Specify the file's date and create a file entry.
								zipStream.PutNextEntry(newEntry);

								// Compress and write the file contents.
								fileStream.Position = 0;
								byte[] buffer = new byte[4096];
								StreamUtils.Copy(fileStream, zipStream, buffer);
								_log.Info("Zipped " + filename);
								zipStream.CloseEntry();
							}
							else
							{
								_log.Info("BM: File to zip not in time range: {0}.\r\nFile date: {1}. Server Start time: {2}. Server End time: {3}. First line start time: {4}. First line end time: {5}.", filename, fileDate, startTime, endTime, rowDateStart, rowDateEnd);
							}
						}
					}
				}
				catch (Exception ex)
				{
					// An IOException caused by a socket error stops the whole walk by returning
					// false; any other error only skips this file.
					if (ex is IOException && ex.InnerException is System.Net.Sockets.SocketException)
					{
						Utils.Error(_log, ex.ToString());
						return false;
					}

					Utils.Error(_log, "Could not zip file " + filename + ": " + ex.ToString());
				}

			}

			bool bSuccess = true;

			// Subfolders are walked with the same offset, so their entry names keep the subfolder
			// path; the first failing subfolder stops the walk.
			string[] folders = Directory.GetDirectories(path);
			foreach (string folder in folders)
			{
				if (!CompressFolder(folder, zipStream, folderOffset, startTime, endTime))
				{
					bSuccess = false;
					break;
				}
			}
			return bSuccess;
		}

		private void RestartStationAction(object notUsed)
		{
			// Runs on the ten-second timer thread; it sets the Modbus reset flag again and starts
			// a non-error restart.
			_restartAlsoModbusDevices = true;
			RestartDevice(false, "RestartStation was called through Web Service", false);
		}

		/// <summary>
		/// This part takes care of max station current.
		/// </summary>
		/// <param name="carPhases"></param>
		/// <returns></returns>
		public int GetMaxChSpotCurrent(int chargingSpotIdx, CarPhasesEnum carPhases)
		{
			// With a single spot, the selfish limit applies, cut to the single-phase cap for a
			// single-phase car. The two-spot path below splits MaxCurrentForStation when the spots
			// compete.
			ChStatSettings.ChSpotSettings thisSpot = ChStatSettings.Current.ChargingSpots[chargingSpotIdx];

			// a single charging spot shares the station's current with no other spot
			if (_chargingSpots.Length == 1)
			{
				int maxCurrent = GetSelfishMaxChSpotCurrent(chargingSpotIdx);
				if (carPhases == CarPhasesEnum.SinglePhase && maxCurrent > thisSpot.CustomMaxCurrentSinglePhase)
					maxCurrent = thisSpot.CustomMaxCurrentSinglePhase;
				return maxCurrent;
			}

			// Both spots' selfish limits are computed once and cached until a configuration change
			// clears them.
			if (_selfishMaxCurrent == null)
				_selfishMaxCurrent = new int[] { GetSelfishMaxChSpotCurrent(0), GetSelfishMaxChSpotCurrent(1) };

			int otherIdx = (chargingSpotIdx == 0 ? 1 : 0);
			ChargingSpot otherSp = _chargingSpots[otherIdx];

			ChargingStatusEnum chStatus = otherSp.ChargingStatus;
			UserSession otherUserSession = otherSp.UserSession;

			// if the other socket is not in core charging, wait status etc...
			bool areSocketsCooperating = (chStatus == ChargingStatusEnum.Charging
										 || chStatus == ChargingStatusEnum.ChargingPaused
										 || chStatus == ChargingStatusEnum.WaitingForCarReady);

			// If there is no other userSession
			if (otherUserSession == null)
				areSocketsCooperating = false;

			// must influence other socket as well,
			// obviously, they are cooperating only when both are empowered enough
			bool areSocketsUsingSamePhase = true;
			// The spots compete only when the other spot has a session and is Charging,
			// ChargingPaused or WaitingForCarReady. If neither spot is three-phase, they compete
			// when their configured one-phase lines match. If either is three-phase, two
			// single-phase cars compete only on matching lines, and every other case competes.
			if (!areSocketsCooperating)
				areSocketsUsingSamePhase = false;
			else
			{
				// if neither socket is 3 phase, the station is one phase
				bool isOneSocketPhase = !(ChStatSettings.Current.ChargingSpots[0].IsChargingPowerThreePhase
										|| ChStatSettings.Current.ChargingSpots[1].IsChargingPowerThreePhase);

				// if both using same phase in 1 phase charging, engage protection mechanism
				if (isOneSocketPhase)
				{
					bool didOneChSpotDetermineThatSocketsAreUsingSamePhase = ChStatSettings.Current.ChargingSpots[0].PhaseUsedForOnePhaseCharging
															 == ChStatSettings.Current.ChargingSpots[1].PhaseUsedForOnePhaseCharging;

					_log.Debug("GetMaxChSpotCurrent one phase station areSocketsUsingSamePhase=" + didOneChSpotDetermineThatSocketsAreUsingSamePhase);

					if (didOneChSpotDetermineThatSocketsAreUsingSamePhase)
						areSocketsUsingSamePhase = true;
					else
						areSocketsUsingSamePhase = false;
				}
				else
				// here at least one is 3 phase: nothing to do, unless other car is using same phase
				{
					// so here it is determined whether other CarPhasesEnum
					if (carPhases == CarPhasesEnum.SinglePhase
						&& otherSp.UserSession.CarPhases == CarPhasesEnum.SinglePhase)  // the sessions might not be started yet!
					{
						bool didOneChSpotDetermineThatSocketsAreUsingSamePhase = ChStatSettings.Current.ChargingSpots[0].PhaseUsedForOnePhaseCharging
															 == ChStatSettings.Current.ChargingSpots[1].PhaseUsedForOnePhaseCharging;

						if (didOneChSpotDetermineThatSocketsAreUsingSamePhase)
							areSocketsUsingSamePhase = true;
						else
							areSocketsUsingSamePhase = false;
					}
					else
					{
						areSocketsUsingSamePhase = true;
					}
				}
			}

			// we calculate MaxCurrent for each socket differently - depending on wheter the other is used or not.
			// this fixes also one socket case and custom current customization
			int[] maxCurrentForSockets = new int[2];
			if (areSocketsUsingSamePhase)
			{
				// we have dynamically determined per socket values from a global max
				// Example: if (max = 19), then the sockets can have (9, 10)

				int totalCoopNr = ChStatSettings.Current.MaxCurrentForStation - 1; // only one of them powers down, the other one needs 3 A (1A for CP)
				// Competing spots split MaxCurrentForStation minus 1, with an odd remainder giving
				// the extra ampere to spot 1. For example, 32 A leaves 31, split into 15 for spot
				// 0 and 16 for spot 1, each then capped by its selfish limit.
				if (totalCoopNr % 2 == 0)
				{
					maxCurrentForSockets[0] = totalCoopNr / 2;
					maxCurrentForSockets[1] = maxCurrentForSockets[0];
				}
				else
				{
					maxCurrentForSockets[0] = totalCoopNr / 2;
					maxCurrentForSockets[1] = maxCurrentForSockets[0] + 1;
				}

				for (int i = 0; i < 2; i++)
				{
					if (_selfishMaxCurrent[i] < maxCurrentForSockets[i])
						maxCurrentForSockets[i] = _selfishMaxCurrent[i];
				}
			}
			else
			{
				// if sockets are not in cooperation or same phase, all goes to max current values
				maxCurrentForSockets[0] = _selfishMaxCurrent[0];
				maxCurrentForSockets[1] = _selfishMaxCurrent[1];
			}


			// next:
			// we need to check if single phase charging is in progress for any of the sockets.
			// in that case we have to further limit current
			if (carPhases == CarPhasesEnum.SinglePhase)
				if (maxCurrentForSockets[chargingSpotIdx] > ChStatSettings.Current.ChargingSpots[chargingSpotIdx].CustomMaxCurrentSinglePhase)
					maxCurrentForSockets[chargingSpotIdx] = ChStatSettings.Current.ChargingSpots[chargingSpotIdx].CustomMaxCurrentSinglePhase;

			// Single-phase caps apply to this spot when the requesting car is single-phase, and to
			// the other spot when its session's car is.
			if (otherSp.UserSession != null && otherSp.UserSession.CarPhases == CarPhasesEnum.SinglePhase)
				if (maxCurrentForSockets[otherIdx] > ChStatSettings.Current.ChargingSpots[otherIdx].CustomMaxCurrentSinglePhase)
					maxCurrentForSockets[otherIdx] = ChStatSettings.Current.ChargingSpots[otherIdx].CustomMaxCurrentSinglePhase;


			// if we see that we have already sent too high current for the other socket, we need to comply with max current rules
			//
			// this if will be true if you start charging with 3 phase car with 2 x 25A station
			// then charging resume with say 28
			// 1 phase charging (11.25A) (still with sel.self=25A)
			// then the other socket is started - as a result 25A must go to both sockets, but the station has so much kapacity left
			if (otherSp.ChargingStatus == ChargingStatusEnum.Charging)
			{
				// If the other spot is charging with a last set current above its new share,
				// EmergencyLoadBalancing lowers it to that share at once.
				if (otherSp.UserSession != null)
					if (otherSp.UserSession.LastSetCurrent > maxCurrentForSockets[otherIdx])
						otherSp.EmergencyLoadBalancing((ushort)maxCurrentForSockets[otherIdx]);
			}

			// Only this spot's share is returned; the other spot's share serves only the check
			// above.
			return maxCurrentForSockets[chargingSpotIdx];
		}

		private int GetSelfishMaxChSpotCurrent(int chSpotIdx)
		{
			ChStatSettings.ChSpotSettings thisSpot = ChStatSettings.Current.ChargingSpots[chSpotIdx];
			// The smallest of the custom, factory and station limits; for example, custom 20,
			// factory 32 and station 25 give 20.
			int selfishMaxCurrent = Math.Min(thisSpot.CustomMaxCurrentForSocket, thisSpot.FactoryMaxCurrentForSocket);
			selfishMaxCurrent = Math.Min(selfishMaxCurrent, ChStatSettings.Current.MaxCurrentForStation);

			_log.Debug("GetSelfishMaxChSpotCurrent({0}) = {1}", chSpotIdx, selfishMaxCurrent);

			return selfishMaxCurrent;
		}
		#region Lid Locking

		public void UnlockSocketLids()
		{
			_log.Debug("UnlockSocketLids");
			// The command is recorded even if no spot gets unlocked. Only NotCharging spots are
			// unlocked, so a lid stays locked during a session.
			_lastLidLockingCommand = Socket.LidLocking.Unlock;
			for (int i = 0; i < _chargingSpots.Length; i++)
			{
				ChargingSpot cs = _chargingSpots[i];

				if (cs.ChargingStatus == ChargingStatusEnum.NotCharging)
					cs.Socket.ChangeSocketLidLocking(Socket.LidLocking.Unlock);
			}
		}

		public void LockSocketLids()
		{
			_log.Debug("LockSocketLids");
			// Locks every spot's lid regardless of its status.
			_lastLidLockingCommand = Socket.LidLocking.Lock;
			for (int i = 0; i < _chargingSpots.Length; i++)
			{
				_chargingSpots[i].Socket.ChangeSocketLidLocking(Socket.LidLocking.Lock);
			}
		}

		public void HandleIecReset(object notUsed)
		{
			_log.Debug("Station.HandleIecReset _lastLidLockingCommand = " + _lastLidLockingCommand);
			// Reapplies the last recorded command after an IEC reset, so the lids return to their
			// state from before the reset.
			if (_lastLidLockingCommand == Socket.LidLocking.Lock)
				LockSocketLids();
			else
				UnlockSocketLids();
		}

		#endregion

		#region Dispose of Resources

		private bool _disposed = false;

		public void Dispose()
		{
			Dispose(true);
		}

		~Station()
		{
			Dispose(false);
		}

		private void Dispose(bool disposing)
		{
			// Runs once. Each step has its own try, so a failing spot or timer does not stop the
			// rest, and the timer dispose methods do nothing if Stop already ran them.
			if (!_disposed)
			{
				_log.Debug("Disposing Station");

				try
				{
					foreach (ChargingSpot cs in _chargingSpots)
						cs.Dispose();
				}
				catch { }

				try
				{
					if (_restartingTimer != null)
						_restartingTimer.Dispose();
				}
				catch { }

				try
				{
					if (_extraLoggingTimer != null)
						_extraLoggingTimer.Dispose();
				}
				catch { }

        DisposeReportingTimer();
        DisposeSystemHealthStatusTimer();
        DisposeRouterCheckerTimer();

        _disposed = true;
			}

			if (disposing)
			{
				// Finalization is suppressed only when Dispose is called explicitly.
				GC.SuppressFinalize(this);
			}
		}
		#endregion

		#region protocol_1_6

		

		public int RemoteStopCharging_Ocpp16(int transactionId, string chargeBoxIdentity)
		{
			// OCPP identifies the session by transaction id, matched against each spot session's
			// ChargingId. No match gives a null spot, and code 4 unless an earlier check answers
			// first.
			ChargingSpot cs = _chargingSpots.Where(c => c.UserSession != null && c.UserSession.ChargingId == transactionId).FirstOrDefault();

			return RemoteStopCharging_Internal(cs, chargeBoxIdentity);
		}




		public int RemoteStopCharging_Zenvibex(StopChargingRequest stopChargingRequest)
		{
			// The non-OCPP request names the socket directly.
			ChargingSpot cs = GetChargingSpotBySocketCode(stopChargingRequest.ChSocCode);
			return RemoteStopCharging_Internal(cs, stopChargingRequest.ChStatCode);
		}

		/// <summary>
		/// Return codes are 0 (if success) or see error codes in our protocol description under StopCharging
		/// </summary>
		/// <returns></returns>
		private int RemoteStopCharging_Internal(ChargingSpot cs, string chargeBoxIdentity)
		{
			int returnValue = 0;
			string message = "";

			// Out of order returns success without doing anything and without a failure event.
			if (_isOutOfOrder)
				return 0; // 0 is success!

			try
			{
				// The station code comparison is case-sensitive here, unlike the lower-cased
				// checks in TakeOutOfOperation and PutInOperation.
				if (chargeBoxIdentity != ChStatSettings.Current.StationCode)
				{
					returnValue = 6;
					message = "Wrong charge point identity.";
					return returnValue;
				}

				if (cs == null)
				{
					returnValue = 4;
					message = "No such socket or transaction id";
					return returnValue;
				}

				// The remote stop event is sent before the status check, so it goes out even when
				// the stop then fails.
				MonitoringHelper.SendEvent(EventType.RemoteStopOfCharging, cs.Socket.SocketCode, "", cs.ChargingStatus);

				// This will stop the charging process
				switch (cs.GetChSpotStatus().Status)
				{
					// Return codes: 1 not charging, 2 already stopped, 3 connector not working.
					// Every other status tries to stop charging, giving 5 if StopCharging returns
					// false; exceptions give 7.
					case ChSpotAvailabilityEnum.Available:
					case ChSpotAvailabilityEnum.ReservedAvailable:
					case ChSpotAvailabilityEnum.ReservedBlocked:
						returnValue = 1;
						message = "Charging is not running.";
						break;
					case ChSpotAvailabilityEnum.StoppedCharging:
						returnValue = 2;
						message = "Charging has already stopped.";
						break;
					case ChSpotAvailabilityEnum.NotWorking:
						returnValue = 3;
						message = "Connector is not working.";
						break;
					default:
						if (!cs.StopCharging(true, null, null, false))
						{
							returnValue = 5;
							message = "Error while stopping charging.";
						}
						break;
				}

			}
			catch (Exception e)
			{
				_log.ErrorException("", e);
				returnValue = 7;
				message = "Internal error";
			}
			finally
			{
				// Any non-zero code sends RemoteStopChargingFailed with the code and message.
				// Without a spot, the socket is reported as 0 and the station-wide status is used.
				if (returnValue > 0)
				{
					string socketCode;
					ChargingStatusEnum chStat;
					if (cs == null)
					{
						socketCode = "0";
						chStat = ChargingStatus;
					}
					else
					{
						socketCode = cs.Socket.SocketCode;
						chStat = cs.ChargingStatus;
					}
					MonitoringHelper.SendEvent(EventType.RemoteStopChargingFailed, socketCode, "RemoteStopCharging Return code: "
						+ returnValue + " " + message, chStat);
				}

			}

			return returnValue;
		}

		/// <summary>
		/// Method is called by web service to start charging remotely from the Central
		/// System. Return codes are 0 (if success) or see error codes in our protocol description under StartCharging
		/// </summary>
		/// <returns></returns>
		public int RemoteStartCharging_Ocpp16(string chargeBoxIdentity, int connectorId, string idTag)
		{
			// The negated connector id is passed as the user id, so connector 2 gives -2. The call
			// also passes the default culture, the first name "unknown", and the OCPP idTag as the
			// card serial.
			int transactionId = -connectorId;
			return Station.Instance.RemoteStartCharging(chargeBoxIdentity, connectorId.ToString(), LanguageRes.DefaultCulture, "unknown", transactionId, idTag, null);
		}

		/// <summary>
		/// Return codes are 0 (if success) or see error codes in our protocol description under StartCharging
		/// </summary>
		/// <returns></returns>
		public int RemoteStartCharging(string chStatCode, string chSocCode, string uiCulture,
										 string firstName, int userId, string cardSerial, int? userIdentificationId)
		{
			int returnValue = 0;
			string message = "";

			try
			{
				ChargingSpot cs = null; // determined in checks below
				// Codes so far: 4 out of order, 8 wrong station code (case-sensitive), 6 unknown
				// socket. The ChargingStartedRemotely event is sent after the out-of-order check
				// but before the other two.
				if (_isOutOfOrder)
				{
					returnValue = 4;
					message = "Charge point is out of order";
					return returnValue;
				}


				MonitoringHelper.SendEvent(EventType.ChargingStartedRemotely, chSocCode, "Received remote start charging request", ChargingStatus);

				if (chStatCode != ChStatSettings.Current.StationCode)
				{
					returnValue = 8; // wrong ChStatCode
					message = "Wrong charge point identity (" + chStatCode + ")";
					return returnValue;
				}

				cs = GetChargingSpotBySocketCode(chSocCode);

				if (cs == null)
				{
					returnValue = 6; // non-existing chSocCode
					message = "No such socket (" + chSocCode + ")";
					return returnValue;
				}

				// Availability is queried with this user id. ReservedBlocked gives 3, the in-use
				// states and self test give 2, and NotWorking gives 4; any status without a case
				// here continues just as Available does.
				ChSpotAvailabilityEnum status = cs.GetChSpotStatus(userId).Status;
				switch (status)
				{
					// now authentication can proceed
					case ChSpotAvailabilityEnum.Available:
						{
							break; // this is the only OK state
						}
					case ChSpotAvailabilityEnum.ReservedBlocked:
						{
							returnValue = 3;
							message = "This socket is reserved and blocked";
							return returnValue;
						}
					case ChSpotAvailabilityEnum.WaitingForCarReady:
					case ChSpotAvailabilityEnum.ChargingPaused:
					case ChSpotAvailabilityEnum.Charging:
					case ChSpotAvailabilityEnum.StoppedCharging:
						{
							returnValue = 2;
							message = "Socket is already in use";
							return returnValue;
						}
					case ChSpotAvailabilityEnum.NotWorking:
						{
							returnValue = 4;
							message = "Socket is not working";
							return returnValue;
						}
					case ChSpotAvailabilityEnum.SelfTest:
						{
							returnValue = 2;
							message = "Socket is in Self test procedure";
							return returnValue;
						}
				}//switch


				returnValue = 0;

				// be on guard, in case of resume charging...
				int currentUserId = userId;

				// This needs exclusive access, so that authentication doesn't happen in-between these calls
				lock (_lockPFC)
				{
					// Everything from here runs under _lockPFC, so a card swipe or cable event
					// cannot authenticate in between.
					if (_prepareForCharging == null)
						throw new ApplicationException("_prepareForCharging was null");

					// first place it into user session
					// next try to authenticate so we have all data before cable is plugged in
					_prepareForCharging.AddAuthenticationAndStartPfc(AuthenticationTypeEnum.FromCenter, cardSerial);
					// The remote user is registered as authenticated from the center, with the
					// given card serial.
					_prepareForCharging.AuthenticationSuccess(AuthenticationTypeEnum.FromCenter, currentUserId, userIdentificationId, false);

					// we were successfully authenticated, and we allow free charging
					if (_prepareForCharging.OrphanUserSession == null)
						throw new ApplicationException("_prepareForCharging.OrphanUserSession was null");

					// The user id is taken over when authentication is not required or no id is
					// set yet. If authentication is required and an id is already set, the call
					// returns 5.
					if (!_requiresAuthentication || _prepareForCharging.OrphanUserSession.UserId == null)
					{
						_prepareForCharging.OrphanUserSession.UserId = currentUserId;
						_prepareForCharging.OrphanUserSession.IsTemporaryUserId = false;
					}
					else
						// this is an error - at least one user is in the process of authentication
					{
						message = "Socket is in the process of authentication. Please try later.";
						returnValue = 5;
						return returnValue;
					}

					// just to be sure: this is careful design without errors...
					if (_isOutOfOrder)
					{
						returnValue = 4;
						message = "Charge point is out of order";
						return returnValue;
					}

					// if susccessfully authenticated, request cable
					_prepareForCharging.State = PfcStateEnum.AuthComplete_CableRequested;

					// From here the default answer is 1, waiting for cable, unless charging can
					// start below.
					returnValue = 1; // 1 = Waiting for cable

					message = "Socket is available. Please insert cable";

					if (_prepareForCharging.OrphanUserSession == null)
					{
						_log.Error("Something went wrong in Station.StartCharging. OrphanUserSession is null");
						returnValue = 7;
						message = "Internal error";
						return returnValue;
					}


					// second case
					if (_prepareForCharging.IsAuthenticated() && _prepareForCharging.OrphanUserSession.UserId != currentUserId)
					{
						message = "Socket is in the process of authentication. Please try later.";
						returnValue = 5;
						return returnValue;
					}
					else
					{
						_prepareForCharging.OrphanUserSession.UserId = currentUserId;
						_prepareForCharging.OrphanUserSession.IsTemporaryUserId = false;
					}


					// here we consider UI properties
					_prepareForCharging.OrphanUserSession.UserIdentificationId = userIdentificationId;
					// The session gets the identification id, card serial and language, so
					// CurrentLanguage follows the remote user's culture.
					_prepareForCharging.OrphanUserSession.CardSerial = cardSerial;
					_prepareForCharging.OrphanUserSession.Language = LanguageRes.GetLanguage(uiCulture);

					// Without a plugged-in socket, a matching reservation is attached. Failing
					// that, 9 is returned while a software install waits; otherwise a one-second
					// placeholder reservation for this user is put on the requested spot.
					if (_prepareForCharging.OrphanUserSession.PluggedInSocket == null)
					{
						// perform reservations before starting charging
						Reservation r = GetActiveReservationForUser(currentUserId);
						if (r != null)
						{
							_prepareForCharging.OrphanUserSession.Reservation = r;
						}
						else
						{
							// neednewsoftware? no charging...
							if (IsNewSoftwareInstallUnderway())
							{
								LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_NoChargingWithoutReservation);
								NewSoftwareInstallationCheck();
								MonitoringHelper.SendEvent(EventType.StationScheduleWindow, chSocCode, "", ChargingStatus);
								returnValue = 9;
								message = "Station is waiting for opportunity to install new software. Please try later.";
								return returnValue;
							}

							// we make a dummy reservation which is compatible with lastly given userId
							cs.UpdateReservation(new Reservation { SocketCode = cs.Socket.SocketCode, From = DateTime.Now, To = DateTime.Now.AddSeconds(1), ReservId = Const.FakeReservationId, UserId = _prepareForCharging.OrphanUserSession.UserId });
						}//if no reservation
					}//if no socket yet

					// this is necessary for the following properties:
					// 1. resetting current limit, max current calc for each socket (according to preexisting socket usage)
					// Attention: we currently support only emergency stop for load balancing...
					if (_prepareForCharging.ShouldStartChargingAfterAuthentication(_prepareForCharging.OrphanUserSession.PluggedInSocket, _prepareForCharging.OrphanUserSession.UserId.Value))
					{
						// When PrepareForCharging decides charging can start now, the session
						// moves to the spot, PrepareForCharging is reset and charging starts,
						// giving 0.
						returnValue = 0;

						// move user session to charging spot and
						// remove user session from _prepareForCharging and start charging
						cs.UserSession = _prepareForCharging.OrphanUserSession;
						_prepareForCharging.Reset("session complete", false);
						cs.StartCharging.Invoke();
					}

					return returnValue;
				}//lock PFC
			}
			catch (Exception e)
			{
				// Exceptions give 7. The finally sends StationScheduleWindow for every code above
				// 1.
				_log.ErrorException("", e);
				returnValue = 7;
				message = "Internal error";

				return returnValue;
			}
			finally
			{
				// to get response values that are bigger than Waiting for Cable - are not relevant so we exclude those
				if (returnValue > 1)
					MonitoringHelper.SendEvent(EventType.StationScheduleWindow, chSocCode, "Return code: " + returnValue + " " + message, ChargingStatus);
			}
		}//RemoteStartCharging()



		/// <summary>
		/// Switch lock on or off
		/// </summary>
		/// <param name="socketLockingRequest"></param>
		public int PerformSocketLidLocking(SocketLockingRequest socketLockingRequest)
		{
			// Out of order returns 0 without changing anything.
			if (_isOutOfOrder)
				return 0; // ok, but useless procedure...

			int returnValue = 0;

			if (socketLockingRequest.ChStatCode != ChStatSettings.Current.StationCode)
			{
				returnValue = 2;
			}

			// An unknown socket gives 1 even when the station code was wrong. A wrong code with a
			// known socket gives 2 and no change, and a lid change that fails gives 3.
			ChargingSpot cs = GetChargingSpotBySocketCode(socketLockingRequest.ChSocCode);
			if (cs == null)
				returnValue = 1;
			else if (returnValue == 0)
			{
				string message = "Socket lid: ";
				Socket.LidLocking ll;
				if (socketLockingRequest.ShouldLock)
				{
					message += "LOCK ";
					ll = Socket.LidLocking.Lock;
				}
				else
				{
					message += "UNLOCK ";
					ll = Socket.LidLocking.Unlock;
				}

				MonitoringHelper.SendEvent(EventType.SocketLidLockingChangeRequested, socketLockingRequest.ChSocCode, message, ChargingStatus);

				bool hasLidLockingChangeSuccessfully = cs.Socket.ChangeSocketLidLocking(ll);
				if (hasLidLockingChangeSuccessfully)
					returnValue = 0;
				else
					returnValue = 3;
			}
			return returnValue; // 0 == OK, 1 == ERROR (not exists), 2 == incorrect input, 3 == error when changing lid
		}

		/// <summary>
		/// Switch lock on or off
		/// </summary>
		/// <param name="socketLockingRequest"></param>
		public int PerformCableLocking(SocketLockingRequest socketLockingRequest)
		{
			if (_isOutOfOrder)
				return 0; // ok, but useless procedure...

			int returnValue = 0;

			if (socketLockingRequest.ChStatCode != ChStatSettings.Current.StationCode)
			{
				returnValue = 2;
			}

			ChargingSpot cs = GetChargingSpotBySocketCode(socketLockingRequest.ChSocCode);
			if (cs == null)
				returnValue = 1;
			else if (returnValue == 0)
			{
				string message = "Cable: ";
				if (socketLockingRequest.ShouldLock)
				{
					message += "LOCK ";
				}
				else
				{
					message += "UNLOCK ";
				}

				MonitoringHelper.SendEvent(EventType.CableLockingChangeRequested, socketLockingRequest.ChSocCode, message, ChargingStatus);

				// Same codes as lid locking, but the cable lock is driven through the spot's
				// contactor.
				bool hasCableLockingChangeSuccessfully = cs.Contactor.ChangeCableLocking(socketLockingRequest.ShouldLock);
				if (hasCableLockingChangeSuccessfully)
					returnValue = 0;
				else
					returnValue = 3;
			}
			return returnValue; // 0 == OK, 1 == ERROR (not exists), 2 == incorrect input, 3 == error when changing lid
		}


		public byte StartSelfTest(string ChSocCode)
		{
			// Returns 0xFF when out of order or when the socket is unknown; otherwise returns the
			// value RunSelfTest writes to its out parameter.
			byte retVal = 0xFF;
			if (_isOutOfOrder)
				return retVal;

			ChargingSpot cs = GetChargingSpotBySocketCode(ChSocCode);
			if (cs == null)
				return retVal;

			// start self test procedure - works across multiple threads...
			bool hasStartedSelfTest = cs.RunSelfTest(out retVal);
			return retVal;
		}

		#endregion

		#region Software Installation

		/// <summary>
		/// Starts downloading new software.
		/// </summary>
		/// <param name="queueSwInstallRequest"></param>
		/// <returns>1 == already downloading, 3 == installation already underway, otherwise result of the download start</returns>
		public int QueueSwInstall(QueueSwInstallRequest queueSwInstallRequest)
		{
			// The flag is claimed under the lock, so a second request returns 1 while a download
			// runs.
			lock (_lockIsDownloadingSoftware)
			{
				if (_isDownloadingSoftware)
					return 1;

				_isDownloadingSoftware = true;
			}

			// A downloaded version still waiting to install gives 3 and releases the flag.
			if (IsNewSoftwareInstallUnderway())
			{
				lock (_lockIsDownloadingSoftware)
				{
					_isDownloadingSoftware = false;
				}
				return 3;
			}

			// Returns 2 if the downloader throws; otherwise returns BeginZipDownload's result. A
			// non-zero result releases the flag at once, while 0 leaves it set until
			// Downloader_DownloadStopped clears it.
			int returnValue = 2;
			try
			{
				Downloader downloader = new Downloader(queueSwInstallRequest.Url, Const.ZipDownloadFolder);
				downloader.DownloadStopped += new Downloader.DownloadStoppedHandler(Downloader_DownloadStopped);
				returnValue = downloader.BeginZipDownload();

				if (returnValue != 0)
				{
					lock (_lockIsDownloadingSoftware)
					{
						_isDownloadingSoftware = false;
					}
				}
			}
			catch (Exception e)
			{
				lock (_lockIsDownloadingSoftware)
				{
					_isDownloadingSoftware = false;
				}
				_log.ErrorException("", e);
			}

			return returnValue;
		}

		private void Downloader_DownloadStopped(object sender, Downloader.DownloadStoppedEventArgs e)
		{
			string newVersion = "N/A";
			SwInstallationStatusEnum status = SwInstallationStatusEnum.DownloadError;

			try
			{
				// Error code 0 means the zip is in place; its InstallDetails.txt lists the
				// components to install.
				if (e.ErrorCode == 0)
				{
					Utils.Info(_log, "Download finished!");

					string detailsFileName = Path.Combine(Const.ZipDownloadFolder, "InstallDetails.txt");
					StationState.Current.SwInstallation.Details = InstallationDetails.ReadFromFile(detailsFileName);

					if (StationState.Current.SwInstallation.Details == null || StationState.Current.SwInstallation.Details.Count == 0)
					{
						status = SwInstallationStatusEnum.NoSoftwareToInstall;
						_log.Error("Downloader_DownloadStopped: there's no software to install");
						MonitoringHelper.SendEvent(EventType.ApplicationUpdateCouldNotBeDownloaded, "", "There's no software to install", ChargingStatus);
					}
					else
					{
						// The reported version is the Operations target's version, or N/A. The
						// event text lists every target and version, separated by commas.
						newVersion = StationState.Current.SwInstallation.Details
							.Where(det => det.Target == InstallationTargetEnum.Operations)
							.Select(det => det.NewVersion)
							.FirstOrDefault();
						if (string.IsNullOrEmpty(newVersion))
							newVersion = "N/A";

						StringBuilder sb = new StringBuilder();
						for (int i = 0; i < StationState.Current.SwInstallation.Details.Count; i++)
						{
							if (i > 0)
								sb.Append(", ");
							InstallationDetails details = StationState.Current.SwInstallation.Details[i];
							sb.Append(details.Target.ToString()).Append(" ");
							sb.Append(details.NewVersion);
						}

						MonitoringHelper.SendEvent(EventType.ApplicationUpdateDowloaded, "", sb.ToString(), ChargingStatus);
						status = SwInstallationStatusEnum.PreparationComplete;
					}
				}
				else
				{
					status = SwInstallationStatusEnum.DownloadError;
					_log.Error("Sending event ApplicationUpdateCouldNotBeDownloaded due to error {0} - {1}", e.ErrorCode, e.ErrorMessage);
					MonitoringHelper.SendEvent(EventType.ApplicationUpdateCouldNotBeDownloaded, "", "Error code: " + e.ErrorCode, ChargingStatus);
				}
			}
			catch (Exception ex)
			{
				status = SwInstallationStatusEnum.DownloadError;
				_log.ErrorException("", ex);
			}
			finally
			{
				// State is persisted in finally either way. Success marks the package ready,
				// resets the installer restart counters and checks at once whether installation
				// can start; any other outcome clears the details and the downloaded flag.
				if (status == SwInstallationStatusEnum.PreparationComplete)
				{
					StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.PreparationComplete;
					StationState.Current.SwInstallation.InstallerRestarts = 0;
					StationState.Current.IsNewVersionDownloaded = true;
					StationState.Current.NewVersion = newVersion;
					StationState.Current.InstallerRestarts = 0;
					StationState.Current.WriteToFile(_log);

					NewSoftwareInstallationCheck();
				}
				else
				{
					StationState.Current.SwInstallation.Status = status;
					if (StationState.Current.SwInstallation.Details != null)
						StationState.Current.SwInstallation.Details.Clear();
					StationState.Current.SwInstallation.InstallerRestarts = 0;
					StationState.Current.IsNewVersionDownloaded = false;
					StationState.Current.InstallerRestarts = 0;
					StationState.Current.WriteToFile(_log);
				}

				// The download flag is released last, whatever the outcome.
				lock (_lockIsDownloadingSoftware)
				{
					_isDownloadingSoftware = false;
				}
			}
		}

		public void NewSoftwareInstallationCheck()
		{
			// Acts only when a downloaded package is ready.
			if (StationState.Current.SwInstallation.Status != SwInstallationStatusEnum.PreparationComplete)
				return;

			// Checked before the lock as a fast exit; a caller that gets past it still waits on
			// the lock below.
			if (_isNewSoftwareInstallationCheckRunning)
				return;

			lock (_lockNewSoftwareInstallationCheck)
			{
				_isNewSoftwareInstallationCheckRunning = true;

				bool isNoChargingRunning = true;
				try
				{
					foreach (ChargingSpot cs in _chargingSpots)
					{
						// Charging, ChargingPaused or WaitingForCarReady on any spot postpones the
						// install until a later caller repeats the check.
						if (cs.ChargingStatus == ChargingStatusEnum.Charging
							|| cs.ChargingStatus == ChargingStatusEnum.ChargingPaused
							|| cs.ChargingStatus == ChargingStatusEnum.WaitingForCarReady)
						{
							isNoChargingRunning = false;
							break;
						}
					}

					if (isNoChargingRunning)
					{
						MonitoringHelper.SendEvent(EventType.NotifyingReadyForNewSoftwareInstallation, "", StationState.Current.NewVersion, ChargingStatus);
						// The status report is sent synchronously before the restart;
						// RestartDevice then ends the application.
						ReportingTimer_Tick(null); // We send current status before the restart
						LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_PleaseWait);
						RestartDevice(false, "Software installation", false);
					}
				}
				finally
				{
					// The running flag stays set once a restart has begun, so no second check
					// starts during shutdown. When charging postpones the install, the flag is
					// cleared.
					if (!isNoChargingRunning)
						_isNewSoftwareInstallationCheckRunning = false;
				}
			}//lock
		}

		public bool IsNewSoftwareInstallUnderway()
		{
			// Ready, started and notified-ready all count as underway. UpdateReservations and
			// RemoteStartCharging refuse new work while this is true.
			return (StationState.Current.SwInstallation.Status == SwInstallationStatusEnum.PreparationComplete ||
					StationState.Current.SwInstallation.Status == SwInstallationStatusEnum.SoftwareInstallationStarted ||
					StationState.Current.SwInstallation.Status == SwInstallationStatusEnum.NotifiedParentAndReadyForInstallation);
		}

		#endregion

		#region User and Charging Temp Ids update

		/// <summary>
		/// Updates all referencies of the given temporary user id with the real user id.
		/// </summary>
		/// <param name="temporaryUserId"></param>
		/// <param name="realUserId"></param>
		/// <param name="realIdentificationId"></param>
		public void UpdateTemporaryUserId(int temporaryUserId, int realUserId, int realIdentificationId)
		{
			_log.Debug("Station.UpdateTemporaryUserId(temporaryUserId={0}, realUserId={1} realIdentificationId={2}",
				temporaryUserId, realUserId, realIdentificationId);

			// updates _prepareForCharging.OrphanUserSession
			UserSession usOrphan = null;
			// The temporary id can live in three places: the session being authenticated, the
			// persisted charging data and the spot sessions. Only entries still marked temporary
			// with that exact id are changed, and their temporary flag is cleared.
			if (_prepareForCharging != null)
				usOrphan = _prepareForCharging.OrphanUserSession;
			if (usOrphan != null && usOrphan.IsTemporaryUserId == true && usOrphan.UserId == temporaryUserId)
			{
				_log.Debug("Station.UpdateTemporaryUserId is updating userId in OrphanUserSession");
				usOrphan.UserId = realUserId;
				usOrphan.UserIdentificationId = realIdentificationId;
				usOrphan.IsTemporaryUserId = false;
			}

			// updates StationState current charging data
			foreach (CurrentChargingData curChargingData in Common.BE.StationState.Current.CurrentChargingData)
			{
				if (curChargingData.IsTemporaryUserId == true && curChargingData.UserId == temporaryUserId)
				{
					_log.Debug("Station.UpdateTemporaryUserId is updating userId in CurrentChargingData");
					curChargingData.UserId = realUserId;
					curChargingData.UserIdentificationId = realIdentificationId;
					curChargingData.IsTemporaryUserId = false;
				}
			}

			// updates the charging spots
			foreach (ChargingSpot chSpot in _chargingSpots)
			{
				if (chSpot.UserSession != null && chSpot.UserSession.IsTemporaryUserId == true && chSpot.UserSession.UserId == temporaryUserId)
				{
					_log.Debug("Station.UpdateTemporaryUserId is updating userId in Charging spot {0}", chSpot.Socket.SocketCode);
					chSpot.UserSession.UserId = realUserId;
					chSpot.UserSession.UserIdentificationId = realIdentificationId;
					chSpot.UserSession.IsTemporaryUserId = false;
				}
			}
		}

		/// <summary>
		/// Updates all referencies of the given temporary charging id with the real charging id.
		/// </summary>
		/// <param name="temporaryChargingId"></param>
		/// <param name="realChargingId"></param>
		public void UpdateTemporaryChargingId(int temporaryChargingId, int realChargingId)
		{
			_log.Debug("Station.UpdateTemporaryChargingId(temporaryChargingId={0}, realChargingId={1}",
				temporaryChargingId, realChargingId);

			// updates _prepareForCharging.OrphanUserSession
			UserSession usOrphan = null;
			// Covers the same three places as UpdateTemporaryUserId, for the charging id, and
			// likewise changes only entries still marked temporary.
			if (_prepareForCharging != null)
				usOrphan = _prepareForCharging.OrphanUserSession;
			if (usOrphan != null && usOrphan.IsTemporaryChargingId == true && usOrphan.ChargingId == temporaryChargingId)
			{
				_log.Debug("Station.UpdateTemporaryChargingId is updating chargingId in OrphanUserSession");
				usOrphan.ChargingId = realChargingId;
				usOrphan.IsTemporaryChargingId = false;
			}

			// updates StationState current charging data
			foreach (CurrentChargingData curChargingData in Common.BE.StationState.Current.CurrentChargingData)
			{
				if (curChargingData.IsTemporaryChargingId == true && curChargingData.ChargingId == temporaryChargingId)
				{
					_log.Debug("Station.UpdateTemporaryChargingId is updating chargingId in CurrentChargingData");
					curChargingData.ChargingId = realChargingId;
					curChargingData.IsTemporaryChargingId = false;
				}
			}

			// updates the charging spots
			foreach (ChargingSpot chSpot in _chargingSpots)
			{
				if (chSpot.UserSession != null && chSpot.UserSession.IsTemporaryChargingId == true && chSpot.UserSession.ChargingId == temporaryChargingId)
				{
					_log.Debug("Station.UpdateTemporaryChargingId is updating chargingId in Charging spot {0}", chSpot.Socket.SocketCode);
					chSpot.UserSession.ChargingId = realChargingId;
					chSpot.UserSession.IsTemporaryChargingId = false;
				}
			}
		}

		#endregion
	}
}
