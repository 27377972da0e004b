using System;

namespace Zenvibex.ObraNia.ChargingStation.Common
{
    /// <summary>
    /// Custom exception to check file or DB locked
    /// </summary>
    public class LockingException : Exception
    {
        /// <summary>
        /// Carries only a message; no inner exception is kept.
        /// </summary>
        public LockingException(string message)
            : base(message)
        {
        }
    }
}
