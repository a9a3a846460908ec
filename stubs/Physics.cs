// Stand-in for the measurement host's framework (the Agilent.Physics namespaces and the host's
// services, settings and UED namespaces): plain types with only the members that the driver layer
// uses.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Agilent.Physics
{
    /// <summary>
    /// The frequency reference sources the host knows.
    /// </summary>
    public enum FrequencyReferenceType
    {
        Internal,
        External,
        AutoExternalFrequencyReference,
        External10MHz
    }

    /// <summary>
    /// The host's abort flag for one measurement: requestAbort sets it, and the event handed out
    /// by getAbortEvent is signalled while it is set.
    /// </summary>
    public class AbortHandler
    {
        private volatile bool m_abort;
        private AutoResetEvent m_abortEvent;
        private readonly object m_lock = new object();

        public void requestAbort()
        {
            lock (m_lock)
            {
                m_abort = true;
                if (m_abortEvent != null)
                    m_abortEvent.Set();
            }
        }

        public bool abortRequested()
        {
            return m_abort;
        }

        /// <summary>
        /// Hands out the event that is signalled when an abort is requested; alreadyAborted tells
        /// whether the abort was requested before this call.
        /// </summary>
        public AutoResetEvent getAbortEvent(ref bool alreadyAborted)
        {
            lock (m_lock)
            {
                alreadyAborted = m_abort;
                if (m_abortEvent == null)
                    m_abortEvent = new AutoResetEvent(m_abort);
                return m_abortEvent;
            }
        }

        public void releaseAbortEvent()
        {
            lock (m_lock)
            {
                if (m_abortEvent != null)
                    m_abortEvent.Dispose();
                m_abortEvent = null;
            }
        }
    }

    /// <summary>
    /// The host's trigger sources for receiver acquisitions.
    /// </summary>
    public enum TriggerSource
    {
        Immediate,
        None,
        Auto,
        NoTrigger,
        Time,
        Line,
        External,
        External1,
        External2,
        External3,
        Ext2,
        RF,
        RF_TIME,
        RFBurst,
        RfBurst,
        RFBURST,
        RFBurstExt,
        RfBurstInternal,
        IF,
        IF_TIME,
        VIDEO,
        Video_A,
        Video_B,
        ChannelA,
        CaptureStart,
        IOTest,
        TriggerBus_0,
        TriggerBus_1,
        TriggerBus_2,
        TriggerBus_3,
        TriggerBus_4,
        TriggerBus_5,
        TriggerBus_6,
        TriggerBus_7,
        Port1,
        Port2,
        Port3,
        Port4,
        Port5,
        Port6,
        Port7,
        Port8
    }

    public enum TriggerSlope
    {
        Positive,
        Negative,
        RisingOrPositive,
        POS
    }

    public enum TriggerOutPolarity
    {
        Positive,
        Negative,
        PositiveGoingWithSquareWaveTrig
    }

    /// <summary>
    /// What a trigger output port carries; NotConnected (the default) leaves the port unused.
    /// </summary>
    public enum TriggerOutType
    {
        NotConnected,
        None,
        CausesError,
        GateSignal,
        FrameTrigger,
        FrameARFT,
        FramePXIM09,
        HardwareDonePXIM09,
        Windows,
        WindowsPXIM09,
        Marker1,
        Marker2,
        PulseReceive,
        EssTrigger,
        TstampOverFlow,
        VChCapIn,
        VChCapOut,
        VChIdleCapIn,
        VChIdleCapOut,
        IChCapIn,
        IChIdleCapOut
    }

    /// <summary>
    /// The MIMO sync route of a module; None and NONE both mean no sync route.
    /// </summary>
    public enum SyncConfig
    {
        None,
        NONE = None,
        In,
        A2,
        B1,
        MultiAggregate,
        ExtendOscillator,
        Const10Mhz
    }

    public enum AutoManual
    {
        Auto
    }

    /// <summary>
    /// The data type of sample data and of ARB memory contents.
    /// </summary>
    public enum DataType
    {
        Double,
        Float,
        DataType64,
        ArbWaveform,
        RawWaveform,
        Sequence
    }

    /// <summary>
    /// The modulation of a step. The configs carry the CRFSModulationType names and the source
    /// board's setup switches on the MOD_ names, so None, AM and FM are one value each.
    /// </summary>
    public enum CRFSModulationType
    {
        CRFSModulationTypeNone,
        CRFSModulationTypeAM,
        CRFSModulationTypeFM,
        CRFSModulationTypePM,
        MOD_IQ,
        MOD_None = CRFSModulationTypeNone,
        MOD_AM = CRFSModulationTypeAM,
        MOD_FM = CRFSModulationTypeFM
    }

    public enum CRFSNextTriggerAction
    {
        ntaNone,
        None,
        Silence,
        Restart,
        Sequence,
        Advance,
        Go,
        Hold
    }

    /// <summary>
    /// How a step plays. The list-sequence source times StepAndRepeat and StepAndStop steps by
    /// the mark period that the generator computes for the duration-only and play-count-only
    /// modes (a StepAndStop CW step loops, a stored waveform plays its count), so those names are
    /// one value each.
    /// </summary>
    public enum CRFSPlaybackMode
    {
        pmNone,
        Continuous,
        TriggerEach,
        Stepped,
        SegmentedContinuous,
        SegmentedStepped,
        StepAndRepeat,
        StepAndStop,
        HoldAndStop,
        HoldAndAbort,
        CRFSPlaybackModeDurationOnly = StepAndRepeat,
        CRFSPlaybackModeNumberOfPlayCountOnly = StepAndStop
    }

    public enum CRFSTriggerOutSelection
    {
        tosMarker1,
        TriggerInSource,
        UserDefinedData,
        UserDefinedDataMarker
    }

    public enum CRFSTriggerOutput
    {
        None,
        toOutput1,
        Out,
        Out1,
        Out2,
        In1,
        Both,
        PXI,
        PulseMarkers0
    }

    /// <summary>
    /// The source's trigger inputs. PimB2Source derives the PXI line as (value - 9), so
    /// Ext1_Pxi01 is 9 (PXI line 0) up to Ext1_Pxi08 at 16 (PXI line 7). The driver names one
    /// input in several ways (the trigger setup External1 and Software, the ARB source
    /// ExternalTrig1/ExternalTrig2/BusTrigger, the list source ExternalTrigger1/ExternalTrigger2,
    /// the PA-test setup Instr_Ext1TrigIn and SW), so those names are one value each.
    /// </summary>
    public enum CRFSTriggerSource
    {
        Immediate,
        Instr_Ext1TrigIn,
        Inter,
        SW,
        Software = SW,
        BusTrigger = SW,
        External1 = Instr_Ext1TrigIn,
        ExternalTrig1 = Instr_Ext1TrigIn,
        ExternalTrig2 = 8,
        Ext1_Pxi01 = 9,
        Ext1_Pxi02 = 10,
        Ext1_Pxi03 = 11,
        Ext1_Pxi04 = 12,
        Ext1_Pxi05 = 13,
        Ext1_Pxi06 = 14,
        Ext1_Pxi07 = 15,
        Ext1_Pxi08 = 16,
        ExternalTrigger1 = Instr_Ext1TrigIn,
        ExternalTrigger2 = ExternalTrig2,
        SigBus1 = 17,
        UserDefinedData,
        tsBus
    }

    /// <summary>
    /// The kind of a play step. The driver names one kind in several ways (the list-sequence
    /// source calls CW steps Alc, stored waveforms CustomWaveform, waveform sequences
    /// SoftwareSequence and mark-only steps BreakingPoint), so those names are one value.
    /// </summary>
    public enum CRFSWaveformType
    {
        cwNone,
        Cw,
        CW = Cw,
        Arb,
        Sequence,
        Cont_Mod,
        Alc = Cw,
        CustomWaveform = Arb,
        SoftwareSequence = Sequence,
        BreakingPoint,
        USERFILEIQ,
        SMERFILE,
        MEASEDIQ,
        CRFSWaveformTypeCW = Cw,
        CRFSWaveformTypeArb = Arb,
        CRFSWaveformTypeSequence = Sequence,
        CRFSWaveformTypeMarkOnly = BreakingPoint
    }

    public enum CRFSourceInputMode
    {
        none,
        CRFSourceInputModeDigitalIQ,
        CRFSourceInputModeAlternateChannel,
        alc1,
        eALC1_alternative1,
        wide1,
        wide2
    }

    public enum CRFSourceOutputMode
    {
        Main,
        RFOut,
        alternative0,
        alternative0aux1alternative1,
        CRFSourceOutputModeRFIQ,
        CRFSourceOutputModeUnused
    }

    /// <summary>
    /// The host's error builder: keeps every error, warning and information it is told, in order,
    /// readable through Entries.
    /// </summary>
    public class HadsErrorBuilder
    {
        public enum Severity
        {
            Error,
            ConstructionWarning,
            Information
        }

        /// <summary>
        /// One report: its severity, code (the report enum's value when one was given), report
        /// enum (or null) and texts.
        /// </summary>
        public class Entry
        {
            public Severity Severity { get; set; }
            public int Code { get; set; }
            public Enum Report { get; set; }
            public string Category { get; set; }
            public string Message { get; set; }
            public string Detail { get; set; }
        }

        private static readonly HadsErrorBuilder s_instance = new HadsErrorBuilder();
        private readonly List<Entry> m_entries = new List<Entry>();
        private readonly object m_lock = new object();

        public static HadsErrorBuilder Instance
        {
            get { return s_instance; }
        }

        public IReadOnlyList<Entry> Entries
        {
            get
            {
                lock (m_lock)
                {
                    return m_entries.ToArray();
                }
            }
        }

        public void Clear()
        {
            lock (m_lock)
            {
                m_entries.Clear();
            }
        }

        public void insertError(Enum report, string message)
        {
            Add(Severity.Error, report, message);
        }

        public void insertError(int errorCode, string category, string message, string detail)
        {
            Add(Severity.Error, errorCode, category, message, detail);
        }

        public void insertConstructionWarning(int errorCode, string category, string message, string detail)
        {
            Add(Severity.ConstructionWarning, errorCode, category, message, detail);
        }

        public void insertInformation(Enum report, string message)
        {
            Add(Severity.Information, report, message);
        }

        private void Add(Severity severity, Enum report, string message)
        {
            Add(new Entry
            {
                Severity = severity,
                Code = report == null ? 0 : Convert.ToInt32(report),
                Report = report,
                Category = report == null ? string.Empty : report.ToString(),
                Message = message,
                Detail = string.Empty
            });
        }

        private void Add(Severity severity, int code, string category, string message, string detail)
        {
            Add(new Entry
            {
                Severity = severity,
                Code = code,
                Category = category,
                Message = message,
                Detail = detail
            });
        }

        private void Add(Entry entry)
        {
            lock (m_lock)
            {
                m_entries.Add(entry);
            }
        }
    }

    /// <summary>
    /// The host's timing helpers.
    /// </summary>
    public static class Timing
    {
        /// <summary>
        /// A one-shot delay: SetDelay starts it, DelayDone tells whether the delay has passed.
        /// </summary>
        public class DelayTimer
        {
            private readonly Stopwatch m_watch = new Stopwatch();
            private double m_delaySeconds;

            public void SetDelay(double seconds)
            {
                m_delaySeconds = seconds;
                m_watch.Restart();
            }

            public bool DelayDone()
            {
                return m_watch.Elapsed.TotalSeconds >= m_delaySeconds;
            }
        }
    }
}

namespace Agilent.Physics.Logging
{
    /// <summary>
    /// The host's trace helper: writes to System.Diagnostics.Trace.
    /// </summary>
    public static class PhysicsTrace
    {
        public static void Trace(TraceEventType eventType, string message)
        {
            System.Diagnostics.Trace.WriteLine(eventType + ": " + message, "Physics");
        }

        public static void TraceException(string context, Exception exception)
        {
            System.Diagnostics.Trace.WriteLine(context + " " + exception, "Physics");
        }
    }
}
