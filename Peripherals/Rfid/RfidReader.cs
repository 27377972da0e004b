/*
 * Reads card frames from a serial reader on a background thread and hands each card number to
 * CardSwiped subscribers. StartListening opens the port and starts the listener thread.
 * StopListening and a failure both clear the listening flag and close the port, which ends the
 * thread at its next read timeout or when the read throws. A frame or port failure is kept as the
 * last error and reported through ErrorOccurred, and it blocks StartListening until CleanError is
 * called. Shared fields change under one lock, and events are raised on the thread pool.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid
{
    /// <summary>
    /// 125 kHz card reader on its own serial line (9600 8N1). For each card it sends one ASCII
    /// frame: STX (0x02), 10 hex digits of data (a version byte and the 4 bytes of the card
    /// number), 2 hex digits of checksum (XOR of the 5 data bytes), ETX (0x03).
    /// </summary>
    public class RfidReader : IRfidReader
    {
        /// <summary>
        /// The reader's serial line; no setting names it.
        /// </summary>
        public const string PortName = "COM2";
        private const int BaudRate = 9600;
        private const byte Stx = 0x02;
        private const byte Etx = 0x03;
        /// <summary>
        /// Characters between STX and ETX: 10 data digits plus 2 checksum digits.
        /// </summary>
        private const int FrameLength = 12;

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// The only instance, since the constructor is private, so every caller shares this one
        /// port and its state.
        /// </summary>
        private static readonly RfidReader _instance = new RfidReader();

        private readonly object _sync = new object();
        private SerialPort _port;
        private Thread _thread;
        /// <summary>
        /// Volatile because the listener thread reads it in its loop without taking the lock;
        /// clearing it is how StopListening and Fail end that loop.
        /// </summary>
        private volatile bool _isListening;
        /// <summary>
        /// Last failure; while it is set StartListening returns false, and only CleanError resets
        /// it.
        /// </summary>
        private Exception _error;

        private RfidReader()
        {
        }

        public static RfidReader Instance
        {
            get { return _instance; }
        }

        public event EventHandler<CardSwipedArgs> CardSwiped;
        public event EventHandler<ErrorEventArgs> ErrorOccurred;

        public bool IsListening
        {
            get { return _isListening; }
        }

        public bool StartListening(string reason)
        {
            lock (_sync)
            {
                _log.Info("RfidReader.StartListening: {0}", reason);
                // A repeat call while running returns true without opening a second port.
                if (_isListening)
                    return true;
                if (_error != null)
                {
                    _log.Warn("RfidReader: not started, last error not cleaned: {0}", _error.Message);
                    return false;
                }

                SerialPort port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One);
                // ReadByte then throws TimeoutException after half a second without data, so the
                // listener rechecks _isListening at least that often even when no card is near.
                port.ReadTimeout = 500;
                try
                {
                    port.Open();
                }
                catch (Exception ex)
                {
                    port.Dispose();
                    // Kept as the last error, so later StartListening calls return false until
                    // CleanError.
                    _error = new CannotOpenComPortException("Cannot open RFID port " + PortName, ex);
                    RaiseError(_error);
                    return false;
                }

                _port = port;
                _isListening = true;
                // The thread is given the port itself, not the field, so it keeps reading the port
                // it was started with after ClosePort clears _port.
                _thread = new Thread(() => Listen(port));
                _thread.IsBackground = true;
                _thread.Name = "RfidReader";
                _thread.Start();
                return true;
            }
        }

        public void StopListening(string reason)
        {
            Thread thread;
            lock (_sync)
            {
                _log.Info("RfidReader.StopListening: {0}", reason);
                // The flag is cleared before the port is closed, so the read that then fails on
                // the closed port is taken as a stop and is not passed to Fail.
                _isListening = false;
                thread = _thread;
                _thread = null;
            }
            // Skipping the join on the listener thread itself keeps it from waiting on its own
            // end; the 2-second wait covers the 500 ms read timeout.
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join(2000);
            ClosePort();
        }

        public void CleanError()
        {
            lock (_sync)
                _error = null;
        }

        private void Listen(SerialPort port)
        {
            StringBuilder frame = null;
            while (_isListening)
            {
                int b;
                try
                {
                    b = port.ReadByte();
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    // A read error after a stop comes from the closed port and is dropped; while
                    // listening it ends the reader as a failure.
                    if (_isListening)
                        Fail(ex);
                    return;
                }

                try
                {
                    if (b == Stx)
                    {
                        // A second STX before ETX means the previous frame was cut off; the reader
                        // stops instead of starting over.
                        if (frame != null)
                            throw new RfidFrameException("Frame start inside a frame");
                        frame = new StringBuilder();
                    }
                    else if (b == Etx)
                    {
                        if (frame == null)
                            throw new RfidFrameException("Frame end without a frame start");
                        string cardIdentifier = ReadFrame(frame.ToString());
                        frame = null;
                        _log.Debug("RfidReader: card {0}", cardIdentifier);
                        RaiseCardSwiped(cardIdentifier);
                    }
                    else if (frame != null)
                    {
                        // Only bytes inside a frame are kept; anything between ETX and the next
                        // STX matches no branch and is dropped.
                        frame.Append((char)b);
                        // Checked on every byte so a missing ETX cannot grow the buffer past 13
                        // characters; exactly 12 passes here and is checked again in ReadFrame.
                        if (frame.Length > FrameLength)
                            throw new RfidFrameException("Frame longer than " + FrameLength + " characters");
                    }
                }
                catch (RfidFrameException ex)
                {
                    // Any bad frame stops the reader; it stays stopped until CleanError and then
                    // StartListening.
                    Fail(ex);
                    return;
                }
            }
        }

        /// <summary>
        /// Checks a frame's content (between STX and ETX) and gives the card number in the
        /// format of ChStatSettings.SupportedRfidCardType.
        /// </summary>
        private static string ReadFrame(string content)
        {
            // Shorter content, such as STX followed at once by ETX, ends here.
            if (content.Length != FrameLength)
                throw new RfidFrameException("Frame of " + content.Length + " characters: " + content);

            // Byte 0 is the version, bytes 1 to 4 the card number, byte 5 the checksum.
            byte[] bytes = new byte[6];
            for (int i = 0; i < bytes.Length; i++)
            {
                // AllowHexSpecifier takes two hex digits of either case, with no sign or 0x
                // prefix.
                if (!byte.TryParse(content.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                    throw new RfidFrameException("Frame is not hexadecimal: " + content);
            }

            byte checksum = 0;
            // Example: data 01 02 03 04 05 gives 01^02=03, ^03=00, ^04=04, ^05=01, so the frame
            // must end in 01.
            for (int i = 0; i < 5; i++)
                checksum ^= bytes[i];
            if (checksum != bytes[5])
                throw new RfidFrameException("Frame checksum " + bytes[5].ToString("X2") + " instead of " + checksum.ToString("X2") + ": " + content);

            if (ChStatSettings.Current.SupportedRfidCardType == RfidCardType.Petrol)
            {
                // The card number printed on the card: the 4 bytes as one decimal of 10 digits.
                uint number = ((uint)bytes[1] << 24) | ((uint)bytes[2] << 16) | ((uint)bytes[3] << 8) | bytes[4];
                // Example: bytes 02 03 04 05 give 0x02030405 = 33752069, written as 0033752069.
                return number.ToString("D10", CultureInfo.InvariantCulture);
            }
            // Every other card type gets the four bytes as hex pairs, here 02-03-04-05; the
            // version byte is left out of both formats.
            return string.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}", bytes[1], bytes[2], bytes[3], bytes[4]);
        }

        private void Fail(Exception ex)
        {
            // Error and flag change together under the lock, so StartListening sees either both
            // old values or both new ones.
            lock (_sync)
            {
                _log.Error("RfidReader stopped: {0}", ex.Message);
                _error = ex;
                _isListening = false;
            }
            // Runs on the listener thread, which returns right after, so the port is closed here
            // because no StopListening does it.
            ClosePort();
            RaiseError(ex);
        }

        private void ClosePort()
        {
            SerialPort port;
            lock (_sync)
            {
                // Taking the port and clearing the field under the lock lets only one of
                // StopListening and Fail close it; the other finds null.
                port = _port;
                _port = null;
            }
            if (port == null)
                return;
            try
            {
                port.Close();
            }
            catch (Exception ex)
            {
                // A failure to close is only logged, so stopping does not throw from here.
                _log.ErrorException("RfidReader: closing " + PortName, ex);
            }
        }

        // Handlers run on the thread pool: the error handler stops and restarts the reader.
        private void RaiseCardSwiped(string cardIdentifier)
        {
            // Copied once so the null check and the queued call use the same delegate even if
            // subscribers change meanwhile.
            EventHandler<CardSwipedArgs> handler = CardSwiped;
            if (handler != null)
                ThreadPool.QueueUserWorkItem(state => handler(this, new CardSwipedArgs(cardIdentifier)));
        }

        private void RaiseError(Exception ex)
        {
            EventHandler<ErrorEventArgs> handler = ErrorOccurred;
            if (handler != null)
                ThreadPool.QueueUserWorkItem(state => handler(this, new ErrorEventArgs(ex)));
        }
    }
}
