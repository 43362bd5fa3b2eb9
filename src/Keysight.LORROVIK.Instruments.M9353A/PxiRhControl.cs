using System;
using System.Diagnostics;
using System.Linq;
using Keysight.KtM9353A;
using Keysight.KtM9353AEx;
using Keysight.ObtPhysics.NG.E7760x;

namespace Keysight.ModularInstruments.KtM9353A
{
    /// <summary>
    /// Interface to the PXI 70 Volt Microwave controller module
    /// Uses the KtM9353A and KtM9353AEx drivers
    /// </summary>
    public sealed class PxiRhControl
    {
        private readonly string visaResource;

        /// <summary>
        /// Status register read by Peek32 after each DC power change.
        /// </summary>
        private static int errorRegister = 0x9030;
        private IKtM9353A driver;
        private Keysight.KtM9353AEx.KtM9353AEx driverEx;
        private string headName;

        /// <summary>
        /// Bit flags within the status register. Only P36VFailure (0x10) is checked in this class.
        /// </summary>
        public enum Errors
        {
            PowerUpFailure = 1 << 0,
            P12Failure = 1 << 1,
            P12V2Failure = 1 << 2,
            P12V3Failure = 1 << 3,
            P36VFailure = 1 << 4,
        }

        public enum TriggerSource
        {
            FRONT_PANEL_1 = 0,
            FRONT_PANEL_2,
            PXI_TRIGGER_1,
            PXI_TRIGGER_2,
            PXI_TRIGGER_3,
            PXI_TRIGGER_4,
            PXI_TRIGGER_5,
            PXI_TRIGGER_6,
            PXI_TRIGGER_7,
            NONE
        }
        public enum TriggerDestination
        {
            FSK_TRIGGER = 0,
            ASK_TRIGGER = 1
        }


        public PxiRhControl(string visaResource)
        {
            this.visaResource = visaResource;
        }

        /// <summary>
        /// Initialize the PXI Module and check status
        /// </summary>
        public void Initialize()
        {
            // Connect to the PXI module
            InitPxiDriver(visaResource);

            // Powerup the PXI module
            var needsService = InitMicroCiuFunctions();
            // Returns on the first clean attempt. Otherwise it reconnects once and retries, then
            // throws.
            if (!needsService)
            {
                return;
            }

            // Not sure I want to worry about PXI faults. Let just see them first
            // Failure, but not in a way that we could clean up.
            Trace.TraceWarning("Problem with startup");
            Trace.TraceInformation("Restarting PXI module");
            // Close and reconnect to the driver
            InitPxiDriver(visaResource);
            // Powerup attempt #2
            needsService = InitMicroCiuFunctions();
            if (!needsService)
            {
                return;
            }

            // Good grief. Failure after a restart. See what's up.
            var error = "Unable to initialize PXI Module at address " + visaResource;
            Trace.TraceError(error);

            throw new Exception(error);
        }


        /// <summary>
        /// Read the PXI module's serial number
        /// </summary>
        public string SerialNumber => driver.System.SerialNumber;

        /// <summary>
        /// Set the 36V dc-dc converter's state and read its status
        /// </summary>
        /// <param name="state">the requested state of the 36V supply</param>
        /// <param name="statusMessage">return a string with the status information</param>
        public void SetDcPowerState(bool state, out string statusMessage)
        {
            driverEx.Service.PrimaryResource.RemoteHeads[headName].SetDCPowerState(state);
            int reg = driverEx.Service.PrimaryResource.IO.Peek32(errorRegister);
            // Other bits in the register are ignored. For example, 0x12 reports "error" because of
            // bit 0x10, while 0x0F reports "OK".
            statusMessage = (reg & (int)Errors.P36VFailure) != 0 ? "error" : "OK";
        }

        public void ReadDcCurrent(out double current)
        {
            // Not currently supported
            current = 0;
        }


        public void RouteTrigger(TriggerSource source, TriggerDestination dest)
        {

        }

        public void Close()
        {
            // The 36 V supply is switched off before the drivers are closed, since it is set
            // through driverEx.
            SetDcPowerState(false, out _);

            ClosePxiMicroCiu();
        }

        #region Modem functions

        public unsafe void ModemProxyTransferDelegate(RHHardwareControl headHwCtrl, uint instNum, ushort reg, byte* pData, uint dataSize, bool isRead, uint timeout)
        {
            // pData must point to at least dataSize bytes, and ReadRegister must return that many.
            if (isRead)
            {
                driverEx.Service.PrimaryResource.RemoteHeads[headName].ReadRegister(reg, dataSize, out var dataArr);
                for (int i = 0; i < dataSize; i++)
                {
                    *pData++ = dataArr[i];
                }
            }
            else
            {
                byte[] dataArr = new byte[dataSize];

                for (int i = 0; i < dataSize; i++)
                {
                    dataArr[i] = *pData++;
                }

                driverEx.Service.PrimaryResource.RemoteHeads[headName].WriteRegister(reg, dataArr);
            }
        }

