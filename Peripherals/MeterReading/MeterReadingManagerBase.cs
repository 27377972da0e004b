using System;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    /// <summary>
    /// What every meter reading manager shares: reads go through the meter's MeterTaskQueue, and
    /// the last values with their timestamps are kept. Units: energy kWh, power W, current A,
    /// voltage V. A subclass reads its own meter.
    /// </summary>
    public abstract class MeterReadingManagerBase : IMeterReadingManager
    {
        protected static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        protected readonly ChStatSettings.ChSpotSettings _settings;
        private readonly MeterTaskQueue _readingQueue;
        private readonly object _valuesLock = new object();

        private float? _lastMeterValue;
        private DateTime _lastMeterValueTimestamp;
        private float? _lastCurrentPowerValue;
        private DateTime _lastCurrentPowerValueTimestamp;
        private float _lastNonNullMeterValue;
        private DateTime _energyActiveTimestamp;
        private DateTime? _lastSucessfulMeterRead;
        private DateTime? _lastFailedMeterRead;

        protected MeterReadingManagerBase(ChStatSettings.ChSpotSettings settings)
        {
            _settings = settings;
            _readingQueue = new MeterTaskQueue(settings.SocketCode);
        }

        /// <summary>
        /// The meter type this manager reads (stored with its load profile).
        /// </summary>
        internal abstract MeterCommunicationType MeterType { get; }

        public MeterTaskQueue ReadingQueue
        {
            get { return _readingQueue; }
        }

        public float? LastMeterValue
        {
            get { lock (_valuesLock) return _lastMeterValue; }
        }

        public DateTime LastMeterValueTimestamp
        {
            get { lock (_valuesLock) return _lastMeterValueTimestamp; }
        }

        public float? LastCurrentPowerValue
        {
            get { lock (_valuesLock) return _lastCurrentPowerValue; }
        }

        public DateTime LastCurrentPowerValueTimestamp
        {
            get { lock (_valuesLock) return _lastCurrentPowerValueTimestamp; }
        }

        public float LastNonNullMeterValue
        {
            get { lock (_valuesLock) return _lastNonNullMeterValue; }
        }

        public virtual DateTime EnergyActiveTimestamp
        {
            get { lock (_valuesLock) return _energyActiveTimestamp; }
        }

        public DateTime? LastSucessfulMeterRead()
        {
            lock (_valuesLock) return _lastSucessfulMeterRead;
        }

        public DateTime? LastFailedMeterRead()
        {
            lock (_valuesLock) return _lastFailedMeterRead;
        }

        public float? ReadMeterValue(TaskPriority priority)
        {
            float? value = _readingQueue.Execute(priority, () => ReadEnergy());
            StoreMeterValue(value);
            return value;
        }

        /// <summary>
        /// The current of the phase desiredPhaseSeparation (1-3), or of the most loaded phase
        /// when it is 0; the mean of noOfReadings reads.
        /// </summary>
        public virtual float? ReadCurrent(TaskPriority priority, bool stopContactorTimer = false, int desiredPhaseSeparation = 0, int noOfReadings = 1)
        {
            float sum = 0f;
            int count = 0;
            for (int i = 0; i < Math.Max(1, noOfReadings); i++)
            {
                float?[] currents = _readingQueue.Execute(priority, () => ReadCurrents());
                float? current = PickPhase(currents, desiredPhaseSeparation);
                StoreReadResult(current.HasValue);
                if (current.HasValue)
                {
                    sum += current.Value;
                    count++;
                }
            }
            if (count == 0)
                return null;
            return sum / count;
        }

        public float? ReadCurrentPower(TaskPriority priority)
        {
            float? power = _readingQueue.Execute(priority, () => ReadPower());
            StoreCurrentPower(power);
            return power;
        }

        /// <summary>
        /// Active energy (kWh) for the load profile; EnergyActiveTimestamp tells when it was read.
        /// </summary>
        public virtual float? ReadEnergyActive(TaskPriority priority)
        {
            float? value = ReadMeterValue(priority);
            if (value.HasValue)
            {
                lock (_valuesLock)
                    _energyActiveTimestamp = _lastMeterValueTimestamp;
            }
            return value;
        }

        public float?[] ReadVoltageThreePhase(TaskPriority priority)
        {
            float?[] voltages = _readingQueue.Execute(priority, () => ReadVoltages());
            StoreReadResult(voltages != null);
            return voltages ?? new float?[3];
        }

        /// <summary>Reads the imported active energy (kWh) from the meter; null when it fails.</summary>
        protected abstract float? ReadEnergy();

        /// <summary>Reads the active power (W) from the meter; null when it fails.</summary>
        protected abstract float? ReadPower();

        /// <summary>Reads the currents L1-L3 (A); null when the read fails, null entries for missing phases.</summary>
        protected abstract float?[] ReadCurrents();

        /// <summary>Reads the voltages L1-L3 (V); null when the read fails, null entries for missing phases.</summary>
        protected abstract float?[] ReadVoltages();

        protected void StoreMeterValue(float? value)
        {
            lock (_valuesLock)
            {
                _lastMeterValue = value;
                _lastMeterValueTimestamp = DateTime.Now;
                if (value.HasValue && !float.IsNaN(value.Value))
                    _lastNonNullMeterValue = value.Value;
            }
            StoreReadResult(value.HasValue);
        }

        protected void StoreCurrentPower(float? power)
        {
            lock (_valuesLock)
            {
                _lastCurrentPowerValue = power;
                _lastCurrentPowerValueTimestamp = DateTime.Now;
            }
            StoreReadResult(power.HasValue);
        }

        protected void StoreReadResult(bool succeeded)
        {
            lock (_valuesLock)
            {
                if (succeeded)
                    _lastSucessfulMeterRead = DateTime.Now;
                else
                    _lastFailedMeterRead = DateTime.Now;
            }
        }

        private static float? PickPhase(float?[] currents, int phase)
        {
            if (currents == null)
                return null;
            if (phase >= 1 && phase <= currents.Length)
                return currents[phase - 1];

            float? highest = null;
            foreach (float? current in currents)
            {
                if (current.HasValue && (!highest.HasValue || current.Value > highest.Value))
                    highest = current;
            }
            return highest;
        }
    }
}
