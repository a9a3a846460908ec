namespace Agilent.ObtPhysics
{
    /// <summary>
    /// Base class of the PIMs that the measurement host creates and drives: the host opens,
    /// initializes and shuts each one down and reads its identity. Address and Location tell
    /// where the hardware sits; every PIM reports its status to the shared StatusReporter.
    /// </summary>
    public abstract class PimObject
    {
        public string Address { get; set; }

        public string Location { get; set; }

        public StatusReporter StatusReporter { get; set; } = StatusReporter.Instance;

        public abstract void Open();

        public abstract void Initialize();

        public abstract void Shutdown();

        public abstract string ModelName { get; }

        public abstract string SerialNumber { get; }

        public abstract HwDeploymentType Type { get; }

        public abstract bool FpgaVersionMismatch { get; }

        public abstract bool OFCalDataMissingFromEE { get; }
    }
}
