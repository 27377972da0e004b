/*
 * Two certificate-check modes, with NetFrameworkDefault as 0 and so the value of an unset field.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.Network
{
    public enum CertificateCheckEnum
    {
        NetFrameworkDefault = 0,
        TrustAllCertificates = 1
    }
}
