/*
 * Gathers the fixed file paths, ports, timings and limits shared across the station code. The file
 * paths all sit under NANDFlash\Zenvibex and have no leading backslash, so how they resolve
 * depends on the code that opens them. The PowerSense entries name a GPIO pin and the pin levels
 * that count as power loss and as power on.
 */
using Zenvibex.WinCE.GPIO;
namespace Zenvibex.ObraNia.ChargingStation.Common
{
	public static class Const
	{
		public const string ProgramFiles = "NANDFlash\\Zenvibex\\";

		public const string ServiceStartListPath = "NANDFlash\\Zenvibex\\ChargingStationServices.xml";

		public const string StationSettingsPath = "NANDFlash\\Zenvibex\\ChargingStationSettings.xml";

		public const string StationStatePath = "NANDFlash\\Zenvibex\\CurrentState.xml";

		public const string UnsentWebServiceParametersPath = "NANDFlash\\Zenvibex\\UnsentWebServiceParameters.xml";

		public const string StationEventListPath = "NANDFlash\\Zenvibex\\EventList.xml";

		public const string UserBlackListPath = "NANDFlash\\Zenvibex\\UserBlackList.xml";

		public const string TimeZoneRulesPath = "NANDFlash\\Zenvibex\\TimeZoneRules.xml";

	    public const int FakeReservationId = 0;

	    public const string LanguageResourcesPath = "NANDFlash\\Zenvibex\\LanguageRes\\";


		public const string ZipDownloadFolder = "NANDFlash\\Zenvibex\\NovaInstalacija\\";

		public const string ZipFileName = "instalacija.zip";



		public const string DsmSchedulePath = "NANDFlash\\Zenvibex\\DsmSchedule";

		public const string LocalLicenceFolder = "NANDFlash\\Zenvibex\\Landis\\";

		public const string ShutdownPath = "NANDFlash\\Zenvibex\\Shutdown\\Shutdown.exe";

		public const string ServiceStarterExePath = "NANDFlash\\Zenvibex\\servicestarter\\servicestarter.exe";

		public const string ZenvibexWebServerRoot = "NANDFlash\\Zenvibex\\operations\\wwwroot\\";

		/// <summary>
		/// These waits are static readonly rather than const, so other assemblies read their values
		/// at run time instead of compiling copies in.
		/// </summary>
		public static readonly int DefaultLockingWait = 1000;

		public static readonly int LongLockingWait = 5000;

		public static readonly PinName PowerSensePin = new PinName("G10");

		public static readonly PinValue PowerSense_PowerLoss = PinValue.High;

		public static readonly PinValue PowerSense_PowerOn = PinValue.Low;

		public const int PowerSenseTimeTreshold = 2000;

		public const int UM_QUIT_SERVICE = 6028;

		public const string NewInstallationLogs = "NANDFlash\\Zenvibex\\NovaInstalacija\\logs";

		public const string OperationsLogs = "NANDFlash\\Zenvibex\\operations\\logs";

		public const string ServiceStarterLogs = "NANDFlash\\Zenvibex\\servicestarter\\logs";

		public const string LandisLogs = "NANDFlash\\Zenvibex\\Landis\\logs";



		/// <summary>
		/// ZippedLogs holds a {0} placeholder, so it must be formatted with one argument before it
		/// can be used as a file name.
		/// </summary>
		public const string ZippedLogs = "NANDFlash\\Zenvibex\\logs-{0}.zip";

		public const string HttpLicenceFolder = "Licence";

		/// <summary>
		/// The LCD text area is 4 lines of 20 columns, so a full screen holds at most 80
		/// characters.
		/// </summary>
		public const int LcdLines = 4;

		public const int LcdColumns = 20;

		public const string SoftwareVersion = "2.3.4.1";

		public const int GridVoltage = 230;

		public const ushort HardcodedMaxCurrent = 64;

		public const int WebServicePort = 8001;

		public const int WebServerPort = 8002;
	}
}
