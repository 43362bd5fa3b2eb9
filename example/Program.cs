using System;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.ModularInstruments.KtM9353A;

namespace Keysight.LORROVIK.Instruments.M9353A.Example
{
    /// <summary>
    /// Opens two (simulated) M9353A modules, sets up head 0's Tx and Rx paths and prints what the driver gives back
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var driver = new M9353ADriver(new[] { "PXI0::10-0.0::INSTR", "PXI0::11-0.0::INSTR" });
            driver.Initialize();
            driver.PowerOn();

            Print("Tx", driver.ConfigTxPath("example", "TX1", 0, 0, 28.1e9, -10, -12));
            Print("Rx", driver.ConfigRxPath("example", "RX1", 0, 0, 28e9, -30, 10, false));
            Console.WriteLine($"Head 0 temperature: {driver.ReadTemperature(0)} C");

            driver.PowerOff();
        }

        private static void Print(string path, IFrequencyConversionInfo info)
        {
            Console.WriteLine($"{path}: IF {info.IfFrequency / 1e9} GHz, LO {info.LoFrequency / 1e9} GHz, " +
                              $"level {info.Level} dBm, spectrum inverted {info.SpectrumInverted}");
        }
    }
}
