using System;

namespace Zenvibex.ObraNia.ChargingStation.Common
{
    /// <summary>
    /// A named reader/writer lock. Acquiring waits at most the given milliseconds and throws a LockingException
    /// that names the lock, the reason and the holder's reason when the time runs out. Releasing a lock that this
    /// thread does not hold does nothing.
    /// </summary>
    public class ReaderWriterLock
    {
        private readonly System.Threading.ReaderWriterLock _lock = new System.Threading.ReaderWriterLock();
        private readonly string _name;
        private string _holderReason;

        public ReaderWriterLock(string name)
        {
            _name = name;
        }

        public bool AcquireWriterLock(int millisecondsTimeout, string reason)
        {
            try
            {
                _lock.AcquireWriterLock(millisecondsTimeout);
            }
            catch (ApplicationException)
            {
                throw new LockingException(string.Format("{0}: writer lock for '{1}' timed out after {2} ms (held for '{3}')",
                    _name, reason, millisecondsTimeout, _holderReason));
            }
            _holderReason = reason;
            return true;
        }

        public bool AcquireReaderLock(int millisecondsTimeout, string reason)
        {
            try
            {
                _lock.AcquireReaderLock(millisecondsTimeout);
            }
            catch (ApplicationException)
            {
                throw new LockingException(string.Format("{0}: reader lock for '{1}' timed out after {2} ms (held for '{3}')",
                    _name, reason, millisecondsTimeout, _holderReason));
            }
            return true;
        }

        public void ReleaseWriterLock()
        {
            if (_lock.IsWriterLockHeld)
                _lock.ReleaseWriterLock();
        }

        public void ReleaseReaderLock()
        {
            if (_lock.IsReaderLockHeld)
                _lock.ReleaseReaderLock();
        }
    }
}
