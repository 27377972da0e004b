using System;
using System.IO;
using MeterCommon.Licencing;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    /// <summary>
    /// DLMS meter, read through the licensed meter library MeterCommon. The meter's licence is the
    /// file "&lt;MeterSerial&gt;.lic" in NANDFlash\Zenvibex\Landis; without an accepted licence the
    /// meter is not read: every read gives null and says why in the log.
    /// </summary>
    public class DlmsMeterReadingManager : MeterReadingManagerBase
    {
        private const string LicenceFolder = @"NANDFlash\Zenvibex\Landis\";

        private readonly string _licenceProblem;

        public DlmsMeterReadingManager(ChStatSettings.ChSpotSettings settings, IStation station)
            : base(settings)
        {
            string licenceFile = Path.Combine(LicenceFolder, settings.MeterSerial + ".lic");
            try
            {
                LicenceManager.f().LoadLicenceFromFile(licenceFile);
                _licenceProblem = "MeterCommon holds no DLMS reader";
            }
            catch (Exception ex)
            {
                _licenceProblem = "no valid MeterCommon licence (" + ex.Message + ")";
            }
            _log.Error("DLMS meter {0} of socket {1} will not be read: {2}", settings.MeterSerial, settings.SocketCode, _licenceProblem);
        }

        internal override MeterCommunicationType MeterType { get { return MeterCommunicationType.DLMS; } }

        /// <summary>
        /// Phases the car draws current on, as the meter saw them; 0 until a read shows them.
        /// </summary>
        public CarPhasesEnum CarActualPhasesUsed { get; private set; }

        public void ResetCarActualPhasesUsed()
        {
            CarActualPhasesUsed = 0;
        }

        protected override float? ReadEnergy()
        {
            return NotRead<float?>("energy");
        }

        protected override float? ReadPower()
        {
            return NotRead<float?>("power");
        }

        protected override float?[] ReadCurrents()
        {
            return NotRead<float?[]>("currents");
        }

        protected override float?[] ReadVoltages()
        {
            return NotRead<float?[]>("voltages");
        }

        private T NotRead<T>(string what)
        {
            _log.Warn("DLMS meter {0} of socket {1}: {2} not read, {3}", _settings.MeterSerial, _settings.SocketCode, what, _licenceProblem);
            return default(T);
        }
    }
}
