using System;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid
{
    public class CardSwipedArgs : EventArgs
    {
        public CardSwipedArgs(string cardIdentifier)
        {
            CardIdentifier = cardIdentifier;
        }

        /// <summary>
        /// The card's number as ChStatSettings.SupportedRfidCardType writes it.
        /// </summary>
        public string CardIdentifier { get; set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    /// <summary>
    /// The reader's serial line could not be opened.
    /// </summary>
    public class CannotOpenComPortException : Exception
    {
        public CannotOpenComPortException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The reader sent a frame that is not a valid card frame.
    /// </summary>
    public class RfidFrameException : Exception
    {
        public RfidFrameException(string message)
            : base(message)
        {
        }
    }
}
