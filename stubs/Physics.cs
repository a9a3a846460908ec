// Stand-in for the measurement host's framework (the Agilent.Physics namespaces and the host's
// services, settings and UED namespaces): plain types with only the members that the driver layer
// uses.
using System;
using System.Threading;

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
