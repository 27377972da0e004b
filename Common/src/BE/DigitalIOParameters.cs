namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// Parmeterss of input and output on station
    /// </summary>
    public class DigitalIOParameters
    {
        // Parking occupied sensor enabled/disabled
        private bool _ParkingOccupied;

        /// <summary>
        /// All flags default to false and are independent; no rule links a sensor flag to its
        /// normally-off flag.
        /// </summary>
        public bool ParkingOccupied
        {
            get { return _ParkingOccupied; }
            set { _ParkingOccupied = value; }
        }

        // Parking occupied signal normally on/off
        private bool _ParkingOccupiedNormallyOff;

        /// <summary>
        /// Sets the resting level of the parking signal; it goes with ParkingOccupied and is stored
        /// on its own.
        /// </summary>
        public bool ParkingOccupiedNormallyOff
        {
            get { return _ParkingOccupiedNormallyOff; }
            set { _ParkingOccupiedNormallyOff = value; }
        }

        // Can decrease power of charging spot
        private bool _DecreasePower;

        public bool DecreasePower
        {
            get { return _DecreasePower; }
            set { _DecreasePower = value; }
        }

        // Can decrease power of charging spot normaly off
        private bool _DecreasePowerNormallyOff;

        /// <summary>
        /// Sets the resting level of the decrease-power signal; it pairs with DecreasePower.
        /// </summary>
        public bool DecreasePowerNormallyOff
        {
            get { return _DecreasePowerNormallyOff; }
            set { _DecreasePowerNormallyOff = value; }

        }

        // Can decrease power of charging spot on input 1
        private bool _DecreasePowerInput1;

        /// <summary>
        /// Separate flag for input 1; nothing here ties it to DecreasePower being set.
        /// </summary>
        public bool DecreasePowerInput1
        {
            get { return _DecreasePowerInput1; }
            set { _DecreasePowerInput1 = value; }
        }

        // Signal of protection tripping
        private bool _ProtectionTripping;

        public bool ProtectionTripping
        {
            get { return _ProtectionTripping; }
            set { _ProtectionTripping = value; }
        }

        // Protection tripping of normaly off
        private bool _ProtectionTrippingNormallyOff;

        /// <summary>
        /// Sets the resting level of the tripping signal; it pairs with ProtectionTripping.
        /// </summary>
        public bool ProtectionTrippingNormallyOff
        {
            get { return _ProtectionTrippingNormallyOff; }
            set { _ProtectionTrippingNormallyOff = value; }
        }

        // Can RCD autoreclosure enable/disable
        private bool _RCDAutoreclosure;

        public bool RCDAutoreclosure
        {
            get { return _RCDAutoreclosure; }
            set { _RCDAutoreclosure = value; }
        }

        // Minutes to wait before the RCD autoreclosure restarts the charging (after a system restart / otherwise)
        public int RCDAutoreclosureBeforeRebootTimer { get; set; }
        public int RCDAutoreclosureTimer { get; set; }
    }
}
