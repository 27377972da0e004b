// Stand-in for the device's Zenvibex.WinCE.Lcd library: an HD44780-style character LCD. The screen is kept in memory
// with the controller's display-RAM layout (rows at 0x00, 0x40, 0x14, 0x54), so what was written can be read back.
using System;
using System.Text;
using Zenvibex.WinCE.ZenvibexGpio;

namespace Zenvibex.WinCE.Lcd
{
    public class LcdDisplay
    {
        private static readonly int[] RowAddresses = { 0x00, 0x40, 0x14, 0x54 };
        private readonly byte[] _ram = new byte[0x80];
        private readonly byte[][] _characters = new byte[8][];
        private int _address;
        private int _columns = 20;
        private int _lines = 4;

        public LcdDisplay(ZenvibexGpioLcdTransferProvider provider)
        {
            Provider = provider;
            Clear();
            Current = this;
        }

        /// <summary>The display made last, so that what it shows can be read from outside the program's code.</summary>
        public static LcdDisplay Current { get; private set; }

        public ZenvibexGpioLcdTransferProvider Provider { get; private set; }

        public void Begin(int columns, int lines)
        {
            _columns = columns;
            _lines = lines;
            _address = 0;
        }

        public void Clear()
        {
            lock (_ram)
            {
                for (int i = 0; i < _ram.Length; i++)
                    _ram[i] = (byte)' ';
                _address = 0;
            }
        }

        public void CreateChar(byte location, byte[] charmap)
        {
            _characters[location & 7] = (byte[])charmap.Clone();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            lock (_ram)
            {
                for (int i = offset; i < offset + count; i++)
                {
                    _ram[_address] = buffer[i];
                    // display RAM runs 0x00-0x27 and 0x40-0x67; the cursor wraps from one half to the other
                    _address++;
                    if (_address == 0x28)
                        _address = 0x40;
                    else if (_address == 0x68)
                        _address = 0x00;
                }
            }
        }

        /// <summary>The rows as the screen shows them (codes 0-7 are the defined characters).</summary>
        public string[] Lines
        {
            get
            {
                string[] lines = new string[_lines];
                lock (_ram)
                {
                    for (int row = 0; row < _lines; row++)
                        lines[row] = Encoding.GetEncoding(28591).GetString(_ram, RowAddresses[row], _columns);
                }
                return lines;
            }
        }
    }

    public class CharMap
    {
        public CharMap()
        {
            Definition = new byte[8];
        }

        public byte MapIndex { get; set; }
        public byte[] Definition { get; set; }
        public LocalCharacter[] LocalCharacters { get; set; }
        public bool IsCharacterMapLoaded { get; set; }
    }

    public class LocalCharacter
    {
        public byte FirstByte { get; set; }
        public byte SecondByte { get; set; }
        public char Substitution { get; set; }
        public byte CharMapIndex { get; set; }
        public bool IsCharacterMapLoaded { get; set; }
    }
}
