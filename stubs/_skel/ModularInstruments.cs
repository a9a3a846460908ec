// Stand-in skeleton (temporary): empty types placed where the driver looks for them.
using System;

namespace Agilent.ModularInstruments
{
    public enum FpgaUpdateOptionEnum { }
    public enum LatchType { }
}

namespace Agilent.ModularInstruments.Core.Utility
{
    public class SignalInput { }
    public class WaitForEventAbortException : Exception { }
}

namespace Agilent.ModularInstruments.M9214.MoonstoneAPI
{
    public class Field { }
    public class FieldList { }
    public class MemorySegment { }
    public class Sequence { }
    public class SequenceList { }
    public enum ArbDataFormat { }
    public enum ArbDataSource { }
    public enum SyncConnections { }
    public enum SyncRouteGroup { }
    public enum TriggerSlopes { }
}

namespace Agilent.ModularInstruments.M9214.MoonstoneAPI.Filter
{
    public enum FilterModes { }
    public enum FilterShapes { }
}

namespace Agilent.ModularInstruments.Receiver
{
    public enum AcquisitionMode { }
    public enum IQUnits { }
    public enum StartTriggerType { }
    public interface IChannelFilter { }
}

namespace Agilent.ModularInstruments.Trigger
{
    public enum ModuleEvent { }
    public enum PxiTrigger { }
    public enum TriggerDirection { }
    public enum TriggerMode { }
    public enum TriggerPolarity { }
    public enum TriggerSource { }
    public enum TriggerTermination { }
    public enum TriggerTimeoutMode { }
    public interface ICoreTrigger { }
}
