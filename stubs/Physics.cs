// Stand-in for the measurement host's framework (the Agilent.Physics, Agilent.SAPhysics and
// related namespaces): plain types with only the members that the driver layer uses.
using System.Threading;
using Agilent.Physics;

namespace Agilent.Physics
{
    /// <summary>
    /// The frequency reference sources the host knows.
    /// </summary>
    public enum FrequencyReferenceType
    {
        Internal,
        External,
        AutoExternalFrequencyReference,
        External10MHz
    }

    /// <summary>
    /// The host's abort flag for one measurement: requestAbort sets it, and the event handed out
    /// by getAbortEvent is signalled while it is set.
    /// </summary>
    public class AbortHandler
    {
        private volatile bool m_abort;
        private AutoResetEvent m_abortEvent;
        private readonly object m_lock = new object();

        public void requestAbort()
        {
            lock (m_lock)
            {
                m_abort = true;
                if (m_abortEvent != null)
                    m_abortEvent.Set();
            }
        }

        public bool abortRequested()
        {
            return m_abort;
        }

        /// <summary>
        /// Hands out the abort event; created tells whether this call made it.
        /// </summary>
        public AutoResetEvent getAbortEvent(ref bool created)
        {
            lock (m_lock)
            {
                created = m_abortEvent == null;
                if (created)
                    m_abortEvent = new AutoResetEvent(m_abort);
                return m_abortEvent;
            }
        }

        public void releaseAbortEvent()
        {
            lock (m_lock)
            {
                if (m_abortEvent != null)
                    m_abortEvent.Dispose();
                m_abortEvent = null;
            }
        }
    }
}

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
