/*
 * Serializes all requests on one serial line behind _lockLine. Each request is built with
 * BuildMessage, sent by Transact, and its reply is collected by ReadReply and checked for length,
 * CRC, slave and function, and exception flag. ReadRegisters, ReadRegistersSlower and
 * PresetSingleRegister each add their own reply checks on top of Transact. A per-slave tally of
 * outcomes is kept under its own lock for the log and a web table. The instance is a process-wide
 * singleton from Create; Dispose clears it, so the next Create builds a new one from the current
 * settings.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.WinCE.GPIO;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// Modbus RTU master on the station's RS-485 line (the serial port named by ChStatSettings). One request is on the
    /// line at a time; the ModbusModePin GPIO pin drives the RS-485 transmitter while a request is sent and is released
    /// to listen for the reply. A reply with a bad CRC, an exception reply and no reply are failures (false).
    /// </summary>
    public class Modbus : IDisposable
    {
        /// <summary>Every slave holds its version in two registers from here: v1 v2 | v3 v4.</summary>
        public const ushort VersionRegister = 0;

        private const byte ReadHoldingRegisters = 3;
        private const byte PresetSingleRegisterFunction = 6;
        /// <summary>
        /// Time for a whole reply to arrive; ReadRegistersSlower uses SlowerReplyTimeoutMs instead.
        /// </summary>
        private const int ReplyTimeoutMs = 300;
        private const int SlowerReplyTimeoutMs = 1000;

        private static readonly ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private static readonly object _lockInstance = new object();
        /// <summary>
        /// Null before the first Create and after Dispose, so Get can return null.
        /// </summary>
        private static Modbus _instance;

        private readonly object _lockLine = new object();
        private readonly SerialPort _port;
        private readonly PinName _modePin;
        private readonly int _frameGapMs;
        private readonly int _baudrate;
        private readonly Dictionary<byte, SlaveStatistics> _statistics = new Dictionary<byte, SlaveStatistics>();
        /// <summary>
        /// Read outside any lock so that BeginStopping takes effect without waiting for the line.
        /// </summary>
        private volatile bool _isStopping;
        private bool _disposed;

        private class SlaveStatistics
        {
            public int ReadsOk, ReadsFailed, PresetsOk, PresetsFailed, NoReplies, CrcErrors, ExceptionReplies;
        }

        public static Modbus Create()
        {
            lock (_lockInstance)
            {
                // Only the first call reads the settings; later calls return the same instance
                // whatever the settings are by then.
                if (_instance == null)
                    _instance = new Modbus(ChStatSettings.Current);
                return _instance;
            }
        }

        public static Modbus Get()
        {
            return _instance;
        }

        private Modbus(ChStatSettings settings)
        {
            _baudrate = settings.ModbusBaudrate;
            _port = new SerialPort(settings.ModbusPort, settings.ModbusBaudrate, settings.ModbusParity,
                settings.ModbusDatabits, settings.ModbusStopBits);
            _modePin = new PinName(settings.ModbusModePin);
            MakeVerboseLogs = settings.ModbusVerboseLogs;
            // RTU frames are separated by at least 3.5 characters of silence (11 bits a character)
            _frameGapMs = Math.Max(2, (int)Math.Ceiling(3.5 * 11 * 1000.0 / _baudrate));
            lock (_lockLine)
                OpenPort();
        }

        public bool MakeVerboseLogs { get; set; }

        /// <summary>Fills an 8-byte request: slave, function, start register, register count (or value), CRC.</summary>
        public void BuildMessage(byte slaveAddress, byte functionCode, ushort startRegister, ushort numberOfRegisters, ref byte[] message)
        {
            // A missing or wrongly sized array is replaced, so the caller must use the ref result
            // and not its own array.
            if (message == null || message.Length != 8)
                message = new byte[8];
            message[0] = slaveAddress;
            message[1] = functionCode;
            message[2] = (byte)(startRegister >> 8);
            message[3] = (byte)startRegister;
            // For function 6 this field carries the value to write rather than a register count.
            message[4] = (byte)(numberOfRegisters >> 8);
            message[5] = (byte)numberOfRegisters;
            ushort crc = Crc16(message, 6);
            // The CRC goes low byte first, as Transact expects when it checks replies.
            message[6] = (byte)crc;
            message[7] = (byte)(crc >> 8);
        }

        /// <summary>Sends a read request built by BuildMessage; response holds the registers' bytes (2 a register).</summary>
        public bool ReadRegisters(byte[] queryMessage, ushort numberOfRegisters, out byte[] response)
        {
            // The function code is whatever the query holds; Read expects the reply to be slave,
            // function, byte count, 2 bytes a register and CRC.
            return Read(queryMessage, numberOfRegisters, ReplyTimeoutMs, out response);
        }

        /// <summary>Reads registers, waiting longer for the reply than ReadRegisters does. values is kept on failure.</summary>
        public bool ReadRegistersSlower(byte slaveAddress, ushort startRegister, ushort numberOfRegisters, ref byte[] values)
        {
            byte[] query = null;
            BuildMessage(slaveAddress, ReadHoldingRegisters, startRegister, numberOfRegisters, ref query);
            byte[] response;
            if (!Read(query, numberOfRegisters, SlowerReplyTimeoutMs, out response))
                return false;
            values = response;
            return true;
        }

        public bool PresetSingleRegister(byte slaveAddress, ushort register, ushort value)
        {
            byte[] query = null;
            BuildMessage(slaveAddress, PresetSingleRegisterFunction, register, value, ref query);
            byte[] reply;
            // A successful preset is answered with an exact 8-byte echo of the request.
            bool success = Transact(query, 8, ReplyTimeoutMs, out reply);
            if (success)
            {
                // the slave echoes the request
                for (int i = 0; i < 8; i++)
                    if (reply[i] != query[i])
                    {
                        _log.Error("Modbus: slave {0} answered PresetSingleRegister {1} = {2} with {3}", slaveAddress, register, value, ToHex(reply));
                        success = false;
                        break;
                    }
            }
            lock (_statistics)
            {
                // This count is kept in addition to the failure-kind counts that Transact adds, so
                // one no-reply shows both as NoReplies and as PresetsFailed.
                if (success) Statistics(slaveAddress).PresetsOk++; else Statistics(slaveAddress).PresetsFailed++;
            }
            return success;
        }

        public bool GetRawVersionOfSlave(byte slaveAddress, ref byte v1, ref byte v2, ref byte v3, ref byte v4)
        {
            byte[] bytes = null;
            // Two registers give four bytes; on failure the ref bytes keep their values.
            if (!ReadRegistersSlower(slaveAddress, VersionRegister, 2, ref bytes))
                return false;
            v1 = bytes[0];
            v2 = bytes[1];
            v3 = bytes[2];
            v4 = bytes[3];
            return true;
        }

        /// <summary>Modbus registers are big-endian: bytes {0x01, 0x02} give 0x0102.</summary>
        public static short[] BytesToShorts(byte[] bytes)
        {
            // A trailing odd byte is ignored, and a register of 0xFFFF becomes -1 because of the
            // cast to short.
            short[] shorts = new short[bytes.Length / 2];
            for (int i = 0; i < shorts.Length; i++)
                shorts[i] = (short)((bytes[2 * i] << 8) | bytes[2 * i + 1]);
            return shorts;
        }

        public void LogStatistics()
        {
            lock (_statistics)
            {
                foreach (KeyValuePair<byte, SlaveStatistics> s in _statistics)
                    _log.Info("Modbus slave {0}: reads ok {1} failed {2}, presets ok {3} failed {4}, no reply {5}, CRC errors {6}, exception replies {7}",
                        s.Key, s.Value.ReadsOk, s.Value.ReadsFailed, s.Value.PresetsOk, s.Value.PresetsFailed,
                        s.Value.NoReplies, s.Value.CrcErrors, s.Value.ExceptionReplies);
            }
        }

        public string LogStatisticsToWebPage()
        {
            StringBuilder sb = new StringBuilder("<table><tr><th>Slave</th><th>Reads OK</th><th>Reads failed</th><th>Presets OK</th>"
                + "<th>Presets failed</th><th>No reply</th><th>CRC errors</th><th>Exception replies</th></tr>");
            lock (_statistics)
            {
                foreach (KeyValuePair<byte, SlaveStatistics> s in _statistics)
                    sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7}</td></tr>",
                        s.Key, s.Value.ReadsOk, s.Value.ReadsFailed, s.Value.PresetsOk, s.Value.PresetsFailed,
                        s.Value.NoReplies, s.Value.CrcErrors, s.Value.ExceptionReplies);
            }
            return sb.Append("</table>").ToString();
        }

        /// <summary>From now on every request fails at once, so no thread waits on the line while the program stops.</summary>
        public void BeginStopping()
        {
            _isStopping = true;
        }

        public void Close()
        {
            lock (_lockLine)
            {
                // A later Transact reopens the port, so Close alone does not stop traffic; Dispose
                // or BeginStopping does.
                if (_port.IsOpen)
                    _port.Close();
            }
        }

        public void Dispose()
        {
            _isStopping = true;
            Close();
            lock (_lockLine)
            {
                // The flag makes repeated Dispose calls dispose the port only once, and Transact
                // checks it under the same lock.
                if (!_disposed)
                    _port.Dispose();
                _disposed = true;
            }
            lock (_lockInstance)
            {
                // Only clears the singleton if it is still this object, so disposing an old
                // instance leaves a newer one in place.
                if (_instance == this)
                    _instance = null;
            }
        }

        private bool Read(byte[] query, ushort numberOfRegisters, int timeoutMs, out byte[] response)
        {
            response = null;
            byte[] reply;
            // Expects 5 + 2n bytes, 9 for two registers, and the reply's byte count must equal 2n.
            // A shorter, valid exception reply still fails here because Transact returns false for
            // it.
            bool success = Transact(query, 5 + 2 * numberOfRegisters, timeoutMs, out reply) && reply[2] == 2 * numberOfRegisters;
            if (success)
            {
                response = new byte[2 * numberOfRegisters];
                // The data starts after slave, function and byte count, and the trailing CRC is
                // left out.
                Array.Copy(reply, 3, response, 0, response.Length);
            }
            lock (_statistics)
            {
                // query[0] is the slave address; every read outcome counts against it, whichever
                // way it failed.
                if (success) Statistics(query[0]).ReadsOk++; else Statistics(query[0]).ReadsFailed++;
            }
            return success;
        }

        /// <summary>Sends one request and reads its reply of replyLength bytes (5 for an exception reply).</summary>
        private bool Transact(byte[] query, int replyLength, int timeoutMs, out byte[] reply)
        {
            reply = null;
            if (_isStopping)
                return false;
            lock (_lockLine)
            {
                // Checked inside the lock so a request cannot run on a port that Dispose has
                // released.
                if (_disposed || !OpenPort())
                    return false;
                try
                {
                    // Drops stray bytes from an earlier late or partial reply so they are not
                    // taken as this reply.
                    _port.DiscardInBuffer();
                    if (MakeVerboseLogs)
                        _log.Debug("Modbus >> {0}", ToHex(query));
                    Gpio.Write(_modePin, PinValue.High);
                    _port.Write(query, 0, query.Length);
                    // the transmitter stays on until the last character has left the line
                    Thread.Sleep((int)Math.Ceiling(query.Length * 11 * 1000.0 / _baudrate));
                    Gpio.Write(_modePin, PinValue.Low);

                    byte[] buffer = new byte[replyLength];
                    int count = ReadReply(buffer, timeoutMs);
                    if (MakeVerboseLogs)
                        _log.Debug("Modbus << {0}", ToHex(buffer, count));
                    // Five bytes is the shortest valid frame, an exception reply.
                    if (count < 5)
                    {
                        _log.Warn("Modbus: no reply from slave {0} (function {1}, {2} bytes)", query[0], query[1], count);
                        lock (_statistics) Statistics(query[0]).NoReplies++;
                        return false;
                    }
                    // The CRC is checked over whatever arrived, so a reply cut short by the
                    // timeout but at least 5 bytes long is judged by its last two received bytes.
                    if (Crc16(buffer, count - 2) != (ushort)(buffer[count - 2] | buffer[count - 1] << 8))
                    {
                        _log.Warn("Modbus: reply with a bad CRC from slave {0}: {1}", query[0], ToHex(buffer, count));
                        lock (_statistics) Statistics(query[0]).CrcErrors++;
                        return false;
                    }
                    // The exception bit is masked out so that an exception reply still matches the
                    // request's function.
                    if (buffer[0] != query[0] || (buffer[1] & 0x7F) != query[1])
                    {
                        _log.Warn("Modbus: reply {0} does not answer request {1}", ToHex(buffer, count), ToHex(query));
                        // A reply from the wrong slave or for the wrong function counts only as a
                        // failed read or preset, with no kind of its own.
                        return false;
                    }
                    if ((buffer[1] & 0x80) != 0)
                    {
                        _log.Warn("Modbus: slave {0} answered function {1} with exception {2}", query[0], query[1], buffer[2]);
                        lock (_statistics) Statistics(query[0]).ExceptionReplies++;
                        return false;
                    }
                    reply = buffer;
                    return true;
                }
                catch (Exception e)
                {
                    // the port is opened again for the next request
                    _log.ErrorException("Modbus: request to slave " + query[0] + " failed", e);
                    // Closing is allowed to fail silently; OpenPort reopens the port on the next
                    // request.
                    try { _port.Close(); } catch { }
                    return false;
                }
                finally
                {
                    // Runs on every outcome, still holding the line lock, so the next request
                    // always follows at least one frame gap of silence.
                    Thread.Sleep(_frameGapMs);
                }
            }
        }

        /// <summary>Reads until the buffer is full or the time is up; an exception reply ends after 5 bytes.</summary>
        private int ReadReply(byte[] buffer, int timeoutMs)
        {
            int count = 0;
            int expected = buffer.Length;
            // One deadline covers all partial reads; each Read gets only the time that is left.
            DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (count < expected)
            {
                int left = (int)(deadline - DateTime.Now).TotalMilliseconds;
                if (left <= 0)
                    break;
                _port.ReadTimeout = left;
                try
                {
                    // Read may return fewer bytes than asked for, so the loop keeps going until
                    // the reply is full or the time runs out.
                    count += _port.Read(buffer, count, expected - count);
                }
                catch (TimeoutException)
                {
                    break;
                }
                // Once the function byte shows the exception bit, only 5 bytes are awaited instead
                // of the full reply length.
                if (count >= 2 && (buffer[1] & 0x80) != 0)
                    expected = Math.Min(5, buffer.Length);
            }
            return count;
        }

        private bool OpenPort()
        {
            // Called only under _lockLine, so two threads cannot open the port at once.
            if (_port.IsOpen)
                return true;
            try
            {
                _port.Open();
                return true;
            }
            catch (Exception e)
            {
                _log.Error("Modbus: cannot open {0}: {1}", _port.PortName, e.Message);
                return false;
            }
        }

        /// <summary>
        /// The caller must hold the _statistics lock; an entry is created on a slave's first
        /// counted outcome.
        /// </summary>
        private SlaveStatistics Statistics(byte slave)
        {
            SlaveStatistics s;
            if (!_statistics.TryGetValue(slave, out s))
                _statistics[slave] = s = new SlaveStatistics();
            return s;
        }

        /// <summary>CRC-16/MODBUS (polynomial 0xA001 reflected, start 0xFFFF); sent low byte first.</summary>
        private static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        private static string ToHex(byte[] bytes, int count = -1)
        {
            // Gives dash-separated pairs such as 01-03-00-00; count limits it to the bytes
            // actually received.
            return BitConverter.ToString(bytes, 0, count < 0 ? bytes.Length : count);
        }
    }
}