        public bool ModemProxyWaitDelegate(RHHardwareControl rhHwCtrl, uint instNum, bool isRxWait, uint timeout)
        {
            return isRxWait ? driverEx.Service.PrimaryResource.RemoteHeads[headName].RxFifoReady(timeout)
                                : driverEx.Service.PrimaryResource.RemoteHeads[headName].TxFifoReady(timeout);
        }




        #endregion

        #region Internal stuff

        /// <summary>
        /// Connect to the PXI module
        /// </summary>
        /// <param name="resourceName"></param>
        private void InitPxiDriver(string resourceName)
        {
            // driverEx wraps the instance taken from driver, so it is closed first.
            if (driverEx != null)
            {
                driverEx.Close();
                driverEx = null;
            }

            if (driver != null)
            {
                driver.Close();
                driver = null;
            }

            this.driver = new Keysight.KtM9353A.KtM9353A(resourceName, true, true, "QueryInstrStatus=true, Simulate=false, DriverSetup= Model=, Trace=false");
            this.driverEx = new Keysight.KtM9353AEx.KtM9353AEx(((Keysight.KtM9353A.KtM9353A)driver).GetInstance());

            // Seeing initial failures trying to reset the driver. Add a small delay
            Delay(100);
            // Must be set before any Peek32 call, such as the one in SetDcPowerState.
            driverEx.Service.PrimaryResource.IO.PeekPokeBar = 4;

            // Only the first remote head is used. With none present, FirstOrDefault returns null
            // and reading Name throws.
            this.headName = driverEx.Service.PrimaryResource.RemoteHeads.FirstOrDefault().Name;
        }

        private void ClosePxiMicroCiu()
        {
            driverEx?.Close();
            driver?.Close();
        }

        /// <summary>
        /// Enables the modem, turns off the 36V DC supply and checks the modem status
        /// </summary>
        /// <returns>true if the module needs service</returns>
        private bool InitMicroCiuFunctions()
        {
            // Set the ENABLE line so we can communicate with the modem
            SetModemRfEnable(1);

            // Disable the default 36V supply
            string message;
            // The 36 V supply is forced off during start-up. A bad status here is only logged and
            // does not flag service.
            SetDcPowerState(false, out message);
            if (message == "OK")
            {
                Trace.TraceInformation("DC Supply off correct");
            }
            else
            {
                Trace.TraceWarning("DC supply off incorrect:  " + message);
            }

            bool serviceFlag = false;

            // Read modem status & make sure its OK
            // Chip ID
            byte data;
            ReadModemRegister(0x2F8F, out data);
            // Any chip ID other than 0x21 flags the module for service.
            if (data == 0x21)
            {
                Trace.TraceInformation("Modem Chip ID correct");
            }
            else
            {
                Trace.TraceWarning("Modem Chip ID incorrect:  " + data);
                serviceFlag = true;
            }
            // Revision ID
            ReadModemRegister(0x2F90, out data);
            // Any revision ID other than 0x11 flags the module for service.
            if (data == 0x11)
            {
                Trace.TraceInformation("Modem Revision ID correct");
            }
            else
            {
                Trace.TraceWarning("Modem Revision ID incorrect:  " + data);
                serviceFlag = true;
            }

            // Read the oscillator status
            // The oscillator is polled up to 10 times
            // in the polling routine which only
            // returns a boolean true.  In theory IsModemOscillatorStable
            // should never return false as the Exception thrown in the
            // driver-abstraction code will have triggered.
            int i = 0;
            bool status = false;
            // Polls up to 10 times back to back, with no delay between tries.
            while (!status && i < 10)
            {
                status = driverEx.Service.PrimaryResource.RemoteHeads[headName].IsModemOscillatorStable();
                i++;
            }

            if (status)
            {
                Trace.TraceInformation("Modem status byte correct");
            }
            else
            {
                Trace.TraceWarning("Modem status byte incorrect:  " + data);
                serviceFlag = true;
            }


            return serviceFlag;
        }

        private void SetModemRfEnable(byte value)
        {
            bool state = value > 0;
            driverEx.Service.PrimaryResource.RemoteHeads[headName].SetModemRFEnable(state);
        }

        private void ReadModemRegister(ushort reg, out byte regValue)
        {
            byte[] data;
            driverEx.Service.PrimaryResource.RemoteHeads[headName].ReadRegister(reg, 1, out data);
            // Reads a single byte, so only data[0] is used.
            regValue = data[0];
        }

        private static void Delay(int ms)
        {
            // Spins the CPU instead of sleeping, for at least ms milliseconds.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            do
            {

            }
            while (sw.ElapsedMilliseconds < ms);
        }


        #endregion
    }
}
