// Stand-in for the device's Zenvibex.WinCE GPIO library (the Windows CE board's GPIO pins): pin names and values.
namespace Zenvibex.WinCE.GPIO
{
    public enum PinValue
    {
        Low = 0,
        High = 1
    }

    public class PinName
    {
        public PinName(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
