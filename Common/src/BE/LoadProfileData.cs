/*
 * Holds one socket's latest load-profile meter reading with its optional UTC timestamp and meter
 * type; StationState keeps a list of these.
 */
using System;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class LoadProfileData
    {
        public string SocketCode
        {
            get;
            set;
        }        

        public float? MeterValueForLoadProfile
        {
            get;
            set;
        }

        public DateTime? MeterValueTimestampUTC
        {
            get;
            set;
        }

        public ushort MeterType { get; set; }
    }
}
