// Stand-in for the measurement host's spectrum-analysis framework (the Agilent.SAPhysics
// namespaces): settings and result containers as plain types with only the members the driver uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Agilent.Physics;

namespace Agilent.SAPhysics.PhysicsHardwareStatistics
{
    /// <summary>
    /// Which hardware statistics a reset puts back to their defaults.
    /// </summary>
    public enum ResetHardwareStats
    {
    }
}

namespace Agilent.SAPhysics
{
    /// <summary>
    /// How captured samples are packed in capture memory; Invalid means "not chosen yet".
    /// </summary>
    public enum CaptureBitPackingEnum
    {
        Invalid,
        Auto,
        FullBit,
        SixteenBit,
        EightBit,
        Pkt28AB,
        I14ENABLED,
        RawSIQFloat,
    }

    /// <summary>
    /// What the host is told about the frequency reference a PIM offers.
    /// </summary>
    public class FrequencyRefCapabilitiesContainer
    {
        public FrequencyReferenceType[] RefFreqSource { get; set; }
        public bool ExtRefPulseCapable { get; set; }
        public int RefTimebaseDACBitness { get; set; }
        public bool IsExtRefLockBWPathWideAvailable { get; set; }
        public bool IsExtRefLockBWPathXWideAvailable { get; set; }
        public double MaxExtRefFreq { get; set; }
        public double MinExtRefFreq { get; set; }
    }

    /// <summary>
    /// The capabilities the PIMs hand to the host; it keeps each part it is given.
    /// </summary>
    public class HWCapabilitiesContainer
    {
        private readonly List<global::HADS.DifCapabilitiesContainer> m_difs = new List<global::HADS.DifCapabilitiesContainer>();

        public FrequencyRefCapabilitiesContainer FreqRefCapabilities { get; private set; }

        public global::HADS.SigGen.InternalSourceCapabilitiesContainer InternalSourceCapabilities { get; private set; }

        public global::Agilent.ModularInstruments.Core.Utility.SignalInput[] SignalInputs { get; set; }
        public bool PxiTriggerSuppported { get; set; }
        public double MaxFreq { get; set; }
        public double MinFreq { get; set; }
        public double MaxIFBWGaussian { get; set; }
        public string[] HwReportedOptions { get; set; }

        /// <summary>
        /// The frequency ranges the module may tune to, each as (start, stop) in Hz.
        /// </summary>
        public List<Tuple<double, double>> AllowedFreqRanges { get; set; }

        public void SetFreqRefCapabilitiesContainer(FrequencyRefCapabilitiesContainer container)
        {
            FreqRefCapabilities = container;
        }

        public void SetInternalSourceCapabilitiesContainer(global::HADS.SigGen.InternalSourceCapabilitiesContainer container)
        {
            InternalSourceCapabilities = container;
        }

        /// <summary>
        /// Every digital IF description kept so far, in the order they were added.
        /// </summary>
        public global::HADS.DifCapabilitiesContainer[] DifCapabilitiesContainer()
        {
            return m_difs.ToArray();
        }

        public void AddDifCapabilities(IEnumerable<global::HADS.DifCapabilitiesContainer> difs)
        {
            m_difs.AddRange(difs);
        }

        public IEnumerable<global::HADS.DifCapabilitiesContainer> GetAllDifsByType(global::HADS.IFTypes ifType)
        {
            return m_difs.Where(d => d.IFType == ifType).ToArray();
        }
    }

    /// <summary>
    /// What the host knows of the hardware when it asks for capabilities.
    /// </summary>
    public class HWConstructInfo
    {
        public string HadsPath { get; set; }
        public string ModuleIdentifier { get; set; }
        public string InstrumentModelNumber { get; set; }
        public string[] Options { get; set; }
    }
}

namespace Agilent.SAPhysics.HWCapability
{
    /// <summary>
    /// Arguments of the host's capability-complete notice.
    /// </summary>
    public class CompleteEventArgs : EventArgs
    {
    }
}

