// Stand-in for Keysight's RH platform (Keysight.ObtPhysics, .NG.Core.IO, .NG.E7760x), which is the maker's and
// served nowhere here. Written from the calls in M9353ADriver and PxiRhControl: sessions and controllers of the
// remote heads, their latches, a plain arithmetic compensation and the diagnostics.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Keysight.ObtPhysics.NG.Core.IO;
using Keysight.ObtPhysics.NG.E7760x;

namespace Keysight.ObtPhysics
{
    public static class HwSystemConfig
    {
        public static int MAX_RH;
    }

    /// <summary>
    /// The session of one remote head, over its modem link
    /// </summary>
    public class RHSession : IDisposable
    {
        // Where the head keeps what the platform reads over the link
        public const ushort HardwareIdRegister = 0x0100;
        public const ushort StatusRegister = 0x0104;
        public const ushort TemperatureRegister = 0x0120;

        public int hwId;

        public RHSession(RHHardwareControl hardware, int id, int mode)
        {
            Hardware = hardware;
            hwId = BitConverter.ToUInt16(hardware.Read(HardwareIdRegister, 2));
        }

        internal RHHardwareControl Hardware { get; private set; }

        /// <summary>
        /// Reads the head's status words; 0 when the head reports no fault, else its fault code
        /// </summary>
        public int GetStatus(uint[] status, bool update)
        {
            byte[] data = Hardware.Read(StatusRegister, status.Length * 4);
            Buffer.BlockCopy(data, 0, status, 0, data.Length);
            return (int)status[0];
        }

        public void Dispose()
        {
            Hardware = null;
        }
    }
}

namespace Keysight.ObtPhysics.NG.Core.IO
{
    public class Latch
    {
        public ulong Value { get; private set; }

        public bool Lock { get; set; }

        public void Write(ulong value)
        {
            Value = value;
        }

        public void Write(int value)
        {
            Value = (ulong)value;
        }
    }
}

namespace Keysight.ObtPhysics.NG.E7760x
{
    public unsafe delegate void ModemTransferDelegate(RHHardwareControl headHwCtrl, uint instNum, ushort reg,
        byte* pData, uint dataSize, bool isRead, uint timeout);

    public delegate bool ModemWaitDelegate(RHHardwareControl headHwCtrl, uint instNum, bool isRxWait, uint timeout);

    /// <summary>
    /// The modem link to a head: every word waits for the modem, then goes through the transfer delegate
    /// </summary>
    public class RHHardwareControl
    {
        private const uint Timeout = 1000;
        private readonly uint instNum;
        private readonly ModemWaitDelegate wait;
        private readonly ModemTransferDelegate transfer;

        public RHHardwareControl(uint instNum, int modemCount, ModemWaitDelegate wait, ModemTransferDelegate transfer)
        {
            this.instNum = instNum;
            this.wait = wait;
            this.transfer = transfer;
        }

        public void Init()
        {
            // The link needs no set-up in the stand-in
        }

        internal unsafe byte[] Read(ushort reg, int size)
        {
            if (!wait(this, instNum, true, Timeout))
            {
                throw new TimeoutException($"Modem of RH {instNum} not ready");
            }
            byte[] data = new byte[size];
            fixed (byte* pData = data)
            {
                transfer(this, instNum, reg, pData, (uint)size, true, Timeout);
            }
            return data;
        }
    }

    public enum RhIfPortConfig
    {
        TxPathLoopBack = 1
    }

    public enum RhLoPortConfig
    {
        RxLo = 1
    }

    public enum RhTxPortConfig
    {
        CentralPrecisionAtten = 1
    }

    public enum RhTxMode
    {
        Cw = 1
    }

    public enum CalTableOperation
    {
        Save,
        Restore,
        Erase
    }

