// Stand-in for the source half of the simulated transceiver (the TRxModule.Source namespaces, its
// baseband generator board and the ARB memory manager).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Agilent.Common.MemoryManager
{
    /// <summary>
    /// A window on a managed array, as handed out by the ARB memory manager.
    /// </summary>
    public class ArraySegmentEx<T>
    {
        private readonly T[] m_array;
        private readonly int m_offset;
        private readonly int m_count;

        public ArraySegmentEx(int count)
            : this(new T[count], 0, count)
        {
        }

        public ArraySegmentEx(T[] array, int offset, int count)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }
            if (offset < 0 || count < 0 || offset + count > array.Length)
            {
                throw new ArgumentOutOfRangeException("count", "The segment does not fit in the array.");
            }
            m_array = array;
            m_offset = offset;
            m_count = count;
        }

        public int Count
        {
            get { return m_count; }
        }

        public int InnerLowerBound
        {
            get { return m_offset; }
        }

        /// <summary>
        /// Marks the segment as still in use, so the manager does not hand it out again.
        /// </summary>
        public bool KeepAlive { get; set; }

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return m_array[m_offset + index];
            }
            set
            {
                CheckIndex(index);
                m_array[m_offset + index] = value;
            }
        }

        public T[] InnerArray()
        {
            return m_array;
        }

        /// <summary>
        /// Copies count elements, converting each one when the element types differ.
        /// </summary>
        public void CopyTo<TDestination>(ArraySegmentEx<TDestination> destination, int sourceIndex, int destinationIndex, int count)
        {
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (sourceIndex < 0 || count < 0 || sourceIndex + count > m_count)
            {
                throw new ArgumentOutOfRangeException("sourceIndex");
            }
            if (destinationIndex < 0 || destinationIndex + count > destination.Count)
            {
                throw new ArgumentOutOfRangeException("destinationIndex");
            }
            for (int i = 0; i < count; i++)
            {
                object value = this[sourceIndex + i];
                destination[destinationIndex + i] = (TDestination)Convert.ChangeType(value, typeof(TDestination));
            }
        }

        private void CheckIndex(int index)
        {
            if (index < 0 || index >= m_count)
            {
                throw new IndexOutOfRangeException();
            }
        }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG
{
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;

    /// <summary>
    /// Signals the baseband generator can route to its arb controls.
    /// </summary>
    public enum SignalSources
    {
        Off,
        Low,
        High,
        Immediate,
        Program,
        Advanced,
        Trigger,
        Trig1,
        Trig2,
        External1,
        External2,
        Ext1TrigIn,
        Ext2TrigIn,
        Marker1,
        GEN_TRIG1,
        Gen_Dbg0,
        GEN_DBG1,
    }

    /// <summary>
    /// Role of the module in a multi-module (MIMO) synchronisation.
    /// </summary>
    public enum eMimoRole
    {
        mimoStandalone,
        mimoGroupOneMaster,
        mimoGroupOne,
        mimoGroupTwoMaster,
        mimoGroupTwo,
        mimoGroupThreeMaster,
        mimoGroupThree,
        Manager,
        TxClient,
    }

    /// <summary>
    /// Routing of the signals that control arb playback.
    /// </summary>
    public class BbgSignalRouting
    {
        public SignalSources ArbRestart { get; set; }
        public SignalSources SeqAdvance { get; set; }
        public SignalSources Pause { get; set; }
        public SignalSources Stop { get; set; }
        public SignalSources User0 { get; set; }
        public SignalSources User1 { get; set; }

        /// <summary>
        /// Routes every control signal to Off.
        /// </summary>
        public void Reset()
        {
            ArbRestart = SignalSources.Off;
            SeqAdvance = SignalSources.Off;
            Pause = SignalSources.Off;
            Stop = SignalSources.Off;
            User0 = SignalSources.Off;
            User1 = SignalSources.Off;
        }
    }

    /// <summary>
    /// The field mark 0 mask of the baseband generator.
    /// </summary>
    public class BbgMarkMask
    {
        public int SequenceMark { get; set; }

        public void ClearMask()
        {
            SequenceMark = 0;
        }
    }

    /// <summary>
    /// The baseband generator board of the source: arb channels, playback control, user registers
    /// and trigger routing.
    /// </summary>
    public class BBG_SubModule
    {
        public enum TrigSource
        {
            Immediate,
            SoftwareTrigger,
            Ext2,
            SigBus1,
            ExternalTrigger,
            TimeTrigger,
            CoherentArb,
        }

        public enum ModulationTypes
        {
            Amplitude,
            FrequencyModulation,
            ArbData,
        }

        public enum Inputs
        {
            ALC1,
            LocalFeedback,
            ExternalFeedback,
            LocalWideband,
            ExternalWideband,
        }

        public enum Outputs
        {
            Main,
            Aux1,
            Aux2,
            Aux3,
        }

        // Status register bit read back by ReadStatus.
        private const int StatusIdle = 16;
        // Command words understood by SendCommand.
        private const int CommandStartPlayback = 1;
        private const int CommandForceTrigger = 0x10000000;
        private const int ChannelCount = 2;
        private const double TriggerDelayPrecision = 10e-9;

        private readonly SourceModule m_module;
        private readonly Dictionary<long, int> m_userRegisters = new Dictionary<long, int>();
        private bool m_waitingForTrigger;
        private bool m_syncIsRef10;
        private bool m_syncEnabled;
        private int m_syncConnectedModules;

        internal BBG_SubModule(SourceModule module)
        {
            m_module = module;
            Signal = new BbgSignalRouting();
            FeldMark0Mask = new BbgMarkMask();
            TriggerSource = TrigSource.Immediate;
            Channels = new HADS.SigGen.SourceChannel[ChannelCount];
            for (int i = 0; i < ChannelCount; i++)
            {
                Channels[i] = new HADS.SigGen.SourceChannel();
            }
            AvailablePeerToPeerPorts = new Agilent.ObtPhysics.ModuleDriver.TRxModule.Peer2Peer.IPeerToPeerPort[]
            {
                new Agilent.ObtPhysics.ModuleDriver.TRxModule.Peer2Peer.StreamingPeerToPeerPort(0, "Master", true, 0),
            };
        }

        public HADS.SigGen.SourceChannel[] Channels { get; private set; }

        public BbgSignalRouting Signal { get; private set; }

        public BbgMarkMask FeldMark0Mask { get; private set; }

        /// <summary>
        /// The source-state events of the module (the same object as SourceModule.CoreEvents).
        /// </summary>
        public SourceEvents CoreEvents
        {
            get { return m_module.CoreEvents; }
        }

        public Agilent.ObtPhysics.ModuleDriver.TRxModule.Peer2Peer.IPeerToPeerPort[] AvailablePeerToPeerPorts { get; private set; }

        public TrigSource TriggerSource { get; set; }

        public double BasebandDelay { get; set; }

        public bool EnableCCTrim { get; set; }

        public bool SyncAssertQueueEnabled { get; set; }

        public bool TriggerQueueEnabled { get; set; }

        public int Trigger2DelayEnabled { get; set; }

        public uint Trigger2DelayCount { get; set; }

        public int Trigger3DelayEnabled { get; set; }

        public uint Trigger3DelayCount { get; set; }

        public int DataDelayCount { get; set; }

        public int NoDelayMarkMask { get; set; }

        public uint SequenceAbortInterval { get; set; }

        public HADS.SigGen.DelayedLoad DelayedLoad { get; set; }

        /// <summary>
        /// Step of the external trigger delay counters, in seconds.
        /// </summary>
        public double ExternalTriggerDelayPrecision
        {
            get { return TriggerDelayPrecision; }
        }

        /// <summary>
        /// The largest delay the 32-bit delay counters can hold, in seconds.
        /// </summary>
        public double MaxExternalTriggerDelay
        {
            get { return TriggerDelayPrecision * UInt32.MaxValue; }
        }

        /// <summary>
        /// True while the arb plays samples out.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// The simulated module is not in a chassis, so it reports slot 0.
        /// </summary>
        public int GetSlot()
        {
            return 0;
        }

        /// <summary>
        /// A standalone module is number 0 of its synchronisation group.
        /// </summary>
        public int GetZeroIndexModuleNumber()
        {
            return 0;
        }

        /// <summary>
        /// How often the MIMO synchronisation has been set up (or set up again).
        /// </summary>
        public int SyncSetups { get; private set; }

        public void SetupSyncForMIMO(bool isRef10, bool syncEnable, int connectedModules, bool apply)
        {
            SyncSetups++;
            m_syncIsRef10 = isRef10;
            m_syncEnabled = syncEnable;
            m_syncConnectedModules = connectedModules;
        }

        internal void ReapplySync()
        {
            SetupSyncForMIMO(m_syncIsRef10, m_syncEnabled, m_syncConnectedModules, true);
        }

        /// <summary>
        /// The simulated board takes each setting as it is written, so there is nothing to send.
        /// </summary>
        public void Apply(bool force)
        {
        }

        public void Start()
        {
            // With a software trigger source the arb waits for the trigger before it plays.
            if (TriggerSource == TrigSource.SoftwareTrigger)
            {
                m_waitingForTrigger = true;
            }
            else
            {
                IsRunning = true;
            }
        }

        public void Stop()
        {
            IsRunning = false;
            m_waitingForTrigger = false;
        }

        public void StartSourcePlay()
        {
            IsRunning = true;
            m_waitingForTrigger = false;
        }

        public void ClearSourcePlay()
        {
            Stop();
        }

        public void SendCommand(int command)
        {
            if (command == CommandStartPlayback)
            {
                StartSourcePlay();
            }
            else if (command == CommandForceTrigger && (m_waitingForTrigger || Signal.ArbRestart == SignalSources.High))
            {
                // A forced trigger starts a waiting arb, and restarts it while the restart signal
                // follows the software trigger (High).
                StartSourcePlay();
            }
        }

        public int ReadStatus()
        {
            return IsRunning ? 0 : StatusIdle;
        }

        /// <summary>
        /// The simulated board latches no event bits of its own (the source-state events are
        /// raised through SourceEvents), so there is nothing to clear.
        /// </summary>
        public void ClearEvent(long eventMask)
        {
        }

        /// <summary>
        /// Takes effect at once; while a control stream records, the write is also a step of it.
        /// </summary>
        public void WriteUserRegister(long register, int value)
        {
            m_userRegisters[register] = value;
            m_module.RecordingControl.AddStep("UserRegister:" + register + "=" + value, () => m_userRegisters[register] = value);
        }

        public int ReadUserRegister(long register)
        {
            int value;
            return m_userRegisters.TryGetValue(register, out value) ? value : 0;
        }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Source
{
    using Agilent.ModularInstruments.Receiver;
    using Agilent.ModularInstruments.Trigger;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio;
    using HADS.SigGen;
    using Moonstone = Agilent.ModularInstruments.M9214.MoonstoneAPI;

    /// <summary>
    /// Event bits of the source-state event register.
    /// </summary>
    public enum SourceEventBits
    {
        User2,
    }

    /// <summary>
    /// The source-state events of the module. The simulated module raises them only when a caller
    /// asks through the Raise methods.
    /// </summary>
    public class SourceEvents
    {
        private readonly object m_lock = new object();
        private readonly HashSet<SourceEventBits> m_latched = new HashSet<SourceEventBits>();

        public event EventHandler Arm;
        public event EventHandler Trig;
        public event EventHandler Run;
        public event EventHandler UserEvent2;

        public void ClearEvent(SourceEventBits eventBits)
        {
            lock (m_lock)
            {
                m_latched.Remove(eventBits);
            }
        }

        public void RaiseArm()
        {
            EventHandler handler = Arm;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void RaiseTrig()
        {
            EventHandler handler = Trig;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void RaiseRun()
        {
            EventHandler handler = Run;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void RaiseUserEvent2()
        {
            lock (m_lock)
            {
                m_latched.Add(SourceEventBits.User2);
            }
            EventHandler handler = UserEvent2;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// The modulator board: its LO lock and reference events, raised only through the Raise
    /// methods. A missing or recovered external reference also sets or clears the transceiver's
    /// ExtRefMissingFlag.
    /// </summary>
    public class SourceModulator
    {
        private readonly Transceiver m_transceiver;

        internal SourceModulator(Transceiver transceiver)
        {
            m_transceiver = transceiver;
        }

        public event EventHandler Lo1Unlock;
        public event EventHandler Lo1Lock;
        public event EventHandler ExtRefMissing;
        public event EventHandler ExtRefRecover;

        public void RaiseLo1Unlock()
        {
            Raise(Lo1Unlock);
        }

        public void RaiseLo1Lock()
        {
            Raise(Lo1Lock);
        }

        public void RaiseExtRefMissing()
        {
            SetExtRefMissingFlag(true);
            Raise(ExtRefMissing);
        }

        public void RaiseExtRefRecover()
        {
            SetExtRefMissingFlag(false);
            Raise(ExtRefRecover);
        }

        private void SetExtRefMissingFlag(bool missing)
        {
            if (m_transceiver != null)
            {
                m_transceiver.ExtRefMissingFlag = missing;
            }
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// The RF input/output board as the source sees it.
    /// </summary>
    public class SourceRfio
    {
        public int HardwareID
        {
            get { return 175; }
        }

        /// <summary>
        /// Board temperature in degrees Celsius; the simulated board stays at room temperature.
        /// </summary>
        public double Temperature
        {
            get { return 25.0; }
        }
    }

    /// <summary>
    /// IQ impairment (gain balance) settings.
    /// </summary>
    public class SourceImpairments
    {
        public double Ratio { get; set; }
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// Builds a waveform sequence step by step and stores it in the module's catalogue on End.
    /// </summary>
    public class SourceSequenceEditor
    {
        private readonly SourceModule m_module;
        private string m_name;
        private List<SourceModule.SequenceStep> m_steps;

        internal SourceSequenceEditor(SourceModule module)
        {
            m_module = module;
        }

        /// <summary>
        /// Repetitions of the step added last.
        /// </summary>
        public int StepRepetitions
        {
            get { return CurrentStep().Repetitions; }
            set
            {
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value", "A step plays at least once.");
                }
                CurrentStep().Repetitions = value;
            }
        }

        public void Create(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A sequence needs a name.", "name");
            }
            m_name = name;
            m_steps = new List<SourceModule.SequenceStep>();
        }

        public void AddStep(string name)
        {
            if (m_steps == null)
            {
                throw new InvalidOperationException("No sequence is being created.");
            }
            m_steps.Add(new SourceModule.SequenceStep(name));
        }

        public void AddSegment(string waveformName)
        {
            if (!m_module.ContainsWaveform(waveformName))
            {
                throw new ArgumentException("Waveform '" + waveformName + "' is not in the catalogue.", "waveformName");
            }
            CurrentStep().Segments.Add(waveformName);
        }

        /// <summary>
        /// Stores the sequence being created in the catalogue, replacing one of the same name.
        /// </summary>
        public void End()
        {
            if (m_steps == null)
            {
                throw new InvalidOperationException("No sequence is being created.");
            }
            if (m_steps.Count == 0 || m_steps.Any(s => s.Segments.Count == 0))
            {
                throw new InvalidOperationException("Sequence '" + m_name + "' has a step without a segment.");
            }
            m_module.StoreSequence(m_name, m_steps);
            m_name = null;
            m_steps = null;
        }

        /// <summary>
        /// Removes a stored sequence; a name that is not stored is ignored.
        /// </summary>
        public void Remove(string name)
        {
            m_module.RemoveSequence(name);
        }

        private SourceModule.SequenceStep CurrentStep()
        {
            if (m_steps == null || m_steps.Count == 0)
            {
                throw new InvalidOperationException("No sequence step has been added.");
            }
            return m_steps[m_steps.Count - 1];
        }
    }

    /// <summary>
    /// The licensed-waveform slots of the module. No waveform licence is installed, so every
    /// slot reads as unlicensed and changes to a slot are refused.
    /// </summary>
    public class WaveformLicenseCatalog
    {
        private const string Unlicensed = "Unlicensed";

        public string Summary
        {
            get { return "No waveform licence is installed."; }
        }

        public void LockSlot(ushort index)
        {
            throw Refused(index);
        }

        public void UpdateSlot(ushort index, string fileName)
        {
            throw Refused(index);
        }

        public void RestoreSlot(ushort index, string directoryName)
        {
            throw Refused(index);
        }

        public void ReadSlot(ushort index, out string status, out string time, out string fileName, out string waveformIdentifier)
        {
            status = Unlicensed;
            time = string.Empty;
            fileName = string.Empty;
            waveformIdentifier = string.Empty;
        }

        private static Exception Refused(ushort index)
        {
            return new InvalidOperationException(string.Format("Waveform licence slot {0}: no waveform licence is installed.", index));
        }
    }

    /// <summary>
    /// The source half of the simulated transceiver. It keeps every setting written to it, holds
    /// a catalogue of waveforms and sequences in the ARB memory of its baseband generator, and
    /// raises its events only through the Raise methods.
    /// </summary>
    public class SourceModule : Agilent.ObtPhysics.ModuleDriver.TRxModule.Common.CommonParentModule
    {
        // Trigger lines 0 to 6 are the shared input, input 2, SigBus, shared output, the marker
        // output (ICoreTriggerIndex.Out1) and PXI lines the driver programs; the dedicated input
        // and the ADC trigger follow them.
        public enum SourceTriggerCoreIndexes
        {
            TrigInDedicated = 7,
            ADCTrigger = 8,
        }

        /// <summary>
        /// Lines 0 to 6, the dedicated input and the ADC trigger.
        /// </summary>
        protected override int TriggerLineCount
        {
            get { return (int)SourceTriggerCoreIndexes.ADCTrigger + 1; }
        }

        public enum eRfBlankingMode
        {
            Off,
            UseMarkers,
        }

        public enum eRfBlankingTriggerSource
        {
            NotUsed,
        }

        private const int BytesPerSample = 8;
        private const double DefaultArbSampleRate = 200e6;

        private readonly object m_lock = new object();
        private readonly Dictionary<string, CatalogWaveform> m_waveforms = new Dictionary<string, CatalogWaveform>();
        private readonly Dictionary<string, List<SequenceStep>> m_sequences = new Dictionary<string, List<SequenceStep>>();
        // Name of the waveform or sequence the arb plays, or null.
        private string m_playingWaveform;
        private readonly List<Tuple<double, double, bool>> m_recordedRf = new List<Tuple<double, double, bool>>();
        private bool m_recordingRf;

        public SourceModule(Transceiver transceiver)
            : base(transceiver)
        {
            CoreEvents = new SourceEvents();
            BBG = new BBG_SubModule(this);
            Modulator = new SourceModulator(transceiver);
            RFIO = new SourceRfio();
            Impairments = new SourceImpairments();
            Sequence = new SourceSequenceEditor(this);
            WaveformLicenseCatalog = new WaveformLicenseCatalog();
            MimoRole = eMimoRole.mimoStandalone;
            RmsModulation = 1.0;
            // Starting the recorded control stream arms the source: the module raises ARM.
            RecordingControl.Started += (sender, e) => CoreEvents.RaiseArm();
        }

        #region Boards and parts

        public BBG_SubModule BBG { get; private set; }

        public SourceModulator Modulator { get; private set; }

        public SourceRfio RFIO { get; private set; }

        public SourceImpairments Impairments { get; private set; }

        public SourceEvents CoreEvents { get; private set; }

        public SourceSequenceEditor Sequence { get; private set; }

        public WaveformLicenseCatalog WaveformLicenseCatalog { get; private set; }

        /// <summary>
        /// The calibration models of the source (the module's CalModel).
        /// </summary>
        public Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Common.CalModelCollection SourceCalibrationModel
        {
            get { return CalModel; }
        }

        #endregion

        #region Settings

        public RFIOPort PortOut { get; set; }

        public eMimoRole MimoRole { get; set; }

        /// <summary>
        /// Carrier frequency in Hz.
        /// </summary>
        public double Frequency { get; set; }

        public double BasebandFrequencyOffset { get; set; }

        /// <summary>
        /// RF output level in dBm; the output power is PowerLevel + BasebandPowerOffset.
        /// </summary>
        public double PowerLevel { get; set; }

        public double BasebandPowerOffset { get; set; }

        public double RmsModulation { get; set; }

        /// <summary>
        /// RF output on. OutputEnabled is the same setting.
        /// </summary>
        public bool RFStateOn { get; set; }

        public bool OutputEnabled
        {
            get { return RFStateOn; }
            set { RFStateOn = value; }
        }

        public bool ModulationStateOn { get; set; }

        public bool ARBStateOn { get; set; }

        public bool UseRfResponseCorrection { get; set; }

        public bool UseResidualErrorCorrection { get; set; }

        public bool OptimizeForIM3 { get; set; }

        public bool StartPlaybackOn10MHzClock { get; set; }

        public eRfBlankingMode RfBlankingMode { get; set; }

        public eRfBlankingTriggerSource RfBlankingTriggerSource { get; set; }

        /// <summary>
        /// True while the baseband generator plays samples out.
        /// </summary>
        public bool IsPlaying
        {
            get { return BBG.IsRunning; }
        }

        /// <summary>
        /// Name of the waveform or sequence last started, or null after StopModulation.
        /// </summary>
        public string PlayingWaveform
        {
            get { lock (m_lock) { return m_playingWaveform; } }
        }

        #endregion

        /// <summary>
        /// Stops playback before the module closes.
        /// </summary>
        public override void Close()
        {
            StopModulation();
            base.Close();
        }

        #region Events

        public event EventHandler TemperatureAlarmDetectedReportHandler;
        public event EventHandler TemperatureAlarmClearedReportHandler;
        public event EventHandler TemperatureOverDetectedReportHandler;

        public void RaiseTemperatureAlarmDetected()
        {
            Raise(TemperatureAlarmDetectedReportHandler);
        }

        public void RaiseTemperatureAlarmCleared()
        {
            Raise(TemperatureAlarmClearedReportHandler);
        }

        public void RaiseTemperatureOverDetected()
        {
            Raise(TemperatureOverDetectedReportHandler);
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Synchronisation, timer and control stream

        /// <summary>
        /// Sets the 10 MHz synchronisation reference up again with the last MIMO settings.
        /// </summary>
        public void InitializeSyncRef10()
        {
            BBG.ReapplySync();
        }

        /// <summary>
        /// Starts the module timer; in a recorded control stream the start is recorded.
        /// </summary>
        public void StartTimer(double period)
        {
            if (period <= 0)
            {
                throw new ArgumentOutOfRangeException("period", "The timer period must be positive.");
            }
            RecordingControl.AddStep("Timer:" + period.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The RF settings (frequency, level, RF on) of the last recorded control stream, in the
        /// order they were applied while it was recorded.
        /// </summary>
        public IList<Tuple<double, double, bool>> RecordedRfSettings
        {
            get { return m_recordedRf.AsReadOnly(); }
        }

        /// <summary>
        /// Settings take effect as they are written; while a control stream is recorded, each
        /// applied change of the RF setting goes into it.
        /// </summary>
        public override void Apply(bool force = false)
        {
            if (!RecordingControl.Record)
            {
                m_recordingRf = false;
                return;
            }
            if (!m_recordingRf)
            {
                m_recordedRf.Clear();
                m_recordingRf = true;
            }
            Tuple<double, double, bool> rf = Tuple.Create(Frequency, PowerLevel, OutputEnabled);
            if (m_recordedRf.Count == 0 || !m_recordedRf[m_recordedRf.Count - 1].Equals(rf))
            {
                m_recordedRf.Add(rf);
            }
        }

        #endregion

        #region Waveform catalogue and playback

        public void UploadArbD(string name, double[] interleavedIQ, double sampleRate, double rms, double scale)
        {
            AddWaveform(name, interleavedIQ, null, sampleRate, rms, scale, Marker.None, Marker.None);
        }

        public void UploadArbDm(string name, double[] interleavedIQ, double sampleRate, double rms, double scale,
            byte[] markers, SigGenMarker rfBlankingMarker, Marker alcHoldMarker, bool secure, string waveformIdentifier, int licenseSlot)
        {
            if (markers != null && markers.Length != interleavedIQ.Length / 2)
            {
                throw new ArgumentException("There must be one marker byte per IQ sample.", "markers");
            }
            Marker rfMarker;
            if (!Enum.TryParse(rfBlankingMarker.ToString(), out rfMarker))
            {
                rfMarker = Marker.None;
            }
            AddWaveform(name, interleavedIQ, markers, sampleRate, rms, scale, rfMarker, alcHoldMarker);
        }

        public void UploadArbF(string name, float[] interleavedIQ, double sampleRate, double rms, double scale)
        {
            AddWaveform(name, interleavedIQ.Select(v => (double)v).ToArray(), null, sampleRate, rms, scale, Marker.None, Marker.None);
        }

        public void UploadArbS(string name, short[] interleavedIQ, double sampleRate, double rms, double scale)
        {
            AddWaveform(name, interleavedIQ.Select(v => v / 32768.0).ToArray(), null, sampleRate, rms, scale, Marker.None, Marker.None);
        }

        /// <summary>
        /// Loads a waveform file of interleaved big-endian 16-bit I/Q values, played at the
        /// default arb sample rate.
        /// </summary>
        public void LoadVsgWaveform(string name, string filePath, string fileName)
        {
            double[] iq = ReadWaveformFile(filePath, fileName);
            AddWaveform(name, iq, null, DefaultArbSampleRate, RmsOf(iq), 1.0, Marker.None, Marker.None);
        }

        /// <summary>
        /// Loads timeToLoad seconds of a waveform file, starting startTime seconds into it.
        /// </summary>
        public void LoadShortVsgWaveform(string name, string filePath, string fileName, double startTime, double timeToLoad)
        {
            double[] iq = ReadWaveformFile(filePath, fileName);
            long first = (long)Math.Round(startTime * DefaultArbSampleRate);
            long count = (long)Math.Round(timeToLoad * DefaultArbSampleRate);
            long samples = iq.Length / 2;
            if (startTime < 0 || timeToLoad <= 0 || first + count > samples)
            {
                throw new ArgumentOutOfRangeException("timeToLoad", "The requested part lies outside the waveform file.");
            }
            double[] part = new double[count * 2];
            Array.Copy(iq, first * 2, part, 0, count * 2);
            AddWaveform(name, part, null, DefaultArbSampleRate, RmsOf(part), 1.0, Marker.None, Marker.None);
        }

        public void ArbInformation(string name, ref double sampleRate, ref double rms)
        {
            double scale = 0;
            Marker rfMarker = Marker.None;
            Marker alcMarker = Marker.None;
            ArbInformation(name, ref sampleRate, ref rms, ref scale, ref rfMarker, ref alcMarker);
        }

        /// <summary>
        /// Reports a catalogued waveform, or the first waveform of a catalogued sequence.
        /// </summary>
        public void ArbInformation(string name, ref double sampleRate, ref double rms, ref double scale, ref Marker rfMarker, ref Marker alcMarker)
        {
            lock (m_lock)
            {
                CatalogWaveform waveform = FindWaveformOrFirstOfSequence(name);
                sampleRate = waveform.SampleRate;
                rms = waveform.Rms;
                scale = waveform.Scale;
                rfMarker = waveform.RfMarker;
                alcMarker = waveform.AlcMarker;
            }
        }

        public void EditArbInformation(string name, double sampleRate, double rms, double scale)
        {
            lock (m_lock)
            {
                CatalogWaveform waveform = FindWaveform(name);
                waveform.SampleRate = sampleRate;
                waveform.Rms = rms;
                waveform.Scale = scale;
            }
        }

        /// <summary>
        /// One line per waveform, "name,samples,sampleRate,rms,scale", then one per sequence,
        /// "name,samples" with the samples of one pass.
        /// </summary>
        public string CatalogContents()
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            StringBuilder contents = new StringBuilder();
            lock (m_lock)
            {
                foreach (CatalogWaveform waveform in m_waveforms.Values)
                {
                    contents.AppendLine(string.Format(culture, "{0},{1},{2},{3},{4}",
                        waveform.Name, waveform.Samples, waveform.SampleRate, waveform.Rms, waveform.Scale));
                }
                foreach (KeyValuePair<string, List<SequenceStep>> sequence in m_sequences)
                {
                    ulong samples = 0;
                    foreach (SequenceStep step in sequence.Value)
                    {
                        samples += (ulong)step.Repetitions * (ulong)step.Segments.Sum(s => (long)m_waveforms[s].Samples);
                    }
                    contents.AppendLine(string.Format(culture, "{0},{1}", sequence.Key, samples));
                }
            }
            return contents.ToString();
        }

        /// <summary>
        /// Removes every waveform and sequence and frees their ARB memory.
        /// </summary>
        public void ClearModulationCatalog()
        {
            lock (m_lock)
            {
                if (m_playingWaveform != null)
                {
                    StopModulation();
                }
                foreach (CatalogWaveform waveform in m_waveforms.Values)
                {
                    Arb.DramSegmentList.Remove(waveform.Segment);
                }
                m_waveforms.Clear();
                m_sequences.Clear();
            }
        }

        /// <summary>
        /// Removes a waveform, frees its memory and drops the sequences that use it. With
        /// ignoreMissing a name that is not in the catalogue is skipped, otherwise it throws.
        /// </summary>
        public void RemoveArb(string name, bool ignoreMissing)
        {
            lock (m_lock)
            {
                CatalogWaveform waveform;
                if (name == null || !m_waveforms.TryGetValue(name, out waveform))
                {
                    if (ignoreMissing)
                    {
                        return;
                    }
                    throw new ArgumentException("Waveform '" + name + "' is not in the catalogue.", "name");
                }
                string[] users = m_sequences.Where(sequence => sequence.Value.Any(step => step.Segments.Contains(name)))
                    .Select(sequence => sequence.Key).ToArray();
                foreach (string sequenceName in users)
                {
                    RemoveSequence(sequenceName);
                }
                if (m_playingWaveform == name)
                {
                    StopModulation();
                }
                Arb.DramSegmentList.Remove(waveform.Segment);
                m_waveforms.Remove(name);
            }
        }

        /// <summary>
        /// ARB memory in bytes: free, taken by catalogued waveforms, and the largest free block.
        /// </summary>
        public void CheckAvailableMemory(out long available, out long allocated, out long largestBlock)
        {
            lock (m_lock)
            {
                available = (long)Arb.DramSegmentList.FreeSpace * BytesPerSample;
                largestBlock = (long)Arb.DramSegmentList.MaxFreeBlock * BytesPerSample;
                allocated = m_waveforms.Values.Sum(w => (long)w.Samples) * BytesPerSample;
            }
        }

        public void PlayArb(string name, StartTriggerType startEvent)
        {
            lock (m_lock)
            {
                FindWaveform(name);
                StartPlaying(name, startEvent);
            }
        }

        /// <summary>
        /// Plays the first duration seconds of a waveform.
        /// </summary>
        public void PlayArbSubset(string name, double duration, StartTriggerType startEvent)
        {
            lock (m_lock)
            {
                CatalogWaveform waveform = FindWaveform(name);
                if (duration <= 0 || duration * waveform.SampleRate > waveform.Samples)
                {
                    throw new ArgumentOutOfRangeException("duration", "The subset must lie within the waveform.");
                }
                StartPlaying(name, startEvent);
            }
        }

        public void PlaySequence(string name, StartTriggerType startEvent)
        {
            lock (m_lock)
            {
                if (!m_sequences.ContainsKey(name))
                {
                    throw new ArgumentException("Sequence '" + name + "' is not in the catalogue.", "name");
                }
                StartPlaying(name, startEvent);
            }
        }

        public void StopModulation()
        {
            BBG.Stop();
            m_playingWaveform = null;
        }

        internal bool ContainsWaveform(string name)
        {
            lock (m_lock)
            {
                return name != null && m_waveforms.ContainsKey(name);
            }
        }

        internal void StoreSequence(string name, List<SequenceStep> steps)
        {
            lock (m_lock)
            {
                m_sequences[name] = steps;
            }
        }

        internal void RemoveSequence(string name)
        {
            lock (m_lock)
            {
                if (name != null && m_sequences.Remove(name) && m_playingWaveform == name)
                {
                    StopModulation();
                }
            }
        }

        private HADS.SigGen.Arb Arb
        {
            get { return BBG.Channels[0].Arb; }
        }

        private void StartPlaying(string name, StartTriggerType startEvent)
        {
            BBG.Stop();
            m_playingWaveform = name;
            if (startEvent == StartTriggerType.None)
            {
                BBG.StartSourcePlay();
            }
            else
            {
                BBG.Start();
            }
        }

        private void AddWaveform(string name, double[] interleavedIQ, byte[] markers, double sampleRate, double rms, double scale,
            Marker rfMarker, Marker alcMarker)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A waveform needs a name.", "name");
            }
            if (interleavedIQ.Length == 0 || interleavedIQ.Length % 2 != 0)
            {
                throw new ArgumentException("The waveform must hold whole I/Q pairs.", "interleavedIQ");
            }
            if (sampleRate <= 0 || sampleRate > DefaultArbSampleRate)
            {
                throw new ArgumentOutOfRangeException("sampleRate", "The arb sample rate must lie in (0, 200 MHz].");
            }
            uint samples = (uint)(interleavedIQ.Length / 2);
            lock (m_lock)
            {
                RemoveArb(name, true);
                if (samples > (ulong)Arb.DramSegmentList.MaxFreeBlock)
                {
                    Arb.PackDram();
                }
                if (samples > (ulong)Arb.DramSegmentList.MaxFreeBlock)
                {
                    throw new InvalidOperationException(string.Format(
                        "ARB memory full: waveform '{0}' needs {1} bytes.", name, (long)samples * BytesPerSample));
                }
                Moonstone.MemorySegment segment = new Moonstone.MemorySegment(samples, Moonstone.ArbDataFormat.Interleaved32);
                Arb.DramSegmentList.Add(segment);
                Arb.SetMemory<double>(segment, 0, new ArraySegment<double>(interleavedIQ),
                    new ArraySegment<byte>(markers ?? new byte[samples]), false);
                m_waveforms[name] = new CatalogWaveform
                {
                    Name = name,
                    Segment = segment,
                    Samples = samples,
                    SampleRate = sampleRate,
                    Rms = rms,
                    Scale = scale,
                    RfMarker = rfMarker,
                    AlcMarker = alcMarker,
                };
            }
        }

        private CatalogWaveform FindWaveform(string name)
        {
            CatalogWaveform waveform;
            if (name == null || !m_waveforms.TryGetValue(name, out waveform))
            {
                throw new ArgumentException("Waveform '" + name + "' is not in the catalogue.", "name");
            }
            return waveform;
        }

        private CatalogWaveform FindWaveformOrFirstOfSequence(string name)
        {
            List<SequenceStep> steps;
            if (name != null && m_sequences.TryGetValue(name, out steps))
            {
                return FindWaveform(steps[0].Segments[0]);
            }
            return FindWaveform(name);
        }

        private static double[] ReadWaveformFile(string filePath, string fileName)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(filePath ?? string.Empty, fileName));
            if (bytes.Length == 0 || bytes.Length % 4 != 0)
            {
                throw new InvalidDataException("Waveform file '" + fileName + "' does not hold whole 16-bit I/Q pairs.");
            }
            double[] iq = new double[bytes.Length / 2];
            for (int i = 0; i < iq.Length; i++)
            {
                short value = (short)((bytes[2 * i] << 8) | bytes[2 * i + 1]);
                iq[i] = value / 32768.0;
            }
            return iq;
        }

        /// <summary>
        /// RMS of the I/Q magnitude relative to the peak magnitude (1 for a constant envelope).
        /// </summary>
        private static double RmsOf(double[] interleavedIQ)
        {
            double sum = 0;
            double peak = 0;
            for (int i = 0; i < interleavedIQ.Length; i += 2)
            {
                double power = interleavedIQ[i] * interleavedIQ[i] + interleavedIQ[i + 1] * interleavedIQ[i + 1];
                sum += power;
                peak = Math.Max(peak, power);
            }
            return peak > 0 ? Math.Sqrt(sum / (interleavedIQ.Length / 2) / peak) : 1.0;
        }

        private class CatalogWaveform
        {
            public string Name;
            public Moonstone.MemorySegment Segment;
            public uint Samples;
            public double SampleRate;
            public double Rms;
            public double Scale;
            public Marker RfMarker;
            public Marker AlcMarker;
        }

        internal class SequenceStep
        {
            public SequenceStep(string name)
            {
                Name = name;
                Segments = new List<string>();
                Repetitions = 1;
            }

            public string Name { get; private set; }
            public List<string> Segments { get; private set; }
            public int Repetitions { get; set; }
        }

        #endregion
    }
}
