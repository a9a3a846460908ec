// Stand-in for the module's back-end libraries (the Agilent.ModularInstruments namespaces, the
// block memory manager and the models' back-end DLL namespaces): part of the simulated device.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Agilent.SAPhysics;

namespace Agilent.ModularInstruments.Core.Module
{
    /// <summary>
    /// A PIM that reports its capabilities to the host.
    /// </summary>
    public interface ICapability
    {
        void GetCapabilities(ref HWCapabilitiesContainer hwCapabilities, HWConstructInfo hwConstructInfo);
        bool IsMimoSupported { get; set; }
    }
}

namespace Agilent.ModularInstruments
{
    public enum FpgaUpdateOptionEnum
    {
        VerifyAndUpdate,
        SoftwareDriven
    }

    public enum LatchType
    {
        Register,
        BitField,
        Software,
        // Other names for the same three kinds: a software latch, a whole register, a field of a register.
        RegisterLatch = Software,
        BitPerFieldRegister = Register,
        FieldPerBitRegister = BitField
    }
}

namespace Agilent.ModularInstruments.Core.Utility
{
    public enum SignalInput
    {
        SIGNAL_PATH_RF,
        SIGNAL_PATH_BASE_RF,
        SIGNAL_PATH_RF_LOW_BAND,
        SIGNAL_PATH_RF_HIGH_BAND,
        SIGNAL_PATH_RF_HIGH_BAND2,
        SIGNAL_PATH_SHORT_NYQUIST,
        SIGNAL_PATH_LONG_NYQUIST,
        SIGNAL_PATH_INTERNAL_LOOPBACK_NO_LIMITING,
        SIGNAL_PATH_INTERNAL_LOOPBACK_LIMITING,
        Input0,
        Preamp,
        PreampBypass,
        Diplexer,
        PathAB,
        PathC,
        ZeroOrFive,
        PreampMinus63,
        PreampZero
    }

    /// <summary>
    /// Thrown by a wait on a module event when the caller's abort event is set first.
    /// </summary>
    public class WaitForEventAbortException : Exception
    {
        public WaitForEventAbortException()
            : base("The wait for a module event was aborted.")
        {
        }

        public WaitForEventAbortException(string message)
            : base(message)
        {
        }
    }
}

namespace Agilent.ModularInstruments.Core.Events
{
    /// <summary>
    /// A registration for one or more event bits of a module; it is signalled when one of them is raised.
    /// </summary>
    public interface ICoreWaitObject
    {
        void Set();
        void Reset();
    }

    /// <summary>
    /// The wait object that CoreEvents hands out.
    /// </summary>
    public class CoreWaitObject : ICoreWaitObject
    {
        private readonly ManualResetEvent m_signal = new ManualResetEvent(false);

        public CoreWaitObject(ulong eventMask, bool autoReset)
        {
            EventMask = eventMask;
            AutoReset = autoReset;
        }

        /// <summary>The event bits this object waits for.</summary>
        public ulong EventMask { get; private set; }

        /// <summary>True if a successful wait consumes the signal.</summary>
        public bool AutoReset { get; private set; }

        public WaitHandle WaitHandle
        {
            get { return m_signal; }
        }

        public void Set()
        {
            m_signal.Set();
        }

        public void Reset()
        {
            m_signal.Reset();
        }
    }

    /// <summary>
    /// The event bits of a module (or board) and the waits registered on them. The bits are those of the
    /// owner's own event enum; the simulated device raises them through RaiseEvent.
    /// </summary>
    public class CoreEvents
    {
        private readonly object m_lock = new object();
        private readonly List<CoreWaitObject> m_waitObjects = new List<CoreWaitObject>();

        public ICoreWaitObject RegisterWaitForEvent(Enum eventBits)
        {
            return RegisterWaitForEvent(eventBits, true);
        }

