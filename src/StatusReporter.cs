/*
 * Keeps one process-wide record of PIM status values. The private constructor leaves Instance as
 * the only object, and PimObject uses it by default. Each setter overwrites its property and keeps
 * no history, so a reader sees only the latest call. Most flags have a set and a clear method or
 * take their new value as an argument. TemperatureOverDetected has only a setter, so once set it
 * stays true for the life of the process.
 */
using Agilent.Physics;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.MockCore;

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
        /// <summary>
        /// Created on first use of the class; the private constructor keeps any other instance from
        /// being made.
        /// </summary>
        public static StatusReporter Instance { get; } = new StatusReporter();

        private StatusReporter()
        {
        }

        public FrequencyReferenceType FrequencyReferenceSource { get; private set; }
        public bool ExternalReferenceValid { get; private set; }
        public bool ExternalReferencePresent { get; private set; }
        public bool ReferenceUnlocked { get; private set; }

        /// <summary>
        /// The four reference values are always replaced together, since no setter changes one of
        /// them alone.
        /// </summary>
        public void SetFrequencyReferenceStatus(FrequencyReferenceType source, bool externalValid, bool externalPresent, bool unlocked)
        {
            FrequencyReferenceSource = source;
            ExternalReferenceValid = externalValid;
            ExternalReferencePresent = externalPresent;
            ReferenceUnlocked = unlocked;
        }

        public bool LOUnlocked { get; private set; }
        public FrequencyReferenceLockStatus SecondLOLockStatus { get; private set; }
        public bool SourceFrequencyUnlocked { get; private set; }
        public bool TemperatureAlarm { get; private set; }
        public bool TemperatureOverDetected { get; private set; }
        public bool WaitingForTrigger { get; private set; }
        public bool SourceWaitingForTrigger { get; private set; }
        public bool SourceInControlStream { get; private set; }

        public void SetLOUnlock()
        {
            LOUnlocked = true;
        }

        public void ClearLOUnlock()
        {
            LOUnlocked = false;
        }

        /// <summary>
        /// The lock status is stored exactly as given, unlike the LO and source-frequency flags,
        /// which are changed only through set and clear pairs.
        /// </summary>
        public void Set4800MHzSecondLOLockStatus(FrequencyReferenceLockStatus status)
        {
            SecondLOLockStatus = status;
        }

        public void SetCRFSourceFreqUnlock()
        {
            SourceFrequencyUnlocked = true;
        }

        public void ClearCRFSourceFreqUnlock()
        {
            SourceFrequencyUnlocked = false;
        }

        public void SetTemperatureAlarm()
        {
            TemperatureAlarm = true;
        }

        public void ClearTemperatureAlarm()
        {
            TemperatureAlarm = false;
        }

        /// <summary>
        /// No method clears this flag.
        /// </summary>
        public void SetTemperatureOverDetected()
        {
            TemperatureOverDetected = true;
        }

        public void SetWaitingForTrigger(bool waiting)
        {
            WaitingForTrigger = waiting;
        }

        public void SetSourceWaitingForTrigger(bool waiting)
        {
            SourceWaitingForTrigger = waiting;
        }

        public void SetSourceInControlStream(bool inControlStream)
        {
            SourceInControlStream = inControlStream;
        }
    }
}
