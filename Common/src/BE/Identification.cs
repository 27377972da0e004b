/*
 * Pairs an identifier string with its IdentificationType; both properties store and return their
 * fields unchecked, so null or empty IDs pass through unchanged.
 */
using System.Web.Services.Protocols;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class Identification
    {
        IdentificationType _identificationType;
        string _id;

        public IdentificationType IdentificationType
        {
            get { return _identificationType; }
            set { _identificationType = value; }
        }

        public string ID
        {
            get { return _id; }
            set { _id = value; }
        }
    }
}
