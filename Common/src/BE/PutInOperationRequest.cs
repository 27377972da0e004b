/*
 * Carries a station code and a timestamp for a put-in-operation request.
 */
using System;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class PutInOperationRequest
    {
        public string ChStatCode
        {
            get;
            set;
        }

        public DateTime TStamp
        {
            get;
            set;
        }
    }
}
