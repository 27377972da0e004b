/*
 * Chooses how HTTPS server certificates are checked across the process by setting
 * ServicePointManager.CertificatePolicy from a configuration enum value.
 */
using System.Net;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Common.Network
{
    /// <summary>
    /// Check Certificate options.
    /// </summary>
    public class CertificatePolicySetting
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Set the option of check certificate. 
        /// </summary>
        public static void SetCertificateCheckType(CertificateCheckEnum certificateCheckType)
        {
            _log.Info("SetCertificateCheckType: " + certificateCheckType.ToString());
            switch (certificateCheckType)
            {
                // Leaves the current policy as it is, so this value does not undo an earlier
                // TrustAllCertificates choice in the same process.
                case CertificateCheckEnum.NetFrameworkDefault:
                    break;
                case CertificateCheckEnum.TrustAllCertificates:
                    // Installs a policy that accepts every server certificate for all later web
                    // requests.
                    ServicePointManager.CertificatePolicy = new TrustAllCertificatesPolicy();
                    break;
                // Any other value only logs a warning and changes nothing.
                default:
                    _log.Warn("SetCertificateCheckType: Unsupported certificateCheckType: " + certificateCheckType.ToString());
                    break;
            }
        }
    }
}