        public ICoreWaitObject RegisterWaitForEvent(Enum eventBits, bool autoReset)
        {
            CoreWaitObject waitObject = new CoreWaitObject(ToMask(eventBits), autoReset);
            lock (m_lock)
            {
                m_waitObjects.Add(waitObject);
            }
            return waitObject;
        }

        public void RemoveSignal(ICoreWaitObject waitObject)
        {
            CoreWaitObject coreWaitObject = waitObject as CoreWaitObject;
            if (coreWaitObject == null)
            {
                return;
            }
            lock (m_lock)
            {
                m_waitObjects.Remove(coreWaitObject);
            }
        }

        /// <summary>
        /// Waits until the object is signalled (true) or the timeout in ms runs out (false); -1 waits forever.
        /// </summary>
        public bool WaitForEvent(ICoreWaitObject waitObject, int timeoutMs)
        {
            return WaitForEvent(waitObject, timeoutMs, null);
        }

        /// <summary>
        /// As WaitForEvent(waitObject, timeoutMs), but throws WaitForEventAbortException when abortEvent is set first.
        /// </summary>
        public bool WaitForEvent(ICoreWaitObject waitObject, int timeoutMs, WaitHandle abortEvent)
        {
            CoreWaitObject coreWaitObject = waitObject as CoreWaitObject;
            if (coreWaitObject == null)
            {
                throw new ArgumentException("The wait object was not registered by this module.", "waitObject");
            }

            bool signalled;
            if (abortEvent == null)
            {
                signalled = coreWaitObject.WaitHandle.WaitOne(timeoutMs);
            }
            else
            {
                int index = WaitHandle.WaitAny(new WaitHandle[] { coreWaitObject.WaitHandle, abortEvent }, timeoutMs);
                if (index == 1)
                {
                    throw new Agilent.ModularInstruments.Core.Utility.WaitForEventAbortException();
                }
                signalled = (index == 0);
            }

            if (signalled && coreWaitObject.AutoReset)
            {
                coreWaitObject.Reset();
            }
            return signalled;
        }

        /// <summary>
        /// Takes back the given bits: every wait object waiting for one of them is reset.
        /// </summary>
        public void ClearEvent(Enum eventBits)
        {
            SignalWaiting(eventBits, false);
        }

        /// <summary>
        /// Raises the given bits (the simulated hardware reporting them): every wait object waiting for
        /// one of them is signalled.
        /// </summary>
        public virtual void RaiseEvent(Enum eventBits)
        {
            SignalWaiting(eventBits, true);
        }

        /// <summary>
        /// Sets or resets every wait object waiting for one of the given bits.
        /// </summary>
        private void SignalWaiting(Enum eventBits, bool set)
        {
            ulong mask = ToMask(eventBits);
            lock (m_lock)
            {
                foreach (CoreWaitObject waitObject in m_waitObjects)
                {
                    if ((waitObject.EventMask & mask) != 0)
                    {
                        if (set)
                            waitObject.Set();
                        else
                            waitObject.Reset();
                    }
                }
            }
        }

        private static ulong ToMask(Enum eventBits)
        {
            if (eventBits == null)
            {
                return 0;
            }
            if (Enum.GetUnderlyingType(eventBits.GetType()) == typeof(ulong))
            {
                return Convert.ToUInt64(eventBits);
            }
            return unchecked((ulong)Convert.ToInt64(eventBits));
        }
    }
}

namespace Agilent.ModularInstruments.M9214.MoonstoneAPI
{
    [Flags]
    public enum ArbDataFormat
    {
        Int16 = 0x1,
        Interleaved32 = 0x2,
        DoubleNativeRI = 0x4,
        ArbDataIq16iqwOffset18 = 0x8,
        m_18_Bit_LeftJustified = 0x10,
        m_18_Bit_Mode = 0x20
    }

    public enum ArbDataSource
    {
        MemSegment,
        ArbWaveform,
        BlockRam,
        ZeroFill
    }

    public enum SyncConnections
    {
        None,
        SyncNone,
        Default,
        Trigger,
        Connect_TrigBus1,
        FBulletin,
        VXISync
    }

