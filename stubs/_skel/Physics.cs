// Stand-in skeleton (temporary): empty types placed where the driver looks for them.
using System;

namespace Agilent.Physics
{
    public class SyncConfig { }
    public enum AutoManual { }
    public enum CRFSModulationType { }
    public enum CRFSNextTriggerAction { }
    public enum CRFSPlaybackMode { }
    public enum CRFSTriggerOutSelection { }
    public enum CRFSTriggerOutput { }
    public enum CRFSTriggerSource { }
    public enum CRFSWaveformType { }
    public enum CRFSourceInputMode { }
    public enum CRFSourceOutputMode { }
    public enum DataType { }
    public enum HadsErrorBuilder { }
    public enum TriggerOutPolarity { }
    public enum TriggerOutType { }
    public enum TriggerSlope { }
    public enum TriggerSource { }
    public interface IPimReceiver { }
    public static class Timing { }
}

namespace Agilent.Physics.Logging
{
    public static class PhysicsTrace { }
}
