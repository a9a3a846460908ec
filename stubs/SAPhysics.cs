// Stand-in for the measurement host's spectrum-analysis framework (the Agilent.SAPhysics
// namespaces): settings and result containers as plain types with only the members the driver uses.
using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.PhysicsHardwareStatistics
{
    /// <summary>
    /// Which hardware statistics a reset puts back to their defaults.
    /// </summary>
    public enum ResetHardwareStats
    {
    }
}

namespace Agilent.SAPhysics
{
    /// <summary>
    /// What the host is told about the frequency reference a PIM offers.
    /// </summary>
    public class FrequencyRefCapabilitiesContainer
    {
        public FrequencyReferenceType[] RefFreqSource { get; set; }
        public bool ExtRefPulseCapable { get; set; }
        public int RefTimebaseDACBitness { get; set; }
        public bool IsExtRefLockBWPathWideAvailable { get; set; }
        public bool IsExtRefLockBWPathXWideAvailable { get; set; }
        public double MaxExtRefFreq { get; set; }
        public double MinExtRefFreq { get; set; }
    }

    /// <summary>
    /// The capabilities the PIMs hand to the host; it keeps each part it is given.
    /// </summary>
    public class HWCapabilitiesContainer
    {
        public FrequencyRefCapabilitiesContainer FreqRefCapabilities { get; private set; }

        public void SetFreqRefCapabilitiesContainer(FrequencyRefCapabilitiesContainer container)
        {
            FreqRefCapabilities = container;
        }
    }

    /// <summary>
    /// What the host knows of the hardware when it asks for capabilities.
    /// </summary>
    public class HWConstructInfo
    {
    }
}







namespace Agilent.SAPhysics.HWCapability
{
    /// <summary>
    /// Arguments of the host's capability-complete notice.
    /// </summary>
}
