// Stand-in for the device's GPIO pin access (reading and driving the Windows CE board's GPIO pins). Each pin can be
// set from outside the program by a small file GPIO/<pin name> in the working folder holding 1 (High) or 0 (Low),
// e.g. `echo 1 > GPIO/G10` is a power loss on the power-sense pin. A pin the program drives keeps its value in memory;
// a pin with neither a file nor a written value reads Low.
using System.Collections.Generic;
using System.IO;

namespace Zenvibex.WinCE.GPIO
{
    public static class Gpio
    {
        public const string PinFolder = "GPIO";

        private static readonly Dictionary<string, PinValue> _driven = new Dictionary<string, PinValue>();

        public static PinValue Read(PinName pin)
        {
            string path = Path.Combine(PinFolder, pin.Name);
            if (File.Exists(path))
            {
                try
                {
                    string text = File.ReadAllText(path).Trim();
                    return text == "1" || text.ToLowerInvariant() == "high" ? PinValue.High : PinValue.Low;
                }
                catch (IOException)
                {
                    // the file is being rewritten right now; the driven value stands in for this read
                }
            }
            lock (_driven)
            {
                PinValue value;
                return _driven.TryGetValue(pin.Name, out value) ? value : PinValue.Low;
            }
        }

        public static void Write(PinName pin, PinValue value)
        {
            lock (_driven)
                _driven[pin.Name] = value;
        }
    }
}
