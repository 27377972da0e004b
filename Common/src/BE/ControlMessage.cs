/*
 * Holds a control message whose type and parameter strings are cut to fixed maximum lengths when
 * assigned.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class ControlMessage
    {
        string _messageType;
        string _parameters;

        public long Id { get; set; }
        public string MessageType 
        {
            get { return _messageType; }
            set
            {
                // Longer values keep only their first 10 characters, so a 12-character type loses
                // its last two. A null value throws here on Length.
                if (value.Length > 10) 
                    _messageType = value.Substring(0, 10); 
                else 
                    _messageType = value;
            }
        }
        public string Parameters
        {
            get { return _parameters; }
            set
            {
                if (value.Length > 2000) 
                    _parameters = value.Substring(0, 2000); 
                else 
                    _parameters = value;
            }
        }
    }
}