    /// <summary>
    /// The MIMO group of a module; the source names the groups Group0 to Group2 and the receiver
    /// GROUP_0 to GROUP_2, so those names are one value each.
    /// </summary>
    public enum SyncRouteGroup
    {
        Group0,
        Group1,
        Group2,
        GROUP_0 = Group0,
        GROUP_1 = Group1,
        GROUP_2 = Group2
    }

    public enum TriggerSlopes
    {
        Positive,
        Negative,
        LOW_to_HIGH,
        HIGH_to_LOW
    }

    /// <summary>
    /// A block of ARB memory (block RAM or DRAM) holding a number of samples in one data format.
    /// </summary>
    public class MemorySegment
    {
        public MemorySegment(uint length, ArbDataFormat dataFormat)
        {
            Length = length;
            DataFormat = dataFormat;
        }

        /// <summary>Size in samples.</summary>
        public uint Length { get; private set; }

        public ArbDataFormat DataFormat { get; private set; }
    }

    /// <summary>
    /// One field of a sequence: a stretch of samples taken from a memory segment (or zero fill).
    /// </summary>
    public class Field
    {
        public Field(bool repeat, ArbDataFormat dataFormat, ArbDataSource dataSource, uint length,
                     uint sampleOffset, uint markerOffset, MemorySegment memorySegment, int marks)
        {
            Repeat = repeat;
            DataFormat = dataFormat;
            DataSource = dataSource;
            Length = length;
            SampleOffset = sampleOffset;
            MarkerOffset = markerOffset;
            MemorySegment = memorySegment;
            Marks = marks;
        }

        public bool Repeat { get; private set; }
        public ArbDataFormat DataFormat { get; private set; }
        public ArbDataSource DataSource { get; private set; }
        public uint Length { get; private set; }
        public uint SampleOffset { get; private set; }
        public uint MarkerOffset { get; private set; }
        public MemorySegment MemorySegment { get; private set; }
        public int Marks { get; private set; }
    }

    public class FieldList : Collection<Field>
    {
    }

    /// <summary>
    /// One entry of the ARB sequence list: its fields, played a number of times, then the next entry.
    /// </summary>
    public class Sequence
    {
        public Sequence(FieldList fieldList, int callPrimitive, int nextSequence, int repeats, bool continuous)
            : this(fieldList, callPrimitive, nextSequence, repeats, continuous, false)
        {
        }

        public Sequence(FieldList fieldList, int callPrimitive, int nextSequence, int repeats, bool continuous,
                        bool continuousAbort)
        {
            FieldList = fieldList;
            CallPrimitive = callPrimitive;
            NextSequence = nextSequence;
            Repeats = repeats;
            Continuous = continuous;
            ContinuousAbort = continuousAbort;
        }

        public FieldList FieldList { get; private set; }
        public int CallPrimitive { get; private set; }
        public int NextSequence { get; set; }
        public int Repeats { get; private set; }
        public bool Continuous { get; private set; }
        public bool ContinuousAbort { get; private set; }
        public int Marks { get; set; }
        public bool TriggeredAdvance { get; set; }
    }

    public class SequenceList : Collection<Sequence>
    {
    }
}

namespace Agilent.ModularInstruments.M9214.MoonstoneAPI.Filter
{
    public enum FilterModes
    {
        Cycled
    }

    public enum FilterShapes
    {
        Undefined,
        Disabled,
        Flat,
        FlatTop,
        Gaussian,
        Nuttall,
        Hanning,
        Hamming,
        Promixis5,
        EMIImpulse,
        EMI_Broadcast,
        EMIBroadcastPhoneEquivalent,
        MILSTD461,
        CDMA_OFFSET,
        GSM_Offset,
        NyquistLong,
        NyquistShort,
        ShortNyquistVNA,
        HarmonicImageRejection,
        Custom
    }
}

