// Stand-in for the device's Zenvibex.WinCE.ZenvibexGpio library: the 4-bit GPIO transfer provider of the LCD and its
// pin definitions. The stand-in LCD (Lcd.cs) keeps what it is sent in memory, so the provider only holds the pins.
namespace Zenvibex.WinCE.ZenvibexGpio
{
    public enum ZenvibexGpioPinEnum
    {
        DB7_LOW, DB7_HIGH, DB6_LOW, DB6_HIGH, DB5_LOW, DB5_HIGH, DB4_LOW, DB4_HIGH,
        EN_LOW, EN_HIGH, RS_LOW, RS_HIGH, RW_LOW, RW_HIGH
    }

    public class ZenvibexGpioPinDefinition
    {
        public ZenvibexGpioPinEnum LOW { get; set; }
        public ZenvibexGpioPinEnum HIGH { get; set; }
    }

    public class ZenvibexGpioLcdTransferProvider
    {
        public ZenvibexGpioLcdTransferProvider(ZenvibexGpioPinDefinition db7, ZenvibexGpioPinDefinition db6,
            ZenvibexGpioPinDefinition db5, ZenvibexGpioPinDefinition db4, ZenvibexGpioPinDefinition en,
            ZenvibexGpioPinDefinition rs, ZenvibexGpioPinDefinition rw)
        {
            Pins = new[] { db7, db6, db5, db4, en, rs, rw };
        }

        public ZenvibexGpioPinDefinition[] Pins { get; private set; }
    }
}