    public interface IRhController
    {
        void ConfigureIfPort(RhIfPortConfig portA, RhIfPortConfig portB);
        void ConfigureLoPort(RhLoPortConfig portA, RhLoPortConfig portB);
        void ConfigureTxPort(RhTxPortConfig port);
        void SetTxMode(RhTxMode mode);
        void SetRfPower(bool state);
        void SetInitialState();
        double GetTemperatureValue(bool forceUpdate);
        Latch GetLatch(string name);
        void SetAtten(RhHwSettings settings);
        string GetAssemblyHeader();
    }

    /// <summary>
    /// A head's controller: its latches, named "RH NAME_head", and its last temperature reading
    /// </summary>
    internal class RhController : IRhController
    {
        private static readonly string[] LatchNames =
        {
            "BD_ATT_MOD_OFFSET", "UW_ABUS_9", "UW_ABUS_12", "C_IF_TX_SW5", "C_IF_RX_SW4", "X_A_SP4T_TX_OUT_V21_CTRL",
            "X_B_SP4T_TX_OUT_V21_CTRL", "IF_PORT_A", "IF_PORT_B", "LO_PORT_A", "LO_PORT_B", "TX_PORT", "TX_MODE",
            "RF_POWER", "ATTEN"
        };

        private readonly RHSession session;
        private readonly int head;
        private double temperature;

        internal RhController(RHSession session, int head)
        {
            this.session = session;
            this.head = head;
            Latches = LatchNames.ToDictionary(name => $"RH {name}_{head}", name => new Latch());
        }

        internal Dictionary<string, Latch> Latches { get; }

        public void ConfigureIfPort(RhIfPortConfig portA, RhIfPortConfig portB)
        {
            Write("IF_PORT_A", (ulong)portA);
            Write("IF_PORT_B", (ulong)portB);
        }

        public void ConfigureLoPort(RhLoPortConfig portA, RhLoPortConfig portB)
        {
            Write("LO_PORT_A", (ulong)portA);
            Write("LO_PORT_B", (ulong)portB);
        }

        public void ConfigureTxPort(RhTxPortConfig port) => Write("TX_PORT", (ulong)port);

        public void SetTxMode(RhTxMode mode) => Write("TX_MODE", (ulong)mode);

        public void SetRfPower(bool state) => Write("RF_POWER", state ? 1UL : 0UL);

        public void SetInitialState()
        {
            // Path switches to loop-back
            Write("C_IF_TX_SW5", 0);
            Write("C_IF_RX_SW4", 0);
        }

        public double GetTemperatureValue(bool forceUpdate)
        {
            if (forceUpdate)
            {
                temperature = BitConverter.ToInt16(session.Hardware.Read(RHSession.TemperatureRegister, 2)) / 10.0;
            }
            return temperature;
        }

        public Latch GetLatch(string name) => Latches[name];

        public void SetAtten(RhHwSettings settings) => Write("ATTEN", settings.Attenuation);

        public string GetAssemblyHeader() => $"Keysight,E7760X,{session.hwId},SIM-RH{head:D4}";

        private void Write(string name, ulong value) => GetLatch($"RH {name}_{head}").Write(value);
    }

    public class InstrumentServices
    {
        internal InstrumentServices(RhController[] controllers)
        {
            Controllers = controllers;
        }

        internal static RHSession[] Sessions { get; private set; } = new RHSession[0];

        internal RhController[] Controllers { get; }

        public static void RegisterRhSessions(RHSession[] sessions)
        {
            Sessions = sessions;
        }

        public IRhController GetRhController(int index) => Controllers[index];
    }

    public class RhHwSettings
    {
        // Attenuation in steps of 0.25 dB
        public ulong Attenuation { get; set; }
    }

    public abstract class RhCompensatorConfig
    {
        protected RhCompensatorConfig(int head, double rfFrequency, double level)
        {
            Head = head;
            RfFrequency = rfFrequency;
            Level = level;
        }

        public int Head { get; }

        public double RfFrequency { get; }

        public double Level { get; }
    }

    public class RhUcCompensatorConfig : RhCompensatorConfig
    {
        public RhUcCompensatorConfig(int head, int port, double rfFrequency, double level, int mode, double rms = 1)
            : base(head, rfFrequency, level)
        {
            RMS = rms;
        }

