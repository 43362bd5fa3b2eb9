using System.Collections.Concurrent;

namespace Keysight.LORROVIK.mmWave.Calibration
{
    /// <summary>
    /// The latest port offset of each client's logical path, shared by the instrument drivers
    /// </summary>
    public sealed class CalibrationCollection
    {
        private readonly ConcurrentDictionary<(string, string), PortOffset> portOffsets =
            new ConcurrentDictionary<(string, string), PortOffset>();

        public static CalibrationCollection Instance { get; } = new CalibrationCollection();

        public void AddPortCalData(string clientId, string logicalPath, PortOffset offset)
        {
            portOffsets[(clientId, logicalPath)] = offset;
        }

        /// <summary>
        /// The latest port offset of the client's logical path, or null when none was added
        /// </summary>
        public PortOffset GetPortCalData(string clientId, string logicalPath)
        {
            portOffsets.TryGetValue((clientId, logicalPath), out PortOffset offset);
            return offset;
        }
    }
}
