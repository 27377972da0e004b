using System;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class ChargingStationEvent
    {
        /// <summary>
        /// This is not written to the event file. Loading fills it in from the current station
        /// settings.
        /// </summary>
        public string ChStatCode { get; set; }
        public string ChSocCode { get; set; }
        public EventType EventType { get; set; }
        public string EventValue { get; set; }
        public DateTime TStamp { get; set; } //Ocpp description: the time at which this event was detected
        public ChargingStatusEnum SocketStatus { get; set; }
    }
}