namespace Agilent.ModularInstruments.Receiver
{
    public enum AcquisitionMode
    {
        Iq,
        Power,
        Spectrum
    }

    public enum IQUnits
    {
        Volts,
        Time
    }

    public enum StartTriggerType
    {
        None
    }

    /// <summary>
    /// The channel filter of a receiver acquisition.
    /// </summary>
    public interface IChannelFilter
    {
        HADS.SigAcq.ChannelFilterShapes Shape { get; set; }
        double Alpha { get; set; }
        double Bandwidth { get; set; }
    }

    public class ReceiverChannelFilter : IChannelFilter
    {
        public HADS.SigAcq.ChannelFilterShapes Shape { get; set; }
        public double Alpha { get; set; }
        public double Bandwidth { get; set; }
    }
}

namespace Agilent.ModularInstruments.Trigger
{
    public enum ModuleEvent
    {
        User,
        TriggerRecognized,
        BlockDone,
        ReceiverOverRanged,
        ReceiverUnderRanged,
        TstampOverflow
    }

    public enum PxiTrigger
    {
        PXI_TRIG0,
        PXI_TRIG1,
        PXI_TRIG2,
        PXI_TRIG3,
        PXI_TRIG4,
        PXI_TRIG5,
        PXI_TRIG6,
        PXI_TRIG7
    }

    public enum TriggerDirection
    {
        NoIO,
        Input,
        Output,
        In,
        Out,
        PortInput,
        PortOutput
    }

    public enum TriggerMode
    {
        Edge,
        Level,
        Pulse,
        PulseOut,
        Stretched,
        States,
        Event,
        MeasGate,
        Trigger,
        Input,
        Output
    }

    public enum TriggerPolarity
    {
        Positive,
        Negative,
        PositivePulse,
        NegativePulse,
        PositiveGoingEdge,
        Rising,
        Falling,
        RisingAndFalling,
        Both,
        RisingEdge,
        FallingEdge,
        ActiveHigh,
        ActiveLow,
        Forward,
        Reverse
    }

    /// <summary>
    /// What drives a trigger line (its output port source), plus the acquisition trigger types.
    /// </summary>
    public enum TriggerSource
    {
        None,
        Undefined,
        Immediate,
        Software,
        SoftwareTrigger,
        Arm,
        Line,
        External,
        External1,
        ExternalTrigger,
        Ext1_FrontPanel_Trigger,
        Ext1_Pxi_Trigger,
        IOTest,
        Video_A,
        Video_B,
        RFBurst,
        RFBurstExt,
        RfTrigger,
        InternalRfTrigger,
        InternalCaptureStart,
        MeasurementStatus,
        RouteIn,
        RouteReceiveSquare100Hz,
        Output_Trigger,
        trigger1,
        trigger2,
        trigger3,
        trigger4,
        trigger5,
        trigger6,
        trigger7,
        TstampOverflow,
        TTL,
        TTL1,
        TTL2,
        TTL3,
        PXI0,
        DSP0,
        DSP2,
        EventFZ,
        HardwareDone,
        Gate,
        Bus0,
        CoreRouter0_16,
        SigBus1,
        BaseCalibrator,
        StandbyDsp1,
        StandbyDsp2,
        StandbyDsp3,
        StandbyDsp4,
        Marker1,
        Marker2,
        Marker3,
        Marker4,
        SourceTrigger,
        SourceArbRestart,
        SourceMarker1,
        SourceMarker2,
        SourceMarker3,
        SourceMarker4,
        Source_I_Marker1,
        Source_Q_Marker1,
        BbgAdvanced,
        BbgMarker
    }

    public enum TriggerTermination
    {
        Open,
        Low,
        Terminated,
        HighImpedance,
        HiZ,
        Hiz,
        PechlLo50Ohm,
        OutputDriver
    }

    public enum TriggerTimeoutMode
    {
        None,
        Disable,
        Disabled,
        Timeout,
        AutoTimeout,
        TriggerHoldoff
    }