namespace Agilent.SAPhysics.SAPhysicsIntegration
{
    /// <summary>
    /// Module resources the host shares between PIMs: assembly headers, cal files, alignments,
    /// FPGA, latches, test points and hardware statistics.
    /// </summary>
    public interface IPimSharingResources
    {
        bool IsOpen { get; }
        bool SetAssemblyHeader(string headerString);
        bool GetAssemblyHeader(out string[] headerString);
        string AssemblyHeaderName { get; }
        bool SetChassisID(ushort usbID, string serialNumber, string description);
        void WriteEECalFileDirect(int fileN, int[] newData);
        void ReadEECalFileDirect(int fileN, out int[] newData);
        void ClearCalFile(int fileN);
        void ReloadCalData();
        void WriteCalFile(int fileN);
        void ReadCalFile(int fileN);
        bool SetCalFileValue(int fileN, int index, double value);
        bool SetCalFileRangeValue(int fileN, int startindex, int endindex, double[] value);
        bool GetCalFileValue(int fileN, int index, out double value);
        bool GetCalFileRangeValue(int fileN, int startindex, int endindex, out double[] value);
        IDictionary<int, string> GetAlignments(bool userOnly);
        IDictionary<int, global::Agilent.ObtPhysics.AlignmentInstanceInformation> GetAlignmentInfos(bool userOnly);
        bool RunSingleAlignment(int calId, int setup);
        void GetTimeandTemperatureOfAlignment(int calId, out double temperature, out DateTime time);
        bool IsFpgaReprogramable(int boardIndex);
        void FpgaReprogram(int boardIndex, string srcFile);
        bool FpgaReprogram(string hardwareId, string srcFile);
        string GetFPGAVersionCode(int boardIndex);
        string GetFpgaFileExtension();
        global::Agilent.ObtPhysics.IPimLatchAccess GetLatch(string latchName);
        IEnumerable<int> GetSupportedCalFiles();
        IEnumerable<string> GetSupportedLatchNames();
        IDictionary<string, double> GetAllTestPoints();
        double MeasureTestPoint(string Name);
        double GetTemperatorSensorShadowValue(string thermometerName);
        ArrayList GetHardwareStatistics();
        void StoreHardwareStatistics();
        void DefaultHardwareStatistics(global::Agilent.SAPhysics.PhysicsHardwareStatistics.ResetHardwareStats arg);
    }
}

namespace Agilent.SAPhysics.PowerRanging
{
    /// <summary>
    /// How the receiver front end picks its gain range.
    /// </summary>
    public enum PowerRangingMode
    {
        Auto,
        Manual,
        EnhancedAverage,
        User,
        DirectGainIndex,
    }

    /// <summary>
    /// Front-end setup from the expected signal: the receiver picks its gain from the levels.
    /// </summary>
    public class ModularFrontEndSetup : global::HADS.SigAcq.IFrontEndSetup
    {
        public PowerRangingMode RangingMode { get; set; }
        public double InputPower { get; set; }
        public double NominalPower { get; set; }
        public double MixerLevelOffset { get; set; }
        public double PeakToAveragePowerRatio { get; set; }
        public double ExternalAtten { get; set; }
        public string[] ExtAmpCorIDs { get; set; }
    }

    /// <summary>
    /// Front-end setup with a fixed, user-chosen gain state.
    /// </summary>
    public class ManualFrontEndSetup : global::HADS.SigAcq.IFrontEndSetup
    {
        public PowerRangingMode RangingMode { get; set; } = PowerRangingMode.Manual;
        public double InputPower { get; set; }
        public double MixerLevelOffset { get; set; }
        public int FrontEndGain { get; set; }
    }
}

namespace Agilent.SAPhysics.FixedTunedAcquisition
{
    /// <summary>
    /// How successive captures of one acquisition are combined.
    /// </summary>
    public enum AccumulationModeEnum
    {
        None = 0,
        NONE = None,
        Average,
        PeakToPeak,
        Digital,
        FramesAveraged,
    }

