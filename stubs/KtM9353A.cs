// Stand-in for the Keysight M9353A PXI module, its remote head and its KtM9353A / KtM9353AEx IVI drivers,
// which are Keysight's and served nowhere here. Written from PxiRhControl's calls: each VISA resource name is
// one simulated module with one remote head, kept for the life of the process.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Keysight.KtM9353AEx;
using Keysight.ObtPhysics;

namespace Keysight.KtM9353A
{
    public interface IKtM9353A
    {
        KtM9353ASystem System { get; }

        void Close();
    }

    public class KtM9353ASystem
    {
        public string SerialNumber { get; set; }
    }

    public class KtM9353A : IKtM9353A
    {
        private static readonly ConcurrentDictionary<string, PrimaryResource> Modules =
            new ConcurrentDictionary<string, PrimaryResource>();

        private readonly PrimaryResource module;

        /// <summary>
        /// Opens the module of the resource name; idQuery, reset and options are accepted and ignored
        /// </summary>
        public KtM9353A(string resourceName, bool idQuery, bool reset, string options)
        {
            module = Modules.GetOrAdd(resourceName, name => new PrimaryResource($"SIM{Modules.Count + 1:D5}"));
        }

        public KtM9353ASystem System => module.System;

        public object GetInstance() => module;

        public void Close()
        {
        }
    }
}

namespace Keysight.KtM9353AEx
{
    public class KtM9353AEx
    {
        public KtM9353AEx(object instance)
        {
            Service = new KtM9353AExService((PrimaryResource)instance);
        }

        public KtM9353AExService Service { get; }

        public void Close()
        {
        }
    }

    public class KtM9353AExService
    {
        internal KtM9353AExService(PrimaryResource resource)
        {
            PrimaryResource = resource;
        }

        public PrimaryResource PrimaryResource { get; }
    }

    /// <summary>
    /// The simulated module: its system information, its registers and its one remote head
    /// </summary>
    public class PrimaryResource
    {
        internal PrimaryResource(string serialNumber)
        {
            System = new Keysight.KtM9353A.KtM9353ASystem { SerialNumber = serialNumber };
            RemoteHeads.Add(new RemoteHead("RH1"));
        }

        internal Keysight.KtM9353A.KtM9353ASystem System { get; }

        public ModuleIO IO { get; } = new ModuleIO();

        public RemoteHeadCollection RemoteHeads { get; } = new RemoteHeadCollection();
    }

    public class ModuleIO
    {
        private readonly ConcurrentDictionary<int, int> registers = new ConcurrentDictionary<int, int>();

        public int PeekPokeBar { get; set; }

        public int Peek32(int offset) => registers.GetValueOrDefault(offset);

        public void Poke32(int offset, int value)
        {
            registers[offset] = value;
        }
    }

    public class RemoteHeadCollection : KeyedCollection<string, RemoteHead>
    {
        protected override string GetKeyForItem(RemoteHead item) => item.Name;
    }

    /// <summary>
    /// The remote head: a byte register file behind the modem, and the head's 36 V supply
    /// </summary>
    public class RemoteHead
    {
        private readonly byte[] registers = new byte[0x10000];
        private bool modemRfEnabled;

        internal RemoteHead(string name)
        {
            Name = name;
            // Power-on contents: modem chip ID and revision, and what the RH platform reads over the modem link
            registers[0x2F8F] = 0x21;
            registers[0x2F90] = 0x11;
            registers[RHSession.HardwareIdRegister] = 0x10;
            BitConverter.GetBytes((short)250).CopyTo(registers, RHSession.TemperatureRegister);
        }

        public string Name { get; }

        public bool DCPowerState { get; private set; }

        public void SetDCPowerState(bool state)
        {
            DCPowerState = state;
        }

        public void SetModemRFEnable(bool state)
        {
            modemRfEnabled = state;
        }

        public bool IsModemOscillatorStable() => modemRfEnabled;

        public bool RxFifoReady(uint timeout) => modemRfEnabled;

        public bool TxFifoReady(uint timeout) => modemRfEnabled;

        public void ReadRegister(ushort reg, uint size, out byte[] data)
        {
            data = new byte[size];
            Array.Copy(registers, reg, data, 0, size);
        }

        public void WriteRegister(ushort reg, byte[] data)
        {
            data.CopyTo(registers, reg);
        }
    }
}
