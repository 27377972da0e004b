using System;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid
{
    /// <summary>
    /// Card reader: raises CardSwiped for each card held to it, ErrorOccurred when it stops on an error.
    /// </summary>
    public interface IRfidReader
    {
        event EventHandler<CardSwipedArgs> CardSwiped;
        event EventHandler<ErrorEventArgs> ErrorOccurred;

        bool IsListening { get; }

        /// <summary>
        /// Opens the reader's line and listens; false when it cannot (an error to clean first,
        /// or a line that does not open, which ErrorOccurred also reports).
        /// </summary>
        bool StartListening(string reason);

        void StopListening(string reason);

        /// <summary>
        /// Forgets the last error so that StartListening may open the line again.
        /// </summary>
        void CleanError();
    }
}
