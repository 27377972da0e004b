/*
 * Holds a station's operation flag and two restart counters, and writes the whole object through
 * OperationsDal.Set whenever a setter gets a value different from the current one; equal values
 * cause no write. Changing the operation flag also zeroes the general restart counter, but not the
 * socket-error one.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class OperationData
    {
        private bool _isInOperation = true;
        private byte _numberOfRestarts = 0;
        private byte _numberOfSocketErrorRestarts = 0;

        public bool IsInOperation
        {
            get { return _isInOperation; }
            set
            {
                if (value != _isInOperation)
                {
                    _isInOperation = value;
                    // Zeroed before the save, so the stored record already holds no restarts for
                    // the new state.
                    _numberOfRestarts = 0;
                    OperationsDal.Set(this);
                }
            }
        }

        public byte NumberOfRestarts
        {
            get { return _numberOfRestarts; }
            set
            {
                if (value != _numberOfRestarts)
                {
                    _numberOfRestarts = value;
                    OperationsDal.Set(this);
                }
            }
        }

        public byte NumberOfSocketErrorRestarts
        {
            get { return _numberOfSocketErrorRestarts; }
            set
            {
                if (value != _numberOfSocketErrorRestarts)
                {
                    _numberOfSocketErrorRestarts = value;
                    OperationsDal.Set(this);
                }
            }
        }

        /// <summary>
        /// Assigns the fields directly, bypassing the setters, so building an object from loaded
        /// values triggers no save.
        /// </summary>
        public OperationData(bool isInOperation, byte numberOfRestarts, byte numberOfSocketErrorRestarts)
        {
            _isInOperation = isInOperation;
            _numberOfRestarts = numberOfRestarts;
            _numberOfSocketErrorRestarts = numberOfSocketErrorRestarts;
        }
    }
}
