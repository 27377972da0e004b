/*
 * Carries the data of a take-out-of-operation request: a ChStatCode string and a TStamp time, each
 * a plain property over its private field with no checks.
 */
using System;
using System.Xml.Serialization;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class TakeOutOfOperationRequest
    {
        private string _chStatCode;
        public string ChStatCode
        {
            get { return _chStatCode; }
            set { _chStatCode = value; }
        }

        private DateTime _timeStamp;
        public DateTime TStamp
        {
            get { return _timeStamp; }
            set { _timeStamp = value; }
        }
    }
}