        public double RMS { get; set; }
    }

    public class RhDcCompensatorConfig : RhCompensatorConfig
    {
        public RhDcCompensatorConfig(int head, int port, double rfFrequency, double level, int mode,
            bool option = false, int reserved1 = 0, int reserved2 = 0)
            : base(head, rfFrequency, level)
        {
        }
    }

    public interface IRhCompensatorResult
    {
    }

    public abstract class RhCompensatorResult : IRhCompensatorResult
    {
        public RhHwSettings HwSettings { get; set; }

        public double IFActualFreq { get; set; }

        public double LOFreq { get; set; }

        public bool SpectrumReversal { get; set; }
    }

    public class RhUcCompensatorResult : RhCompensatorResult
    {
        public double IfPower { get; set; }

        public double IfCableLoss { get; set; }
    }

    public class RhDcCompensatorResult : RhCompensatorResult
    {
        public double RhGain { get; set; }
    }

    public readonly struct RhFlatnessPoint
    {
        private readonly double magnitude;

        public RhFlatnessPoint(double magnitude)
        {
            this.magnitude = magnitude;
        }

        public double Mag() => magnitude;
    }

    /// <summary>
    /// The platform of the heads: builds their controllers and compensates their settings with plain arithmetic
    /// </summary>
    public class PlatformE7760X
    {
        private const double NominalIf = 3.5e9;
        private const double LoStep = 250e6;
        private const double ConversionGain = 20;
        private const double IfCableLoss = 1.5;
        private const double IfTargetLevel = -10;
        private const double MaxTxLevel = 10;
        private const double CouplingLoss = 20;
        private const double GainPerDegree = -0.05;

        public InstrumentServices InstrumentServices { get; private set; }

        public void BuildHardwarePlatform(string configuration, List<string> errors, SourceLevels traceLevel,
            string[] symbolPath)
        {
            InstrumentServices = new InstrumentServices(Enumerable.Range(0, HwSystemConfig.MAX_RH)
                .Select(i => new RhController(InstrumentServices.Sessions[i], i))
                .ToArray());
        }

        public void UpdateRhOutputPower(RhUcCompensatorConfig config, RhUcCompensatorResult result,
            bool temperatureCompensation = false)
        {
            Convert(config, result);
            result.IfPower = config.Level + 20 * Math.Log10(config.RMS) - ConversionGain
                             - GainDrift(config.Head, temperatureCompensation);
            result.IfCableLoss = IfCableLoss;
            result.HwSettings = Attenuation(MaxTxLevel - config.Level);
        }

        public void UpdateRhGain(RhDcCompensatorConfig config, double level, RhDcCompensatorResult result,
            bool temperatureCompensation = false)
        {
            Convert(config, result);
            result.RhGain = IfTargetLevel - level + GainDrift(config.Head, temperatureCompensation);
            result.HwSettings = Attenuation(level - IfTargetLevel);
        }

        public double GetDetectorPowerRef(RhCompensatorConfig config, IRhCompensatorResult result)
        {
            double level = config is RhUcCompensatorConfig uc ? config.Level + 20 * Math.Log10(uc.RMS) : config.Level;
            return level - CouplingLoss - 0.1 * config.RfFrequency / 1e9;
        }

        public double GetDetectorTargetLevel(int head, double frequency, bool rx)
        {
            return (rx ? 0.8 : 1.2) - 0.005 * frequency / 1e9;
        }

        /// <summary>
        /// 1 at the IF centre, falling smoothly towards the band edges
        /// </summary>
        public RhFlatnessPoint QueryFlatness(int head, IRhCompensatorResult result, int ifOffsetHz)
        {
            double x = ifOffsetHz / 1e9;
            return new RhFlatnessPoint(1 / (1 + x * x));
        }

