// Stand-in skeleton (temporary): empty types placed where the driver looks for them.
using System;

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer
{
    public class CaptureSettings { }
    public class DigitizerChannel { }
    public enum AccumulationModes { }
    public enum DataSelection { }
    public enum DataSizes { }
    public enum DigitizerEventBits { }
    public enum FFTWindowShapeEnum { }
    public enum FftWindowShapes { }
    public enum IQUnitsEnum { }
    public enum LogicalTrigger { }
    public enum OutputDomains { }
    public enum PeriodTrigSyncSource { }
    public enum PowerUnits { }
    public enum RoutableTriggers { }
    public enum RxSources { }
    public enum ScheduleResetModes { }
    public enum SpectrumAveragesType { }
    public enum SpectrumAveragingTypes { }
    public enum SyncModes { }
    public enum TriggerModes { }
    public enum TriggerSources { }
    public interface ISteppedSpectrumAdapter { }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio
{
    public enum RFIOPort { }
    public enum WorkOptimization { }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Peer2Peer
{
    public class PeerToPeerVectorModulatorArgs { }
    public interface IPeerToPeerPort { }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver
{
    public class AbstractCoreModule { }
    public class AgilentIviConfigStore { }
    public class AlignDoneStatusEventArgs : EventArgs { }
    public class AlignExceptionStatusEventArgs : EventArgs { }
    public class BaseCal { }
    public class DeviceFinder { }
    public class ErrorLogItem { }
    public class StatusEventArgs : EventArgs { }
    public enum AlignDoneStatusEnum { }
    public enum CalDataSources { }
    public enum ErrorPriorities { }
    public enum LatchAccessType { }
    public enum ReportEnumType { }
    public static class TRxModuleFactoryUtility { }
}
