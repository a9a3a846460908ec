// Stand-in for the host's hardware-and-data-server interfaces (the HADS namespaces): signal
// acquisition and generation settings, results and return codes as plain types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace HADS
{
    /// <summary>
    /// Return codes of the host's signal-acquisition calls. The success names are one value, and
    /// so are the abort names and the timeout names: the driver returns one spelling and its
    /// callers test another.
    /// </summary>
    public enum SacqReturnCODE
    {
        NoErrors = 0,
        NO_ERROR = NoErrors,
        OK = NoErrors,
        ok = NoErrors,
        Success = NoErrors,
        SACQ_OK = NoErrors,
        SACQ_NO_ERROR = NoErrors,
        SACQ_API_SUCCESS = NoErrors,
        Aborted = 1,
        WasAbort = Aborted,
        stoppedByUser = Aborted,
        BLD_MEAS_ABORTED = Aborted,
        SACQ_ABORT = Aborted,
        SACQ_ABORTED = Aborted,
        SACQ_API_ABORT = Aborted,
        ACQ_ABORT_ERROR = Aborted,
        Timeout = 2,
        ACQ_EWAITTIMDEOUT = Timeout,
        SignalOverload = 3,
        HardwareError = 4,
        GreaterThanFiveHundredTestDataSize = 5,
        SACQ_API_PARAM_RANGE = 6,
        SACQ_INVALID_CONFIGURE = 7,
        SACQ_FREQUENCY_NOT_LICENSED = 8,
    }

    /// <summary>
    /// The kinds of digital IF path a DIF description is for.
    /// </summary>
    public enum IFTypes
    {
        IF_TYPE_IQ,
        WideBand,
    }

    /// <summary>
    /// One digital IF path the receiver offers, as reported to the host.
    /// </summary>
    public class DifCapabilitiesContainer
    {
        public string Name { get; set; }
        public IFTypes IFType { get; set; }
        public double IFFreq { get; set; }
        public double MinCenterFrequency { get; set; }
        public double MaxCenterFrequency { get; set; }
        public double MaxIFBw { get; set; }
        public int MaxCaptureSamples { get; set; }
        public ulong MaxCaptureSamples64 { get; set; }
        public bool SyncPXIeSupported { get; set; }
        public int SyncPXIeID { get; set; }
        public bool SyncMultipleChassisSupported { get; set; }

        /// <summary>Takes every value of the given description.</summary>
        public void Copy(DifCapabilitiesContainer source)
        {
            Name = source.Name;
            IFType = source.IFType;
            IFFreq = source.IFFreq;
            MinCenterFrequency = source.MinCenterFrequency;
            MaxCenterFrequency = source.MaxCenterFrequency;
            MaxIFBw = source.MaxIFBw;
            MaxCaptureSamples = source.MaxCaptureSamples;
            MaxCaptureSamples64 = source.MaxCaptureSamples64;
            SyncPXIeSupported = source.SyncPXIeSupported;
            SyncPXIeID = source.SyncPXIeID;
            SyncMultipleChassisSupported = source.SyncMultipleChassisSupported;
        }
    }

    /// <summary>
    /// Arguments of a digitizer peer-to-peer transfer, as the module's ports take them.
    /// </summary>
    public class PeerToPeerDigitizerArgs
    {
        public int CaptureID { get; set; }
        public long NumSamples { get; set; }
        public long StartSample { get; set; }
        public long NumBytes { get; set; }
        public int DataFormat { get; set; }
        public double ScaleFactor { get; set; }
        public bool Overload { get; set; }
    }

    /// <summary>
    /// Reads a PIM's hardware capabilities from its capabilities XML file.
    /// </summary>
    /// <remarks>
    /// The file is HWCapabilities.xml in HWConstructInfo.HadsPath, or else a manifest resource of
    /// the given assembly whose name ends in "HWCapabilities.xml". Layout:
    /// <code>
    /// &lt;HWCapabilities&gt;
    ///   &lt;Module Identifier="M9421A" MaxIFBWGaussian="40e6"&gt;
    ///     &lt;Dif Name="WBDIF_Extended" IFType="WideBand" IFFreq="..." MinCenterFrequency="..."
    ///          MaxCenterFrequency="..." MaxIFBw="..." /&gt;
    ///   &lt;/Module&gt;
    /// &lt;/HWCapabilities&gt;
    /// </code>
    /// The Module whose Identifier equals HWConstructInfo.ModuleIdentifier is used; a Module
    /// without Identifier serves every module.
    /// </remarks>
    public static class HWCapablitiesUtility
    {
        private const string FileName = "HWCapabilities.xml";

        public static void GetCapabilitiesByParsingXml(Assembly assembly, ref global::Agilent.SAPhysics.HWCapabilitiesContainer hwCapabilities, global::Agilent.SAPhysics.HWConstructInfo hwConstructInfo)
        {
            XDocument document = LoadDocument(assembly, hwConstructInfo);
            string identifier = hwConstructInfo == null ? null : hwConstructInfo.ModuleIdentifier;

            XElement module = document.Root.Elements("Module")
                .FirstOrDefault(m => identifier != null && (string)m.Attribute("Identifier") == identifier)
                ?? document.Root.Elements("Module").FirstOrDefault(m => m.Attribute("Identifier") == null);
            if (module == null)
            {
                throw new InvalidDataException(string.Format("{0} has no capabilities for module '{1}'.", FileName, identifier));
            }

            if (hwCapabilities == null)
            {
                hwCapabilities = new global::Agilent.SAPhysics.HWCapabilitiesContainer();
            }

            XAttribute gaussian = module.Attribute("MaxIFBWGaussian");
            if (gaussian != null)
            {
                hwCapabilities.MaxIFBWGaussian = ParseDouble(gaussian);
            }

            List<DifCapabilitiesContainer> difs = new List<DifCapabilitiesContainer>();
            foreach (XElement dif in module.Elements("Dif"))
            {
                DifCapabilitiesContainer difc = new DifCapabilitiesContainer();
                difc.Name = (string)dif.Attribute("Name");
                difc.IFType = (IFTypes)Enum.Parse(typeof(IFTypes), (string)dif.Attribute("IFType"));
                difc.IFFreq = ParseDouble(dif.Attribute("IFFreq"));
                difc.MinCenterFrequency = ParseDouble(dif.Attribute("MinCenterFrequency"));
                difc.MaxCenterFrequency = ParseDouble(dif.Attribute("MaxCenterFrequency"));
                difc.MaxIFBw = ParseDouble(dif.Attribute("MaxIFBw"));
                difs.Add(difc);
            }
            hwCapabilities.AddDifCapabilities(difs);
        }

        private static XDocument LoadDocument(Assembly assembly, global::Agilent.SAPhysics.HWConstructInfo hwConstructInfo)
        {
            if (hwConstructInfo != null && !string.IsNullOrEmpty(hwConstructInfo.HadsPath))
            {
                string path = Path.Combine(hwConstructInfo.HadsPath, FileName);
                if (File.Exists(path))
                {
                    return XDocument.Load(path);
                }
            }
            if (assembly != null)
            {
                string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(FileName, StringComparison.OrdinalIgnoreCase));
                if (resource != null)
                {
                    using (Stream stream = assembly.GetManifestResourceStream(resource))
                    {
                        return XDocument.Load(stream);
                    }
                }
            }
            throw new FileNotFoundException("The hardware capabilities file was not found.", FileName);
        }

        private static double ParseDouble(XAttribute attribute)
        {
            return attribute == null ? 0.0 : double.Parse(attribute.Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace HADS.SigAcq
{
    #region Return codes, enums and delegates

    /// <summary>
    /// Error codes the host's error builder takes. SIP_LICENSE_FAILED is the code the driver
    /// also passes as 7 for a frequency outside the licensed bands.
    /// </summary>
    public static class Ec
    {
        public const int SIP_LICENSE_FAILED = 7;
    }

    public enum CaptureMemoryType
    {
        Normal,
        HighBandwidth,
    }

    /// <summary>Channel filter shapes of the host; NONE and None are one value.</summary>
    public enum ChannelFilterShapeEnum
    {
        NONE,
        None = NONE,
        Flat,
        Gaussian,
        Nuttall,
        Hanning,
        Hamming,
        EMIImpulse,
        Promixis5,
        RootRaisedCosine,
        RootRaisedCosineSquared,
        CHP344ERMS2LRPFSCHAN,
        CUSTOMERRMS,
        CUSTOM,
        MANUAL,
    }

    public enum ChannelFilterShapes
    {
        None,
        Flat,
        Gaussian,
        Nuttall,
        EMIImpulse,
    }

    /// <summary>Output data types of a digitizer channel.</summary>
    public enum DataTypes
    {
        ComplexFloat,
        RealFloat,
        IQFloat,
        Power,
        ASCII,
    }

    /// <summary>Digitizer channel numbers; the IQ data come from channel 1.</summary>
    public enum DigitizerChannelIndex
    {
        IQ = 1,
    }

    /// <summary>
    /// Commands the driver leaves in digitizer user register 3. Abort differs from the cleared
    /// value 0 and from the 0x1E completion notice.
    /// </summary>
    public enum DigitizerCommand
    {
        Abort = 0xFF,
    }

    /// <summary>Bits of the external fixture-loss setup mask.</summary>
    public enum ExternalFixtureLossMask
    {
        RANGE_DEPENDENT_CORRECTIONS = 1,
    }

    public enum FftWindows
    {
        Rect,
        Hanning,
        Blackman,
        FlatTop,
    }

    public enum FilterShapeSelect
    {
        ShortNyquist,
        LongNyquist,
        ShortNyquistVNA,
        Gaussian,
        FlatTop,
        MIL469,
        EMIBroadcast,
        EMIBroadcastPhoneEquivalent,
        GSM,
        CDMA,
        HamonicImageRejection,
    }

    /// <summary>The receiver's IF filter selection.</summary>
    public enum IFFilterType
    {
    }

    /// <summary>An external preamp gain level.</summary>
    public enum MpaPreampLevel
    {
    }

    /// <summary>
    /// Resolution bandwidth filter types; the upper-case names are the same values, and so is Flat
    /// (the flat-top filter, whose bandwidth table the receiver looks up under Flat).
    /// </summary>
    public enum RBWType
    {
        Unspecified,
        AUTO,
        Gaussian,
        GAUSSIAN = Gaussian,
        FlatTop,
        FLATTOP = FlatTop,
        Flat = FlatTop,
        BlackmanHarris,
        Custom,
    }

    public enum RFIOPath
    {
        Low,
        Multi,
        High1,
        High2,
        RF,
        Ref,
        ConverterLoop,
    }

    public enum ReceiverOptions
    {
        None,
        StandardInputPath,
        AdcDirect,
    }

    /// <summary>Receiver trigger numbers used by list-sequence acquisitions.</summary>
    public enum SacqTriggers
    {
        ExtA,
        ExtB,
        Trig1Output,
        Trig2Output,
    }

    public enum SecureWriteType
    {
        SecureWriteNoPin,
        SecureWriteUseAuth,
    }

    /// <summary>Bits of an acquisition's signal-path optimization setting.</summary>
    public static class SignalPathOptimization
    {
        public const int NOISE = 1;
        public const int MIXER_POWER = 2;
    }

    [Flags]
    public enum SignalPathOptimizationMode
    {
        PowerPhaseNoiseLowNoisePath = 1,
    }

    public enum TriggerModeEnum
    {
        OneShot,
        Level,
        Edge,
    }

    /// <summary>Hardware IDs of RFIO boards with their own port maps.</summary>
    public static class RFIO
    {
        public enum M9113HardwareIDEnum
        {
            M9113Serial = 175,
        }

        public enum M9117HardwareIDEnum
        {
            M9117Serial = 193,
        }
    }

    public delegate int DataAvailableDelegate(int captureIndex, int acquisitionIndex, SacqBaseResult result);
    public delegate void AcquisitionCompleteDelegate(int acquisitionIndex);
    public delegate void FireTriggerDelegate(object sender, EventArgs e);
    public delegate void FireWaitForTriggerDelegate(object sender, WaitForTriggerEventArgs e);
    public delegate void FireWaitingToArmTriggerDelegate(object sender, WaitingToArmTriggerEventArgs e);
    public delegate void InsertErrorDelegate(global::Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver.ReportEnumType type, string message);

    public class WaitForTriggerEventArgs : EventArgs
    {
        public WaitForTriggerEventArgs(bool state)
        {
            State = state;
        }

        /// <summary>True while the receiver waits for its trigger.</summary>
        public bool State { get; private set; }
    }

    public class WaitingToArmTriggerEventArgs : EventArgs
    {
        public WaitingToArmTriggerEventArgs(bool state)
        {
            State = state;
        }

        /// <summary>True while the receiver waits to be armed.</summary>
        public bool State { get; private set; }
    }

    #endregion

    #region Front end, corrections

    /// <summary>The front-end (ranging) part of an acquisition setup.</summary>
    public interface IFrontEndSetup
    {
        global::Agilent.SAPhysics.PowerRanging.PowerRangingMode RangingMode { get; }
        double InputPower { get; }
    }

    /// <summary>A front-end setup that only holds the ranging mode and input power.</summary>
    public class BasicFrontEndSetup : IFrontEndSetup
    {
        public global::Agilent.SAPhysics.PowerRanging.PowerRangingMode RangingMode { get; set; }
        public double InputPower { get; set; }
    }

    /// <summary>One external amplitude-correction table.</summary>
    public class AmplitudeCorrectionData
    {
        public double[] GetAmpCorFrequency { get; set; }
        public double[] GetAmpCorAmplitude { get; set; }
    }

    /// <summary>
    /// The host's external amplitude-correction tables, by ID. The host loads none here.
    /// </summary>
    public class ExternalAmpCorManager
    {
        private static readonly ExternalAmpCorManager sm_instance = new ExternalAmpCorManager();
        private readonly Dictionary<string, AmplitudeCorrectionData> m_tables = new Dictionary<string, AmplitudeCorrectionData>();

        public static ExternalAmpCorManager Instance
        {
            get { return sm_instance; }
        }

        /// <summary>True when a receiver table changed since the receiver last loaded them.</summary>
        public bool RxModifedSinceLoad { get; private set; }

        public AmplitudeCorrectionData GetAmpCorDataByID(string id)
        {
            AmplitudeCorrectionData data;
            return id != null && m_tables.TryGetValue(id, out data) ? data : null;
        }

        /// <summary>Notes that the receiver now holds the current tables.</summary>
        public void SetRxLoadedTables()
        {
            RxModifedSinceLoad = false;
        }
    }

    /// <summary>A segment of the digitizer's capture memory.</summary>
    public class CaptureMemorySegment
    {
    }

    #endregion

    #region Signals and results

    /// <summary>The sample buffer of a signal: values from Offset on, of the given type.</summary>
    public class DSPSignalData
    {
        public Array Buffer { get; set; }
        public int Offset { get; set; }
        public global::Agilent.Physics.DataType DataType { get; set; }
    }

    /// <summary>A result signal: IQ sample data and one value per power accumulation.</summary>
    public class DSPSignal
    {
        public DSPSignal()
        {
            Data = new DSPSignalData { Buffer = new double[0], DataType = global::Agilent.Physics.DataType.Double };
            DefaultData = new double[0];
        }

        public DSPSignalData Data { get; set; }
        public double[] DefaultData { get; set; }
    }

    public class SacqBaseResult
    {
        public SacqBaseResult()
        {
            Signal = new DSPSignal();
        }

        public DSPSignal Signal { get; set; }
        public bool PreviewOnly { get; set; }
        public bool ADCOverRange { get; set; }
        public IFTypes ActualIFType { get; set; }
        public int AcquiredPoints { get; set; }
        public double ActualIFBW { get; set; }
        public double ActualSamplePeriod { get; set; }

        /// <summary>
        /// Sizes the signal for a configuration: for a list sequence, two doubles per acquisition
        /// point and one value per power accumulation of the acquisitions it runs.
        /// </summary>
        public void SetDataBufferSize(SacqBaseConfig config)
        {
            SacqListSeqConfig listConfig = config as SacqListSeqConfig;
            if (listConfig == null || listConfig.Acquisitions == null)
            {
                return;
            }
            int count = Math.Min(listConfig.NumAcquisitions, listConfig.Acquisitions.Length);
            int points = 0;
            int powers = 0;
            for (int i = 0; i < count; i++)
            {
                points += listConfig.Acquisitions[i].AcquisitionPoints;
                powers += listConfig.Acquisitions[i].NumPowerAccumulations;
            }
            Signal = new DSPSignal();
            Signal.Data.Buffer = new double[2 * points];
            Signal.DefaultData = new double[powers];
        }
    }

    public class SacqIQResult : SacqBaseResult
    {
        public double SyncTriggerDelayInSecs { get; set; }
        public double TriggerDelayRemainderInSecs { get; set; }
        public double TriggerInterpTimeInSecs { get; set; }
    }

    public class SacqADCResult : SacqBaseResult
    {
    }

    public class SacqBucketResult : SacqBaseResult
    {
        public double ActualAcquisitionTime { get; set; }
    }

    public class SacqListSeqResult : SacqBaseResult
    {
        public SacqListSeqAcqResult[] Acquisitions { get; set; }
    }

    public class SacqListSeqAcqResult : SacqBaseResult
    {
        public SacqListSeqPwrAccResult[] PwrAccResults { get; set; }
        /// <summary>The module's capture settings of this acquisition.</summary>
        public object CaptureSettings { get; set; }
        public double TriggerDelayRemainderInSecs { get; set; }
        public double TriggerOffset { get; set; }
        public double ActualGainCompensation { get; set; }
    }

    public class SacqListSeqPwrAccResult
    {
        public bool ADCOverRange { get; set; }
        public double ActualIFBW { get; set; }
        public double ActualSamplePeriod { get; set; }
        public double ActualDelay { get; set; }
    }

    public class SacqResolvedSettings
    {
        public double AcquisitionTime { get; set; }
        public double IfBandwidth { get; set; }
        public int NumberOfPoints { get; set; }
        public double SamplePeriod { get; set; }
    }

    /// <summary>
    /// What a power-acquisition preview resolves. A struct with fields, so a preview can fill
    /// its out parameter field by field.
    /// </summary>
    public struct PowAcqResolvedSettings
    {
        public double AcquisitionBW;
        public double AcquisitionTime;
        public int AcquisitionPoints;
        public double SampleRate;
        public int Samples;
        public int Decimation;
        public FilterShapeSelect ChanFilterShape;
        public double ChanFilterBW;
        public double ChanFilterAlpha;
    }

    public class CapturePlaybackSettings
    {
        public int Channel { get; set; }
        public long Offset { get; set; }
        public long Length { get; set; }
        public double GainCompensation { get; set; }
        /// <summary>The module's capture settings the data were taken with.</summary>
        public object CaptureSettings { get; set; }
        /// <summary>A double[] or an ArraySegmentEx of double or float.</summary>
        public object OutputBuffer { get; set; }
        public global::Agilent.Physics.DataType DataType { get; set; }
        public global::Agilent.Physics.AbortHandler AbortHandler { get; set; }
    }

    public class CapturePlaybackResults
    {
        public long SamplesRead { get; set; }
        public bool OverRange { get; set; }
    }

    #endregion

    #region List sequence configuration

    public class SacqBaseConfig
    {
    }

    public class SacqTriggerConfig
    {
        public global::Agilent.Physics.TriggerSource TriggerType { get; set; }
        public double TriggerLevel { get; set; }
        public double TriggerDelaySec { get; set; }
        public bool TriggerSlopeInvert { get; set; }
        public double GlitchMaskHigh { get; set; }
        public double GlitchMaskLow { get; set; }
        public double AutoTrigger { get; set; }
        public global::Agilent.Physics.TriggerOutType Trigger1Output { get; set; }
        public global::Agilent.Physics.TriggerOutPolarity Trigger1OutputPolarity { get; set; }

        /// <summary>Takes every value of the given trigger configuration.</summary>
        public void copyFrom(SacqTriggerConfig source)
        {
            TriggerType = source.TriggerType;
            TriggerLevel = source.TriggerLevel;
            TriggerDelaySec = source.TriggerDelaySec;
            TriggerSlopeInvert = source.TriggerSlopeInvert;
            GlitchMaskHigh = source.GlitchMaskHigh;
            GlitchMaskLow = source.GlitchMaskLow;
            AutoTrigger = source.AutoTrigger;
            Trigger1Output = source.Trigger1Output;
            Trigger1OutputPolarity = source.Trigger1OutputPolarity;
        }
    }

    public class SacqListSeqPowerAccConfig
    {
        public double SampleRate { get; set; }
        public double SampleTime { get; set; }
        public double IFBW { get; set; }
        public double PwrAccDelay { get; set; }
        public double PwrAccTime { get; set; }
        public int PwrAccSamples { get; set; }
        public int OutSampleCount { get; set; }
        public int GapCount { get; set; }
        public int CombinedInSampleCount { get; set; }
        public int CombinedOutSampleCount { get; set; }
        public ChannelFilterShapeEnum ChannelFilterShape { get; set; }
        public int ChannelFilterTapCount { get; set; }
        public double ChannelFilterAlpha { get; set; }
        public double ChannelFilterBandwidth { get; set; }
        public double[] ChannelFilterTaps { get; set; }
        public double ChannelFilterDelay { get; set; }
    }

    public class SacqListSeqAcqConfig
    {
        public SacqListSeqAcqConfig()
        {
            TriggerConfig = new SacqTriggerConfig();
            PowerAccumulations = new SacqListSeqPowerAccConfig[0];
        }

        public double CenterFrequency { get; set; }
        public global::Agilent.ModularInstruments.Core.Utility.SignalInput SignalInput { get; set; }
        public SignalPathOptimizationMode SignalPathOptimization { get; set; }
        public IFrontEndSetup FrontEndSetup { get; set; }
        public bool FEGainModeAuto { get; set; }
        public int FEGainState { get; set; }
        public double Power { get; set; }
        public double MixerLevelOffset { get; set; }
        public double PeakToAverage { get; set; }
        public double IFBW { get; set; }
        public double SampleRate { get; set; }
        public double SampleTime { get; set; }
        public int AcquisitionPoints { get; set; }
        public int AdjustedPoints { get; set; }
        public double AcquisitionTime { get; set; }
        public double AcquisitionRecovery { get; set; }
        public double RecoveryAdjustment { get; set; }
        public CaptureMemoryType CaptureType { get; set; }
        /// <summary>The capture memory segment allocated for this acquisition.</summary>
        public object CaptureSegment { get; set; }
        public ChannelFilterShapeEnum ChannelFilterShape { get; set; }
        public int ChannelFilterTapCount { get; set; }
        public double ChannelFilterAlpha { get; set; }
        public double ChannelFilterBandwidth { get; set; }
        public double[] ChannelFilterTaps { get; set; }
        public double ChannelFilterDelay { get; set; }
        public int NumPowerAccumulations { get; set; }
        public SacqListSeqPowerAccConfig[] PowerAccumulations { get; set; }
        public SacqTriggerConfig TriggerConfig { get; set; }
        public global::Agilent.Physics.TriggerOutType Trigger1Output { get; set; }
        public global::Agilent.Physics.TriggerOutPolarity Trigger1OutputPolarity { get; set; }
        public bool InternalTriggerOutput { get; set; }
        public int TransitDelay0 { get; set; }
        public int TransitDelay1 { get; set; }
        public bool SameAsPrevFrontEnd { get; set; }
        public bool PreApplyNeeded { get; set; }
        public bool CombinedWithPrevious { get; set; }
        public bool CombinedWithNext { get; set; }
    }

    public class SacqListSeqConfig : SacqBaseConfig
    {
        public SacqListSeqConfig()
        {
            Acquisitions = new SacqListSeqAcqConfig[0];
        }

        public int NumAcquisitions { get; set; }
        public SacqListSeqAcqConfig[] Acquisitions { get; set; }
        public bool SequencedInputEnabled { get; set; }
        public bool UseExternalSwitchBox { get; set; }
        public DataAvailableDelegate DataAvailableMethod { get; set; }
        public AcquisitionCompleteDelegate AcquisitionCompleteMethod { get; set; }
        public EventHandler SequencePreparedMethod { get; set; }
    }

    public class ListSequenceAcquisitionInfo
    {
        public double CenterFrequency { get; set; }
        public IFrontEndSetup FrontEndSetup { get; set; }
        public int ExternalRxInSwitch { get; set; }
    }

    public class ListSequenceParameters
    {
        public int NumAcquisitions { get; set; }
        public ListSequenceAcquisitionInfo[] ListSequenceAcquisitionInfo { get; set; }
        public global::Agilent.ModularInstruments.Core.Utility.SignalInput SignalInput { get; set; }
        public bool UseExternalSwitchBox { get; set; }
    }

    #endregion

    #region Triggers

    /// <summary>The trigger part of an acquisition setup.</summary>
    public class TriggerConfigureSpecs
    {
        public global::Agilent.Physics.TriggerSource TriggerSource { get; set; }
        public double TriggerLevel { get; set; }
        public double TriggerDelay { get; set; }
        public global::Agilent.Physics.TriggerSlope TriggerSlope { get; set; }
        public double TriggerGlitchMaskHigh { get; set; }
        public double TriggerGlitchMaskLow { get; set; }
        public double TriggerHoldoff { get; set; }
        public double FrameTrigOffsetOnce { get; set; }
        public double FrameTrigPeriod { get; set; }
        public global::Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.PeriodTrigSyncSource FrameTrigSync { get; set; }
        public bool ForceFrameTrigSync { get; set; }
        public double FrameTrigSyncGlitchMaskHigh { get; set; }
        public double FrameTrigSyncGlitchMaskLow { get; set; }
        public global::Agilent.Physics.TriggerOutType Trigger1Output { get; set; }
        public global::Agilent.Physics.TriggerOutPolarity Trigger1OutputPolarity { get; set; }
        public global::Agilent.Physics.TriggerOutType Trigger2Output { get; set; }
        public global::Agilent.Physics.TriggerOutPolarity Trigger2OutputPolarity { get; set; }
    }

    /// <summary>The trigger setup of an IQ acquisition.</summary>
    public class IQTriggerConfigureSpecs : global::Agilent.SAPhysics.HADS.SigAcq.IQTriggerConfigureSpecs
    {
        public global::Agilent.Physics.SyncConfig SyncRoute { get; set; }
        public double TriggerTimeout { get; set; }
        public bool EnableAuxTriggerDelay { get; set; }
        public bool RelativeWBBurstTrigger { get; set; }
        public double RelativeWBBurstTriggerPeakHoldTime { get; set; }
    }

    /// <summary>The trigger setup of a power acquisition.</summary>
    public class PowAcqTriggerConfigureSpecs : TriggerConfigureSpecs
    {
        public double AutoTriggerTime { get; set; }
    }

    /// <summary>The receiver trigger input of a PA-test (VSA) setup.</summary>
    public class ReceiverTriggerInSetting : ICloneable
    {
        public bool VsaTrigEnable { get; set; }
        public global::Agilent.Physics.TriggerSource VsaTriggerSelection { get; set; }
        public global::Agilent.Physics.TriggerSource VsaTrigRouteInSource { get; set; }
        public global::Agilent.SAPhysics.PowerServo.TriggerRouteDestination VsaTrigRouteOutDestination { get; set; }
        public global::Agilent.Physics.TriggerSlope VsaTrigSlope { get; set; }
        public global::Agilent.SAPhysics.PowerServo.TriggerMode VsaTrigType { get; set; }
        public global::Agilent.SAPhysics.PowerServo.TriggerTermination VsaTrigTermination { get; set; }
        public double VsaTrigLevel { get; set; }
        public double VsaTrigDuration { get; set; }
        public double VsaTrigHoldOff { get; set; }
        public double VsaTriggerDelay { get; set; }
        public double TriggerGlitchMaskHigh { get; set; }
        public double TriggerGlitchMaskLow { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>Equal when every setting is equal.</summary>
        public override bool Equals(object obj)
        {
            ReceiverTriggerInSetting other = obj as ReceiverTriggerInSetting;
            return other != null
                && VsaTrigEnable == other.VsaTrigEnable
                && VsaTriggerSelection == other.VsaTriggerSelection
                && VsaTrigRouteInSource == other.VsaTrigRouteInSource
                && VsaTrigRouteOutDestination == other.VsaTrigRouteOutDestination
                && VsaTrigSlope == other.VsaTrigSlope
                && VsaTrigType == other.VsaTrigType
                && VsaTrigTermination == other.VsaTrigTermination
                && VsaTrigLevel == other.VsaTrigLevel
                && VsaTrigDuration == other.VsaTrigDuration
                && VsaTrigHoldOff == other.VsaTrigHoldOff
                && VsaTriggerDelay == other.VsaTriggerDelay
                && TriggerGlitchMaskHigh == other.TriggerGlitchMaskHigh
                && TriggerGlitchMaskLow == other.TriggerGlitchMaskLow;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(VsaTrigEnable, VsaTriggerSelection, VsaTrigRouteOutDestination, VsaTrigSlope, VsaTrigLevel, VsaTriggerDelay);
        }
    }

    #endregion

    #region Power, VSA and PA-test acquisitions

    public class PowerAcquisitionParameters
    {
        public double CenterFrequency { get; set; }
        public IFrontEndSetup FrontEndSetup { get; set; }
        public global::Agilent.ModularInstruments.Core.Utility.SignalInput SignalInput { get; set; }
        public RBWType FilterShape { get; set; }
        public double AcquisitionBW { get; set; }
        public int AcquisitionPoints { get; set; }
        public double AcquisitionTime { get; set; }
        public double AutoTriggerTime { get; set; }
        public global::Agilent.Physics.TriggerSource TriggerSource { get; set; }
        public double TriggerLevel { get; set; }
        public double TriggerDelay { get; set; }
        public global::Agilent.Physics.TriggerSlope TriggerSlope { get; set; }
        public double TriggerGlitchMaskHigh { get; set; }
        public double TriggerGlitchMaskLow { get; set; }
        public double TriggerHoldoff { get; set; }
        public double FrameTrigOffsetOnce { get; set; }
        public double FrameTrigPeriod { get; set; }
        public global::Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.PeriodTrigSyncSource FrameTrigSync { get; set; }
        public bool FrameTrigSyncForce { get; set; }
        public double FrameTrigSyncGlitchMaskHigh { get; set; }
        public double FrameTrigSyncGlitchMaskLow { get; set; }
        public global::Agilent.Physics.TriggerOutType Trigger1Output { get; set; }
        public global::Agilent.Physics.TriggerOutPolarity Trigger1OutputPolarity { get; set; }
        public global::Agilent.Physics.TriggerOutType Trigger2Output { get; set; }
        public global::Agilent.Physics.TriggerOutPolarity Trigger2OutputPolarity { get; set; }
    }

    /// <summary>A PA-test (VSA) receiver setup.</summary>
    public class VsaSetup : ICloneable
    {
        public double CenterFreq { get; set; }
        public double OffsetFreq { get; set; }
        public global::Agilent.ModularInstruments.Core.Utility.SignalInput SignalInput { get; set; }
        public double InputPower { get; set; }
        public double PeakToAverage { get; set; }
        public double MixerLevelOffset { get; set; }
        public bool NoiseFigurePath { get; set; }
        public bool IFBandWidthAutoMdoe { get; set; }
        public IFFilterType IfFilter { get; set; }
        public global::Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio.WorkOptimization OptimizationMode { get; set; }
        public bool ApplyOptimize { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>True when every setting equals the other setup's.</summary>
        public bool EqualsAll(VsaSetup other)
        {
            return other != null
                && CenterFreq == other.CenterFreq
                && OffsetFreq == other.OffsetFreq
                && Equals(SignalInput, other.SignalInput)
                && InputPower == other.InputPower
                && PeakToAverage == other.PeakToAverage
                && MixerLevelOffset == other.MixerLevelOffset
                && NoiseFigurePath == other.NoiseFigurePath
                && IFBandWidthAutoMdoe == other.IFBandWidthAutoMdoe
                && IfFilter == other.IfFilter
                && OptimizationMode == other.OptimizationMode
                && ApplyOptimize == other.ApplyOptimize;
        }
    }

    public class RxChannleFilterSetting
    {
        public ChannelFilterShapeEnum FilteType { get; set; }
        public double FilterBW { get; set; }
        public double FilterAlpha { get; set; }
    }

    public class FFTAcqSetting
    {
        public double AcqTime { get; set; }
        public double IFBW { get; set; }
        public int FFTSize { get; set; }
        public global::Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.FFTWindowShapeEnum FFTWindowShape { get; set; }
    }

    public class PwrAcqSetting
    {
        public RxChannleFilterSetting FilterSetting { get; set; }
        public double IFBW { get; set; }
        public double AcqTime { get; set; }
    }

    public class IQAcqSetting
    {
        public RxChannleFilterSetting FilterSetting { get; set; }
        public double IFBW { get; set; }
        public int Samples { get; set; }
    }

    /// <summary>The averaging part of a spectrum acquisition setup.</summary>
    public class SpectrumAverageSetting
    {
        public global::Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.SpectrumAveragesType AvgType { get; set; }
        public int AvgNum { get; set; }
        public double AvgTime { get; set; }
        public double Overlap { get; set; }
    }

    public class SpecAcqSettings
    {
        public SpecAcqSettings()
        {
            Average = new SpectrumAverageSetting();
        }

        public double Span { get; set; }
        public double RBW { get; set; }
        public global::Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.FFTWindowShapeEnum FFTWindowShape { get; set; }
        public SpectrumAverageSetting Average { get; set; }
    }

    #endregion
}

namespace HADS.SigGen
{
    #region Return codes and enums

    /// <summary>
    /// Return codes of the host's signal-generation calls. The success names are one value, and
    /// so are the failure names.
    /// </summary>
    public enum SigGenReturnCode
    {
        Success = 0,
        SIGGEN_ERR_NONE = Success,
        PhysicsSuccess = Success,
        Fail = 1,
        Failure = Fail,
        SIGGEN_ERR_GENERIC = Fail,
        Aborted = 2,
        InvalidArgument = 3,
        ParameterError = 4,
    }

    public enum CRFSOperatingMode
    {
        ListSequence,
        PlayArb,
        Pulsed,
    }

    public enum ArbPlayStartEvent
    {
        Disable,
    }

    [Flags]
    public enum BasebandPowerMode
    {
        Servo = 1,
    }

    /// <summary>BBG events the driver waits on while recording.</summary>
    public enum BBGEventE
    {
        UserDefinedDataMarkOccurred0,
        Soft1Occurred,
        PauseEnded,
        SequenceEnded,
    }

    public enum BbgDynamicCommands
    {
        ResetMarkers,
        SendSignal,
    }

    public enum BbgStaticEvents
    {
        TimerExpired,
        CommandBarrierHasPassed,
    }

    public enum DelayedLoad
    {
        None,
        OnTrigger,
    }

    /// <summary>
    /// Numbers of the source's core triggers; Out1, the RF-blanking marker output, is the second
    /// trigger output, line 4 after the shared output at line 3 (the trigger setup programs lines
    /// 0 to 3 and 6 for itself).
    /// </summary>
    public static class ICoreTriggerIndex
    {
        public const int Out1 = 4;
    }

    /// <summary>Waveform markers of an ARB file.</summary>
    public enum Marker
    {
        None,
        Marker1,
    }

    public enum SigGenMarker
    {
        Marker1,
        Marker2,
        Marker3,
        Marker4,
        Marker5,
    }

    /// <summary>What drives a PA-test trigger output.</summary>
    public enum SigGenSyncTriggerOut
    {
        Frontpanel,
        Marker,
        MarkerI,
        MarkerQ,
        TriggerOut,
    }

    /// <summary>
    /// The PA-test setup writes the same trigger-system register as user register 3, with 2 for a
    /// restart and 1 for go, so the names have those numbers.
    /// </summary>
    public enum SigGenUserRegister
    {
        TriggerSystemStatus = 3,
    }

    public enum UserRegisterValues
    {
        Restart = 2,
        Go = 1,
    }

    public enum UserRegisters
    {
        Host,
        Arb,
    }

    /// <summary>Where a PA-test trigger output goes; the PXI lines are consecutive.</summary>
    public enum TriggerOutRoute
    {
        TriggerOut,
        Timer,
        PXI_Trig0,
        PXI_Trig1,
        PXI_Trig2,
        PXI_Trig3,
        PXI_Trig4,
        PXI_Trig5,
        PXI_Trig6,
        PXI_Trig7,
    }

    #endregion

    #region Helpers

    public static class Dsp
    {
        /// <summary>Greatest common divisor (always non-negative).</summary>
        public static long Gcd(long a, long b)
        {
            a = Math.Abs(a);
            b = Math.Abs(b);
            while (b != 0)
            {
                long t = a % b;
                a = b;
                b = t;
            }
            return a;
        }
    }

    /// <summary>Hands out zeroed sample buffers.</summary>
    public static class MemoryManager
    {
        public static global::Agilent.Common.MemoryManager.ArraySegmentEx<int> GetSegmentInt(int count)
        {
            return new global::Agilent.Common.MemoryManager.ArraySegmentEx<int>(count);
        }

        public static global::Agilent.Common.MemoryManager.ArraySegmentEx<double> GetSegmentDouble(int count)
        {
            return new global::Agilent.Common.MemoryManager.ArraySegmentEx<double>(count);
        }
    }

    #endregion

    #region ARB memory and source channels

    /// <summary>
    /// Segments placed in one ARB memory of a fixed size in samples. A segment takes the first
    /// gap large enough for it; Pack moves every segment down so the free space is one block.
    /// </summary>
    public class ArbSegmentList
    {
        private readonly uint m_capacity;
        private readonly List<KeyValuePair<uint, global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment>> m_segments =
            new List<KeyValuePair<uint, global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment>>();

        public ArbSegmentList(uint capacitySamples)
        {
            m_capacity = capacitySamples;
        }

        /// <summary>Free samples in total.</summary>
        public uint FreeSpace
        {
            get { return m_capacity - (uint)m_segments.Sum(s => (long)s.Value.Length); }
        }

        /// <summary>The largest run of free samples.</summary>
        public uint MaxFreeBlock
        {
            get { return Gaps().Select(g => g.Value).DefaultIfEmpty(0u).Max(); }
        }

        public void Add(global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment segment)
        {
            foreach (KeyValuePair<uint, uint> gap in Gaps())
            {
                if (gap.Value >= segment.Length)
                {
                    m_segments.Add(new KeyValuePair<uint, global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment>(gap.Key, segment));
                    m_segments.Sort((x, y) => x.Key.CompareTo(y.Key));
                    return;
                }
            }
            throw new InvalidOperationException(string.Format("No free block of {0} samples in ARB memory.", segment.Length));
        }

        public bool Remove(global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment segment)
        {
            return m_segments.RemoveAll(s => ReferenceEquals(s.Value, segment)) > 0;
        }

        public void Clear()
        {
            m_segments.Clear();
        }

        public bool Contains(global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment segment)
        {
            return m_segments.Any(s => ReferenceEquals(s.Value, segment));
        }

        /// <summary>The segments placed, in address order.</summary>
        public IList<global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment> Segments
        {
            get { return m_segments.Select(s => s.Value).ToList(); }
        }

        internal void Pack()
        {
            uint next = 0;
            for (int i = 0; i < m_segments.Count; i++)
            {
                m_segments[i] = new KeyValuePair<uint, global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment>(next, m_segments[i].Value);
                next += m_segments[i].Value.Length;
            }
        }

        // Free runs as (start, length), in address order.
        private IEnumerable<KeyValuePair<uint, uint>> Gaps()
        {
            uint next = 0;
            foreach (var s in m_segments)
            {
                if (s.Key > next)
                {
                    yield return new KeyValuePair<uint, uint>(next, s.Key - next);
                }
                next = s.Key + s.Value.Length;
            }
            if (m_capacity > next)
            {
                yield return new KeyValuePair<uint, uint>(next, m_capacity - next);
            }
        }
    }

    /// <summary>
    /// A BBG channel's ARB: its DRAM and block-RAM segment lists, the data written to each
    /// segment and the sequence list it plays.
    /// </summary>
    public class Arb
    {
        /// <summary>DRAM size: 512 MB of 8-byte samples.</summary>
        private const uint DramSamples = 64u * 1024u * 1024u;
        /// <summary>Block RAM size in samples.</summary>
        private const uint BlockRamSamples = 64u * 1024u;

        private readonly Dictionary<global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment, Array> m_data =
            new Dictionary<global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment, Array>();
        private readonly Dictionary<global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment, byte[]> m_markers =
            new Dictionary<global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment, byte[]>();

        public Arb()
        {
            DramSegmentList = new ArbSegmentList(DramSamples);
            BlockRamSegmentList = new ArbSegmentList(BlockRamSamples);
            SequenceList = new global::Agilent.ModularInstruments.M9214.MoonstoneAPI.SequenceList();
        }

        public ArbSegmentList DramSegmentList { get; private set; }
        public ArbSegmentList BlockRamSegmentList { get; private set; }
        public global::Agilent.ModularInstruments.M9214.MoonstoneAPI.SequenceList SequenceList { get; private set; }

        public void PackDram()
        {
            DramSegmentList.Pack();
        }

        public void PackBlockRam()
        {
            BlockRamSegmentList.Pack();
        }

        /// <summary>
        /// Writes interleaved I/Q values into a segment from sample sampleOffset on.
        /// </summary>
        public void SetMemory<T>(global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment segment, int sampleOffset, ArraySegment<T> data)
        {
            T[] values = Store(segment, sampleOffset, data);
            data.CopyTo(values, sampleOffset * 2);
        }

        /// <summary>
        /// Writes interleaved I/Q values and one marker byte per sample into a segment.
        /// </summary>
        public void SetMemory<T>(global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment segment, int sampleOffset, ArraySegment<T> data, ArraySegment<byte> markers, bool encrypt)
        {
            SetMemory(segment, sampleOffset, data);
            byte[] marks;
            if (!m_markers.TryGetValue(segment, out marks))
            {
                marks = new byte[segment.Length];
                m_markers[segment] = marks;
            }
            int count = Math.Min(markers.Count, (int)segment.Length - sampleOffset);
            if (count > 0)
            {
                Array.Copy(markers.Array, markers.Offset, marks, sampleOffset, count);
            }
        }

        /// <summary>
        /// The interleaved I/Q values a segment holds (zeros where nothing of type T was written).
        /// </summary>
        public T[] GetMemory<T>(global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment segment)
        {
            Array stored;
            return m_data.TryGetValue(segment, out stored) && stored is T[] ? (T[])((T[])stored).Clone() : new T[segment.Length * 2];
        }

        /// <summary>The marker byte of each sample of a segment (zeros where none was written).</summary>
        public byte[] GetMarkers(global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment segment)
        {
            byte[] marks;
            return m_markers.TryGetValue(segment, out marks) ? (byte[])marks.Clone() : new byte[segment.Length];
        }

        private T[] Store<T>(global::Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment segment, int sampleOffset, ArraySegment<T> data)
        {
            if (segment == null)
            {
                throw new ArgumentNullException("segment");
            }
            if (!DramSegmentList.Contains(segment) && !BlockRamSegmentList.Contains(segment))
            {
                throw new InvalidOperationException("The memory segment is not in ARB memory.");
            }
            if (sampleOffset < 0 || (long)sampleOffset * 2 + data.Count > (long)segment.Length * 2)
            {
                throw new ArgumentOutOfRangeException("sampleOffset", "The data do not fit in the memory segment.");
            }
            Array stored;
            if (!m_data.TryGetValue(segment, out stored) || !(stored is T[]))
            {
                stored = new T[segment.Length * 2];
                m_data[segment] = stored;
            }
            return (T[])stored;
        }
    }

    /// <summary>One BBG source channel: its modulation settings and its ARB.</summary>
    public class SourceChannel
    {
        public SourceChannel()
        {
            Arb = new Arb();
        }

        public Arb Arb { get; private set; }
        public double CenterFrequency { get; set; }
        public double DeviationScale { get; set; }
        public double Level { get; set; }
        public double SampleRate { get; set; }
        public uint MarkPeriod { get; set; }
        public double PhaseNoiseBreakHigh { get; set; }
        public double PhaseNoiseBreakLow { get; set; }
        public double PhaseNoiseLevel { get; set; }
        public global::Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG.BBG_SubModule.Inputs Input { get; set; }
        public global::Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG.BBG_SubModule.Outputs Output { get; set; }
        public global::Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG.BBG_SubModule.ModulationTypes Modulation { get; set; }
    }

    #endregion

    #region Play and ARB parameters

    /// <summary>The host's play parameters of a signal generation.</summary>
    public class CRFSPlayParameters
    {
        public CRFSPlayParameters()
        {
            TimeStepData = new List<global::Agilent.SAPhysics.CRFSPlay.TimeStepData>();
        }

        public CRFSOperatingMode OperatingMode { get; set; }
        public List<global::Agilent.SAPhysics.CRFSPlay.TimeStepData> TimeStepData { get; set; }
        public int RepeatCount { get; set; }
        public global::Agilent.Physics.CRFSNextTriggerAction NextTriggerAction { get; set; }
        public global::Agilent.Physics.TriggerSlope TriggerInSlope { get; set; }
        public global::Agilent.Physics.TriggerOutPolarity TriggerOutPolarity { get; set; }
        public double TriggerDelay { get; set; }
        public global::Agilent.SAPhysics.CRFSPlay.CRFSourceRFIO RFPath { get; set; }
        public bool SequencedRFPath { get; set; }
        public bool UseExternalSwitchBox { get; set; }
        public bool UseExternalGpsOut { get; set; }
        public bool ExternalSwitchBoxTddMode { get; set; }
        public global::Agilent.Physics.SyncConfig SyncRoute { get; set; }
        public global::Agilent.ModularInstruments.M9214.MoonstoneAPI.SyncRouteGroup SyncRouteGroup { get; set; }
        public int SyncRouteConnectedModules { get; set; }
    }

    /// <summary>The host's parameters of an ARB memory load.</summary>
    public class CRFSArbMemoryConfigureParameters
    {
        public string ID { get; set; }
        public global::Agilent.Physics.DataType DataType { get; set; }
        public ulong NumberOfSamples { get; set; }
        /// <summary>Big-endian 16-bit I then Q per sample.</summary>
        public byte[] WaveformData { get; set; }
        public byte[] MarkerData { get; set; }
        public List<global::Agilent.SAPhysics.CRFSArbMemoryConfigure.SequenceRecord> SequenceData { get; set; }
    }

    /// <summary>The source settings a calibration reads back.</summary>
    public class HWSettingForCalibration
    {
        public double DacConstantI { get; set; }
        public double DacConstantQ { get; set; }
    }

    public class InternalSourceCapabilitiesContainer
    {
        public ulong SourceArbMemorySizeBytes { get; set; }
        public double SourceArbSampleRateMaximum { get; set; }
        public bool SourceListSequence { get; set; }
        public bool SourcePowerSearch { get; set; }
        public bool RuntimeScalingSupported { get; set; }
        public bool AlcAvailable { get; set; }
        public bool SourceRepeatSupported { get; set; }
        public double ExternalTriggerDelayPrecision { get; set; }
        public double MaxExternalTriggerDelay { get; set; }
        /// <summary>Per output port (CRFSourceRFIO), a table of its ranges.</summary>
        public Hashtable OutputPorts { get; set; }
        public bool SyncPXIeSupported { get; set; }
        public int SyncPXIeID { get; set; }
        public bool SyncMultipleChassisSupported { get; set; }
    }

    /// <summary>One source step as the external MPA is asked to correct it.</summary>
    public class MpaTxUserSetting
    {
        public double Frequency { get; set; }
        public double Amplitude { get; set; }
        public bool UseGpsOut { get; set; }
        public bool TddMode { get; set; }
        public bool TxOutOn { get; private set; }
        public bool TxAmpCorrection { get; private set; }

        public void SetTxOutOn(bool on)
        {
            TxOutOn = on;
        }

        public void SetTxAmpCorrection(bool on)
        {
            TxAmpCorrection = on;
        }
    }

    /// <summary>The external MPA's correction for one source step.</summary>
    public class MpaTxResult
    {
        public double cfdBmCorrection { get; set; }
    }

    /// <summary>The VSG part of a PA-test setup.</summary>
    public class PATestVsgSetup
    {
        public bool OutputEnable { get; set; }
        public double OutputPower { get; set; }
        public double UserDefinePower { get; set; }
        public BasebandPowerMode BasebandPowerMode { get; set; }
        public double BasebandDelay { get; set; }
        public double BaseGainBalance { get; set; }
        public bool ModulationEnable { get; set; }
        public bool ArbStateEnable { get; set; }
        public string TestWaveform { get; set; }
        public bool IsSequence { get; set; }
        public bool UseShortWaveform { get; set; }
        public double ShortTime { get; set; }
        public bool StartPlaybackOn10MHzClock { get; set; }
        public bool IM3OptimizationSwitch { get; set; }
        public global::Agilent.SAPhysics.CRFSPlay.CRFSourceRFIO OutputPort { get; set; }
        public global::Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio.WorkOptimization OptimizationMode { get; set; }
    }

    /// <summary>One trigger output of a PA-test setup.</summary>
    public class SigGenTriggerOutSetup
    {
        public bool Enable { get; set; }
        public TriggerOutRoute TriggerOutRoute { get; set; }
        public SigGenSyncTriggerOut TriggerOutSync { get; set; }
        public SigGenMarker TriggerOutMarkerRouting { get; set; }
        public global::Agilent.Physics.TriggerOutPolarity TrigOutPolarity { get; set; }
        public global::Agilent.SAPhysics.PowerServo.TriggerMode TrigOutMode { get; set; }
        public double TrigOutPulseWidth { get; set; }
    }

    /// <summary>The source trigger input of a PA-test setup.</summary>
    public class SourceTriggerInSetting
    {
        public global::Agilent.Physics.CRFSTriggerSource VsgTriggerSelection { get; set; }
        public global::Agilent.Physics.CRFSPlaybackMode PlaybackMode { get; set; }
        public global::Agilent.Physics.CRFSNextTriggerAction NextTriggerAction { get; set; }
        public bool ArbRestart { get; set; }
        public ArbPlayStartEvent ArbPlayStartEvent { get; set; }
        public bool VsgTrigEnable { get; set; }
        public global::Agilent.SAPhysics.PowerServo.TriggerMode VsgTrigType { get; set; }
        public global::Agilent.Physics.TriggerSlope VsgTrigSlope { get; set; }
        public double VsgTrigLevel { get; set; }
        public double VsgTrigDuration { get; set; }
        public global::Agilent.SAPhysics.PowerServo.TriggerTermination VsgTrigTermination { get; set; }
        public global::Agilent.SAPhysics.PowerServo.TriggerTimeoutMode VsgTrigTimeoutMode { get; set; }
        public double VsgTriggerDelay { get; set; }
        public global::Agilent.SAPhysics.PowerServo.TriggerRouteDestination VsgTriggerRouteOutDestination { get; set; }
    }

    /// <summary>Arguments of a digitizer peer-to-peer transfer, as the host gives them.</summary>
    public class PhysicsPeerToPeerDigitizerArgs
    {
        public int CaptureID { get; set; }
        public long NumSamples { get; set; }
        public long StartSample { get; set; }
        public long NumBytes { get; set; }
        public int DataFormat { get; set; }
        public double ScaleFactor { get; set; }
        public bool Overload { get; set; }
    }

    /// <summary>Arguments of a vector-modulator peer-to-peer transfer, as the host gives them.</summary>
    public class PhysicsPeerToPeerVectorModulatorArgs
    {
        public string ReferenceName { get; set; }
        public int ModulationType { get; set; }
        public long NumBytes { get; set; }
        public int DataFormat { get; set; }
    }

    #endregion
}
