namespace Keysight.LORROVIK.mmWave.Calibration
{
    /// <summary>
    /// The flatness of a port: its frequencies and, at the even places of the offsets, the magnitudes in dB
    /// </summary>
    public sealed class PortOffset
    {
        public PortOffset(double[] frequencies, double[] offsets)
        {
            Frequencies = frequencies;
            Offsets = offsets;
        }

        public double[] Frequencies { get; }

        public double[] Offsets { get; }
    }
}
