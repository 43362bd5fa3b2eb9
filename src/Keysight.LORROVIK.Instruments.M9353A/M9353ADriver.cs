/*
 * Controls a set of PXI remote-head modules, one per VISA resource. The constructor opens each
 * resource through a PxiRhControl, wraps it in an RHSession and registers the sessions. It then
 * builds the E7760x platform, which every later call uses to reach a head's controller and
 * latches. After Initialize and PowerOn, ConfigTxPath and ConfigRxPath take a shared lock to run
 * the platform's compensators and program attenuators, then store a normalized flatness curve per
 * client and logical path. PowerOff turns off RF, then DC, then closes controllers and disposes
 * sessions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.LORROVIK.mmWave;
using Keysight.LORROVIK.mmWave.Calibration;
using Keysight.KtM9353A;
using Keysight.KtM9353AEx;
using Keysight.ObtPhysics;
using Keysight.ObtPhysics.NG.Core.IO;
using Keysight.ObtPhysics.NG.E7760x;

namespace Keysight.ModularInstruments.KtM9353A
{
    /// <summary>
    /// Driver implementation for the M9353A PXI module.
    /// Uses the KtM9353A driver for the slot controller and the KtM9353AEx driver for the head controller.
    /// </summary>
    public class M9353ADriver
    {
        // Cut-off frequency above which the 1400MHz BW is used. Else the 800MHz BW is used
        private const double CBW_CUTOFF_FREQ = 30.4e9;

        /// <summary>
        /// One controller per VISA resource; its index is the same as its session's index and its
        /// head index.
        /// </summary>
        private readonly PxiRhControl[] controllers;

        /// <summary>
        /// Set to true here and not changed in this class, so the constructor prints platform build
        /// errors without throwing.
        /// </summary>
        private bool ignoreConstructionErrors = true;

        /// <summary>
        /// Serializes the compensation and attenuator setup in ConfigTxPath and ConfigRxPath across
        /// threads.
        /// </summary>
        private readonly object rrhLock = new object();

        /// <summary>
        /// Built in the constructor in VISA resource order and released only by PowerOff.
        /// </summary>
        readonly RHSession[] sessions;

        readonly PlatformE7760X platform;

        /// <summary>
        /// Backs the test point, cal table and latch name pass-through methods.
        /// </summary>
        private ServerDebugSupport DiagnosticsSupport { get; }

        /// <summary>
        /// Fixed at construction from the first session's hardware ID.
        /// </summary>
        public bool IsM1740A { get; }

        // The limit of 5 min on reads is based on specs
        private readonly DateTime[] lastMeasurement = new[]
        {
            DateTime.MinValue,
            DateTime.MinValue,
            DateTime.MinValue,
            DateTime.MinValue,
            DateTime.MinValue,
            DateTime.MinValue,
            DateTime.MinValue,
            DateTime.MinValue
        };

        /// <summary>
        /// Any failure to open, power or reach a head in InitSession throws out of the constructor.
        /// Platform build errors are only printed.
        /// </summary>
        public M9353ADriver(string[] visaResources)
        {
            // This array must exist before the Select below runs, because InitSession stores each
            // controller in it by index.
            controllers = new PxiRhControl[visaResources.Length];
            // ToArray forces InitSession to run once per resource, in order, so session i is
            // paired with controllers[i].
            sessions = visaResources
                .Select((t, i) => InitSession(i, t))
                .ToArray();
            Keysight.ObtPhysics.NG.E7760x.InstrumentServices.RegisterRhSessions(sessions);

            // The sessions are registered and the head count is set before the platform is built.
            HwSystemConfig.MAX_RH = sessions.Length;

            List<string> errors = new List<string>();
            string[] symbolPath = { };
            platform = new PlatformE7760X();
            // Build problems are appended to errors rather than thrown.
            platform.BuildHardwarePlatform(string.Empty, errors, SourceLevels.Information, symbolPath);
            DiagnosticsSupport = new ServerDebugSupport(platform);
            string[] errorStrings = errors.ToArray();
            // ReSharper disable once ForCanBeConvertedToForeach
            for (int i = 0; i < errors.Count; i++)
            {
                Console.WriteLine(errorStrings[i]);
            }
            // This throw is reached only when ignoreConstructionErrors is false.
            if (!ignoreConstructionErrors && errorStrings.Length > 0)
            {
                throw new Exception("Errors Detected Building Platform.  See Console Output");
            }

            // Temperature compensation is on by default. ForceTemperatureUpdate and both Config
            // methods read this flag.
            UseTemperatureCompensation = true;
            // Indexes sessions[0], so an empty resource array fails here with an
            // IndexOutOfRangeException.
            IsM1740A = sessions[0].hwId == 233;
        }

        public int PortsPerHead { get; set; }

        public bool UseTemperatureCompensation { get; set; }


        /// <summary>
        /// Any exception, including an out-of-range index or a failed driver query, yields an empty
        /// string.
        /// </summary>
        public string SerialNumber(int index)
        {
            try
            {
                return controllers[index].SerialNumber;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Puts every head into a default routing (Tx loopback IF, Rx LO, central precision
        /// attenuator Tx port). Later calls change these paths as needed.
        /// </summary>
        public void Initialize()
        {
            PortsPerHead = 2;
            for (int i = 0; i < sessions.Length; i++)
            {
                IRhController controller = platform.InstrumentServices.GetRhController(i);
                // Set all RF paths to the default. change them as needed as we go along
                controller.ConfigureIfPort(RhIfPortConfig.TxPathLoopBack, RhIfPortConfig.TxPathLoopBack);
                controller.ConfigureLoPort(RhLoPortConfig.RxLo, RhLoPortConfig.RxLo);
                controller.ConfigureTxPort(RhTxPortConfig.CentralPrecisionAtten);
            }
        }

        /// <summary>
        /// Order per head: RF power on, initial state, then a forced temperature read.
        /// </summary>
        public void PowerOn()
        {
            for (int i = 0; i < sessions.Length; i++)
            {
                IRhController rrh = platform.InstrumentServices.GetRhController(i);
                rrh.SetRfPower(true);
                rrh.SetInitialState();
                rrh.GetTemperatureValue(true);
            }

        }

        // Check if the current temp has been read within 5 minutes, if not, do a temp compensation
        private bool ForceTemperatureUpdate(int headIndex)
        {
            // Returns true at most once per five minutes per head and stamps the time when it
            // does. Every head starts at DateTime.MinValue, so its first call returns true. The
            // timestamp array has eight entries, so headIndex must be 0 to 7.
            bool bForceUpdate = false;

            // With compensation off, this always returns false and leaves the timestamp alone.
            if (UseTemperatureCompensation)
            {
                DateTime d = lastMeasurement[headIndex] + TimeSpan.FromMinutes(5);
                if (DateTime.Now > d)
                {
                    lastMeasurement[headIndex] = DateTime.Now;
                    bForceUpdate = true;
                }
            }
            return bForceUpdate;
        }

        #region Internal Path Commands
        /// <summary>
        /// Writes the offset to the head's modulation offset latch. A negative offset becomes a
        /// large ulong through two's complement, for example -1 becomes 0xFFFFFFFFFFFFFFFF.
        /// </summary>
        public void SetAddModOffset(int headIndex, int offset)
        {
            string latchPath = $"RH BD_ATT_MOD_OFFSET_{headIndex}";
            ulong latchValue = (ulong)offset;

            platform.InstrumentServices.GetRhController(headIndex).GetLatch(latchPath).Write(latchValue);
        }

        public bool GetAnalogTestPoints(out string[] names)
        {
            return DiagnosticsSupport.GetTestpointNames(out names);
        }

        public bool MeasureAnalogTestPoint(string name, out double value)
        {
            return DiagnosticsSupport.ReadTestpoint(name, out value);
        }

        public bool ReadCalTable(int table, int index, out double value)
        {
            return DiagnosticsSupport.ReadCalTable(table, index, out value);
        }

        public bool ReadCalTable(int table, int startIndex, int endIndex, out double[] values)
        {
            return DiagnosticsSupport.ReadCalTable(table, startIndex, endIndex, out values);
        }

        public bool WriteCalTable(int table, int index, double value)
        {
            return DiagnosticsSupport.WriteCalTable(table, index, value);
        }

        public bool WriteCalTable(int table, int startIndex, int endIndex, double[] values)
        {
            return DiagnosticsSupport.WriteCalTable(table, startIndex, endIndex, values);
        }

        public bool ManageCalTable(int table, CalTableOperation operation, out string errStr)
        {
            return DiagnosticsSupport.ManageCalTable(table, operation, out errStr);
        }
        public void GetLatchNames(out string[] names)
        {
            DiagnosticsSupport.GetLatchNames(out names);
        }

        /// <summary>
        /// The head index is the last character of latchName, so "..._3" targets head 3. Only
        /// single-digit heads work, and int.Parse throws if that character is not a digit. The same
        /// parsing is used by WriteLatch, ReadLatchLock and ReadLatch.
        /// </summary>
        public void WriteLatchLock(string latchName, bool state)
        {
            // Extract head index
            int headIndex = int.Parse(latchName.Substring(latchName.Length - 1));
            platform.InstrumentServices.GetRhController(headIndex).GetLatch(latchName).Lock = state;
        }

        public void WriteLatch(string latchName, ulong value)
        {
            // Extract head index
            int headIndex = int.Parse(latchName.Substring(latchName.Length - 1));
            platform.InstrumentServices.GetRhController(headIndex).GetLatch(latchName).Write(value);
        }

        public void ReadLatchLock(string latchName, out bool state)
        {
            // Extract head index
            int headIndex = int.Parse(latchName.Substring(latchName.Length - 1));
            Latch l = platform.InstrumentServices.GetRhController(headIndex).GetLatch(latchName);
            state = l.Lock;
        }

        public void ReadLatch(string latchName, out ulong value)
        {
            // Extract head index
            int headIndex = int.Parse(latchName.Substring(latchName.Length - 1));
            Latch l = platform.InstrumentServices.GetRhController(headIndex).GetLatch(latchName);
            value = l.Value;
        }

        /// <summary>
        /// Averages three reads of an analog bus latch and scales the result by 1/1000. For
        /// example, reads of 1500, 1500 and 1500 give 4500 / 3 / 1000 = 1.5.
        /// </summary>
        public double MeasureDetectorLevel(int headIndex, Direction direction)
        {
            // Thread safety
            // Get detector level in dBm by reading the ADC count for the respective detector based on direction
            // Steps described in Title 354094-90307_PXI_microwave_Firmware_Software_Functional_Programming_Model_r3.28.pdf
            // pg. 150 Reading RF Levels
            double rawADCreading = 0;
            // Rx reads bus 9 and Tx reads bus 12 of the given head.
            string latch = direction == Direction.Rx ? $"RH UW_ABUS_9_{headIndex}" : $"RH UW_ABUS_12_{headIndex}";
            for (int i = 0; i < 3; i++)
            {
                Latch latchObj = platform.InstrumentServices.GetRhController(headIndex).GetLatch(latch);
                rawADCreading += latchObj.Value;
            }


            // Divides first by the three samples, then by 1000.
            rawADCreading = rawADCreading / 3 / 1000;


            return rawADCreading;
        }

        /// <summary>
        /// Runs the compensator for the given direction at a fixed level of -20 on port 0. The
        /// detector reference power is then computed from that config and result and rounded to
        /// three decimals.
        /// </summary>
        public double GetTargetPowerDetectorCal(int headIndex, double frequency, Direction direction)
        {
            RhCompensatorConfig config;
            IRhCompensatorResult res;
            if (direction == Direction.Tx)
            {
                config = new RhUcCompensatorConfig(headIndex, 0, frequency, -20, 0)
                {
                    RMS = Math.Pow(10, 0)
                };
                res = new RhUcCompensatorResult();
                platform.UpdateRhOutputPower((RhUcCompensatorConfig)config, (RhUcCompensatorResult)res);
            }
            else
            {
                config = new RhDcCompensatorConfig(headIndex, 0, frequency, -20, 0);
                res = new RhDcCompensatorResult();
                platform.UpdateRhGain((RhDcCompensatorConfig)config, -20, (RhDcCompensatorResult)res);
            }
            return Math.Round(platform.GetDetectorPowerRef(config, res), 3);
        }
        /// <summary>
        /// Passes the direction to the platform as a bool that is true for Rx.
        /// </summary>
        public double GetDetectorTargetVoltageLevel(int headIndex, double frequency, Direction direction)
        {
            bool rx = direction == Direction.Rx;
            return platform.GetDetectorTargetLevel(headIndex, frequency, rx);
        }

        /// <summary>
        /// Writes 0 (loopback) or 1 (external) to both the Tx and Rx IF switch latches of the head,
        /// so both paths always switch together.
        /// </summary>
        public void SetInternalLoopbackPath(int headIndex, bool loopback)
        {
            // Enable/ disable internal path
            // Tx path switch KS(37) / KS(38) for A/ B. Enabled by default
            // Rx path switch KS(35) / KS(36) for A/ B. Enabled by default
            // SW Latch: 0/ 1 for loopback/ external
            platform.InstrumentServices.GetRhController(headIndex).GetLatch($"RH C_IF_TX_SW5_{headIndex}").Write(loopback ? 0 : 1);
            platform.InstrumentServices.GetRhController(headIndex).GetLatch($"RH C_IF_RX_SW4_{headIndex}").Write(loopback ? 0 : 1);
        }
        #endregion
        /// <summary>
        /// Order matters: RF is turned off on each head before DC power is removed, then each
        /// controller is closed and each session disposed. PxiRhControl.Close also turns DC off
        /// again before closing its drivers.
        /// </summary>
        public void PowerOff()
        {
            for (int i = 0; i < sessions.Length; i++)
            {
                platform.InstrumentServices.GetRhController(i).SetRfPower(false);
            }

            foreach (var controller in controllers)
            {
                controller.SetDcPowerState(false, out _);
            }

            foreach (var controller in controllers)
            {
                controller.Close();
            }

            foreach (var session in sessions)
            {
                session.Dispose();
            }
        }

        // Thread safety
        public IFrequencyConversionInfo ConfigTxPath(string clientId, string logicalPath, int headIndex,
            int portIndex, double rfFrequency, double txOutputLevel,
            double rms)
        {
            // Based on the expected PAPR, select the appropriate IF frequency, config the RRH modules, read back the compensated IF frequency and power level
            // SDR_Microwave_Firmware_and_Headwave_Software_Programming_Guide.pdf
            // pg. 29-31
            if (rms < 0)
            {
                // A negative value is treated as dB and converted to a linear ratio. For example,
                // -6 gives 10^(-0.3), about 0.501.
                rms = Math.Pow(10, (rms / 20));
            }
            else if (rms > 1)
            {
                // A value above 1 is treated as a positive dB figure and converted as its
                // negative. For example, 3 gives 10^(-0.15), about 0.708. Values from 0 to 1 pass
                // through unchanged.
                rms = Math.Pow(10, (-1 * rms / 20));
            }

            // RF at or above 30.4 GHz uses a 1.4 GHz IF span, and lower RF uses 0.8 GHz. For 28
            // GHz, that gives startFreq = -400 MHz and deltaFreq = 0.8e9 / 255, about 3.137 MHz,
            // so 256 points span -400 MHz to +400 MHz.
            double ifBw = rfFrequency >= CBW_CUTOFF_FREQ ? 1.4e9 : 0.8e9;
            double startFreq = -1 * ifBw / 2;
            double deltaFreq = ifBw / 255;
            // Interleaved layout: only the even indices are filled with dB values, and the odd
            // ones stay zero.
            double[] magnitudeData = new double[512];
            double[] freqData = new double[256];

            IFrequencyConversionInfo freqConversionInfo;
            double normalizationFactor;

            lock (rrhLock)
            {
                var rrh = new RhUcCompensatorConfig(headIndex, portIndex, rfFrequency, txOutputLevel, 0, rms);
                var res = new RhUcCompensatorResult();
                IRhController rrhController = platform.InstrumentServices.GetRhController(headIndex);
                rrhController.ConfigureTxPort(RhTxPortConfig.CentralPrecisionAtten);
                // The temperature is forced to refresh only when ForceTemperatureUpdate allows it,
                // at most every five minutes per head.
                rrhController.GetTemperatureValue(ForceTemperatureUpdate(headIndex));
                platform.UpdateRhOutputPower(rrh, res, UseTemperatureCompensation);
                // The attenuator settings chosen by the compensator are applied to the hardware
                // before the IF values are read back.
                rrhController.SetAtten(res.HwSettings);
                freqConversionInfo = new FrequencyConversionInfo
                {
                    IfFrequency = res.IFActualFreq,
                    Level = res.IfPower - res.IfCableLoss,
                    SpectrumInverted = res.SpectrumReversal,
                    LoFrequency = res.LOFreq
                };
                for (int i = 0; i < 256; i++)
                {
                    // Samples the flatness at each offset, truncated to whole Hz, and converts its
                    // magnitude to dB with 20·log10. This loop runs inside the lock, but the Rx
                    // version runs it outside.
                    magnitudeData[2 * i] = 20 * Math.Log10(platform
                                                           .QueryFlatness(headIndex, res, (int)(startFreq + i * deltaFreq))
                                                           .Mag());
                }
            }

            // Index 256 holds sample 128, about 1.57 MHz above centre for a 0.8 GHz span.
            // Subtracting its value makes that sample 0 dB and expresses the curve relative to it.
            normalizationFactor = magnitudeData[256];
            for (int i = 0; i < 256; i++)
            {
                magnitudeData[2 * i] -= normalizationFactor;
            }
            for (int i = 0; i < 256; i++)
            {
                // Converts each offset to an absolute IF frequency by adding it to the compensated
                // IF centre.
                freqData[i] = freqConversionInfo.IfFrequency + startFreq + i * deltaFreq;
            }
            // Stores the curve under clientId and logicalPath in the shared calibration
            // collection.
            CalibrationCollection.Instance.AddPortCalData(clientId, logicalPath,
                new PortOffset(freqData, magnitudeData));
            return freqConversionInfo;
        }

        // Thread safety
        public IFrequencyConversionInfo ConfigRxPath(string clientId, string logicalPath, int headIndex,
            int portIndex,
            double rfFrequency, double rxInputLevel, double papr, bool terminateInput)
        {
            // Based on the expected PAPR, select the appropriate IF frequency, config the RRH modules, read back the compensated IF frequency and power level
            // SDR_Microwave_Firmware_and_Headwave_Software_Programming_Guide.pdf
            // pg. 29-31
            if (papr > 0 && papr < 1)
            {
                // A PAPR between 0 and 1 is raised to 1. Zero, negative values and values of 1 or
                // more pass through.
                papr = 1;
            }

            // The compensator target is the input level plus the PAPR headroom. For example, -30
            // plus 10 gives -20.
            var rrh = new RhDcCompensatorConfig(headIndex, portIndex, rfFrequency, rxInputLevel + papr, 0, false, 0,
                0);
            var res = new RhDcCompensatorResult();

            var ifBw = rfFrequency >= CBW_CUTOFF_FREQ ? 1.4e9 : 0.8e9;
            int sampleCount = 256;
            double startFreq = -1 * ifBw / 2;
            // sampleCount - 1 = 255 intervals, so the grid matches ConfigTxPath's.
            double deltaFreq = ifBw / (sampleCount - 1);
            double[] magnitudeData = new double[sampleCount * 2];
            double[] freqData = new double[sampleCount];
            IFrequencyConversionInfo freqConversionInfo;
            double normalizationFactor;

            lock (rrhLock)
            {
                IRhController rrhController = platform.InstrumentServices.GetRhController(headIndex);
                // The head is put in CW Tx mode before the gain compensation runs.
                rrhController.SetTxMode(RhTxMode.Cw);
                rrhController.GetTemperatureValue(ForceTemperatureUpdate(headIndex));
                platform.UpdateRhGain(rrh, rxInputLevel + papr, res, UseTemperatureCompensation);
                rrhController.SetAtten(res.HwSettings);
                freqConversionInfo = new FrequencyConversionInfo
                {
                    IfFrequency = res.IFActualFreq,
                    LoFrequency = res.LOFreq,
                    Level = rxInputLevel + res.RhGain,
                    SpectrumInverted = res.SpectrumReversal
                };
                // Termination writes 1 to the port A switch latch when portIndex is 0, and to the
                // port B latch for any other index.
                if (terminateInput)
                {
                    string latch = portIndex == 0
                        ? $"RH X_A_SP4T_TX_OUT_V21_CTRL_{headIndex}"
                        : $"RH X_B_SP4T_TX_OUT_V21_CTRL_{headIndex}";
                    platform.InstrumentServices.GetRhController(headIndex).GetLatch(latch).Write(1);
                }
            }
            for (int i = 0; i < sampleCount; i++)
            {
                magnitudeData[2 * i] = 20 * Math.Log10(platform
                                                       .QueryFlatness(headIndex, res, (int)(startFreq + i * deltaFreq))
                                                       .Mag());
            }
            // Index sampleCount (256) is sample 128, the reference point that becomes 0 dB after
            // normalization.
            normalizationFactor = magnitudeData[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                magnitudeData[2 * i] -= normalizationFactor;
            }
            for (int i = 0; i < sampleCount; i++)
            {
                freqData[i] = freqConversionInfo.IfFrequency + startFreq + i * deltaFreq;
            }
            // This stores the curve under clientId and logicalPath, the same key scheme as the Tx
            // path.
            CalibrationCollection.Instance.AddPortCalData(clientId, logicalPath, new PortOffset(freqData, magnitudeData));

            return freqConversionInfo;
        }

        private string GetSerialNumber(int id)
        {
            // Returns the fourth comma-separated field of the assembly header, or an empty string
            // if there are fewer than four fields.
            string[] headerFields = platform.InstrumentServices.GetRhController(id).GetAssemblyHeader().Split(',');
            if (headerFields.Length >= 4)
            {
                return headerFields[3];
            }
            return string.Empty;
        }

        /// <summary>
        /// The controller is stored in controllers[id] before it is initialized. Its initialization
        /// errors are rethrown with the resource name added.
        /// </summary>
        private unsafe RHSession InitSession(int id, string visaResource)
        {
            controllers[id] = new PxiRhControl(visaResource);
            try
            {
                controllers[id].Initialize();
            }
            catch (Exception e)
            {
                throw new Exception("Error creating connection to VISA resource " + visaResource + ":  " + e.Message);
            }

            // The hardware control object moves register traffic through this controller's modem
            // wait and transfer delegates.
            RHHardwareControl hwControl = new RHHardwareControl((uint)id, 1,
                controllers[id].ModemProxyWaitDelegate,
                controllers[id].ModemProxyTransferDelegate);
            hwControl.Init();
            RHSession session = new RHSession(hwControl, id, 0);

            string dcStatus;
            // DC power is switched on before the session is queried, and any status other than
            // "OK" aborts construction.
            controllers[id].SetDcPowerState(true, out dcStatus);
            if (!dcStatus.Equals("OK"))
            {
                throw new Exception("Error message from 36 Volt DC Supply for VISA resource " + visaResource + ":  " + dcStatus);
            }

            // Waits two seconds after DC power-up before reading the head's status.
            Thread.Sleep(2000);
            uint[] status = new uint[5];
            int result = session.GetStatus(status, true);
            // Any nonzero status result is treated as a communication failure for this resource.
            if (result != 0)
            {
                throw new Exception($"Error communicating to RRH for VISA resource {visaResource}:  {result}");
            }
            return session;
        }

        /// <summary>
        /// Always forces a fresh reading and does not update the five-minute timestamps.
        /// </summary>
        public double ReadTemperature(int headIndex)
        {
            return platform.InstrumentServices.GetRhController(headIndex).GetTemperatureValue(true);
        }
    }
}
