/*
 * Tests M9353ADriver against simulated modules, which are kept one per VISA resource name for the
 * life of the process. Each test reaches the hardware behind a name through a fresh KtM9353A
 * handle and sets registers or latches there or through the driver. It then asserts what the
 * driver reports. Most tests share one initialized, powered-on driver on SHARED0 and SHARED1 from
 * the OpenedModules fixture, so they must leave its latches and flags usable by the others. Tests
 * that open, fail or power modules use names of their own.
 */
using System;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.KtM9353AEx;
using Keysight.LORROVIK.mmWave.Calibration;
using Keysight.ModularInstruments.KtM9353A;
using Keysight.ObtPhysics;
using Keysight.ObtPhysics.NG.E7760x;
using Xunit;

// The platform's session registration is process-wide
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Keysight.LORROVIK.Instruments.M9353A.Tests
{
    /// <summary>
    /// Two simulated modules, opened, initialized and powered on once for the tests that only read and write
    /// </summary>
    public sealed class OpenedModules
    {
        /// <summary>
        /// xUnit builds this fixture once for M9353ADriverTests and passes the same instance to
        /// every test in the class, so Initialize and PowerOn run once, in that order.
        /// </summary>
        public OpenedModules()
        {
            Driver.Initialize();
            Driver.PowerOn();
        }

        /// <summary>
        /// The property initializer runs before the constructor body, so Driver already exists when
        /// Initialize is called.
        /// </summary>
        public M9353ADriver Driver { get; } = new M9353ADriver(new[] { "SHARED0", "SHARED1" });
    }

    public class M9353ADriverTests : IClassFixture<OpenedModules>
    {
        private readonly M9353ADriver driver;

        public M9353ADriverTests(OpenedModules modules)
        {
            driver = modules.Driver;
        }

        /// <summary>
        /// A new handle each call, but the same simulated module for the same name, so a test can
        /// prepare hardware before the driver opens it and inspect it afterwards.
        /// </summary>
        private static Keysight.KtM9353A.KtM9353A Module(string visaResource)
        {
            return new Keysight.KtM9353A.KtM9353A(visaResource, false, false, string.Empty);
        }

        // Where a test puts what the hardware of a VISA resource shows
        private static PrimaryResource Hardware(string visaResource)
        {
            return new Keysight.KtM9353AEx.KtM9353AEx(Module(visaResource).GetInstance()).Service.PrimaryResource;
        }

        /// <summary>
        /// A simulated module has exactly one head, so position 0 is that head.
        /// </summary>
        private static RemoteHead Head(string visaResource) => Hardware(visaResource).RemoteHeads[0];

        private static ulong Read(M9353ADriver modules, string latchName)
        {
            modules.ReadLatch(latchName, out ulong value);
            return value;
        }

        [Fact]
        public void Open_GivesEachModuleItsSerialNumber_AndM1740AFromTheHardwareId()
        {
            // The hardware id is written before the driver opens OPEN0. The driver's session then
            // reads 233 there, while the shared driver's heads keep their power-on id.
            Head("OPEN0").WriteRegister(RHSession.HardwareIdRegister, BitConverter.GetBytes((ushort)233));
            var modules = new M9353ADriver(new[] { "OPEN0", "OPEN1" });

            Assert.Equal(Module("OPEN1").System.SerialNumber, modules.SerialNumber(1));
            Assert.NotEqual(modules.SerialNumber(0), modules.SerialNumber(1));
            // Asking for a module index past the two opened ones gives an empty string rather than
            // an exception.
            Assert.Equal(string.Empty, modules.SerialNumber(2));
            Assert.True(modules.IsM1740A);
            Assert.False(driver.IsM1740A);
        }

        [Fact]
        public void Open_FailsAfterItsRetry_WhenTheModemChipIdIsWrong()
        {
            // Overwrites the first modem chip ID byte that a head starts with, so opening this
            // resource must fail.
            Head("BADCHIP").WriteRegister(0x2F8F, new byte[] { 0x20 });

            var e = Assert.Throws<Exception>(() => new M9353ADriver(new[] { "BADCHIP" }));
            Assert.Equal("Error creating connection to VISA resource BADCHIP:  " +
                         "Unable to initialize PXI Module at address BADCHIP", e.Message);
        }

        [Fact]
        public void Open_Fails_WhenThe36VoltSupplyReportsAFault()
        {
            // Module registers that were never poked read as 0, so only this resource reports the
            // 36 V fault.
            Hardware("P36V").IO.Poke32(0x9030, (int)PxiRhControl.Errors.P36VFailure);

            var e = Assert.Throws<Exception>(() => new M9353ADriver(new[] { "P36V" }));
            Assert.Equal("Error message from 36 Volt DC Supply for VISA resource P36V:  error", e.Message);
        }

        [Fact]
        public void Open_Fails_WhenTheHeadReportsAFault()
        {
            // The status words are read little-endian from the status register, so writing the
            // byte 7 makes status[0] equal 7, and that fault code appears in the message.
            Head("RRHFAULT").WriteRegister(RHSession.StatusRegister, new byte[] { 7 });

            var e = Assert.Throws<Exception>(() => new M9353ADriver(new[] { "RRHFAULT" }));
            Assert.Equal("Error communicating to RRH for VISA resource RRHFAULT:  7", e.Message);
        }

        [Fact]
        public void Initialize_SetsTheDefaultPathsOfEachHead()
        {
            Assert.Equal(2, driver.PortsPerHead);
            Assert.Equal((ulong)RhIfPortConfig.TxPathLoopBack, Read(driver, "RH IF_PORT_A_1"));
            Assert.Equal((ulong)RhLoPortConfig.RxLo, Read(driver, "RH LO_PORT_A_1"));
            Assert.Equal((ulong)RhTxPortConfig.CentralPrecisionAtten, Read(driver, "RH TX_PORT_1"));
        }

        [Fact]
        public void PowerOnAndOff_SwitchTheRfPowerAndThe36VoltSupply()
        {
            // Its own resource, so that switching off power does not disturb the shared driver.
            var modules = new M9353ADriver(new[] { "POWER0" });
            modules.Initialize();
            // The switch is set to 1 first, so the 0 read after PowerOn shows that PowerOn put the
            // head back to its initial loop-back state.
            modules.WriteLatch("RH C_IF_TX_SW5_0", 1);
            modules.PowerOn();

            Assert.Equal(1UL, Read(modules, "RH RF_POWER_0"));
            Assert.Equal(0UL, Read(modules, "RH C_IF_TX_SW5_0"));
            Assert.True(Head("POWER0").DCPowerState);

            modules.PowerOff();

            Assert.Equal(0UL, Read(modules, "RH RF_POWER_0"));
            Assert.False(Head("POWER0").DCPowerState);
        }

        [Fact]
        public void ConfigTxPath_ConvertsTheRfAndStoresThePortFlatness()
        {
            // The simulated platform puts the LO on a 250 MHz grid below RF − 3.5 GHz. For 28.1e9,
            // (28.1e9 − 3.5e9) / 250e6 = 98.4, which rounds to 98, so LO = 24.5e9 and IF = 3.6e9.
            IFrequencyConversionInfo info = driver.ConfigTxPath("client", "TX1", 0, 0, 28.1e9, -10, 1);
            // Here (30.4e9 − 3.5e9) / 250e6 = 107.6 rounds to 108, so LO = 27e9 and IF = 3.4e9.
            // Port 1's flatness spans IF − 0.7 GHz rather than ± 0.4 GHz.
            IFrequencyConversionInfo wide = driver.ConfigTxPath("client", "TX2", 0, 1, 30.4e9, -10, 1);
            PortOffset offset = CalibrationCollection.Instance.GetPortCalData("client", "TX1");

            Assert.Equal(28.1e9, info.LoFrequency + info.IfFrequency, 1.0);
            Assert.Equal(256, offset.Frequencies.Length);
            Assert.Equal(info.IfFrequency - 0.4e9, offset.Frequencies[0], 1.0);
            Assert.Equal(info.IfFrequency + 0.4e9, offset.Frequencies[255], 1.0);
            // Offsets keeps magnitudes at even places, so index 256 is the 129th frequency's and
            // index 510 the last one's.
            Assert.Equal(0, offset.Offsets[256]);
            Assert.True(offset.Offsets[0] < 0 && offset.Offsets[510] < 0);
            Assert.Equal(wide.IfFrequency - 0.7e9,
                CalibrationCollection.Instance.GetPortCalData("client", "TX2").Frequencies[0], 1.0);
        }

        [Fact]
        public void ConfigTxPath_TakesTheRmsInDecibelsOrLinear()
        {
            double Level(double rms) => driver.ConfigTxPath("client", "TX3", 0, 0, 28e9, -10, rms).Level;

            // A linear 0.1, −20 and 20 must all give the same level. It lies 20 dB below an rms of
            // 1, as 20·log10(0.1) = −20 in the simulated output-power arithmetic.
            Assert.Equal(Level(0.1), Level(-20), 9);
            Assert.Equal(Level(0.1), Level(20), 9);
            Assert.Equal(Level(0.1) + 20, Level(1), 9);
        }

        [Fact]
        public void ConfigRxPath_CountsASmallPaprAsOne_AndTerminatesThePortsInput()
        {
            // Both switches are cleared first, because the shared driver keeps latch values from
            // earlier tests.
            driver.WriteLatch("RH X_A_SP4T_TX_OUT_V21_CTRL_1", 0);
            driver.WriteLatch("RH X_B_SP4T_TX_OUT_V21_CTRL_1", 0);

            // A PAPR of 0.5 must give the same level as 1. Terminating port 1's input must set
            // only the B switch.
            IFrequencyConversionInfo info = driver.ConfigRxPath("client", "RX1", 1, 1, 28e9, -30, 0.5, true);
            Assert.Equal(driver.ConfigRxPath("client", "RX2", 1, 0, 28e9, -30, 1, false).Level, info.Level, 9);
            Assert.Equal(0UL, Read(driver, "RH X_A_SP4T_TX_OUT_V21_CTRL_1"));
            Assert.Equal(1UL, Read(driver, "RH X_B_SP4T_TX_OUT_V21_CTRL_1"));

            driver.ConfigRxPath("client", "RX2", 1, 0, 28e9, -30, 1, true);
            Assert.Equal(1UL, Read(driver, "RH X_A_SP4T_TX_OUT_V21_CTRL_1"));

            PortOffset offset = CalibrationCollection.Instance.GetPortCalData("client", "RX1");
            Assert.Equal(info.IfFrequency - 0.4e9, offset.Frequencies[0], 1.0);
            Assert.Equal(0, offset.Offsets[256]);
        }

        [Fact]
        public void Temperature_IsReadEveryFiveMinutes_AndCompensatesOnlyWhenAsked()
        {
            // The register holds tenths of a degree, so 250 is 25.0 C, where the simulated gain
            // drift is zero.
            void SetTemperature(short tenths) =>
                Head("SHARED1").WriteRegister(RHSession.TemperatureRegister, BitConverter.GetBytes(tenths));
            double Level() => driver.ConfigTxPath("client", "TEMP", 1, 0, 28e9, -10, 1).Level;

            SetTemperature(250);
            double first = Level();
            SetTemperature(450);
            // The level is unchanged because compensation uses the last temperature reading, which
            // only ReadTemperature refreshes.
            Assert.Equal(first, Level());
            Assert.Equal(45.0, driver.ReadTemperature(1));
            // After the 45 C reading, the simulated drift is −0.05 × (45 − 25) = −1 dB, so the
            // level moves.
            Assert.NotEqual(first, Level());

            // With compensation off, the new 65 C reading must leave the level as it was.
            driver.UseTemperatureCompensation = false;
            double uncompensated = Level();
            SetTemperature(650);
            driver.ReadTemperature(1);
            Assert.Equal(uncompensated, Level());
            // Restores the flag so later tests on the shared driver compensate again.
            driver.UseTemperatureCompensation = true;
        }

        [Fact]
        public void MeasureDetectorLevel_AveragesTheDirectionsAdcInVolts()
        {
            // The ADC latches hold millivolts: 1500 on bus 9 reads as 1.5 V for Rx, and 900 on bus
            // 12 as 0.9 V for Tx.
            driver.WriteLatch("RH UW_ABUS_9_1", 1500);
            driver.WriteLatch("RH UW_ABUS_12_1", 900);

            Assert.Equal(1.5, driver.MeasureDetectorLevel(1, Direction.Rx));
            Assert.Equal(0.9, driver.MeasureDetectorLevel(1, Direction.Tx));
        }

        [Fact]
        public void DetectorTargets_AreRoundedAndFollowTheDirection()
        {
            foreach (Direction direction in new[] { Direction.Rx, Direction.Tx })
            {
                double cal = driver.GetTargetPowerDetectorCal(0, 28.1234567e9, direction);
                // The calibration value must carry no more than three decimals for either
                // direction.
                Assert.Equal(Math.Round(cal, 3), cal);
            }
            // The simulated targets at 28 GHz are 0.8 − 0.005 × 28 = 0.66 for Rx and 1.2 − 0.14 =
            // 1.06 for Tx.
            Assert.NotEqual(driver.GetDetectorTargetVoltageLevel(0, 28e9, Direction.Rx),
                driver.GetDetectorTargetVoltageLevel(0, 28e9, Direction.Tx));
        }

        [Fact]
        public void LoopbackPathAndModOffset_AreWrittenToTheHeadsLatches()
        {
            // false sets both the TX and the RX switch to 1, and true puts only the RX switch back
            // to 0.
            driver.SetInternalLoopbackPath(1, false);
            Assert.Equal(1UL, Read(driver, "RH C_IF_TX_SW5_1"));
            Assert.Equal(1UL, Read(driver, "RH C_IF_RX_SW4_1"));

            driver.SetInternalLoopbackPath(1, true);
            Assert.Equal(0UL, Read(driver, "RH C_IF_RX_SW4_1"));

            driver.SetAddModOffset(1, 7);
            Assert.Equal(7UL, Read(driver, "RH BD_ATT_MOD_OFFSET_1"));
        }

        [Fact]
        public void Latches_AreWrittenAndLockedOnTheHeadTheirNameEndsWith()
        {
            // The trailing _1 picks head 1, so head 0's latch of the same name keeps its own value
            // and lock.
            driver.WriteLatch("RH LO_PORT_B_1", 5);
            driver.WriteLatchLock("RH LO_PORT_B_1", true);
            driver.ReadLatchLock("RH LO_PORT_B_1", out bool locked);
            driver.ReadLatchLock("RH LO_PORT_B_0", out bool otherLocked);
            driver.GetLatchNames(out string[] names);

            Assert.Equal(5UL, Read(driver, "RH LO_PORT_B_1"));
            Assert.NotEqual(5UL, Read(driver, "RH LO_PORT_B_0"));
            Assert.True(locked);
            Assert.False(otherLocked);
            Assert.Contains("RH LO_PORT_B_0", names);
            Assert.Contains("RH LO_PORT_B_1", names);
            // A name with no latch behind it fails the dictionary lookup, and ThrowsAny accepts
            // any exception type.
            Assert.ThrowsAny<Exception>(() => driver.WriteLatch("RH NO_SUCH_LATCH_1", 1));
        }

        [Fact]
        public void AnalogTestPoints_AreListedAndMeasured()
        {
            // Test points read latch values as millivolts, so 2500 gives 2.5 V.
            driver.WriteLatch("RH UW_ABUS_12_0", 2500);

            Assert.True(driver.GetAnalogTestPoints(out string[] names));
            Assert.Contains("RH UW_ABUS_12_0", names);
            Assert.True(driver.MeasureAnalogTestPoint("RH UW_ABUS_12_0", out double volts));
            Assert.Equal(2.5, volts);
            // An unknown test point gives false instead of throwing.
            Assert.False(driver.MeasureAnalogTestPoint("RH NO_SUCH_POINT_0", out _));
        }

        [Fact]
        public void CalTables_AreReadWrittenSavedErasedAndRestored()
        {
            // Only this test touches the cal tables, so table 2 has never been saved and its
            // Restore must fail with a message.
            Assert.True(driver.WriteCalTable(1, 3, 1.25));
            Assert.True(driver.WriteCalTable(1, 10, 12, new[] { 1.0, 2.0, 3.0 }));
            Assert.True(driver.ReadCalTable(1, 10, 12, out double[] values));
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, values);
            // Table 99 lies outside the four tables, so the read fails.
            Assert.False(driver.ReadCalTable(99, 0, out _));
            Assert.False(driver.ManageCalTable(2, CalTableOperation.Restore, out string error));
            Assert.NotEmpty(error);

            // The order matters: Save copies table 1, Erase zeroes it so index 3 reads 0, and
            // Restore copies 1.25 back.
            Assert.True(driver.ManageCalTable(1, CalTableOperation.Save, out _));
            Assert.True(driver.ManageCalTable(1, CalTableOperation.Erase, out _));
            driver.ReadCalTable(1, 3, out double erased);
            Assert.True(driver.ManageCalTable(1, CalTableOperation.Restore, out _));
            driver.ReadCalTable(1, 3, out double restored);

            Assert.Equal(0, erased);
            Assert.Equal(1.25, restored);
        }
    }
}
