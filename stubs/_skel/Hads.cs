// Stand-in skeleton (temporary): empty types placed where the driver looks for them.
using System;

namespace HADS
{
    public class DifCapabilitiesContainer { }
    public class PeerToPeerDigitizerArgs { }
    public enum IFTypes { }
    public enum SacqReturnCODE { }
    public static class HWCapablitiesUtility { }
}

namespace HADS.SigAcq
{
    public class AmplitudeCorrectionData { }
    public class CaptureMemorySegment { }
    public class CapturePlaybackResults { }
    public class CapturePlaybackSettings { }
    public class DSPSignal { }
    public class FFTAcqSetting { }
    public class IFFilterType { }
    public class IQAcqSetting { }
    public class IQTriggerConfigureSpecs { }
    public class ListSequenceParameters { }
    public class MpaPreampLevel { }
    public class PowAcqResolvedSettings { }
    public class PowAcqTriggerConfigureSpecs { }
    public class PowerAcquisitionParameters { }
    public class PwrAcqSetting { }
    public class ReceiverTriggerInSetting { }
    public class RxChannleFilterSetting { }
    public class SacqADCResult { }
    public class SacqBaseConfig { }
    public class SacqBaseResult { }
    public class SacqBucketResult { }
    public class SacqIQResult { }
    public class SacqListSeqAcqConfig { }
    public class SacqListSeqAcqResult { }
    public class SacqListSeqConfig { }
    public class SacqListSeqPowerAccConfig { }
    public class SacqListSeqPwrAccResult { }
    public class SacqListSeqResult { }
    public class SacqResolvedSettings { }
    public class SacqTriggerConfig { }
    public class SpecAcqSettings { }
    public class TriggerConfigureSpecs { }
    public class VsaSetup { }
    public class WaitForTriggerEventArgs : EventArgs { }
    public class WaitingToArmTriggerEventArgs : EventArgs { }
    public delegate void AcquisitionCompleteDelegate();
    public delegate void DataAvailableDelegate();
    public delegate void FireTriggerDelegate();
    public delegate void FireWaitForTriggerDelegate();
    public delegate void FireWaitingToArmTriggerDelegate();
    public delegate void InsertErrorDelegate();
    public enum CaptureMemoryType { }
    public enum ChannelFilterShapeEnum { }
    public enum ChannelFilterShapes { }
    public enum DataTypes { }
    public enum DigitizerChannelIndex { }
    public enum DigitizerCommand { }
    public enum Ec { }
    public enum ExternalAmpCorManager { }
    public enum ExternalFixtureLossMask { }
    public enum FftWindows { }
    public enum FilterShapeSelect { }
    public enum ListSequenceAcquisitionInfo { }
    public enum RBWType { }
    public enum RFIOPath { }
    public enum ReceiverOptions { }
    public enum SacqTriggers { }
    public enum SecureWriteType { }
    public enum SignalPathOptimizationMode { }
    public enum TriggerModeEnum { }
    public interface ICoreWaitObject { }
    public interface IFrontEndSetup { }
    public static class RFIO { }
    public static class SignalPathOptimization { }
}

namespace HADS.SigGen
{
    public class CRFSArbMemoryConfigureParameters { }
    public class CRFSPlayParameters { }
    public class HWSettingForCalibration { }
    public class InternalSourceCapabilitiesContainer { }
    public class MpaTxResult { }
    public class MpaTxUserSetting { }
    public class PATestVsgSetup { }
    public class PhysicsPeerToPeerDigitizerArgs { }
    public class PhysicsPeerToPeerVectorModulatorArgs { }
    public class SigGenTriggerOutSetup { }
    public class SourceChannel { }
    public class SourceTriggerInSetting { }
    public enum Arb { }
    public enum ArbPlayStartEvent { }
    public enum BBGEventE { }
    public enum BbgDynamicCommands { }
    public enum BbgStaticEvents { }
    public enum CRFSOperatingMode { }
    public enum DelayedLoad { }
    public enum Marker { }
    public enum SigGenMarker { }
    public enum SigGenReturnCode { }
    public enum SigGenSyncTriggerOut { }
    public enum SigGenUserRegister { }
    public enum TriggerOutRoute { }
    public enum UserRegisterValues { }
    public enum UserRegisters { }
    public interface ICoreTriggerIndex { }
    public interface IPimLedControl { }
    public interface IPimSource { }
    public static class BasebandPowerMode { }
    public static class Dsp { }
    public static class MemoryManager { }
}
