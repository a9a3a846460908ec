// Stand-in skeleton (temporary): empty types placed where the driver looks for them.
using System;

namespace Agilent.ObtPhysics.ModuleDriver.Common
{
    public interface IModuleService { }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Common
{
    public class Calibration { }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Receiver
{
    public enum CalIDs_Receiver { }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.MockCore
{
    public class Calibration { }
    public class IQSignal { }
    public enum FrequencyReferenceLockStatus { }
}

namespace Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter
{
    public class M9000Pse { }
    public class M9000PseAdapter { }
    public class M9000PseSettings { }
    public static class AdaptorFactory { }
}
