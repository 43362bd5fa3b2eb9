// Stand-in for Keysight.InstrumentServices.Common.Domain, a Keysight library not served here:
// the plain types that M9353ADriver uses.
namespace Keysight.InstrumentServices.Common.Domain
{
    public enum Direction
    {
        Rx,
        Tx
    }

    public interface IFrequencyConversionInfo
    {
        double IfFrequency { get; }
        double Level { get; }
        bool SpectrumInverted { get; }
        double LoFrequency { get; }
    }

    public class FrequencyConversionInfo : IFrequencyConversionInfo
    {
        public double IfFrequency { get; set; }
        public double Level { get; set; }
        public bool SpectrumInverted { get; set; }
        public double LoFrequency { get; set; }
    }
}
