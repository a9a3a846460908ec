using Agilent.Physics;

namespace Agilent.ObtPhysics
{
    /// <summary>
    /// What the PIMs hand to their helpers that report status.
    /// </summary>
    public interface IStatusReporter
    {
    }

    /// <summary>
    /// The one place every PIM reports its status to. It keeps the latest state of each status it
    /// is told, for the host to read.
    /// </summary>
    public class StatusReporter : IStatusReporter
    {
        public static StatusReporter Instance { get; } = new StatusReporter();

        private StatusReporter()
        {
        }

        public FrequencyReferenceType FrequencyReferenceSource { get; private set; }
        public bool ExternalReferenceValid { get; private set; }
        public bool ExternalReferencePresent { get; private set; }
        public bool ReferenceUnlocked { get; private set; }

        public void SetFrequencyReferenceStatus(FrequencyReferenceType source, bool externalValid, bool externalPresent, bool unlocked)
        {
            FrequencyReferenceSource = source;
            ExternalReferenceValid = externalValid;
            ExternalReferencePresent = externalPresent;
            ReferenceUnlocked = unlocked;
        }
    }
}
