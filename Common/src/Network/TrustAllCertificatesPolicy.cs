/*
 * Certificate policy whose check returns true for every certificate and problem code, so
 * validation never rejects a server.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Zenvibex.ObraNia.ChargingStation.Common.Network
{
    public class TrustAllCertificatesPolicy : ICertificatePolicy
    {
        public bool CheckValidationResult(ServicePoint sp,
        X509Certificate cert, WebRequest req, int problem)
        {
            return true;
        }
    }
}
