using System.Collections.Generic;
using Zenvibex.ObraNia.ChargingStation.Common.Network;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.MonitoringWS;

namespace Zenvibex.ObraNia.ChargingStation.Common.Dal
{
    /// <summary>
    /// Keeps the last known charging status per socket code; the static fields are shared by all
    /// instances.
    /// </summary>
    class ChargingStatusCache
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Only UpdateIfNeeded takes _lockChargingStatuses; any other access to this public field
        /// must take the same lock.
        /// </summary>
        public static Dictionary<string, ChargingStatusEnum> _chargingStatuses = new Dictionary<string,ChargingStatusEnum>();

        /// <summary>
        /// Synchronized access to _chargingStatuses object
        /// </summary>
        private static object _lockChargingStatuses = new object();

        /// <summary>
        /// Updates the stored socket status and returns the selected one.
        /// </summary>
        /// <param name="socketCode"></param>
        /// <param name="socketStatus"></param>
        /// <returns>Socket charging status</returns>
        public ChargingStatusEnum UpdateIfNeeded(string socketCode, ChargingStatusEnum? socketStatus)
        {
            // Logged before the lock is taken, so concurrent calls may log in a different order
            // than they update.
            _log.Debug("ChargingStatusCache Updating socketCode: {0}, socketStatus: {1}", socketCode, socketStatus);
            lock (_lockChargingStatuses)
            {

                // Null and empty codes share the "-" key, since a Dictionary rejects a null key.
                string socketCodeWoNull = (string.IsNullOrEmpty(socketCode))? "-" : socketCode;
                ChargingStatusEnum selectedStatus;

                // Without a status, an unknown socket reports NotCharging and nothing is added to
                // the cache.
                if (!socketStatus.HasValue)
                {
                    // charging status is not provided, retrieve the stored one if there is one
                    if (_chargingStatuses.ContainsKey(socketCodeWoNull))
                        selectedStatus = _chargingStatuses[socketCodeWoNull];
                    else
                        selectedStatus = ChargingStatusEnum.NotCharging;
                }
                else
                {
                    // Charging status is provided, store it in context
                    selectedStatus = socketStatus.Value;
                    if (_chargingStatuses.ContainsKey(socketCodeWoNull))
                        _chargingStatuses[socketCodeWoNull] = socketStatus.Value;
                    else
                        _chargingStatuses.Add(socketCodeWoNull, socketStatus.Value);

                }
                _log.Info("ChargingStatusCache: Selected Charging status: {0}", selectedStatus);
                return selectedStatus;
            }


        }




    }
}