        // The LO on a grid below the RF, so that the IF lies near the nominal IF
        private static void Convert(RhCompensatorConfig config, RhCompensatorResult result)
        {
            result.LOFreq = Math.Round((config.RfFrequency - NominalIf) / LoStep) * LoStep;
            result.IFActualFreq = config.RfFrequency - result.LOFreq;
            result.SpectrumReversal = false;
        }

        private double GainDrift(int head, bool temperatureCompensation)
        {
            return temperatureCompensation
                ? GainPerDegree * (InstrumentServices.GetRhController(head).GetTemperatureValue(false) - 25)
                : 0;
        }

        private static RhHwSettings Attenuation(double db)
        {
            return new RhHwSettings { Attenuation = (ulong)Math.Round(Math.Clamp(db, 0, 31.75) * 4) };
        }
    }

    /// <summary>
    /// Diagnostics: the latch names, the analog test points and the cal tables
    /// </summary>
    public class ServerDebugSupport
    {
        private const int CalTableCount = 4;
        private const int CalTableLength = 64;

        private readonly PlatformE7760X platform;
        private readonly double[][] calTables =
            Enumerable.Range(0, CalTableCount).Select(i => new double[CalTableLength]).ToArray();
        private readonly double[][] savedTables = new double[CalTableCount][];

        public ServerDebugSupport(PlatformE7760X platform)
        {
            this.platform = platform;
        }

        private IEnumerable<KeyValuePair<string, Latch>> Latches =>
            platform.InstrumentServices.Controllers.SelectMany(c => c.Latches);

        // The test points are the heads' analog bus ADCs
        private IEnumerable<KeyValuePair<string, Latch>> TestPoints =>
            Latches.Where(l => l.Key.StartsWith("RH UW_ABUS_"));

        public bool GetLatchNames(out string[] names)
        {
            names = Latches.Select(l => l.Key).ToArray();
            return true;
        }

        public bool GetTestpointNames(out string[] names)
        {
            names = TestPoints.Select(l => l.Key).ToArray();
            return true;
        }

        public bool ReadTestpoint(string name, out double value)
        {
            Latch latch = TestPoints.FirstOrDefault(l => l.Key == name).Value;
            value = latch == null ? 0 : latch.Value / 1000.0;
            return latch != null;
        }

        public bool ReadCalTable(int table, int index, out double value)
        {
            bool read = ReadCalTable(table, index, index, out double[] values);
            value = read ? values[0] : 0;
            return read;
        }

        public bool ReadCalTable(int table, int startIndex, int endIndex, out double[] values)
        {
            values = InTable(table, startIndex, endIndex) ? calTables[table][startIndex..(endIndex + 1)] : null;
            return values != null;
        }

        public bool WriteCalTable(int table, int index, double value)
        {
            return WriteCalTable(table, index, index, new[] { value });
        }

        public bool WriteCalTable(int table, int startIndex, int endIndex, double[] values)
        {
            if (!InTable(table, startIndex, endIndex))
            {
                return false;
            }
            Array.Copy(values, 0, calTables[table], startIndex, endIndex - startIndex + 1);
            return true;
        }

        public bool ManageCalTable(int table, CalTableOperation operation, out string errStr)
        {
            errStr = string.Empty;
            if (!InTable(table, 0, 0))
            {
                errStr = $"No cal table {table}";
                return false;
            }
            switch (operation)
            {
                case CalTableOperation.Save:
                    savedTables[table] = (double[])calTables[table].Clone();
                    break;
                case CalTableOperation.Restore:
                    if (savedTables[table] == null)
                    {
                        errStr = $"Cal table {table} was never saved";
                        return false;
                    }
                    savedTables[table].CopyTo(calTables[table], 0);
                    break;
                case CalTableOperation.Erase:
                    Array.Clear(calTables[table]);
                    break;
            }
            return true;
        }

        private static bool InTable(int table, int startIndex, int endIndex)
        {
            return table >= 0 && table < CalTableCount && startIndex >= 0 && startIndex <= endIndex
                   && endIndex < CalTableLength;
        }
    }
}
