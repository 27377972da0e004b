using System.IO;
using System.Threading;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace ChargingStation.Tests
{
    /// <summary>Meter reading managers against the meters of the device stand-in (COM3).</summary>
    public class MeterReadingTests
    {
        public MeterReadingTests()
        {
            Flash.Prepare();
        }

        [Fact]
        public void EnergyAndCurrentAreReadFromTheModbusMeter()
        {
            Modbus modbus = Modbus.Create();
            DeviceLine.Send("meter 1 drt301cii 21");
            DeviceLine.Send("energy 1 1234.5");
            ChStatSettings.ChSpotSettings settings = new ChStatSettings.ChSpotSettings
            {
                SocketCode = "A1", MeterSlaveNumber = 21, MeterCommunicationType = (int)MeterCommunicationType.ModbusDrt301cII
            };
            MeterReadingManagerDrt301cII manager = new MeterReadingManagerDrt301cII(settings, modbus);
            try
            {
                // socket 1 of the socket controller: car ready, 16 A allowed, contactor on
                DeviceLine.Send("ready 1");
                Assert.True(modbus.PresetSingleRegister(1, 31, 16));
                Assert.True(modbus.PresetSingleRegister(1, 30, 1));
                float? current = null;
                for (int i = 0; i < 30 && current != 16f; i++)
                {
                    Thread.Sleep(100);
                    current = manager.ReadCurrent(TaskPriority.Normal);
                }
                Assert.Equal(16f, current);

                float? energy = manager.ReadMeterValue(TaskPriority.HighPriority);
                Assert.NotNull(energy);
                Assert.InRange(energy.Value, 1234.5f, 1235f);
                Assert.Equal(energy, manager.LastMeterValue);
                Assert.NotNull(manager.LastSucessfulMeterRead());
            }
            finally
            {
                modbus.PresetSingleRegister(1, 30, 0);
                DeviceLine.Send("unplug 1");
                DeviceLine.Send("meter 1 drs202m 11");
                manager.ReadingQueue.Dispose();
            }
        }

        [Fact]
        public void DlmsMeterIsRefusedByTheLicenceAndReadsNothing()
        {
            Directory.CreateDirectory(Flash.Root + "Landis");
            File.WriteAllText(Flash.Root + "Landis/DLMS1.lic", "licence");
            ChStatSettings.ChSpotSettings settings = new ChStatSettings.ChSpotSettings
            {
                SocketCode = "A2", MeterSerial = "DLMS1", MeterCommunicationType = (int)MeterCommunicationType.DLMS
            };
            DlmsMeterReadingManager manager = new DlmsMeterReadingManager(settings, null);
            try
            {
                Assert.Null(manager.ReadMeterValue(TaskPriority.Normal));
                Assert.Null(manager.ReadCurrent(TaskPriority.Normal));
                Assert.Null(manager.LastSucessfulMeterRead());
                Assert.NotNull(manager.LastFailedMeterRead());
            }
            finally
            {
                manager.ReadingQueue.Dispose();
            }
        }
    }
}