    /// <summary>
    /// The settings of one fixed-tuned (IQ) acquisition.
    /// </summary>
    public class FixedTunedAcquisitionParameters
    {
        public double CenterFrequency { get; set; }
        public global::Agilent.ModularInstruments.Core.Utility.SignalInput SignalInput { get; set; }
        public global::HADS.SigAcq.IFrontEndSetup FrontEndSetup { get; set; }
        public bool MechanicalAttenuatorBypass { get; set; }
        public double MechAttenuation { get; set; }
        public bool ElecAttBypass { get; set; }
        public double ElecAttenuation { get; set; }
        public bool UseExternalSwitchBox { get; set; }
        public int ExternalRxInSwitch { get; set; }
        public int SignalPathOptimization { get; set; }
        public bool ADCDirect { get; set; }
        public bool DeepCapture { get; set; }
        public CaptureBitPackingEnum CaptureBitPacking { get; set; }

        public double IFBW { get; set; }
        public global::HADS.SigAcq.RBWType FilterShape { get; set; }
        public bool ArbitrarySampleRate { get; set; }
        public double SampleTime { get; set; }
        public bool IFWideMax { get; set; }
        public global::HADS.IFTypes IFType { get; set; }
        public int VideoDecimation { get; set; }
        public AutoManual VideoDecimationMode { get; set; }
        public int AcquisitionPoints { get; set; }
        public double AcquisitionTime { get; set; }

        public AccumulationModeEnum AccumulationMode { get; set; }
        public int AccumulationCount { get; set; }
        public double AccumulationPeriod { get; set; }

        public global::HADS.SigAcq.ChannelFilterShapeEnum ChannelFilterShape { get; set; }
        public double ChannelFilterBandwidth { get; set; }
        public double ChannelFilterAlpha { get; set; }
        public int ChannelFilterTapCount { get; set; }
        public double ChannelFilterDelay { get; set; }
        public double[] ChannelFilterTaps { get; set; }

        public SyncConfig SyncRoute { get; set; }
        public global::Agilent.ModularInstruments.M9214.MoonstoneAPI.SyncRouteGroup SyncRouteGroup { get; set; }
        public int[] SyncRouteConnectedModules { get; set; }

        public TriggerSource TriggerSource { get; set; }
        public double TriggerLevel { get; set; }
        public double TriggerDelay { get; set; }
        public int TriggerDelayPoints { get; set; }
        public TriggerSlope TriggerSlope { get; set; }
        public double TriggerHoldoff { get; set; }
        public double TriggerTimeout { get; set; }
        public double TriggerGlitchMaskHigh { get; set; }
        public double TriggerGlitchMaskLow { get; set; }
        public bool EnableAuxTriggerDelay { get; set; }
        public bool RelativeWBBurstTrigger { get; set; }
        public double RelativeWBBurstTriggerPeakHoldTime { get; set; }

        public double FrameTriggerPeriod { get; set; }
        public double FrameTrigOffsetOnce { get; set; }
        public global::Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.PeriodTrigSyncSource FrameTriggerSync { get; set; }
        public bool ForceFrameTrigSync { get; set; }
        public double FrameTrigSyncGlitchMaskHigh { get; set; }
        public double FrameTrigSyncGlitchMaskLow { get; set; }

        public TriggerOutType Trigger1Output { get; set; }
        public TriggerOutPolarity Trigger1OutputPolarity { get; set; }
        public TriggerOutType Trigger2Output { get; set; }
        public TriggerOutPolarity Trigger2OutputPolarity { get; set; }
    }
}

namespace Agilent.SAPhysics.HADS.SigAcq
{
    /// <summary>
    /// Trigger settings of an IQ acquisition: the common trigger settings plus a delay that may be
    /// given in sample points.
    /// </summary>
    public class IQTriggerConfigureSpecs : global::HADS.SigAcq.TriggerConfigureSpecs
    {
        /// <summary>
        /// Trigger delay in sample points; 0 means the delay is given in seconds (TriggerDelay).
        /// </summary>
        public int TriggerDelayPoints { get; set; }
    }
}

namespace Agilent.SAPhysics.PowerServo
{
    /// <summary>
    /// What the receiver is set up to acquire.
    /// </summary>
    public enum AcquisitionMode
    {
        iq,
        iqfrequency,
        spectrum,
        power,
    }

    /// <summary>
    /// Kind of trigger signal: an edge or a level (gate).
    /// </summary>
    public enum TriggerMode
    {
        Edge,
        Level,
    }

