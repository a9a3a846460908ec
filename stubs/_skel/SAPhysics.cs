// Stand-in skeleton (temporary): empty types placed where the driver looks for them.
using System;

namespace Agilent.SAPhysics
{
    public enum CaptureBitPackingEnum { }
}

namespace Agilent.SAPhysics.CRFSArbMemoryConfigure
{
    public class SequenceRecord { }
}

namespace Agilent.SAPhysics.CRFSPlay
{
    public enum CRFSourceRFIO { }
    public enum TimeStepData { }
}

namespace Agilent.SAPhysics.FixedTunedAcquisition
{
    public class FixedTunedAcquisitionParameters { }
    public enum AccumulationModeEnum { }
}

namespace Agilent.SAPhysics.HADS.SigAcq
{
    public class IQTriggerConfigureSpecs { }
}

namespace Agilent.SAPhysics.HWCapability
{
    public class CompleteEventArgs : EventArgs { }
}

namespace Agilent.SAPhysics.PowerRanging
{
    public class ManualFrontEndSetup { }
    public class ModularFrontEndSetup { }
    public enum PowerRangingMode { }
}

namespace Agilent.SAPhysics.PowerServo
{
    public class PeerToPeerPort { }
    public enum AcquisitionMode { }
    public enum TriggerMode { }
    public enum TriggerRouteDestination { }
    public enum TriggerTermination { }
    public enum TriggerTimeoutMode { }
}

namespace Agilent.SAPhysics.SAPhysicsIntegration
{
    public interface IPimSharingResources { }
}
