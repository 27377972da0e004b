/*
 * Holds two OCPP 1.6 interval settings in backing fields, and the constructor sets each of them to
 * 60.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class Ocpp16Settings
    {
        private int _HeartBeatInterval;
        private int _MeterValueSampleInterval;

        /// <summary>
        /// These defaults apply to every new instance, including the one that StationState's
        /// constructor creates.
        /// </summary>
        public Ocpp16Settings()
        {
            this.HeartBeatInterval = 60;
            this.MeterValueSampleInterval = 60;
        }

        public int HeartBeatInterval
        {
            get { return _HeartBeatInterval; }
            set { _HeartBeatInterval = value; }
        }

        public int MeterValueSampleInterval
        {
            get { return _MeterValueSampleInterval ; }
            set { _MeterValueSampleInterval = value; }
        }

    }
}