    /// <summary>
    /// One trigger line of a module; settings take effect on Apply.
    /// </summary>
    public interface ICoreTrigger : Agilent.ObtPhysics.ModuleDriver.Core.TriggerSettings.ICoreSettings
    {
        Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.LogicalTrigger TriggerId { get; }
        string User { get; set; }
        bool Enabled { get; set; }
        TriggerDirection Direction { get; set; }
        TriggerMode Mode { get; set; }
        TriggerPolarity Polarity { get; set; }
        TriggerSource OutputPortSource { get; set; }
        PxiTrigger PxiTriggerSelect { get; set; }
        bool OutputDriveEnabled { get; set; }
        TriggerTermination InputTermination { get; set; }
        TriggerTimeoutMode TimeoutMode { get; set; }
        double Threshold { get; set; }
        double Duration { get; set; }
        bool Invert { get; set; }
        void Apply(bool force);
    }

    /// <summary>
    /// A simulated trigger line: it keeps every setting written to it.
    /// </summary>
    public class CoreTrigger : ICoreTrigger
    {
        public CoreTrigger(Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.LogicalTrigger triggerId)
        {
            TriggerId = triggerId;
            User = string.Empty;
        }

        public Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.LogicalTrigger TriggerId { get; private set; }
        public string User { get; set; }
        public bool Enabled { get; set; }
        public TriggerDirection Direction { get; set; }
        public TriggerMode Mode { get; set; }
        public TriggerPolarity Polarity { get; set; }
        public TriggerSource OutputPortSource { get; set; }
        public PxiTrigger PxiTriggerSelect { get; set; }
        public bool OutputDriveEnabled { get; set; }
        public TriggerTermination InputTermination { get; set; }
        public TriggerTimeoutMode TimeoutMode { get; set; }
        public double Threshold { get; set; }
        public double Duration { get; set; }
        public bool Invert { get; set; }

        /// <summary>
        /// The simulated line takes each setting as it is written, so there is nothing left to send.
        /// </summary>
        public void Apply()
        {
        }

        public void Apply(bool force)
        {
        }
    }
}

namespace Agilent.M9010.BlockMemoryManager
{
    /// <summary>
    /// The digitizer's capture memory: segments allocated out of a fixed number of words.
    /// </summary>
    public class CaptureMemoryManager
    {
        private readonly object m_lock = new object();
        private readonly Dictionary<HADS.SigAcq.CaptureMemorySegment, ulong> m_segments =
            new Dictionary<HADS.SigAcq.CaptureMemorySegment, ulong>();
        private ulong m_usedWords;

        public CaptureMemoryManager(ulong totalSizeWords, int tagSizeWords)
        {
            TotalSizeWords = totalSizeWords;
            TagSizeWords = tagSizeWords;
        }

        public ulong TotalSizeWords { get; private set; }

        /// <summary>Words of the tag buffer that each capture takes.</summary>
        public int TagSizeWords { get; private set; }

        public HADS.SigAcq.CaptureMemorySegment Allocate(uint sizeWords, HADS.SigAcq.CaptureMemoryType memoryType)
        {
            lock (m_lock)
            {
                if (m_usedWords + sizeWords > TotalSizeWords)
                {
                    throw new InvalidOperationException(string.Format(
                        "Capture memory full: {0} words requested, {1} of {2} words free.",
                        sizeWords, TotalSizeWords - m_usedWords, TotalSizeWords));
                }
                HADS.SigAcq.CaptureMemorySegment segment = new HADS.SigAcq.CaptureMemorySegment();
                m_segments.Add(segment, sizeWords);
                m_usedWords += sizeWords;
                return segment;
            }
        }

        public void Free(HADS.SigAcq.CaptureMemorySegment segment)
        {
            if (segment == null)
            {
                return;
            }
            lock (m_lock)
            {
                ulong size;
                if (m_segments.TryGetValue(segment, out size))
                {
                    m_segments.Remove(segment);
                    m_usedWords -= size;
                }
            }
        }
    }
}
