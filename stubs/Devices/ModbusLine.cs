// Stand-in for the RS-485 side of the station's Modbus devices: a Modbus RTU slave end of the serial line that answers
// requests (03 read holding registers, 04 read input registers, 06 preset single register) for every slave in its slave map and keeps the
// registers in memory. Requests to other slave numbers get no answer, as on a real bus.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace Zenvibex.Devices
{
    /// <summary>One Modbus slave: its registers (0 where never written) and what happens when the station writes one.</summary>
    public class Slave
    {
        public Slave(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public readonly Dictionary<ushort, ushort> Registers = new Dictionary<ushort, ushort>();
        /// <summary>Called after the station wrote a register: register, old value, new value.</summary>
        public Action<ushort, ushort, ushort> Written;
        /// <summary>The slave does not answer until then (a restarting device).</summary>
        public DateTime SilentUntil;

        public ushort this[ushort register]
        {
            get { ushort v; return Registers.TryGetValue(register, out v) ? v : (ushort)0; }
            set { Registers[register] = value; }
        }
    }

    public class ModbusLine
    {
        private readonly SerialPort _port;
        private readonly Dictionary<byte, Slave> _slaves;
        private readonly object _lock;
        private readonly List<byte> _buffer = new List<byte>();

        /// <summary>The next reply goes out with a wrong CRC.</summary>
        public bool NextReplyBadCrc;
        /// <summary>The next reply is a Modbus exception (04, slave device failure).</summary>
        public bool NextReplyException;

        /// <param name="lockObject">taken while a request is served, so commands change the registers between requests</param>
        public ModbusLine(string path, int baudrate, Dictionary<byte, Slave> slaves, object lockObject)
        {
            _port = new SerialPort(path, baudrate, Parity.None, 8, StopBits.One);
            _port.ReadTimeout = 50;
            _slaves = slaves;
            _lock = lockObject;
        }

        public void Start()
        {
            _port.Open();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Serve()
        {
            byte[] chunk = new byte[256];
            while (true)
            {
                int count;
                try
                {
                    count = _port.Read(chunk, 0, chunk.Length);
                }
                catch (TimeoutException)
                {
                    // silence on the line ends a frame: what is left is a broken one
                    _buffer.Clear();
                    continue;
                }
                for (int i = 0; i < count; i++)
                    _buffer.Add(chunk[i]);
                while (_buffer.Count >= 8)
                {
                    byte[] frame = _buffer.GetRange(0, 8).ToArray();
                    if ((frame[1] != 3 && frame[1] != 4 && frame[1] != 6) || Crc16(frame, 6) != (ushort)(frame[6] | frame[7] << 8))
                    {
                        _buffer.RemoveAt(0);
                        continue;
                    }
                    _buffer.RemoveRange(0, 8);
                    byte[] reply = Answer(frame);
                    if (reply != null)
                        _port.Write(reply, 0, reply.Length);
                }
            }
        }

        private byte[] Answer(byte[] request)
        {
            lock (_lock)
            {
                Slave slave;
                if (!_slaves.TryGetValue(request[0], out slave) || DateTime.Now < slave.SilentUntil)
                    return null;
                ushort register = (ushort)(request[2] << 8 | request[3]);
                ushort value = (ushort)(request[4] << 8 | request[5]);
                byte[] reply;
                if (NextReplyException)
                {
                    NextReplyException = false;
                    reply = new byte[] { request[0], (byte)(request[1] | 0x80), 4, 0, 0 };
                }
                else if (request[1] == 3 || request[1] == 4)
                {
                    reply = new byte[5 + 2 * value];
                    reply[0] = request[0];
                    reply[1] = request[1];
                    reply[2] = (byte)(2 * value);
                    for (int i = 0; i < value; i++)
                    {
                        ushort v = slave[(ushort)(register + i)];
                        reply[3 + 2 * i] = (byte)(v >> 8);
                        reply[4 + 2 * i] = (byte)v;
                    }
                }
                else
                {
                    ushort old = slave[register];
                    slave[register] = value;
                    if (slave.Written != null)
                        slave.Written(register, old, value);
                    reply = (byte[])request.Clone();
                }
                ushort crc = Crc16(reply, reply.Length - 2);
                reply[reply.Length - 2] = (byte)crc;
                reply[reply.Length - 1] = (byte)(crc >> 8);
                if (NextReplyBadCrc)
                {
                    NextReplyBadCrc = false;
                    reply[reply.Length - 1] ^= 0xFF;
                }
                return reply;
            }
        }

        public static ushort Crc16(byte[] data, int length)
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
    }
}