    /// <summary>
    /// Where a trigger is routed out to. The PIMs derive the PXI trigger line from the distance
    /// to Port0/Port1, so the ports follow Disable and Ext1TriggerIn in order.
    /// None and Disable both mean: no route out.
    /// </summary>
    public enum TriggerRouteDestination
    {
        None = 0,
        Disable = 0,
        Ext1TriggerIn = 1,
        Port0 = 2,
        Port1 = 3,
        Port2 = 4,
        Port3 = 5,
        Port4 = 6,
        Port5 = 7,
        Port6 = 8,
        Port7 = 9,
        Port8 = 10,
    }

    /// <summary>
    /// Input termination of a trigger port.
    /// </summary>
    public enum TriggerTermination
    {
        Fifty50Ohm,
        Positive50Ohm,
    }

    /// <summary>
    /// What a wait for trigger does when no trigger comes in time.
    /// </summary>
    public enum TriggerTimeoutMode
    {
        Wait,
        Error,
        forceTriggerAndWait,
        Timeout,
        TriggerHoldoff,
    }

    /// <summary>
    /// One peer-to-peer streaming port as the host sees it.
    /// </summary>
    public class PeerToPeerPort
    {
        public int PortID { get; set; }
        public string Role { get; set; }
        public bool IsFifo { get; set; }
        public int VisaSessionID { get; set; }
    }
}

namespace Agilent.SAPhysics.CRFSPlay
{
    /// <summary>
    /// The source RF path (port) a step plays on.
    /// </summary>
    public enum CRFSourceRFIO
    {
        CRFSourceRFIO1,
        CRFSourceRFIO500,
        CRFSourceRFIO85,
        CRFSourceRFIOWi_60,
        CRFSourceRFIOWi_110,
        CRFSourceRFIOTR1,
        CRFSourceRFIOPreAmp,
        CRFSourceRFIOAPreAmpRev,
        CRFSourceRFIOPreAmp3916,
        Main,
        Aux,
        Base,
    }

    /// <summary>
    /// The settings of one step the source plays.
    /// </summary>
    public class TimeStepData
    {
        public string ID { get; set; } = string.Empty;
        public CRFSWaveformType WaveformType { get; set; }
        public CRFSPlaybackMode PlaybackMode { get; set; }
        public int PlayCount { get; set; }
        public double Duration { get; set; }

        public double Frequency { get; set; }
        public double FrequencyOffset { get; set; }
        public double Amplitude { get; set; }
        public bool RFOutputOn { get; set; }
        public CRFSourceRFIO RFPath { get; set; }
        public double SampleRate { get; set; }
        public double RMS { get; set; } = 1.0;
        public double RuntimeScaling { get; set; } = 100.0;

        public CRFSModulationType ModulationType { get; set; }
        public double ModulationDepth { get; set; }
        public double ModulationRate { get; set; }
        public double Deviation { get; set; }

        public CRFSTriggerSource TriggerSource { get; set; }
        public CRFSTriggerOutput TriggerOut { get; set; }
        public CRFSTriggerOutSelection TriggerOutSelection { get; set; }
        public CRFSTriggerOutput PXITriggerOut { get; set; }
        public CRFSTriggerOutSelection PXITriggerOutSelection { get; set; }
        public int PXITriggerIndex { get; set; }
        public byte ALCHoldRouting { get; set; }
        public byte PulseRouting { get; set; }
        public ushort MarkerPolarity { get; set; }
        public byte UserDefinedDataMarkRouting { get; set; }
        public byte PXIDataMarkRouting { get; set; }

        public bool IqAdjust { get; set; }
        public double IqGain { get; set; }
        public double IqDelay { get; set; }

        public bool ExternalTxOutOn { get; set; }
        public bool ExternalTxAmpCorrection { get; set; }
    }
}

namespace Agilent.SAPhysics.CRFSArbMemoryConfigure
{
    /// <summary>
    /// One entry of an ARB sequence: a waveform, how often it repeats and which markers it plays.
    /// </summary>
    public class SequenceRecord
    {
        public string ID { get; set; }
        public uint Repetitions { get; set; }
        public bool Marker1Enabled { get; set; }
        public bool Marker2Enabled { get; set; }
        public bool Marker3Enabled { get; set; }
        public bool Marker4Enabled { get; set; }
    }
}
