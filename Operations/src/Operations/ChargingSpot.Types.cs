/*
 * Declares two delegate types and two private enums nested in the partial ChargingSpot class; each
 * enum numbers its members from zero in declaration order, so later stages compare greater than
 * earlier ones.
 */
namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    #region Using

    using System;

    using Zenvibex.ObraNia.ChargingStation.Common;
    using Zenvibex.ObraNia.ChargingStation.Common.BE;
    using Zenvibex.ObraNia.ChargingStation.Common.Dal;
    using Zenvibex.ObraNia.ChargingStation.Peripherals;

    #endregion

    #pragma warning disable 1591

    /// <summary>
    /// This class represents a physical charging spot of a charging station.
    /// </summary>
    internal partial class ChargingSpot : IDisposable
    {
        /// <summary>
        /// Takes no arguments and returns nothing, so any parameterless void method matches.
        /// </summary>
        public delegate void StartChargingMethod();

        /// <summary>
        /// Matches the EventHandler signature.
        /// </summary>
        public delegate void ProtectionActivatedHandler(object sender, EventArgs e);

        #region Private enum(s)

        private enum CheckingEnum
        {
            WaitingForModbusReady = 0,
            WaitingForNoCableInStation,
            WaitForNoCableDelay,
            Checking,
            /// <summary>
            /// Finished is the last of five stages, value 4.
            /// </summary>
            Finished
        }

        private enum RCDAutoreclosureState
        {
            WaitForCorrectStatus = 0,
            WaitToExecute,
            Executing,
            /// <summary>
            /// Finished is value 3 here, one less than in CheckingEnum.
            /// </summary>
            Finished
        }

        #endregion Private enum(s)
    }

    #pragma warning restore 1591
}
