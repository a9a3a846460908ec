namespace Agilent.ObtPhysics
{
    using Agilent.Common.MemoryManager;
    using Agilent.ModularInstruments.Core;
    using Agilent.ModularInstruments.Core.Module;
    using Agilent.ModularInstruments.Core.Utility;
    using Agilent.ModularInstruments.M9214.MoonstoneAPI;
    using Agilent.ModularInstruments.Receiver;
    using Agilent.ModularInstruments.Trigger;
    using Agilent.ObtPhysics.Mpa;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Common;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Common;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
    using Agilent.ObtPhysics.ReferenceControl;
    using Agilent.ObtPhysics.SigGen;
    using Agilent.Physics;
    using Agilent.Physics.Logging;
    using Agilent.SAPhysics;
    using Agilent.SAPhysics.CRFSArbMemoryConfigure;
    using Agilent.SAPhysics.CRFSPlay;
    using Agilent.SAPhysics.PowerServo;
    using HADS.SigGen;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;
    using TriggerMode = Agilent.ModularInstruments.Trigger.TriggerMode;
    using TriggerSource = Agilent.ModularInstruments.Trigger.TriggerSource;
    using TriggerTermination = Agilent.ModularInstruments.Trigger.TriggerTermination;
    using TriggerTimeoutMode = Agilent.ModularInstruments.Trigger.TriggerTimeoutMode;
    using TrigSource = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG.BBG_SubModule.TrigSource;

    /// <summary>
    /// Most members forward to m_source or to the arb manager and generators built in the
    /// constructor, so they depend on construction having succeeded and on Shutdown not having run
    /// yet.
    /// </summary>
    public class PimB2Source : PimObject, IPimSource, IPimDiagAccess, IPimSharingResources, IPimLedControl, ICapability
    {
        /// <summary>
        /// Taken from the transceiver passed to the constructor and set to null by Shutdown; IsOpen
        /// reports whether it is still set.
        /// </summary>
        private Agilent.ObtPhysics.ModuleDriver.TRxModule.Source.SourceModule m_source;
        /// <summary>
        /// Used only when UseExternalSwitchBox is true: SetupSignalGenerationConfiguration calls
        /// UpdateTxTemperature and GetTxCorrection on it and SetupSignalGeneration calls SetupTx,
        /// so it must be assigned before InitiateSignalGeneration in that mode.
        /// </summary>
        public Agilent.ObtPhysics.Mpa.IMpa Mpa { get; set; }
        /// <summary>
        /// Set at the end of a successful InitiateSignalGeneration and cleared by
        /// CleanupSignalGeneration; SetupSignalGeneration and StartSignalGeneration call
        /// abortRequested on it without a null check, so each play needs a successful Initiate
        /// before them.
        /// </summary>
        private Agilent.Physics.AbortHandler m_CurrentAbortHandler = null;
        /// <summary>
        /// Shared by both generators and used directly by LoadArb, InitiateArbWaveform and the
        /// delete and find methods, so waveforms registered here are visible to whichever generator
        /// plays.
        /// </summary>
        private Agilent.ObtPhysics.SigGen.SigGenFeldsparArbManager m_arbManager;
        private SigGenTrigger m_sigGenTrigger;
        private SigGenMonitor m_sigGenMonitor;
        /// <summary>
        /// Holds whichever of m_sigGenArbGen or m_sigGenListSeqGen the last
        /// InitiateSignalGeneration selected; it starts null and Shutdown sets it back to null.
        /// </summary>
        private SigGenBaseGenerator m_sigGen;
        private SigGenArbGenerator m_sigGenArbGen;
        private SigGenListSeqGenerator m_sigGenListSeqGen;
        /// <summary>
        /// Filled together with m_calibrationFileIds by whichever of GetCalFileMap or GetCalFileIds
        /// runs first; neither is ever refilled, so the offset and prefix given on that first call
        /// decide both caches.
        /// </summary>
        private Hashtable m_calibraionFileMap = null;
        private List<int> m_calibrationFileIds = null;
        /// <summary>
        /// Built on demand by GetSupportedLatchNames and emptied by Shutdown; GetLatch and
        /// GetCalibrationLatch trigger that build when it is still null.
        /// </summary>
        private Dictionary<LatchDef, IPimLatchAccess> m_LatchContainer = null;
        /// <summary>
        /// Serialises reference-status updates between the external-reference missing and recover
        /// handlers and ReferenceStatusChanged, which can be raised from different threads.
        /// </summary>
        private readonly object m_lockobject = new object();
        /// <summary>
        /// SetupMultipleChassisMIMOSync moves the baseband delay by half of this value in either
        /// direction, here 0.33 µs, so the two chassis roles end up 0.66 µs apart.
        /// </summary>
        public double SyncMultipleChassisLatency = 0.66e-6;
        /// <summary>
        /// One MPA result per segment, indexed like the segment list; rebuilt by
        /// SetupSignalGenerationConfiguration and sent to the MPA by SetupSignalGeneration, so both
        /// must use the same configuration.
        /// </summary>
        private MpaTxResult[] m_MpaSetupSteps = new MpaTxResult[0];
        /// <summary>
        /// The parameters from the last InitiateSignalGeneration that got past the argument check;
        /// SetupSyncRef10, SetupMultipleChassisMIMOSync and SourceSetupHelper read it later, and
        /// SourceSetupHelper may overwrite the trigger source of its first time step.
        /// </summary>
        private CRFSPlayParameters m_crfsInputs = null;

        /// <summary>
        /// Builds the helpers in dependency order: the trigger is initialised before the monitor
        /// receives it, and both generators are given the same arb manager, trigger and monitor, so
        /// switching m_sigGen does not rebuild any of them.
        /// </summary>
        public PimB2Source(Agilent.ObtPhysics.ModuleDriver.TRxModule.Transceiver transceiver)
        {
            m_source = transceiver.SourceModule;
            // Makes the external output path the active port; PATestSetupVsg later reads PortOut
            // to find the power ceiling it clamps to.
            m_source.PortOut = RFIOPort.ExternalPortOutPath;
            m_source.CalModel.AllowDefaultWrites = true;

            m_arbManager = new Agilent.ObtPhysics.SigGen.SigGenFeldsparArbManager(m_source);
            m_sigGenTrigger = new Agilent.ObtPhysics.SigGen.SigGenTrigger(m_source);
            m_sigGenTrigger.Init();
            m_sigGenMonitor = new Agilent.ObtPhysics.SigGen.SigGenMonitor(m_source, m_sigGenTrigger, StatusReporter);
            m_sigGenMonitor.Init();
            m_sigGenArbGen = new Agilent.ObtPhysics.SigGen.SigGenArbGenerator(m_source, this.m_arbManager, this.m_sigGenTrigger, this.m_sigGenMonitor);
            m_sigGenListSeqGen = new Agilent.ObtPhysics.SigGen.SigGenListSeqGenerator(m_source, this.m_arbManager, this.m_sigGenTrigger, this.m_sigGenMonitor);
            // With no generator selected yet, a Pulsed request to InitiateSignalGeneration returns
            // InvalidArgument instead of configuring anything.
            m_sigGen = null;

            StatusReporter = Agilent.ObtPhysics.StatusReporter.Instance;

            // Built here for outside code to subscribe; nothing in this class attaches it to an
            // event.
            ReferenceStatusChangedHandler = new EventHandler(ReferenceStatusChanged);
        }
        #region ** Status setting of source pim

        /// <summary>
        /// The delegates are kept in fields so UnRegisterStatusEvents can remove the same instances
        /// that RegisterStatusEvents added.
        /// </summary>
        private EventHandler SetCRFSourceUnlockEventHandler = null;
        private EventHandler ClearCRFSourceUnlockEventHandler = null;
        private EventHandler SetTemperatureAlarmEventHandler = null;
        private EventHandler ClearTemperatureAlarmEventHandler = null;
        private EventHandler SetTemperatureOverDetectedEventHandler = null;
        private EventHandler SetExternalReferenceMissingHandler = null;
        private EventHandler ClearExternalReferenceMissingHandler = null;
        /// <summary>
        /// Public so a reference-control component can attach it; it wraps ReferenceStatusChanged.
        /// </summary>
        public EventHandler ReferenceStatusChangedHandler = null;
        /// <summary>
        /// init the status event.
        /// </summary>
        private void InitStatusEvent()
        {
            // Must run before RegisterStatusEvents, which Initialize ensures; if registration came
            // first the fields would still be null, and adding a null delegate to a C# event does
            // nothing, so no status would be reported.
            SetCRFSourceUnlockEventHandler = new EventHandler(SetCRFSourceUnlock);
            ClearCRFSourceUnlockEventHandler = new EventHandler(ClearCRFSourceUnlock);
            SetTemperatureAlarmEventHandler = new EventHandler(SetTemperatureAlarm);
            ClearTemperatureAlarmEventHandler = new EventHandler(ClearTemperatureAlarm);
            SetTemperatureOverDetectedEventHandler = new EventHandler(SetTemperatureOverDetected);
            SetExternalReferenceMissingHandler = new EventHandler(SetExternalReferenceMissing);
            ClearExternalReferenceMissingHandler = new EventHandler(ClearExternalReferenceMissing);
        }
        /// <summary>
        /// Register the event 
        /// </summary>
        private void RegisterStatusEvents()
        {
            // The handlers come in set and clear pairs for LO lock, external reference and
            // temperature alarm; the over-temperature event only has a set handler, so once
            // reported that state is not cleared from here.
            m_source.Modulator.Lo1Unlock += SetCRFSourceUnlockEventHandler;
            m_source.Modulator.Lo1Lock += ClearCRFSourceUnlockEventHandler;
            m_source.Modulator.ExtRefMissing += SetExternalReferenceMissingHandler;
            m_source.Modulator.ExtRefRecover += ClearExternalReferenceMissingHandler;
            m_source.TemperatureAlarmDetectedReportHandler += SetTemperatureAlarmEventHandler;
            m_source.TemperatureAlarmClearedReportHandler += ClearTemperatureAlarmEventHandler;
            m_source.TemperatureOverDetectedReportHandler += SetTemperatureOverDetectedEventHandler;
        }
        /// <summary>
        /// UnRegister the event 
        /// </summary>
        private void UnRegisterStatusEvents()
        {
            // Removes exactly the delegates added at registration; Shutdown calls this only while
            // m_sigGenMonitor is still set.
            m_source.Modulator.Lo1Unlock -= SetCRFSourceUnlockEventHandler;
            m_source.Modulator.Lo1Lock -= ClearCRFSourceUnlockEventHandler;
            m_source.Modulator.ExtRefMissing -= SetExternalReferenceMissingHandler;
            m_source.Modulator.ExtRefRecover -= ClearExternalReferenceMissingHandler;
            m_source.TemperatureAlarmDetectedReportHandler -= SetTemperatureAlarmEventHandler;
            m_source.TemperatureAlarmClearedReportHandler -= ClearTemperatureAlarmEventHandler;
            m_source.TemperatureOverDetectedReportHandler -= SetTemperatureOverDetectedEventHandler;
        }
        /// <summary>
        /// Set CRFS source unlock
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void SetCRFSourceUnlock(object sender, EventArgs args)
        {
            // Every status handler wraps a reporter failure in a new exception with the original
            // as inner exception, so the raising side sees which status update failed.
            try
            {
                StatusReporter.SetCRFSourceFreqUnlock();
            }
            catch (Exception ex)
            {
                throw (new Exception("Physics Status: Set CRFS UnLock error.", ex));
            }
        }
        /// <summary>
        /// Clear CRFS source unlock
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void ClearCRFSourceUnlock(object sender, EventArgs args)
        {
            try
            {
                StatusReporter.ClearCRFSourceFreqUnlock();
            }
            catch (Exception ex)
            {
                throw (new Exception("Physics Status: Clear CRFS UnLock error.", ex));
            }
        }
        /// <summary>
        /// Set External reference missing.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void SetExternalReferenceMissing(object sender, EventArgs args)
        {
            try
            {
                // Held so a missing and a recover event arriving together cannot interleave their
                // reference-status writes, and neither can overlap a ReferenceStatusChanged
                // resync.
                lock (m_lockobject)
                {
                    // Marks the external reference as lost; the clear handler makes the same call
                    // with the first two flags set to true instead.
                    StatusReporter.SetFrequencyReferenceStatus(FrequencyReferenceType.External, false, false, false);
                }
            }
            catch (Exception ex)
            {
                throw (new Exception("Physics Status: Set External Reference Missing error.", ex));
            }
        }
        /// <summary>
        /// clear external reference missing.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void ClearExternalReferenceMissing(object sender, EventArgs args)
        {
            try
            {
                lock (m_lockobject)
                {
                    StatusReporter.SetFrequencyReferenceStatus(FrequencyReferenceType.External, true, true, false);
                }
            }
            catch (Exception ex)
            {
                throw (new Exception("Physics Status: Clear External Reference Missing error.", ex));
            }
        }
        /// <summary>
        /// set temperature alarm.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void SetTemperatureAlarm(object sender, EventArgs args)
        {
            try
            {
                StatusReporter.SetTemperatureAlarm();
            }
            catch (Exception ex)
            {
                throw (new Exception("Physics Status: Set temperature alarm.", ex));
            }
        }
        /// <summary>
        /// clear temperature alarm.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void ClearTemperatureAlarm(object sender, EventArgs args)
        {
            try
            {
                StatusReporter.ClearTemperatureAlarm();
            }
            catch (Exception ex)
            {
                throw (new Exception("Physics Status: Clear temperature alarm.", ex));
            }
        }
        /// <summary>
        /// set temperature over detected.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void SetTemperatureOverDetected(object sender, EventArgs args)
        {
            try
            {
                StatusReporter.SetTemperatureOverDetected();
            }
            catch (Exception ex)
            {
                throw (new Exception("Physics Status: Set temperature over error.", ex));
            }
        }

        /// <summary>
        /// Reference Status Changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void ReferenceStatusChanged(object sender, EventArgs args)
        {
            // Failures are rethrown with a message naming this handler, like the other status
            // handlers.
            try
            {
                lock (m_lockobject)
                {
                    // The status object arrives as the sender, not as args; any other sender type
                    // gives null and the handler does nothing.
                    ReferenceStatusEventArgs arg = sender as ReferenceStatusEventArgs;
                    // The 10 MHz sync reference is reinitialised only when MIMO is supported, the
                    // module is still open and the reference reports locked; an unlock event
                    // leaves the sync setup alone.
                    if (IsMimoSupported && arg != null && m_source != null && !arg.Unlocked)
                    {
                        m_source.InitializeSyncRef10();
                    }
                }
            }
            catch (Exception ex)
            {
                throw (new Exception("Physics Status: Reference Status Changed.", ex));
            }
        }
        #endregion ** Status setting of source pim

        #region ** IPimInstrument and IPimDiagAccess methods **

        /// <summary>
        /// Like the other members that read m_source, this throws a NullReferenceException after
        /// Shutdown.
        /// </summary>
        public override string ModelName
        {
            get { return m_source.ModelNumber; }
        }

        public override string SerialNumber
        {
            get { return m_source.SerialNumber; }
        }

        public override HwDeploymentType Type
        {
            get { return HwDeploymentType.SourcePim; }
        }

        /// <summary>
        /// Does no work; the module is opened through the transceiver passed to the constructor,
        /// and IsOpen depends only on m_source.
        /// </summary>
        public override void Open()
        {
        }

        public override void Initialize()
        {
            // After Shutdown the whole method is skipped, so no events are registered again.
            if (m_source != null)
            {
                // Create an event if some construction errors occurs
                List<ErrorLogItem> itemsInErrorLog = m_source.ErrorLog.ErrorList;
                StringBuilder errors = new StringBuilder();
                StringBuilder warnings = new StringBuilder();
                // Returns true when at least one error was found, and then initialisation stops
                // with all error text in a single exception, before any status event is
                // registered.
                if (PimB2ModuleUtility.GetConstructionErrors(itemsInErrorLog, errors, warnings))
                {
                    throw new Exception(errors.ToString());
                }

                // Warnings do not stop initialisation; they are logged once as a construction
                // warning and execution continues.
                if (warnings.Length > 0)
                {
                    HadsErrorBuilder.Instance.insertConstructionWarning(99, "TRxSource::Initialization", warnings.ToString(), "");
                }

                // Handlers are created and then attached in this order so that the delegates exist
                // before being added to the module's events.
                InitStatusEvent();
                RegisterStatusEvents();
            }
        }

        public override void Shutdown()
        {
            // Dropping the selected generator first means a later InitiateSignalGeneration in
            // Pulsed mode returns InvalidArgument.
            m_sigGen = null;

            if (m_sigGenMonitor != null)
            {
                // Unregistering and monitor shutdown are wrapped together so a failure in either
                // still lets the rest of the teardown run; any exception is discarded.
                try
                {
                    UnRegisterStatusEvents();
                    m_sigGenMonitor.Shutdown();
                }
                catch (Exception) { }
                m_sigGenMonitor = null;
            }

            m_sigGenArbGen = null;
            m_sigGenListSeqGen = null;
            m_arbManager = null;
            m_sigGenTrigger = null;

            // Emptying and dropping the container means a later latch lookup would rebuild it from
            // the module.
            if (m_LatchContainer != null)
            {
                m_LatchContainer.Clear();
                m_LatchContainer = null;
            }

            // The module is closed last because the earlier steps still reach it through the
            // monitor and the event subscriptions; the null check makes a second Shutdown
            // harmless.
            if (m_source != null)
            {
                m_source.Close();
                m_source = null;
            }
        }

        public override bool FpgaVersionMismatch
        {
            // Unlike most members this stays usable after Shutdown and reports false.
            get
            {
                return m_source != null && m_source.ErrorLog.FpgaVersionMismatch;
            }
        }

        public override bool OFCalDataMissingFromEE
        {
            get
            {
                return m_source != null && m_source.ErrorLog.OFCalDataMissingFromEE;
            }
        }
        #endregion //** IPimInstrument and IPimDiagAccess methods **

        #region ** IPimSource methods **

        /// <summary>
        /// Fills the caller's array: each entry gets 1e-3 s.
        /// </summary>
        public void PreviewStepSettleTimes(CRFSPlayParameters config, float[] sourceSettleTimes)
        {
            // The config argument is not read; each entry gets the same 1 ms regardless of step,
            // so an array of four gets four values of 1e-3.
            for (int i = 0; i < sourceSettleTimes.Length; i++)
            {
                sourceSettleTimes[i] = 1e-3f;
            }
        }

        /// <summary>
        /// Sets the source to generate a specific mode's signal.  (Standing-wave, arb/playlist (seamless), arb/playlist (gap))
        /// These signals will use the parameters that are passed to this function including output power, frequency, bandwidth.
        /// </summary>
        /// <param name="config">Play parameters of the signal generation</param>
        /// <param name="abortHandler">Handler used to check for abort requests</param>
        /// <returns></returns>
        public SigGenReturnCode InitiateSignalGeneration(CRFSPlayParameters config, Agilent.Physics.AbortHandler abortHandler)
        {
            SigGenReturnCode rc = SigGenReturnCode.Success;
            // A closed module or a null config or abort handler is rejected before anything is
            // stored, so m_crfsInputs and m_sigGen keep their earlier values.
            if (!IsOpen || config == null || abortHandler == null)
            {
                rc = SigGenReturnCode.InvalidArgument;
                return rc;
            }

            //Check if the required frequency is inside of licensed bands.
            m_crfsInputs = config;
            // PlayArb checks only the first time step and other modes check all of them; with
            // three steps, ListSequence checks three and PlayArb one, and an empty step list in
            // PlayArb would fail when indexing step 0.
            int loopLength = m_crfsInputs.OperatingMode == CRFSOperatingMode.PlayArb ? 1 : m_crfsInputs.TimeStepData.Count;
            for (int i = 0; i < loopLength; i++)
            {
                TimeStepData timeStep = m_crfsInputs.TimeStepData[i];
                // Steps with RF output off are not checked, so a step parked at an unlicensed
                // frequency passes while its output stays off.
                if (timeStep.RFOutputOn)
                {
                    if (m_source.TransceiverModule.CheckFrequency(timeStep.Frequency) == false)
                    {
                        // The error is logged with the builder before returning, so the caller
                        // gets both a log entry and ParameterError.
                        HadsErrorBuilder.Instance.insertError(7, "Parameter", "Value Out Of Range", "CenterFrequency is outside of licensed bands");
                        return SigGenReturnCode.ParameterError;
                    }
                }
            }

            // A fresh configuration object is built on every call, so nothing from an earlier play
            // leaks into the segment list.
            SigGenBaseConfig sigGenConfig = new SigGenBaseConfig();
            // This call also rebuilds m_MpaSetupSteps and keeps each step's MPA correction with
            // its segment.
            SetupSignalGenerationConfiguration(ref sigGenConfig);

            // Any mode not listed in this switch also leaves m_sigGen unchanged.
            switch (m_crfsInputs.OperatingMode)
            {
                case CRFSOperatingMode.ListSequence: m_sigGen = m_sigGenListSeqGen; break;
                case CRFSOperatingMode.PlayArb: m_sigGen = m_sigGenArbGen; break;
                // Pulsed picks no generator. m_sigGen keeps its previous value; with none yet,
                // after construction or Shutdown, there is nothing to configure.
                case CRFSOperatingMode.Pulsed: if (m_sigGen == null) return SigGenReturnCode.InvalidArgument; break;
            }
            // Only pre-configures the generator; the hardware is programmed later when
            // SourceSetupHelper calls Configure.
            m_sigGen.PreConfigure(sigGenConfig);



            // Both source status flags are cleared so a new play does not report a
            // wait-for-trigger or control-stream state left over from the last one.
            StatusReporter.SetSourceWaitingForTrigger(false);
            StatusReporter.SetSourceInControlStream(false);

            // Stored only on the success path; every earlier return keeps the previous handler.
            m_CurrentAbortHandler = abortHandler;

            return rc;
        }

        /// <summary>
        /// Derives MIMO routing from the stored play parameters; it needs InitiateSignalGeneration
        /// to have set m_crfsInputs.
        /// </summary>
        internal void SetupSyncRef10()
        {
            m_source.BBG.GetSlot();
            // Sync is enabled only for the ExtendOscillator route, and every route except
            // Const10Mhz counts as a 10 MHz reference route.
            bool syncEnable = (m_crfsInputs.SyncRoute == SyncConfig.ExtendOscillator);
            bool IsRef10 = (m_crfsInputs.SyncRoute == SyncConfig.Const10Mhz) ? false : true;

            m_source.BBG.SetupSyncForMIMO(IsRef10, syncEnable, m_crfsInputs.SyncRouteConnectedModules, true);
            // Const10Mhz always gives a standalone role; for other routes the group picks the role
            // and the sync flag picks master or member, so ExtendOscillator with Group1 gives
            // mimoGroupTwoMaster while another route with Group1 gives mimoGroupTwo.
            if (m_crfsInputs.SyncRoute == SyncConfig.Const10Mhz)
            {
                m_source.MimoRole = eMimoRole.mimoStandalone;
            }
            else
            {
                switch (m_crfsInputs.SyncRouteGroup)
                {
                    case SyncRouteGroup.Group0:
                        if (syncEnable)
                        {
                            m_source.MimoRole = eMimoRole.mimoGroupOneMaster;
                        }
                        else
                        {
                            m_source.MimoRole = eMimoRole.mimoGroupOne;
                        }
                        break;
                    case SyncRouteGroup.Group1:
                        if (syncEnable)
                        {
                            m_source.MimoRole = eMimoRole.mimoGroupTwoMaster;
                        }
                        else
                        {
                            m_source.MimoRole = eMimoRole.mimoGroupTwo;
                        }
                        break;
                    case SyncRouteGroup.Group2:
                        if (syncEnable)
                        {
                            m_source.MimoRole = eMimoRole.mimoGroupThreeMaster;
                        }
                        else
                        {
                            m_source.MimoRole = eMimoRole.mimoGroupThree;
                        }
                        break;

                    // A group value outside the three listed falls back to standalone even though
                    // sync has already been set up above.
                    default:
                        m_source.MimoRole = eMimoRole.mimoStandalone;
                        break;
                }
            }
        }

        internal void SetupMultipleChassisMIMOSync()
        {
            // Only runs for routes other than Const10Mhz and for groups other than Group0, so a
            // standalone or first-group module is left untouched.
            if ((m_crfsInputs.SyncRoute != SyncConfig.Const10Mhz) && (m_crfsInputs.SyncRouteGroup != SyncRouteGroup.Group0))
            {
                //vsg:AUX is master, others are slaves
                if (m_crfsInputs.SyncRouteGroup == SyncRouteGroup.Group1)
                {
                    // Group1 shifts its baseband delay later by 0.33 µs and drives trigger 0 as a
                    // negative output pulse from the source trigger.
                    m_source.BBG.BasebandDelay += SyncMultipleChassisLatency / 2.0;
                    m_source.Triggers[0].Mode = TriggerMode.PulseOut;
                    m_source.Triggers[0].Enabled = true;
                    m_source.Triggers[0].Direction = TriggerDirection.Output;
                    m_source.Triggers[0].Polarity = TriggerPolarity.NegativePulse;
                    m_source.Triggers[0].OutputPortSource = TriggerSource.SourceTrigger;
                    m_source.Triggers[0].Apply();
                }
                else//other slaves.
                {
                    // All other groups shift 0.33 µs earlier, take trigger 1 as a positive gate
                    // input that starts the baseband generator, and also drive trigger 0 as an
                    // output pulse.
                    m_source.BBG.BasebandDelay -= SyncMultipleChassisLatency / 2.0;
                    m_source.Triggers[1].Mode = TriggerMode.MeasGate;
                    m_source.Triggers[1].Enabled = true;
                    m_source.Triggers[1].Direction = TriggerDirection.Input;
                    m_source.Triggers[1].Polarity = TriggerPolarity.Positive;
                    m_source.Triggers[1].Apply();

                    m_source.BBG.TriggerSource = TrigSource.ExternalTrigger;
                    m_source.Triggers[0].Mode = TriggerMode.PulseOut;
                    m_source.Triggers[0].Enabled = true;
                    m_source.Triggers[0].Direction = TriggerDirection.Output;
                    m_source.Triggers[0].Polarity = TriggerPolarity.NegativePulse;
                    m_source.Triggers[0].OutputPortSource = TriggerSource.SourceTrigger;
                    m_source.Triggers[0].Apply();
                }
            }
        }


        /// <summary>
        /// Prepares the source for signal generation.
        /// This function will typically be called just prior to a StartSignalGeneration command.
        /// </summary>
        /// <returns>Enumerated error code</returns>
        public SigGenReturnCode SetupSignalGeneration()
        {
            // Needs InitiateSignalGeneration first, because the stored abort handler is read
            // without a null check.
            if (m_CurrentAbortHandler.abortRequested()) return SigGenReturnCode.Aborted;//abort

            SigGenReturnCode rc = SigGenReturnCode.Success;
            // With the external switch box, the MPA transmit setup and the source setup run at the
            // same time through Parallel.Invoke, which waits for both before returning.
            if (m_crfsInputs.UseExternalSwitchBox)
            {
                try
                {
                    Parallel.Invoke(
                        () =>
                        {
                            this.Mpa.SetupTx(m_MpaSetupSteps);
                        },

                        () =>
                        {
                            // rc is written from inside the task; a failure code is turned into an
                            // exception so the parallel path reports it the same way as an MPA
                            // failure.
                            rc = SourceSetupHelper();

                            if (rc != SigGenReturnCode.Success)
                            {
                                throw new Exception("SetupSignalGeneration error");
                            }
                        }
                        );

                }
                catch (AggregateException ae)
                {
                    // Parallel.Invoke wraps task failures in an AggregateException; throwing
                    // inside the loop rethrows only the first inner exception and drops any
                    // others.
                    foreach (var ex in ae.InnerExceptions)
                    {
                        throw ex;
                    }
                }
            }
            else
            {
                // Without the switch box the source is set up on the calling thread and its return
                // code is passed back unchanged.
                rc = SourceSetupHelper();
            }

            return rc;
        }

        private SigGenReturnCode SourceSetupHelper()
        {
            //Setup the reference clock for MIMO
            SetupSyncRef10();

            //For case 580. force trigger in setting to Ext Trigger in M9418 MIMO.
            if (m_source.MimoRole == eMimoRole.mimoGroupThreeMaster)
            {
                // This writes into the caller's stored parameters before Configure, so the
                // generator sees the first step triggered from the external trigger input whenever
                // this module is the group-three master.
                m_crfsInputs.TimeStepData[0].TriggerSource = CRFSTriggerSource.Instr_Ext1TrigIn;
            }

            // The return code of Configure is kept, but the trigger, IQ and sync steps still run
            // whatever it is, and only the final code reports a failure.
            SigGenReturnCode rc = m_sigGen.Configure();
            m_sigGen.SetupTrigger();

            //Setup IqGian and IqBalance    
            AdjustIqGainAndIqBalance(m_crfsInputs.TimeStepData[0].IqAdjust, m_crfsInputs.TimeStepData[0].IqGain, m_crfsInputs.TimeStepData[0].IqDelay);
            //MultiChassis trigger/sync routing
            SetupMultipleChassisMIMOSync();

            //Make to setting active.
            m_source.Apply(false);

            return rc;
        }

        public SigGenReturnCode StartSignalGeneration()
        {
            // Arms the generator chosen during Initiate with the stored abort handler, so Initiate
            // and Setup must both have run.
            if (m_CurrentAbortHandler.abortRequested()) return SigGenReturnCode.Aborted;//abort
            return m_sigGen.ArmTrigger(m_CurrentAbortHandler);
        }

        public void CleanupSignalGeneration()
        {
            // Only the abort handler is dropped; m_sigGen and m_crfsInputs stay, so another Setup
            // or Start needs a new InitiateSignalGeneration to restore the handler.
            m_CurrentAbortHandler = null;
        }

        public void stop()
        {
            // Stops whichever generator the last Initiate selected.
            m_sigGen.Stop();
        }

        public void SwTrigger()
        {
            // The software trigger goes through the monitor shared by both generators, so it
            // reaches whichever one is currently armed.
            m_sigGenMonitor.SwTrigger();
        }

        #region Definations
        /// <summary>
        /// Copies the trigger settings and builds one segment per time step, one for PlayArb. With
        /// MPA, each step's correction is stored by index in m_MpaSetupSteps and kept with that
        /// step's segment, which adds it to the amplitude it plays.
        /// </summary>
        private void SetupSignalGenerationConfiguration(ref SigGenBaseConfig sigGenConfig)
        {

            // RepeatCount is copied only for ListSequence; other modes keep the default of the
            // fresh configuration object.
            if (m_crfsInputs.OperatingMode == CRFSOperatingMode.ListSequence)
            {
                sigGenConfig.RepeatCount = m_crfsInputs.RepeatCount;
            }

            sigGenConfig.NextTriggerAction = m_crfsInputs.NextTriggerAction;
            sigGenConfig.TrigInPolarity = m_crfsInputs.TriggerInSlope;
            sigGenConfig.TrigOutPolarity = m_crfsInputs.TriggerOutPolarity;
            sigGenConfig.TriggerDelay = m_crfsInputs.TriggerDelay;
            // Clearing first matters if a configuration object is reused, because segments are
            // appended below.
            sigGenConfig.SourceSegmentInfoList.Clear();


            // PlayArb builds one segment from step 0 and other modes one segment per time step,
            // matching the frequency check in InitiateSignalGeneration.
            int loopLength = m_crfsInputs.OperatingMode == CRFSOperatingMode.PlayArb ? 1 : m_crfsInputs.TimeStepData.Count;

            bool useMpa = m_crfsInputs.UseExternalSwitchBox;
            if (useMpa)
            {
                // The array is replaced on every call with exactly one slot per segment, so
                // results from an earlier configuration with more steps do not survive.
                m_MpaSetupSteps = new MpaTxResult[loopLength];
                // The MPA temperature is read once, before any correction is computed, so every
                // step's correction in this configuration uses the same reading.
                this.Mpa.UpdateTxTemperature();
                //Disable RF output in triger 1 for make before break window (TB2)
                sigGenConfig.MarkerBlankingOutTrig1 = true;
            }

            for (int i = 0; i < loopLength; i++)
            {
                CWSourceSegmentInfo sourceSegmentInfo = new CWSourceSegmentInfo();

                var step = m_crfsInputs.TimeStepData[i];
                sourceSegmentInfo.RequestedSourceStep = step;

                // Each segment records whether MPA is in use so the generator can treat corrected
                // segments consistently.
                sourceSegmentInfo.UseExternalMpa = useMpa;
                if (useMpa)
                {
                    var userSetting = new MpaTxUserSetting();
                    userSetting.Amplitude = step.Amplitude;
                    userSetting.Frequency = step.Frequency;
                    userSetting.UseGpsOut = m_crfsInputs.UseExternalGpsOut;
                    userSetting.TddMode = m_crfsInputs.ExternalSwitchBoxTddMode;
                    // The transmit-out setting is only passed when the step's RF output is on; for
                    // an off step it keeps the MpaTxUserSetting default.
                    if (step.RFOutputOn)
                    {//Only set to true when RF is on.
                        userSetting.SetTxOutOn(step.ExternalTxOutOn);
                    }
                    userSetting.SetTxAmpCorrection(step.ExternalTxAmpCorrection);
                    MpaTxResult txResult = new MpaTxResult();
                    this.Mpa.GetTxCorrection(userSetting, ref txResult);
                    //Save the setup steps, they will be use later when setup the Tx
                    m_MpaSetupSteps[i] = txResult;
                    // Kept with the segment, not added to the caller's step. For example, a step
                    // at -10 dBm with a correction of 1.5 dB plays at -8.5 dBm, every call.
                    sourceSegmentInfo.AmplitudeCorrection = txResult.cfdBmCorrection;
                }

                // With SequencedRFPath each segment uses its own step's path; otherwise every
                // segment gets the single path from the play parameters.
                sourceSegmentInfo.RFPath = m_crfsInputs.SequencedRFPath ? step.RFPath : m_crfsInputs.RFPath;

                sigGenConfig.SourceSegmentInfoList.Add(sourceSegmentInfo);
            }
        }

        #endregion


        #endregion

        #region ** Methods for NFA source **

        /// <summary>
        /// Stops the arb system from playing out samples.
        /// </summary>
        public void StopArbSystem()
        {
            // Stops playback on the baseband generator directly, bypassing the generators used by
            // the play sequence.
            m_source.BBG.Stop();
        }

        /// <summary>
        /// Load arb data to parameter specified memory.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns>Loaded arb size</returns>
        public ulong LoadArb(CRFSArbMemoryConfigureParameters parameters)
        {
            // An unknown ID gives null here, so InitiateArbWaveform must have registered the
            // waveform first.
            var waveform = m_arbManager.FindArbWaveform(parameters.ID);

            ArraySegmentEx<double> formattedWaveformData = null;
            byte[] markers = null;
            FormatWaveformAndMarkerData(parameters, ref formattedWaveformData, ref markers);

            var heldbackdata = waveform.HeldBackData;
            // Held-back samples from the previous call are copied to the front of a new buffer, so
            // their order in the waveform is kept.
            if (heldbackdata != null && heldbackdata.Count > 0)
            {
                var formattedWaveformDataSave = formattedWaveformData;
                formattedWaveformData = MemoryManager.GetSegmentDouble(heldbackdata.Count + formattedWaveformDataSave.Count);
                heldbackdata.CopyTo(formattedWaveformData, 0, 0, heldbackdata.Count);
                formattedWaveformDataSave.CopyTo(formattedWaveformData, 0, heldbackdata.Count, formattedWaveformDataSave.Count);
                // The held-back buffer is released once its contents are copied, and the waveform
                // no longer points at it, so it is merged only once.
                heldbackdata.KeepAlive = false;
                waveform.HeldBackData = null;
                // Markers are merged in the same order as the samples so each marker stays with
                // its sample.
                markers = waveform.HeldBackMarkers.Concat(markers).ToArray();
            }

            ulong totalLength = waveform.NumberOfSamples;
            ulong LoadSample = (ulong)(formattedWaveformData.Count / 2);
            ulong samplesLoaded = waveform.SamplesLoaded;
            ulong heldBackSamples = 0;

            // A chunk that would pass the declared total is cut to what remains, and the extra
            // samples are dropped without error.
            if (samplesLoaded + LoadSample > totalLength)
            {
                LoadSample = totalLength - samplesLoaded;
            }
            else if (LoadSample != totalLength - samplesLoaded)
            {
                heldBackSamples = LoadSample % 4;
                LoadSample -= heldBackSamples;
            }

            if (LoadSample > 0)
            {
                // The conversion flag passed to SetArbMemory is true only for ArbWaveform data;
                // RawWaveform is written with false.
                bool ConvertType = parameters.DataType == DataType.ArbWaveform ? true : false;

                // Writes at offset samplesLoaded with LoadSample*2 doubles taken from the start of
                // the merged buffer, with the markers of those same samples.
                m_arbManager.SetArbMemory(waveform.MemorySegment, samplesLoaded,
                    new ArraySegment<double>(formattedWaveformData.InnerArray(), formattedWaveformData.InnerLowerBound, (int)(LoadSample * 2)),
                    new ArraySegment<byte>(markers, 0, (int)LoadSample), ConvertType);
            }

            // Now update the samples loaded

            waveform.SamplesLoaded += LoadSample;
            if (heldBackSamples > 0)
            {
                // Keeps the trimmed tail, heldBackSamples samples or twice as many values, which start right
                // after the loaded part. KeepAlive keeps it alive until the next call takes it.
                var heldbackarray = MemoryManager.GetSegmentDouble((int)heldBackSamples * 2);
                heldbackarray.KeepAlive = true;
                formattedWaveformData.CopyTo(heldbackarray, (int)LoadSample * 2, 0, (int)heldBackSamples * 2);
                waveform.HeldBackData = heldbackarray;
                waveform.HeldBackMarkers = markers.Skip((int)LoadSample).Take((int)heldBackSamples).ToArray();
            }

            // Returns the running total of samples written, not the count written by this call, so
            // the caller can compare it with NumberOfSamples.
            return waveform.SamplesLoaded;

        }

        /// <summary>
        /// Initialize arb. Create waveform memory segment. 
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns>Whether memory segment created</returns>
        public bool InitiateArbWaveform(CRFSArbMemoryConfigureParameters parameters)
        {
            // Returns false only when the DRAM segment cannot be created; a sequence, or a data
            // type matched by no case, returns true.
            bool retVal = true;
            switch (parameters.DataType)
            {
                case DataType.ArbWaveform:
                case DataType.RawWaveform:
                    Agilent.ModularInstruments.M9214.MoonstoneAPI.MemorySegment dramSegment = null;
                    // Waveforms get a DRAM segment sized to the whole sample count in interleaved
                    // 32-bit format before any data arrives, which is what lets LoadArb write
                    // chunks at growing offsets.
                    if (m_arbManager.CreateDramMemorySegment(ref dramSegment, parameters.NumberOfSamples, ArbDataFormat.Interleaved32, true))
                    {
                        m_arbManager.RegisterArbWaveform(parameters.ID, parameters.NumberOfSamples, parameters.DataType, ArbDataFormat.Interleaved32, dramSegment);
                    }
                    else
                    {
                        retVal = false;
                    }

                    break;
                case DataType.Sequence:
                    // Sequences are only registered with the arb manager and take no DRAM segment
                    // here.
                    m_arbManager.RegisterSequence(parameters.ID, parameters.SequenceData);
                    break;

            }
            return retVal;
        }

        /// <summary>
        /// Delete arb specified by id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool DeleteArb(string id)
        {
            bool retVal = false;
            // The || stops at the first success, so when a waveform with this ID is deleted a
            // sequence with the same ID is left in place.
            if (m_arbManager.DeleteArbWaveform(id) != null || m_arbManager.DeleteSequence(id) != null)
            {
                retVal = true;
            }
            return retVal;
        }

        /// <returns>ids of waveforms deleted </returns>
        public IEnumerable<string> DeleteAllArb()
        {
            // Returns the IDs the arb manager reports as removed, covering both waveforms and
            // sequences.
            return m_arbManager.DeleteAllArbWaveformsAndSequences().AsEnumerable();
        }

        /// <param name="id"></param>
        /// <returns>whether contains such id</returns>
        public bool ContainsArb(string id)
        {
            bool retVal = true;
            // True when either a waveform or a sequence uses the ID, matching the two kinds
            // DeleteArb removes.
            if (m_arbManager.FindArbWaveform(id) == null && m_arbManager.FindSequence(id) == null)
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Gets the free bytes in the arb memory.
        /// </summary>
        /// <returns></returns>
        public ulong GetFreeBytesInArbMemory()
        {
            // Note that FreeSpace is measured in samples and each sample is 8 bytes.
            return (ulong)m_source.BBG.Channels[0].Arb.DramSegmentList.FreeSpace * 8;
        }

        public Dictionary<String, ulong> ViewCurrentMemoryContent()
        {
            // Reports the arb manager's view of memory, keyed by name, rather than reading the
            // hardware.
            return m_arbManager.ViewCurrentMemoryContent();
        }

        #region ** Private arb memoy related method **

        private void FormatWaveformAndMarkerData(CRFSArbMemoryConfigureParameters parameters, ref ArraySegmentEx<double> formattedWaveformData, ref byte[] markers)
        {
            formattedWaveformData = MemoryManager.GetSegmentDouble((int)parameters.NumberOfSamples * 2);

            // Markers default to zero when no marker data is supplied, so the array always has one
            // entry per sample.
            markers = new byte[parameters.NumberOfSamples];

            int waveIndex = 0;
            for (int i = 0; i < (int)parameters.NumberOfSamples; i++)
            {
                waveIndex = i * 4;

                int formattedIInteger = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(parameters.WaveformData, waveIndex));
                int formattedQInteger = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(parameters.WaveformData, waveIndex + 2));

                formattedWaveformData[i * 2] = formattedIInteger / 32768.0;
                formattedWaveformData[i * 2 + 1] = formattedQInteger / 32768.0;

                if (parameters.MarkerData != null)
                {
                    markers[i] = parameters.MarkerData[i];
                }
            }
        }

        /// <summary>
        /// Format waveform and marker data into format that PimB2 recognizes.
        /// </summary>
        /// <param name="parameters"></param>
        private ArraySegmentEx<int> FormatWaveformAndMarkerData(CRFSArbMemoryConfigureParameters parameters)
        {
            var formattedWaveformData = MemoryManager.GetSegmentInt((int)parameters.NumberOfSamples * 2);

            int waveIndex = 0;
            for (int i = 0; i < (int)parameters.NumberOfSamples; i++)
            {
                waveIndex = i * 4;

                int formattedIWave = (int)((parameters.WaveformData[waveIndex] << 24) & 0xFF000000);
                formattedIWave = formattedIWave | ((parameters.WaveformData[waveIndex + 1] << 16) & 0x00FF0000);

                int formattedQWave = (int)((parameters.WaveformData[waveIndex + 2] << 24) & 0xFF000000);
                formattedQWave = formattedQWave | ((parameters.WaveformData[waveIndex + 3] << 16) & 0x00FF0000);

                if (parameters.MarkerData != null)
                {
                    formattedIWave = formattedIWave | (parameters.MarkerData[i] & 0x0F);
                }

                formattedWaveformData[i * 2] = formattedIWave;
                formattedWaveformData[i * 2 + 1] = formattedQWave;
            }

            return formattedWaveformData;
        }
        #endregion

        #endregion

        #region ** IPimSharingResources methods **
        /// <summary>
        /// The only open-state check in this class; it goes false once Shutdown has nulled the
        /// module.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return (m_source != null);
            }
        }

        public bool SetAssemblyHeader(string headerString)
        {
            // The false argument is passed to the factory utility both here and in
            // GetAssemblyHeader.
            return TRxModuleFactoryUtility.SetAssemblyHeader(m_source, headerString, false);
        }

        public bool GetAssemblyHeader(out string[] headerString)
        {

            // Returns true whatever the utility reports; any failure shows only as an exception.
            TRxModuleFactoryUtility.GetAllAssemblyHeaders(m_source, out headerString, false);
            return true;
        }

        public string AssemblyHeaderName
        {
            get { return "Source"; }
        }

        /// <summary>
        /// Does nothing with its arguments and always reports success.
        /// </summary>
        public bool SetChassisID(ushort usbID, string serialNumber, string description)
        {
            return true;
        }

        public void WriteEECalFileDirect(int fileN, int[] newData)
        {
            PimB2ModuleUtility.WriteEECalFileDirect(m_source, fileN, newData);
        }

        public void ReadEECalFileDirect(int fileN, out int[] newData)
        {
            PimB2ModuleUtility.ReadEECalFileDirect(m_source, fileN, out newData);
        }

        public void ClearCalFile(int fileN)
        {
            PimB2ModuleUtility.ClearCalFile(m_source, fileN);
        }

        public void ReloadCalData()
        {
            // Rebuilds the module's calibration models from the data it holds, so values written
            // through the cal-file methods take effect.
            m_source.SourceCalibrationModel.InitializeCalModels();
        }

        public void WriteCalFile(int fileN)
        {
            PimB2ModuleUtility.WriteCalFile(m_source, fileN);
        }

        public void ReadCalFile(int fileN)
        {
            PimB2ModuleUtility.ReadCalFile(m_source, fileN);
        }

        public bool SetCalFileValue(int fileN, int index, double value)
        {
            return PimB2ModuleUtility.SetCalFileValue(m_source, fileN, index, value);
        }

        public bool SetCalFileRangeValue(int fileN, int startindex, int endindex, double[] value)
        {
            return PimB2ModuleUtility.SetCalFileRangeValue(m_source, fileN, startindex, endindex, value);
        }

        public bool GetCalFileValue(int fileN, int index, out double value)
        {
            return PimB2ModuleUtility.GetCalFileValue(m_source, fileN, index, out value);
        }

        public bool GetCalFileRangeValue(int fileN, int startindex, int endindex, out double[] value)
        {
            return PimB2ModuleUtility.GetCalFileRangeValue(m_source, fileN, startindex, endindex, out value);
        }

        public IDictionary<int, string> GetAlignments(bool userOnly)
        {
            return PimB2ModuleUtility.GetAlignments(m_source, userOnly);
        }

        public IDictionary<int, AlignmentInstanceInformation> GetAlignmentInfos(bool userOnly)
        {
            // Builds a new table on each call and ignores userOnly. The keys are this table's own
            // IDs and differ from AlignmentID, which repeats across groups: keys 103 and 104 both
            // use AlignmentID 3, one as the alignment and one as its verify entry with Setup -1.
            // Factory-only entries allow a 65 degree change and unlimited time; the user entries
            // allow 5 degrees and 7 days.
            IDictionary<int, AlignmentInstanceInformation> alignmentInfo = new Dictionary<int, AlignmentInstanceInformation>();
            alignmentInfo.Add(101, new AlignmentInstanceInformation
            {
                AlignmentID = 1,
                AlignmentGroup = "Source_Full",
                IsAlignNowAll = false,
                IsPowerUpAlign = false,
                IsFactoryOnly = true,
                ValidTemperatureChange = 65.0,
                ValidTimeChange = TimeSpan.MaxValue,
                AlignmentName = "TxVcoTuningCal",
                Pim = this,
                Setup = 0,
                RefTemperatureIndex = 2,
            });

            alignmentInfo.Add(102, new AlignmentInstanceInformation
            {
                AlignmentID = 2,
                AlignmentGroup = "Source_Full",
                IsAlignNowAll = false,
                IsPowerUpAlign = false,
                IsFactoryOnly = true,
                ValidTemperatureChange = 65.0,
                ValidTimeChange = TimeSpan.MaxValue,
                AlignmentName = "CModeVoltageCal",
                Pim = this,
                Setup = 0,
                RefTemperatureIndex = 2,
            });

            alignmentInfo.Add(51, new AlignmentInstanceInformation
            {
                AlignmentID = 12,
                AlignmentGroup = "Source",
                IsAlignNowAll = false,
                IsPowerUpAlign = false,
                IsFactoryOnly = false,
                ValidTemperatureChange = 5.0,
                ValidTimeChange = new TimeSpan(7, 0, 0, 0),
                AlignmentName = "RfResponseFastDynamic_Source",
                Pim = this,
                Setup = 0,
                RefTemperatureIndex = 0,
            });

            // The five-argument TimeSpan here adds a zero-millisecond field, so it is the same 7
            // days as the other user entries.
            alignmentInfo.Add(53, new AlignmentInstanceInformation
            {
                AlignmentID = 9,
                AlignmentGroup = "Source",
                IsAlignNowAll = false,
                IsPowerUpAlign = false,
                IsFactoryOnly = false,
                ValidTemperatureChange = 5.0,
                ValidTimeChange = new TimeSpan(7, 0, 0, 0, 0),
                AlignmentName = "IfSlopeCal_Source",
                Pim = this,
                Setup = 0,
                RefTemperatureIndex = 0,
            });

            alignmentInfo.Add(52, new AlignmentInstanceInformation
            {
                AlignmentID = 13,
                AlignmentGroup = "Source",
                IsAlignNowAll = false,
                IsPowerUpAlign = false,
                IsFactoryOnly = false,
                ValidTemperatureChange = 5.0,
                ValidTimeChange = new TimeSpan(7, 0, 0, 0),
                AlignmentName = "ConversionGain_Source",
                Pim = this,
                Setup = 0,
                RefTemperatureIndex = 0,
            });

            alignmentInfo.Add(103, new AlignmentInstanceInformation
            {
                AlignmentID = 3,
                AlignmentGroup = "Source",
                IsAlignNowAll = true,
                IsPowerUpAlign = false,
                IsFactoryOnly = false,
                ValidTemperatureChange = 5.0,
                ValidTimeChange = new TimeSpan(7, 0, 0, 0),
                AlignmentName = "IQMap",
                Pim = this,
                Setup = 0,
                RefTemperatureIndex = 2,
            });

            alignmentInfo.Add(104, new AlignmentInstanceInformation
            {
                AlignmentID = 3,
                AlignmentGroup = "Source_Verify",
                IsAlignNowAll = false,
                IsPowerUpAlign = false,
                IsFactoryOnly = true,
                ValidTemperatureChange = 65.0,
                ValidTimeChange = TimeSpan.MaxValue,
                AlignmentName = "IQMap_Verify",
                Pim = this,
                Setup = -1,
                RefTemperatureIndex = 2,
            });

            alignmentInfo.Add(105, new AlignmentInstanceInformation
            {
                AlignmentID = 5,
                AlignmentGroup = "Source_Full",
                IsAlignNowAll = false,
                IsPowerUpAlign = false,
                IsFactoryOnly = true,
                ValidTemperatureChange = 65.0,
                ValidTimeChange = TimeSpan.MaxValue,
                AlignmentName = "RfGain",
                Pim = this,
                Setup = 0,
                RefTemperatureIndex = 2,
            });

            alignmentInfo.Add(106, new AlignmentInstanceInformation
            {
                AlignmentID = 7,
                AlignmentGroup = "Source",
                IsAlignNowAll = true,
                IsPowerUpAlign = false,
                IsFactoryOnly = false,
                ValidTemperatureChange = 5.0,
                ValidTimeChange = new TimeSpan(7, 0, 0, 0),
                AlignmentName = "SourceOffset",
                Pim = this,
                Setup = 0,
                RefTemperatureIndex = 3,
            });

            alignmentInfo.Add(107, new AlignmentInstanceInformation
            {
                AlignmentID = 6,
                AlignmentGroup = "Source",
                IsAlignNowAll = true,
                IsPowerUpAlign = false,
                IsFactoryOnly = false,
                ValidTemperatureChange = 5.0,
                ValidTimeChange = new TimeSpan(7, 0, 0, 0),
                AlignmentName = "IfResponse",
                Pim = this,
                Setup = 0,
                RefTemperatureIndex = 2,
            });

            alignmentInfo.Add(108, new AlignmentInstanceInformation
            {
                AlignmentID = 6,
                AlignmentGroup = "Source_Verify",
                IsAlignNowAll = false,
                IsPowerUpAlign = false,
                IsFactoryOnly = true,
                ValidTemperatureChange = 65.0,
                ValidTimeChange = TimeSpan.MaxValue,
                AlignmentName = "IfResponse_Verify",
                Pim = this,
                Setup = -1,
                RefTemperatureIndex = 2,
            });

            alignmentInfo.Add(109, new AlignmentInstanceInformation
            {
                AlignmentID = 1,
                AlignmentGroup = "Source_Verify",
                IsAlignNowAll = false,
                IsPowerUpAlign = false,
                IsFactoryOnly = true,
                ValidTemperatureChange = 65.0,
                ValidTimeChange = TimeSpan.MaxValue,
                AlignmentName = "TxVcoTuningCal_Verify",
                Pim = this,
                Setup = -1,
                RefTemperatureIndex = 2,
            });

            alignmentInfo.Add(110, new AlignmentInstanceInformation
            {
                AlignmentID = 8,
                AlignmentGroup = "Source_Full",
                IsAlignNowAll = false,
                IsPowerUpAlign = false,
                IsFactoryOnly = true,
                ValidTemperatureChange = 65.0,
                ValidTimeChange = TimeSpan.MaxValue,
                AlignmentName = "AttLoopbackCal",
                Pim = this,
                Setup = 0,
                RefTemperatureIndex = 3,
            });

            alignmentInfo.Add(111, new AlignmentInstanceInformation
            {
                AlignmentID = 9,
                AlignmentGroup = "Source_Full",
                IsAlignNowAll = false,
                IsPowerUpAlign = false,
                IsFactoryOnly = true,
                ValidTemperatureChange = 65.0,
                ValidTimeChange = TimeSpan.MaxValue,
                AlignmentName = "SourceExternalLoopback",
                Pim = this,
                Setup = 0,
                RefTemperatureIndex = 3,
            });

            return alignmentInfo;
        }

        public bool RunSingleAlignment(int calId, int setup)
        {
            // The setup value is passed through as given; the verify entries in GetAlignmentInfos
            // use -1 for it.
            return PimB2ModuleUtility.RunSingleAlignment(m_source, calId, setup);
        }

        public void GetTimeandTemperatureOfAlignment(int calId, out double temperature, out DateTime time)
        {
            PimB2ModuleUtility.GetTimeandTemperatureOfAlignment(m_source, calId, out temperature, out time);
        }

        public bool IsFpgaReprogramable(int boardIndex)
        {
            // Any index below 2 counts as reprogrammable, so boards 0 and 1 qualify, and negative
            // indexes are not rejected here.
            return boardIndex < 2;
        }

        public void FpgaReprogram(int boardIndex, string srcFile)
        {
            // Programs the board with the verify-and-update option from the given file.
            m_source.Service.ProgramFpga(boardIndex, srcFile, false, Agilent.ModularInstruments.FpgaUpdateOptionEnum.VerifyAndUpdate, true);
        }

        public bool FpgaReprogram(string hardwareId, string srcFile)
        {
            // A hardware ID the utility cannot map gives -1, which returns false without touching
            // any board.
            int boardIndex = PimB2ModuleUtility.GetBoardIndex(m_source, hardwareId);
            if (boardIndex == -1)
            {
                return false;
            }
            FpgaReprogram(boardIndex, srcFile);
            return true;
        }

        public string GetFPGAVersionCode(int boardIndex)
        {
            return PimB2ModuleUtility.GetFpgaVersionInfo(m_source, boardIndex);
        }

        public string GetFpgaFileExtension()
        {
            return "bit";
        }

        public IPimLatchAccess GetLatch(string latchName)
        {
            // Fills the latch container on first use so lookups work without an earlier call to
            // GetSupportedLatchNames.
            if (m_LatchContainer == null)
            {
                GetSupportedLatchNames();
            }
            // The dictionary indexer throws KeyNotFoundException when no latch matches the name;
            // GetCalibrationLatch catches that and returns null.
            return m_LatchContainer[new LatchDef(latchName)];
        }

        public IEnumerable<int> GetSupportedCalFiles()
        {
            // Returns null rather than an empty sequence, so callers must check before
            // enumerating.
            return null;
        }

        public IEnumerable<string> GetSupportedLatchNames()
        {
            if (m_LatchContainer == null)
            {
                // Filled once by the utility and reused until Shutdown clears it.
                PimB2ModuleUtility.GetLatches(m_source, ref m_LatchContainer);
            }
            return m_LatchContainer.Keys.Select(k => k.Name);
        }

        public IDictionary<string, double> GetAllTestPoints()
        {
            return PimB2ModuleUtility.GetAllTestPoints(m_source);
        }

        public double MeasureTestPoint(string Name)
        {
            // Takes the first value of the measured array as the test-point reading.
            return m_source.Service.MeasureABus(Name, 800, 1, 0, 1)[0];
        }

        public double GetTemperatorSensorShadowValue(string thermometerName)
        {
            // Unknown names are traced and return -10 instead of throwing.
            double temp = -10;
            if (thermometerName == "SourceTemp")
            {
                temp = m_source.Temperature;
            }
            else if (thermometerName == "TEMP_RFIO")
            {
                temp = m_source.RFIO.Temperature;
            }
            else
            {
                Trace.WriteLine("Unknown thermometer: " + thermometerName);
            }
            return temp;
        }

        public ArrayList GetHardwareStatistics()
        {
            // The array is empty, so the loop never runs and the returned list is always empty.
            string[] stats = new string[] { };

            ArrayList tmpList = new ArrayList();
            for (int index = 0; index < stats.Length; index++)
                tmpList.Add("Source " + stats[index] + stats[index]);
            return tmpList;
        }

        public void StoreHardwareStatistics()
        {
        }

        public void DefaultHardwareStatistics(Agilent.SAPhysics.PhysicsHardwareStatistics.ResetHardwareStats arg)
        {
        }
        #endregion

        public Hashtable GetCalFileMap(int pimCalFileOffsetMinimum, string prefix)
        {
            // Either cache method fills both caches, so after a call to GetCalFileIds this returns
            // the map built then and ignores the new offset and prefix.
            if (m_calibraionFileMap == null)
            {
                m_calibraionFileMap = new Hashtable();
                m_calibrationFileIds = new List<int>();
                PimB2ModuleUtility.GetTableInformation(m_source, pimCalFileOffsetMinimum, prefix, m_calibraionFileMap, m_calibrationFileIds);
            }
            return m_calibraionFileMap;
        }

        public List<int> GetCalFileIds(int pimCalFileOffsetMinimum, string prefix)
        {
            //>Caching improving performance.
            if (m_calibrationFileIds == null)
            {
                // Rebuilds the map as well as the ID list so both caches always come from the same
                // utility call.
                m_calibraionFileMap = new Hashtable();
                m_calibrationFileIds = new List<int>();
                PimB2ModuleUtility.GetTableInformation(m_source, pimCalFileOffsetMinimum, prefix, m_calibraionFileMap, m_calibrationFileIds);
            }

            return m_calibrationFileIds;
        }

        public int GetCalFileSize(int calFileNumber)
        {
            return PimB2ModuleUtility.GetCalFileSize(m_source, calFileNumber);
        }

        public void SetValueInCalibration(string cmd, double input)
        {
            // An unknown command is ignored without an error.
            switch (cmd)
            {
                case "SetIdataInput":

                    IPimLatchAccess latchI = GetCalibrationLatch("DacConstant-I");
                    // GetCalibrationLatch returns null for a missing latch, and then neither the
                    // hardware nor the stored value changes.
                    if (latchI != null)
                    {
                        // The latch gets the scaled, clamped DAC value, while the stored setting
                        // keeps the unscaled input, so GetValueInCalibration returns what was
                        // asked for: 0.5 writes 16384 and reads back 0.5. A negative value reaches
                        // the latch as the 64-bit two's-complement pattern of the int, from the
                        // cast to ulong.
                        latchI.Set((ulong)ConvertDoubleToLatchValue(input));
                        m_HWSettingForCalibration.DacConstantI = input;
                    }
                    break;

                case "SetQdataInput":

                    IPimLatchAccess latchQ = GetCalibrationLatch("DacConstant-Q");
                    if (latchQ != null)
                    {
                        latchQ.Set((ulong)ConvertDoubleToLatchValue(input));
                        m_HWSettingForCalibration.DacConstantQ = input;
                    }
                    break;
                default:
                    break;
            }
        }

        public double GetValueInCalibration(string cmd)
        {
            // Unknown commands return 0, the same as a value that was never set.
            double retval = 0;
            switch (cmd)
            {
                case "GetIdataInput":

                    retval = m_HWSettingForCalibration.DacConstantI;
                    break;

                case "GetQdataInput":

                    retval = m_HWSettingForCalibration.DacConstantQ;
                    break;
            }

            return retval;
        }
        public void ClearCalOverrides()
        {
            // Clear all setting overrides for Source Group
            SetValueInCalibration("SetIdataInput", 0);
            SetValueInCalibration("SetQdataInput", 0);
        }


        /// <summary>
        /// Get name of the alignment history file for this instrument
        /// </summary>
        /// <returns></returns>
        public string GetAlignmentFileHistoryName()
        {
            ModuleDriver.TRxModule.Transceiver mod = m_source.TransceiverModule;
            // Only string formatting is inside the try; a failure reading the transceiver
            // reference would still throw.
            try
            {
                return string.Format("AlignmentHistory_{0}_{1}.txt", mod.ModelNumber, mod.SerialNumber);
            }
            catch
            {
                //Should not fail, but have a default just in case.
                return "AlignmentHistory_M9430A_USXXXXXXXXXX.txt";
            }
        }

        /// <summary>
        /// Perform the self test and log to log file.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="closeLog">true close log </param>
        /// <returns></returns>
        public bool RunSelfTest(string fileName, bool closeLog)
        {
            // The log opens only when closeLog is false and closes only when it is true, so a
            // caller runs one test set with false and the last with true; a single call with true
            // runs the tests without opening a log.
            if (!closeLog)
            {
                m_source.TransceiverModule.StartSelfTestLog(fileName);
            }

            bool retVal = true;
            // The non-short-circuit & runs every test even after one fails, and any single failure
            // leaves the result false.
            retVal = m_source.TransceiverModule.RunSelfTest(0) & retVal;
            // The test set is chosen by whether the file name contains one particular model
            // string.
            if (fileName.Contains("M9421A"))
            {
                retVal = m_source.TransceiverModule.RunSelfTest(100) & retVal;
                retVal = m_source.TransceiverModule.RunSelfTest(200) & retVal;
                retVal = m_source.TransceiverModule.RunSelfTest(400) & retVal;
                retVal = m_source.TransceiverModule.RunSelfTest(500) & retVal;
                retVal = m_source.TransceiverModule.RunSelfTest(700) & retVal;

                retVal = m_source.TransceiverModule.RunSelfTest(1150) & retVal;
            }
            else
            {
                retVal = m_source.TransceiverModule.RunSelfTest(2100) & retVal;
                retVal = m_source.TransceiverModule.RunSelfTest(2200) & retVal;
                retVal = m_source.TransceiverModule.RunSelfTest(2400) & retVal;
                retVal = m_source.TransceiverModule.RunSelfTest(2500) & retVal;
                retVal = m_source.TransceiverModule.RunSelfTest(2700) & retVal;

                retVal = m_source.TransceiverModule.RunSelfTest(3150) & retVal;
            }

            if (closeLog)
            {
                m_source.TransceiverModule.CloseSelfTestLog(fileName);
            }

            return retVal;
        }
        #region ** Private Members **

        /// <summary>
        /// Turns any lookup failure into a traced null, so SetValueInCalibration can skip a missing
        /// latch without throwing.
        /// </summary>
        private IPimLatchAccess GetCalibrationLatch(string latchName)
        {
            IPimLatchAccess LatchAccess = null;
            try
            {
                if (m_LatchContainer == null)
                {
                    GetSupportedLatchNames();
                }

                LatchAccess = GetLatch(latchName);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("PimB2.GetCalibrationLatch()", ex);
                LatchAccess = null;
            }
            return LatchAccess;
        }

        /// <summary>
        /// Scales [-1, 1] to 16-bit DAC counts: 1.0 becomes 32768 and is clamped to 32767, -1.0
        /// becomes -32768, and 0.25 becomes 8192.
        /// </summary>
        private int ConvertDoubleToLatchValue(double inputCalibrationValue)
        {
            // Scale the input value to DAC range.
            return (int)Math.Round(Math.Min(32767, Math.Max(-32768, inputCalibrationValue * 32768)));
        }
        #endregion

        public string[] GetListOfThermometers()
        {
            // These are the two names GetTemperatorSensorShadowValue recognises.
            return new string[2] { "SourceTemp", "TEMP_RFIO" };
        }

        public string GetWdifTrigger1User()
        {
            var transceiver = m_source.TransceiverModule;
            // Reads trigger 0 of the receiver module on the same transceiver.
            if (transceiver == null)
            {
                throw new Exception("No Traceiver Module");
            }
            return transceiver.ReceiverModule.GetTrigger(0).User;
        }

        public int GetZeroIndexModuleNumber()
        {
            return m_source.BBG.GetZeroIndexModuleNumber();
        }

        public void ReleaseResources()
        {
        }

        #region ** IPimGeneric methods ***

        ///**************************
        /// 
        /// Some of the following functions are shared with datadecode using same arb processing.
        /// 
        ///*****************************/

        public void SetPowerServoHeadRoom(double servoHeadRoom)
        {
            // Stored for PATestSetupVsg, which uses it only in servo power mode, and reported back
            // by BasebandInfo; nothing is sent to the hardware here.
            m_ServoHeadRoom = servoHeadRoom;
        }

        public void SetPhysicsAccessLed()
        {
            m_source.TransceiverModule.SetLedForDriverAccess();
        }

        public bool GetArbStateEnable()
        {
            return m_source.ARBStateOn;
        }

        public bool GetModulationEnable()
        {
            return m_source.ModulationStateOn;
        }

        /// <summary>
        /// adjust to baseband power to meet some corerct power
        /// </summary>
        /// <param name="basebandPower"></param>
        public void SetBasebandPower(double basebandPower)
        {
            // Replaces the baseband power offset outright and applies it at once;
            // AdjustOutputPower adds to it instead.
            m_source.BasebandPowerOffset = basebandPower;
            m_source.Apply();
        }

        /// <summary>
        /// Set the test frequency
        /// </summary>
        /// <param name="centerFreq"></param>
        public void SetTestFreq(double centerFreq)
        {
            // Sets the carrier only and leaves any baseband frequency offset in place.
            m_source.Frequency = centerFreq;
            m_source.Apply();
        }

        /// <summary>
        /// set center frequency and offset. 
        /// </summary>
        /// <param name="centerFreq">The center frequency of the VSG</param>
        /// <param name="offsetFreq">The offset from center frequency</param>
        /// <param name="useVsgBasebandFreq">this is used for automation to eliminate
        /// the LO chasing on the source so that it does not affect the timing of 
        /// external equipment that is fixed to a specific offset frequency from the LO.</param>
        public void SetTestFreq(double centerFreq, double offsetFreq, bool useVsgBasebandFreq)
        {
            // A baseband offset is used only when requested and below 80 MHz in magnitude; 1 GHz
            // with 10 MHz keeps the LO at 1 GHz and shifts 10 MHz at baseband, while a 100 MHz
            // offset moves the LO to 1.1 GHz with zero baseband offset.
            if (useVsgBasebandFreq && (Math.Abs(offsetFreq) < 80000000.0))
            {
                m_source.BasebandFrequencyOffset = offsetFreq;
                m_source.Frequency = centerFreq;
            }
            else
            {
                m_source.BasebandFrequencyOffset = 0;
                m_source.Frequency = centerFreq + offsetFreq;
            }
            m_source.Apply();
        }

        /// <summary>
        /// Use the baseband setting to adjust output power.
        /// </summary>
        /// <param name="useBasebandSetting"></param>
        /// <param name="measPout"></param>
        /// <param name="vsaInputPower"></param>
        /// <returns></returns>
        public double AdjustOutputPower(bool useBasebandSetting, double measPout, double vsaInputPower)
        {
            // Adds the error vsaInputPower minus measPout to one stage: measPout -10.4 with
            // vsaInputPower -10 adds 0.4 dB. The RF path moves the whole correction into
            // PowerLevel and zeroes the baseband offset, dropping any earlier baseband adjustment,
            // so the returned offset is 0 on that path.
            if (useBasebandSetting)
            {
                m_source.BasebandPowerOffset += vsaInputPower - measPout;
                m_source.Apply();
            }
            else
            {
                m_source.PowerLevel += vsaInputPower - measPout;
                m_source.BasebandPowerOffset = 0;
                m_source.Apply();
            }
            return m_source.BasebandPowerOffset;
        }

        public double ReadOutputPower()
        {
            // The output power is taken as the RF level plus the baseband offset, matching how
            // PATestSetupVsg splits a requested power between them.
            return m_source.PowerLevel + m_source.BasebandPowerOffset;
        }

        public double ReadRFPower()
        {
            return m_source.PowerLevel;
        }

        public double ReadBasebandPower()
        {
            return m_source.BasebandPowerOffset;
        }

        public void BasebandInfo(out double servoHeadRoom, out double levelOffest, out double currentBasebandOffset)
        {
            // Reports the stored headroom and level offset from PATestSetupVsg along with the live
            // baseband offset.
            servoHeadRoom = m_ServoHeadRoom;
            levelOffest = m_LevelOffest;
            currentBasebandOffset = m_source.BasebandPowerOffset;
        }

        public void PATestSetupVsg(PATestVsgSetup vsg, SigGenTriggerOutSetup[] TriggerSetup, SourceTriggerInSetting TriggerIn)
        {
            List<Exception> errors = new List<Exception>();
            bool loadarb = false;
            // Without a new waveform name the last played one is used, and loadarb is set so the
            // replay check below can tell the name was reused rather than given.
            if (vsg.ModulationEnable && vsg.ArbStateEnable)
            {
                if (vsg.TestWaveform.Trim().Length > 0)
                {
                    // Fills the arb fields used below; when modulation and arb are on but both
                    // names are empty, those fields keep values from an earlier call.
                    m_source.ArbInformation(vsg.TestWaveform, ref arbSampleRate, ref arbRmsValue, ref arbScale, ref rfMarker, ref alcMarker);
                }
                else if (currentWavform.Trim().Length > 0)
                {
                    m_source.ArbInformation(currentWavform, ref arbSampleRate, ref arbRmsValue, ref arbScale, ref rfMarker, ref alcMarker);
                    vsg.TestWaveform = currentWavform;
                    loadarb = true;
                }
            }
            else
            {
                // With modulation or arb off, the signal is treated as unit RMS, so ArbPAR becomes
                // 0 and the level offset below becomes 10.
                arbRmsValue = 1;
            }
            // An RMS of 0.25 gives an ArbPAR of about 12.04 dB, and the next line then gives a
            // level offset of min(10, 2.46) = 2.46.
            double ArbPAR = -20 * Math.Log10(arbRmsValue);

            m_LevelOffest = Math.Min(10, 12 - ArbPAR + 2.5);

            //Program the card as requested
            m_source.RmsModulation = arbRmsValue;
            m_source.RFStateOn = vsg.OutputEnable;

            m_source.BBG.BasebandDelay = vsg.BasebandDelay;

            // In servo mode the RF level and baseband offset move by the same amount in opposite
            // directions, so their sum stays at OutputPower: -10 dBm with 7 dB headroom and offset
            // 10 gives -13 RF and +3 baseband.
            if (vsg.BasebandPowerMode.HasFlag(BasebandPowerMode.Servo))
            {
                m_source.PowerLevel = vsg.OutputPower + m_ServoHeadRoom - m_LevelOffest;
                m_source.BasebandPowerOffset = -1 * m_ServoHeadRoom + m_LevelOffest;
            }
            else
            {
                m_source.PowerLevel = vsg.OutputPower;
                m_source.BasebandPowerOffset = vsg.UserDefinePower;
            }

            // An RMS above 1 lowers the RF level by its dB value, so an RMS of 2 takes about 6.02
            // dB off.
            if (arbRmsValue > 1)
            {
                m_source.PowerLevel -= 20 * Math.Log10(arbRmsValue);
            }

            // Any optimization mode other than the two listed throws here, after the power
            // settings above were already assigned but before anything is applied.
            switch (vsg.OptimizationMode)
            {
                case WorkOptimization.General:
                    m_source.UseRfResponseCorrection = false;
                    m_source.BBG.EnableCCTrim = false;
                    m_source.UseResidualErrorCorrection = false;
                    break;
                case WorkOptimization.WorkingBand:
                    m_source.UseRfResponseCorrection = true;
                    m_source.BBG.EnableCCTrim = true;
                    m_source.UseResidualErrorCorrection = true;
                    break;
                default:
                    throw new Exception("Unsupported Optimization Mode");
            }

            m_source.BBG.BasebandDelay = vsg.BasebandDelay;
            m_source.Impairments.Ratio = vsg.BaseGainBalance;
            // Impairments are enabled exactly when the gain balance is nonzero.
            if (m_source.Impairments.Ratio != 0)
            {
                m_source.Impairments.Enabled = true;
            }
            else
            {
                m_source.Impairments.Enabled = false;
            }

            m_source.StartPlaybackOn10MHzClock = vsg.StartPlaybackOn10MHzClock;

            //>Tx Out path switch setup.
            m_sigGenArbGen.SetupSrcRfPathOut(vsg.OutputPort);

            double maxPower = m_source.TransceiverModule.MaxPortPower(m_source.PortOut);
            // The excess over the port maximum is moved into the baseband offset, so the sum is
            // kept: RF 22 with a 20 maximum becomes RF 20 and baseband +2.
            if (m_source.PowerLevel > maxPower)
            {
                m_source.BasebandPowerOffset += m_source.PowerLevel - maxPower;
                m_source.PowerLevel = maxPower;//Clamp to max
            }

            m_source.OptimizeForIM3 = vsg.IM3OptimizationSwitch;

            if (TriggerSetup != null)
            {
                // With arb off every trigger output entry is disabled, which changes the caller's
                // objects, before the outputs are programmed.
                if (!vsg.ArbStateEnable)
                    foreach (var outSetup in TriggerSetup)
                    {
                        outSetup.Enable = false;
                    }
                SetupPATestTriggerOutput(TriggerSetup);
            }

            if (TriggerIn != null)
            {
                SetupSourcePATestTriggerIn(TriggerIn);
            }

            if (vsg.ArbStateEnable)
            {
                // The arb is replayed only when something that affects playback has changed: a new
                // waveform, a sequence, the short-waveform settings, a new start event, or a
                // Disable-event stepped or continuous play that loadarb does not cover. Without a
                // TriggerIn setting the start event is left as it was.
                if ((vsg.TestWaveform.Trim() != String.Empty && vsg.TestWaveform.Equals(currentWavform) == false)
                    || vsg.IsSequence || (currentUseShortWaveform != vsg.UseShortWaveform) ||
                    (vsg.UseShortWaveform && currentShortWaveformTime != vsg.ShortTime)
                    || (TriggerIn != null && (TriggerIn.ArbPlayStartEvent != backupState ||
                    (TriggerIn.ArbPlayStartEvent == ArbPlayStartEvent.Disable && (TriggerIn.PlaybackMode == CRFSPlaybackMode.Stepped || TriggerIn.PlaybackMode == CRFSPlaybackMode.Continuous) && loadarb == false))))
                {
                    // The start event is recorded only when a replay happens, so a later call with
                    // the same event does not replay again by that test alone.
                    if (TriggerIn != null) backupState = TriggerIn.ArbPlayStartEvent;
                    try
                    {
                        // Short playback takes priority over sequence play, and sequence play over
                        // a named waveform; with none of these only the short-waveform flag is
                        // updated.
                        if (vsg.UseShortWaveform)
                        {
                            m_source.PlayArbSubset(vsg.TestWaveform, vsg.ShortTime, StartTriggerType.None);
                            currentShortWaveformTime = vsg.ShortTime;
                            currentWavform = vsg.TestWaveform;
                        }
                        else if (vsg.IsSequence)
                        {
                            m_source.PlaySequence("Sequence", StartTriggerType.None);
                        }
                        else if (vsg.TestWaveform.Trim().Length > 0)
                        {
                            m_source.PlayArb(vsg.TestWaveform, StartTriggerType.None);
                            currentWavform = vsg.TestWaveform;
                        }
                        currentUseShortWaveform = vsg.UseShortWaveform;
                    }
                    catch (Exception e)
                    {
                        // On failure the cached name and short flag are reset, so the next call
                        // sees a change and tries to replay.
                        currentWavform = "";
                        currentUseShortWaveform = false;
                        errors.Add(e);
                    }
                }
            }

            // Modulation and arb state are applied even when playback failed, before the combined
            // error is thrown.
            m_source.ModulationStateOn = vsg.ModulationEnable;
            m_source.ARBStateOn = vsg.ArbStateEnable;

            // All playback errors are joined into one exception so the caller sees every failure
            // text at once.
            if (errors.Count != 0)
            {
                StringBuilder builder = new StringBuilder();
                foreach (Exception ex in errors)
                {
                    builder.AppendLine(ex.ToString());
                }
                throw new Exception(builder.ToString());
            }
        }

        private void ConfigureTriggerForArbRestart()
        {
            // Routes arb restart to GEN_DBG1 and drives trigger 2 as a 4 ns, non-inverted output
            // from the arb-restart source.
            m_source.BBG.Signal.ArbRestart = SignalSources.GEN_DBG1;
            ICoreTrigger Trigger = m_source.GetTrigger(2);
            Trigger.Direction = TriggerDirection.Output;
            Trigger.Enabled = true;
            Trigger.OutputPortSource = TriggerSource.SourceArbRestart;
            Trigger.Duration = 4e-9;
            Trigger.Invert = false;
            Trigger.Mode = TriggerMode.MeasGate;
            Trigger.Apply();
        }

        public void SetupSourcePATestTriggerIn(SourceTriggerInSetting TriggerIn)
        {
            // Runs first because it resets every signal route and queue; the defaults written just
            // after would otherwise be overwritten by that reset.
            SetupSignalsAndControls(TriggerIn.VsgTriggerSelection, TriggerIn.PlaybackMode, TriggerIn.NextTriggerAction, TriggerIn.ArbRestart, TriggerIn.ArbPlayStartEvent);

            m_source.BBG.Signal.User1 = SignalSources.Low;
            m_source.BBG.Trigger2DelayEnabled = 0;
            m_source.BBG.Trigger2DelayCount = 0;
            m_source.BBG.Trigger3DelayEnabled = 0;
            m_source.BBG.Trigger3DelayCount = 0;
            // Trigger routing is set up when a start event is used, when restart is requested with
            // no start event, or when trigger routing out is enabled; otherwise the generator runs
            // on the coherent arb with User1 held low.
            if (TriggerIn.ArbPlayStartEvent != ArbPlayStartEvent.Disable || (TriggerIn.ArbPlayStartEvent == ArbPlayStartEvent.Disable && TriggerIn.ArbRestart == true) ||
                TriggerIn.VsgTriggerRouteOutDestination != TriggerRouteDestination.Disable)
            {
                switch (TriggerIn.VsgTriggerSelection)
                {
                    case Physics.CRFSTriggerSource.Immediate:
                        m_source.BBG.TriggerSource = TrigSource.CoherentArb;
                        m_source.BBG.Signal.User1 = SignalSources.Low;
                        break;
                    case Physics.CRFSTriggerSource.Instr_Ext1TrigIn:
                        // A disabled external trigger leaves the generator on the coherent arb but
                        // still programs trigger 1 and its routing below.
                        if (TriggerIn.VsgTrigEnable == true)
                            m_source.BBG.TriggerSource = TrigSource.ExternalTrigger;
                        else
                            m_source.BBG.TriggerSource = TrigSource.CoherentArb;//>Disable the trigger signal

                        m_source.BBG.Signal.User1 = SignalSources.GEN_TRIG1;
                        ICoreTrigger trig = m_source.GetTrigger(1);
                        trig.Duration = TriggerIn.VsgTrigDuration;
                        trig.Invert = false;
                        trig.Mode = TriggerIn.VsgTrigType == Agilent.SAPhysics.PowerServo.TriggerMode.Edge ? TriggerMode.PulseOut : TriggerMode.MeasGate;

                        //>Configure the slope setting for trigger input and routing output
                        if (trig.Mode == TriggerMode.PulseOut)
                        {//Edge mode, interpret trigger slope inversely
                            // In edge mode the slope maps to the opposite pulse polarity, so a
                            // positive slope gives a negative pulse; in level mode it maps
                            // directly.
                            trig.Polarity = TriggerIn.VsgTrigSlope == TriggerSlope.Positive ? TriggerPolarity.NegativePulse : TriggerPolarity.PositivePulse;
                        }
                        else
                        {
                            trig.Polarity = TriggerIn.VsgTrigSlope == TriggerSlope.Positive ? TriggerPolarity.Positive : TriggerPolarity.Negative;
                        }

                        trig.Direction = TriggerDirection.Input;
                        trig.Enabled = TriggerIn.VsgTrigEnable;
                        //Route the input trigger to out port. So that enable the output if in input port per case560
                        if (!TriggerIn.VsgTrigEnable && TriggerIn.VsgTriggerRouteOutDestination != TriggerRouteDestination.Disable
                            && TriggerIn.VsgTriggerRouteOutDestination != TriggerRouteDestination.Ext1TriggerIn)
                        {
                            trig.Enabled = true;
                        }
                        trig.OutputPortSource = TriggerSource.ExternalTrigger;
                        trig.Threshold = TriggerIn.VsgTrigLevel;
                        trig.InputTermination = (TriggerIn.VsgTrigTermination == Agilent.SAPhysics.PowerServo.TriggerTermination.Positive50Ohm) ?
                                TriggerTermination.OutputDriver : TriggerTermination.HiZ;
                        if (TriggerIn.VsgTrigTimeoutMode == Agilent.SAPhysics.PowerServo.TriggerTimeoutMode.TriggerHoldoff)
                        {
                            trig.TimeoutMode = TriggerTimeoutMode.TriggerHoldoff;
                        }
                        else if (TriggerIn.VsgTrigTimeoutMode == Agilent.SAPhysics.PowerServo.TriggerTimeoutMode.Timeout)
                        {
                            trig.TimeoutMode = TriggerTimeoutMode.Timeout;
                        }
                        else
                        {
                            trig.TimeoutMode = TriggerTimeoutMode.Disable;
                        }

                        if (TriggerIn.VsgTriggerDelay != 0)
                        {
                            m_source.BBG.Trigger2DelayEnabled = 1;
                            // The delay becomes a whole count of delay-precision steps, truncated
                            // toward zero: 1 µs with a 10 ns precision gives 100.
                            m_source.BBG.Trigger2DelayCount = (uint)(TriggerIn.VsgTriggerDelay / m_source.BBG.ExternalTriggerDelayPrecision);
                        }

                        trig.Apply();

                        /// *************************************
                        /// Setup trigger output here.
                        /// *************************************
                        switch (TriggerIn.VsgTriggerRouteOutDestination)
                        {
                            case TriggerRouteDestination.Ext1TriggerIn:
                                break;
                            case TriggerRouteDestination.Disable:
                                break;
                            default:
                                ICoreTrigger trigRoutePxi = m_source.GetTrigger(6);
                                trigRoutePxi.Direction = TriggerDirection.Output;
                                trigRoutePxi.OutputPortSource = TriggerSource.Ext1_Pxi_Trigger;
                                // The destination value less 2 is cast to PxiTrigger, so this
                                // relies on how the two enums line up.
                                trigRoutePxi.PxiTriggerSelect = (Agilent.ModularInstruments.Trigger.PxiTrigger)(TriggerIn.VsgTriggerRouteOutDestination - 2);
                                trigRoutePxi.OutputDriveEnabled = true;
                                trigRoutePxi.Polarity = TriggerPolarity.Positive;
                                trigRoutePxi.Mode = TriggerMode.MeasGate;
                                trigRoutePxi.Duration = 1e-6;
                                trigRoutePxi.Enabled = true;
                                trigRoutePxi.Apply();
                                break;
                        }

                        break;
                    case Physics.CRFSTriggerSource.Inter:
                        // The internal source starts from the time trigger and uses trigger 2 as
                        // an output of the arb-restart source, enabled only when the trigger is
                        // enabled.
                        m_source.BBG.TriggerSource = TrigSource.TimeTrigger;
                        m_source.BBG.Signal.User1 = SignalSources.GEN_DBG1;
                        trig = m_source.GetTrigger(2);
                        trig.Direction = TriggerDirection.Output;
                        trig.Enabled = TriggerIn.VsgTrigEnable;
                        trig.OutputPortSource = TriggerSource.SourceArbRestart;
                        trig.Duration = TriggerIn.VsgTrigDuration;
                        trig.Invert = false;
                        trig.Threshold = TriggerIn.VsgTrigLevel;
                        trig.Mode = TriggerIn.VsgTrigType == Agilent.SAPhysics.PowerServo.TriggerMode.Edge ? TriggerMode.PulseOut : TriggerMode.MeasGate;
                        if (trig.Mode == TriggerMode.PulseOut)
                        {//Edge mode, interpret trigger slope inversely
                            trig.Polarity = TriggerIn.VsgTrigSlope == TriggerSlope.Positive ? TriggerPolarity.NegativePulse : TriggerPolarity.PositivePulse;
                        }
                        else
                        {
                            trig.Polarity = TriggerIn.VsgTrigSlope == TriggerSlope.Positive ? TriggerPolarity.Positive : TriggerPolarity.Negative;
                        }

                        if (TriggerIn.VsgTriggerDelay != 0)
                        {
                            m_source.BBG.Trigger3DelayEnabled = 1;
                            // Internal and PXI inputs use the trigger 3 delay counter, while the
                            // Ext1 input uses trigger 2.
                            m_source.BBG.Trigger3DelayCount = (uint)(TriggerIn.VsgTriggerDelay / m_source.BBG.ExternalTriggerDelayPrecision);
                        }

                        trig.Apply();
                        break;
                    case Physics.CRFSTriggerSource.Ext1_Pxi01:
                    case Physics.CRFSTriggerSource.Ext1_Pxi02:
                    case Physics.CRFSTriggerSource.Ext1_Pxi03:
                    case Physics.CRFSTriggerSource.Ext1_Pxi04:
                    case Physics.CRFSTriggerSource.Ext1_Pxi05:
                    case Physics.CRFSTriggerSource.Ext1_Pxi06:
                    case Physics.CRFSTriggerSource.Ext1_Pxi07:
                    case Physics.CRFSTriggerSource.Ext1_Pxi08:
                        if (TriggerIn.VsgTrigEnable == true)
                            m_source.BBG.TriggerSource = TrigSource.TimeTrigger;
                        else
                        {//>Just disable this port.
                            m_source.BBG.TriggerSource = TrigSource.CoherentArb;
                        }

                        m_source.BBG.Signal.User1 = SignalSources.GEN_DBG1;
                        trig = m_source.GetTrigger(2);
                        trig.Direction = TriggerDirection.Input;
                        trig.OutputDriveEnabled = true;
                        // The selection value less 9 is cast to PxiTrigger, relying on the order
                        // of the two enums in the same way as the route-out cast above.
                        trig.PxiTriggerSelect = (Agilent.ModularInstruments.Trigger.PxiTrigger)(TriggerIn.VsgTriggerSelection - 9);
                        trig.Duration = TriggerIn.VsgTrigDuration;
                        trig.Invert = false;
                        trig.Threshold = TriggerIn.VsgTrigLevel;
                        trig.Mode = TriggerIn.VsgTrigType == Agilent.SAPhysics.PowerServo.TriggerMode.Edge ? TriggerMode.PulseOut : TriggerMode.MeasGate;
                        trig.Enabled = TriggerIn.VsgTrigEnable;

                        // Unlike the Ext1 case, a disabled PXI input is kept enabled only when its
                        // signal must be routed to the Ext1 trigger input.
                        if (!TriggerIn.VsgTrigEnable && TriggerIn.VsgTriggerRouteOutDestination == TriggerRouteDestination.Ext1TriggerIn)
                        {
                            trig.Enabled = true;
                        }

                        if (trig.Mode == TriggerMode.PulseOut)
                        {//Edge mode, interpret trigger slope inversely
                            trig.Polarity = TriggerIn.VsgTrigSlope == TriggerSlope.Positive ? TriggerPolarity.NegativePulse : TriggerPolarity.PositivePulse;
                        }
                        else
                        {
                            trig.Polarity = TriggerIn.VsgTrigSlope == TriggerSlope.Positive ? TriggerPolarity.Positive : TriggerPolarity.Negative;
                        }

                        if (TriggerIn.VsgTriggerDelay != 0)
                        {
                            m_source.BBG.Trigger3DelayEnabled = 1;
                            m_source.BBG.Trigger3DelayCount = (uint)(TriggerIn.VsgTriggerDelay / m_source.BBG.ExternalTriggerDelayPrecision);
                        }

                        trig.Apply();

                        /// *************************************
                        /// Setup trigger output here.
                        /// *************************************
                        switch (TriggerIn.VsgTriggerRouteOutDestination)
                        {
                            case TriggerRouteDestination.Ext1TriggerIn:
                                ICoreTrigger trigRoute = m_source.GetTrigger(0);
                                trigRoute.Direction = TriggerDirection.Output;
                                trigRoute.OutputPortSource = TriggerSource.Ext1_FrontPanel_Trigger;
                                trigRoute.Polarity = TriggerPolarity.Positive;
                                trigRoute.Mode = TriggerMode.MeasGate;
                                trigRoute.Duration = 1e-6;
                                trigRoute.Enabled = true;
                                trigRoute.Apply();
                                break;
                            case TriggerRouteDestination.Disable:
                                break;
                            default:
                                break;
                        }

                        break;
                }

                //in case 843, make the set slabe work. only when the slave's trigger source is CoherentArb, the other slave can recive the SCPI command.
                if (TriggerIn.ArbPlayStartEvent == ArbPlayStartEvent.Disable && TriggerIn.ArbRestart == true)
                {
                    // Restart without a start event forces the coherent arb source, whatever the
                    // selection chose above.
                    m_source.BBG.TriggerSource = TrigSource.CoherentArb;
                }
            }
            else//TrigSource = NONE
            {
                m_source.BBG.TriggerSource = TrigSource.CoherentArb;
                m_source.BBG.Signal.User1 = SignalSources.Low;
            }

            // All trigger and signal settings are applied together before the event clear and
            // register writes that follow.
            m_source.Apply();

            m_source.BBG.ClearEvent(1 << 12);

            //>Setup Register for pause.
            if (TriggerIn.ArbPlayStartEvent != ArbPlayStartEvent.Disable)
            {
                // Register 2 gets 1 for a software trigger, 2 for immediate or when no start event
                // is used, and 0 for any other source.
                if (TriggerIn.VsgTriggerSelection == Physics.CRFSTriggerSource.SW)
                    m_source.BBG.WriteUserRegister(2, 1);
                else if (TriggerIn.VsgTriggerSelection == Physics.CRFSTriggerSource.Immediate)
                    m_source.BBG.WriteUserRegister(2, 2);
                else
                    m_source.BBG.WriteUserRegister(2, 0);
            }
            else
                m_source.BBG.WriteUserRegister(2, 2);

        }

        /// <summary>
        /// Always returns Success; unmatched combinations simply leave the routes at the values set
        /// by the reset.
        /// </summary>
        public SigGenReturnCode SetupSignalsAndControls(Physics.CRFSTriggerSource trigSource, CRFSPlaybackMode playbackMode, CRFSNextTriggerAction nextTrigAct, bool arbRestart, ArbPlayStartEvent ArbPlayStartEvent)
        {
            SigGenReturnCode rc = SigGenReturnCode.Success;
            Agilent.ModularInstruments.M9214.MoonstoneAPI.SequenceList seqlist;

            seqlist = m_source.BBG.Channels[0].Arb.SequenceList;

            // Clears every signal route and turns both queues off so each call starts from the
            // same state.
            m_source.BBG.Signal.Reset();
            m_source.BBG.SyncAssertQueueEnabled = false;
            m_source.BBG.TriggerQueueEnabled = false;

            if (ArbPlayStartEvent != ArbPlayStartEvent.Disable)
            {
                // Segmented modes move through the sequence by restart or advance routing, while
                // other modes use the pause signal and can hold.
                if ((playbackMode == CRFSPlaybackMode.SegmentedContinuous) ||
                    (playbackMode == CRFSPlaybackMode.SegmentedStepped))
                {

                    switch (nextTrigAct)
                    {
                        // No next-trigger action leaves the segmented routes at their reset
                        // values.
                        case CRFSNextTriggerAction.None: break;
                        case CRFSNextTriggerAction.Restart:

                            switch (trigSource)
                            {
                                // Restart routing depends on the trigger source: Ext1 uses
                                // GEN_TRIG1, internal and every PXI line use GEN_DBG1, and
                                // software ties it High.
                                case Physics.CRFSTriggerSource.Instr_Ext1TrigIn: m_source.BBG.Signal.ArbRestart = SignalSources.GEN_TRIG1; break;
                                case Physics.CRFSTriggerSource.Inter: m_source.BBG.Signal.ArbRestart = SignalSources.GEN_DBG1; break;
                                case Physics.CRFSTriggerSource.SW: m_source.BBG.Signal.ArbRestart = SignalSources.High; break;
                                case Physics.CRFSTriggerSource.Ext1_Pxi01:
                                case Physics.CRFSTriggerSource.Ext1_Pxi02:
                                case Physics.CRFSTriggerSource.Ext1_Pxi03:
                                case Physics.CRFSTriggerSource.Ext1_Pxi04:
                                case Physics.CRFSTriggerSource.Ext1_Pxi05:
                                case Physics.CRFSTriggerSource.Ext1_Pxi06:
                                case Physics.CRFSTriggerSource.Ext1_Pxi07:
                                case Physics.CRFSTriggerSource.Ext1_Pxi08:
                                    m_source.BBG.Signal.ArbRestart = SignalSources.GEN_DBG1; break;
                            }
                            m_source.BBG.SyncAssertQueueEnabled = true;
                            m_source.BBG.TriggerQueueEnabled = true;
                            m_source.BBG.WriteUserRegister(3, 2);
                            break;

                        case CRFSNextTriggerAction.Advance:

                            // Every sequence entry is switched to triggered advance in segmented
                            // mode.
                            for (int i = 0; i < seqlist.Count; i++)
                            {
                                seqlist[i].TriggeredAdvance = true;
                            }

                            m_source.BBG.SyncAssertQueueEnabled = true;
                            // Only Ext1, internal and software sources route SeqAdvance; a PXI
                            // source leaves it at its reset value.
                            switch (trigSource)
                            {
                                case Physics.CRFSTriggerSource.Instr_Ext1TrigIn: m_source.BBG.Signal.SeqAdvance = SignalSources.GEN_TRIG1; break;
                                case Physics.CRFSTriggerSource.Inter: m_source.BBG.Signal.SeqAdvance = SignalSources.GEN_DBG1; break;
                                case Physics.CRFSTriggerSource.SW: m_source.BBG.Signal.SeqAdvance = SignalSources.High; break;
                            }
                            break;
                    }
                }
                else
                {
                    // Non-segmented modes route pause from Gen_Dbg0 whatever the next-trigger
                    // action is.
                    m_source.BBG.Signal.Pause = SignalSources.Gen_Dbg0;
                    switch (nextTrigAct)
                    {
                        case CRFSNextTriggerAction.None: break;
                        case CRFSNextTriggerAction.Restart:

                            switch (trigSource)
                            {
                                case Physics.CRFSTriggerSource.Instr_Ext1TrigIn: m_source.BBG.Signal.ArbRestart = SignalSources.GEN_TRIG1; break;
                                case Physics.CRFSTriggerSource.Inter: m_source.BBG.Signal.ArbRestart = SignalSources.GEN_DBG1; break;
                                case Physics.CRFSTriggerSource.SW: m_source.BBG.Signal.ArbRestart = SignalSources.High; break;
                                case Physics.CRFSTriggerSource.Ext1_Pxi01:
                                case Physics.CRFSTriggerSource.Ext1_Pxi02:
                                case Physics.CRFSTriggerSource.Ext1_Pxi03:
                                case Physics.CRFSTriggerSource.Ext1_Pxi04:
                                case Physics.CRFSTriggerSource.Ext1_Pxi05:
                                case Physics.CRFSTriggerSource.Ext1_Pxi06:
                                case Physics.CRFSTriggerSource.Ext1_Pxi07:
                                case Physics.CRFSTriggerSource.Ext1_Pxi08:
                                    m_source.BBG.Signal.ArbRestart = SignalSources.GEN_DBG1; break;
                            }
                            m_source.BBG.SyncAssertQueueEnabled = true;
                            m_source.BBG.TriggerQueueEnabled = true;
                            m_source.BBG.WriteUserRegister(3, 2);
                            break;
                        case CRFSNextTriggerAction.Hold:
                            // Hold enables only the sync-assert queue and writes register 3 as 1,
                            // without routing a restart.
                            m_source.BBG.SyncAssertQueueEnabled = true;
                            m_source.BBG.WriteUserRegister(3, 1);
                            break;
                        case CRFSNextTriggerAction.Advance:

                            // Starts at index 1, so the first entry plays without waiting and each
                            // later entry is marked to wait for advance.
                            for (int i = 1; i < seqlist.Count; i++)
                            {
                                seqlist[i].Marks = 1;//In advance
                            }

                            switch (trigSource)
                            {
                                case Physics.CRFSTriggerSource.Instr_Ext1TrigIn: m_source.BBG.Signal.SeqAdvance = SignalSources.GEN_TRIG1; break;
                                case Physics.CRFSTriggerSource.Inter: m_source.BBG.Signal.SeqAdvance = SignalSources.GEN_DBG1; break;
                                case Physics.CRFSTriggerSource.SW: m_source.BBG.Signal.SeqAdvance = SignalSources.High; break;
                            }
                            m_source.BBG.SyncAssertQueueEnabled = false;
                            m_source.BBG.WriteUserRegister(3, 1);
                            break;
                    }
                }
            }
            else
            {
                // Without a start event, non-segmented modes route stop from Gen_Dbg0, and restart
                // is routed only when requested.
                if (playbackMode != CRFSPlaybackMode.SegmentedContinuous && playbackMode != CRFSPlaybackMode.SegmentedStepped)
                {
                    m_source.BBG.Signal.Stop = SignalSources.Gen_Dbg0;
                }

                if (arbRestart == true)
                {
                    switch (trigSource)
                    {
                        case Physics.CRFSTriggerSource.Instr_Ext1TrigIn: m_source.BBG.Signal.ArbRestart = SignalSources.GEN_TRIG1; break;
                        case Physics.CRFSTriggerSource.Inter: m_source.BBG.Signal.ArbRestart = SignalSources.GEN_DBG1; break;
                        case Physics.CRFSTriggerSource.SW: m_source.BBG.Signal.ArbRestart = SignalSources.High; break;
                        case Physics.CRFSTriggerSource.Ext1_Pxi01:
                        case Physics.CRFSTriggerSource.Ext1_Pxi02:
                        case Physics.CRFSTriggerSource.Ext1_Pxi03:
                        case Physics.CRFSTriggerSource.Ext1_Pxi04:
                        case Physics.CRFSTriggerSource.Ext1_Pxi05:
                        case Physics.CRFSTriggerSource.Ext1_Pxi06:
                        case Physics.CRFSTriggerSource.Ext1_Pxi07:
                        case Physics.CRFSTriggerSource.Ext1_Pxi08:
                            m_source.BBG.Signal.ArbRestart = SignalSources.GEN_DBG1; break;
                    }
                }
            }

            return rc;
        }

        public void SetupPATestTriggerOutput(SigGenTriggerOutSetup[] TriggerSetup)
        {
            // A null array is ignored here, and PATestSetupVsg also skips the call when null.
            if (TriggerSetup == null)
                return;
            foreach (var setup in TriggerSetup)
            {
                // TriggerOut uses trigger 0, Timer trigger 3 and every PXI route trigger 6, so
                // several PXI entries in one array reprogram trigger 6 and only the last remains.
                switch (setup.TriggerOutRoute)
                {
                    case TriggerOutRoute.TriggerOut:
                        ConfigurePATestTrigger(m_source.Triggers[0], setup, false);
                        break;
                    case TriggerOutRoute.Timer:
                        ConfigurePATestTrigger(m_source.Triggers[3], setup, false);
                        break;
                    case TriggerOutRoute.PXI_Trig0:
                    case TriggerOutRoute.PXI_Trig1:
                    case TriggerOutRoute.PXI_Trig2:
                    case TriggerOutRoute.PXI_Trig3:
                    case TriggerOutRoute.PXI_Trig4:
                    case TriggerOutRoute.PXI_Trig5:
                    case TriggerOutRoute.PXI_Trig6:
                    case TriggerOutRoute.PXI_Trig7:
                        ConfigurePATestTrigger(m_source.Triggers[6], setup, true);
                        break;
                    default:
                        // Throws on an unknown route after the earlier entries have already been
                        // applied.
                        throw new Exception("Wrong Trigger output route type!");
                }

            }
        }

        public void SetupPATestPXITriggerOutput(SigGenTriggerOutSetup PxiTriggerSetup)
        {
            // Uses trigger 1, and ConfigurePATestTrigger takes the PXI line from the setup's
            // TriggerOutRoute relative to PXI_Trig0.
            ConfigurePATestTrigger(m_source.Triggers[1], PxiTriggerSetup, true);
        }

        /// <summary>
        /// Configure the trigger out of the module
        /// </summary>
        /// <param name="trigger">Trigger dummy to configure</param>
        /// <param name="TriggerSetup">trigger hardware setup parameters</param>
        /// <param name="PXITrigger">true=PXI transport, false=Internal transport</param>
        public void ConfigurePATestTrigger(ICoreTrigger trigger, SigGenTriggerOutSetup TriggerSetup, bool PXITrigger)
        {
            trigger.Enabled = TriggerSetup.Enable;
            // A disabled trigger is applied with only its Enabled flag changed; direction, source
            // and polarity stay as they were.
            if (trigger.Enabled == false)
            {
                trigger.Apply();
                return;
            }
            trigger.Direction = TriggerDirection.Output;
            switch (TriggerSetup.TriggerOutSync)
            {
                case SigGenSyncTriggerOut.Frontpanel:
                    trigger.OutputPortSource = TriggerSource.ExternalTrigger;
                    break;
                case SigGenSyncTriggerOut.Marker:
                    // The marker routing is shifted by one: Marker1 uses the external trigger
                    // source and Marker2 to Marker5 use SourceMarker1 to SourceMarker4.
                    switch (TriggerSetup.TriggerOutMarkerRouting)
                    {
                        case SigGenMarker.Marker1:
                            trigger.OutputPortSource = TriggerSource.ExternalTrigger;
                            break;
                        case SigGenMarker.Marker2:
                            trigger.OutputPortSource = TriggerSource.SourceMarker1;
                            break;
                        case SigGenMarker.Marker3:
                            trigger.OutputPortSource = TriggerSource.SourceMarker2;
                            break;
                        case SigGenMarker.Marker4:
                            trigger.OutputPortSource = TriggerSource.SourceMarker3;
                            break;
                        case SigGenMarker.Marker5:
                            trigger.OutputPortSource = TriggerSource.SourceMarker4;
                            break;
                    }
                    break;
                case SigGenSyncTriggerOut.MarkerI:
                    trigger.OutputPortSource = TriggerSource.Source_I_Marker1;
                    break;
                case SigGenSyncTriggerOut.MarkerQ:
                    trigger.OutputPortSource = TriggerSource.Source_Q_Marker1;
                    break;
                case SigGenSyncTriggerOut.TriggerOut:
                    trigger.OutputPortSource = TriggerSource.SourceTrigger;
                    break;

            }

            switch (TriggerSetup.TrigOutPolarity)
            {
                case TriggerOutPolarity.Positive:
                    // As with trigger inputs, an edge output uses the opposite pulse polarity, so
                    // a positive edge drives a negative pulse; a level output keeps the same
                    // sense, and other modes leave the polarity unchanged.
                    if (TriggerSetup.TrigOutMode == Agilent.SAPhysics.PowerServo.TriggerMode.Edge)
                    {
                        trigger.Polarity = TriggerPolarity.NegativePulse;
                    }
                    else if (TriggerSetup.TrigOutMode == Agilent.SAPhysics.PowerServo.TriggerMode.Level)
                    {
                        trigger.Polarity = TriggerPolarity.Positive;
                    }

                    break;

                case TriggerOutPolarity.Negative:
                    if (TriggerSetup.TrigOutMode == Agilent.SAPhysics.PowerServo.TriggerMode.Edge)
                    {
                        trigger.Polarity = TriggerPolarity.PositivePulse;
                    }
                    else if (TriggerSetup.TrigOutMode == Agilent.SAPhysics.PowerServo.TriggerMode.Level)
                    {
                        trigger.Polarity = TriggerPolarity.Negative;
                    }
                    break;

            }

            trigger.Duration = TriggerSetup.TrigOutPulseWidth;

            // A mode other than Edge or Level leaves the trigger's previous mode in place.
            switch (TriggerSetup.TrigOutMode)
            {
                case Agilent.SAPhysics.PowerServo.TriggerMode.Edge:
                    trigger.Mode = TriggerMode.PulseOut;
                    break;
                case Agilent.SAPhysics.PowerServo.TriggerMode.Level:
                    trigger.Mode = TriggerMode.MeasGate;
                    break;
            }

            if (PXITrigger)
            {
                int pxiIndex = (int)TriggerSetup.TriggerOutRoute - (int)TriggerOutRoute.PXI_Trig0;
                trigger.PxiTriggerSelect = (Agilent.ModularInstruments.Trigger.PxiTrigger)pxiIndex;
                trigger.OutputDriveEnabled = true;
            }

            trigger.Apply();
        }

        public void ResartPlayingArb()
        {
            // The software-trigger flag, set through SetValue, picks between starting playback
            // directly and sending a restart through the trigger queue.
            if (mRestartArbBySoftwareTrigger == false)
            {
                m_source.BBG.StartSourcePlay();
            }
            else
            {
                // The queues and the High restart route must be applied before the command is
                // sent, so the restart is already routed when the command arrives.
                m_source.BBG.SyncAssertQueueEnabled = true;
                m_source.BBG.TriggerQueueEnabled = true;
                m_source.BBG.Signal.ArbRestart = SignalSources.High;

                m_source.Apply();

                m_source.BBG.SendCommand(0x10000000);
            }
        }

        public void StopPlayingArb()
        {
            // In software-trigger mode nothing is stopped here, so playback continues.
            if (mRestartArbBySoftwareTrigger == false)
            {
                m_source.BBG.ClearSourcePlay();
            }
        }


        /// <summary>
        /// Use this function to adjust the RFOut's IqBalance.
        /// </summary>
        /// <param name="need"></param>
        /// <param name="iqGain"></param>
        /// <param name="iqDelay"></param>
        public void AdjustIqGainAndIqBalance(bool need, double iqGain, double iqDelay)
        {
            // When no adjustment is needed both the delay and the gain ratio go to zero, clearing
            // values a previous play or PATestSetupVsg left; SourceSetupHelper relies on this
            // before adding its multi-chassis delay offset.
            if (need == false)
            {
                m_source.BBG.BasebandDelay = 0;
                m_source.Impairments.Ratio = 0;
            }
            else
            {
                m_source.BBG.BasebandDelay = iqDelay;
                m_source.Impairments.Ratio = iqGain;
            }
        }

        public void ArbInformation(String testWaveform, ref Double arbSampleRate, ref Double arbRmsValue, ref Double arbScaleFactor)
        {
            // The marker values returned by the module are read into locals and not passed back to
            // the caller.
            Marker waveformRfMarker = Marker.None;
            Marker waveformAlcMarker = Marker.None;
            m_source.ArbInformation(testWaveform, ref arbSampleRate, ref arbRmsValue, ref arbScaleFactor, ref waveformRfMarker, ref waveformAlcMarker);
        }

        public string GetCatalogContents()
        {
            return m_source.CatalogContents();
        }

        public void ClearModulationCatalog()
        {
            m_source.ClearModulationCatalog();
        }

        public void EditArbInformation(String referenceName, Double arbSampleRate, Double arbRmsValue, Double arbScaleFactor)
        {
            m_source.EditArbInformation(referenceName, arbSampleRate, arbRmsValue, arbScaleFactor);
        }

        public void CheckAvailableMemory(out Int64 Available, out Int64 Allocated, out Int64 LargestBlock)
        {
            m_source.CheckAvailableMemory(out Available, out Allocated, out LargestBlock);
        }

        public void RemoveArb(String referenceName)
        {
            m_source.RemoveArb(referenceName, true);
            // Clearing the cached name when that waveform is removed makes the next PATestSetupVsg
            // replay a new waveform with the same name.
            if (currentWavform == referenceName)
            {
                currentWavform = "";
            }
        }

        public void LoadVsgWaveform(String referenceName, String filePath, String fileName)
        {
            m_source.LoadVsgWaveform(referenceName, filePath, fileName);
        }

        public void LoadShortVsgWaveform(String referenceName, String filePath, String fileName, Double startTime, Double timeToLoad)
        {
            m_source.LoadShortVsgWaveform(referenceName, filePath, fileName, startTime, timeToLoad);
        }

        public void LoadArbDoubles(String referenceName, Double[] interleavedIQ, Double sampleRate, Double rmsPower, Double scaleFactor)
        {
            m_source.UploadArbD(referenceName, interleavedIQ, sampleRate, rmsPower, scaleFactor);
        }

        public void LoadArbDoublesWithMarkers(String referenceName, Double[] interleavedIQ, Double sampleRate, Double rmsPower, Double scaleFactor, Byte[] markers, SigGenMarker rfBlankingMarker)
        {
            m_source.UploadArbDm(referenceName, interleavedIQ, sampleRate, rmsPower, scaleFactor, markers, rfBlankingMarker, Marker.Marker1, false, "", 0);
        }

        public void LoadArbFloats(String referenceName, Single[] interleavedIQ, Double sampleRate, Double rmsPower, Double scaleFactor)
        {
            m_source.UploadArbF(referenceName, interleavedIQ, sampleRate, rmsPower, scaleFactor);
        }

        public void LoadArbShorts(String referenceName, Int16[] interleavedIQ, Double sampleRate, Double rmsPower, Double scaleFactor)
        {
            m_source.UploadArbS(referenceName, interleavedIQ, sampleRate, rmsPower, scaleFactor);
        }

        public void PlayArb(String referenceName, Agilent.ModularInstruments.Receiver.StartTriggerType startEvent)
        {
            m_source.PlayArb(referenceName, startEvent);
            // Recording the name lets PATestSetupVsg skip replaying this waveform when asked for
            // it again.
            currentWavform = referenceName;
        }

        public void PlayArbSubSet(String referenceName, Double shortTime, Agilent.ModularInstruments.Receiver.StartTriggerType startEvent)
        {
            m_source.PlayArbSubset(referenceName, shortTime, startEvent);
            currentWavform = referenceName;
        }

        public void PlayArbStop()
        {
            m_source.StopModulation();
            // Clears the cached name so the next PATestSetupVsg call replays even the same
            // waveform.
            currentWavform = "";
        }

        public void PlaySequence(String sequenceName)
        {
            // Unlike PlayArb this does not change the cached waveform name.
            m_source.PlaySequence(sequenceName, Agilent.ModularInstruments.Receiver.StartTriggerType.None);
        }

        public void GeneratePowerRampArb(string refName, double minPower, double maxPower, double duration, double sampleRate)
        {
            // Half the total samples go to each ramp: 1 ms at 1 MHz gives 500 samples per ramp and
            // 2000 doubles in all.
            int sampleNumber = (int)(duration * sampleRate / 2.0);//arb with two power
            double gainToRealNumber = Math.Sqrt(2) / 2;//arbpower in watt is 0.5 when IQ is at max value.
            // Each ramp moves by this many dB per sample, so the rising half ends one step below
            // maxPower and the falling half starts at maxPower.
            double step = (maxPower - minPower) / sampleNumber;
            double[] waveData = new double[sampleNumber * 2 * 2];//Twice of samples due to IQ. 2 duration with two powers
            for (int n = 0; n < waveData.Length / 4; n++)
            {
                waveData[2 * n] = gainToRealNumber * Math.Pow(10, (minPower + n * step) / 20.0);
                waveData[2 * n + 1] = waveData[2 * n];
            }

            for (int n = 0; n < waveData.Length / 4; n++)
            {
                waveData[waveData.Length / 2 + 2 * n] = gainToRealNumber * Math.Pow(10, (maxPower - n * step) / 20.0);
                waveData[waveData.Length / 2 + 2 * n + 1] = waveData[waveData.Length / 2 + 2 * n];
            }

            // Any waveform with the same name is removed first and the cached name cleared, so
            // PATestSetupVsg will not treat the new ramp as already playing.
            m_source.RemoveArb(refName, true);
            currentWavform = "";
            m_source.UploadArbD(refName, waveData, sampleRate, 1, 0.9);
        }

        /// <summary>
        /// When switch sample rate, the previous wavform with DAC's clock, it will be not align with 10MHz REF. Let's adjust it.
        /// </summary>
        /// <param name="leadTime"></param>
        /// <param name="dutyCycle"></param>
        /// <param name="align10MHz"></param>
        public void GeneratePulseArbSequence(string refName, double leadTime, double dutyCycle, bool align10MHz)
        {
            // These starting values are passed by reference to ArbInformation along with the
            // waveform name.
            double arbSampleRate = 200e6, arbRmsValue = 1;
            m_source.ArbInformation(refName, ref arbSampleRate, ref arbRmsValue);

            // The sequence and leading-zero segment are removed first so a rebuild never mixes
            // them with earlier segments; leading zeros are uploaded only for a positive lead
            // time.
            m_source.Sequence.Remove("Sequence");
            int sampleNumber = (int)(leadTime * arbSampleRate);
            double[] waveData = new double[sampleNumber * 2];
            Array.Clear(waveData, 0, waveData.Length);
            m_source.RemoveArb("LeadingZeros", true);
            if (leadTime > 0d)
            {
                m_source.UploadArbD("LeadingZeros", waveData, arbSampleRate, arbRmsValue, 1);
            }

            //Calculate the trail time and wave data array.
            double pulseWidth = GetNumberSamples(refName) / arbSampleRate;
            // The trailing gap fills the rest of the period set by the duty cycle: a 10 µs pulse
            // at 0.25 duty with 2 µs lead gives a 40 µs period and 28 µs of trailing zeros.
            double trailTime = pulseWidth / (dutyCycle) - pulseWidth - leadTime;
            // A negative trailing time throws with all four numbers, and a zero time adds no
            // trailing segment.
            if (trailTime < 0) throw new Exception(string.Format("Pulse Arb setting error: Arb Pulse width = {0},leadTime = {1},dutyCycle={2},trailTime = {3}",
                pulseWidth, leadTime, dutyCycle, trailTime));

            if (trailTime > 0)
            {
                waveData = null;
                sampleNumber = (int)(trailTime * arbSampleRate);

                if (align10MHz)
                {
                    //Number of samples used to align 10MHz REF.
                    int sampleNumber10 = (int)(leadTime * arbSampleRate) + GetNumberSamples(refName) + (int)(trailTime * arbSampleRate);
                    // The step is one over gcd(rate, 10 MHz) in seconds; at 200 MHz that is 0.1
                    // µs, or 20 samples. The sample rate is truncated to a whole number by the
                    // cast.
                    long commonFactor = lcm((long)arbSampleRate, 10000000);
                    double sampleStep = (commonFactor / 10000000) / arbSampleRate;

                    //Align 10MHz phase improved non-REF phase noise. 
                    sampleNumber = (int)(Math.Round(Math.Round(sampleNumber10 / arbSampleRate / sampleStep) * sampleStep * arbSampleRate))
                        - ((int)(leadTime * arbSampleRate) + GetNumberSamples(refName));
                }

                waveData = new double[sampleNumber * 2];
                Array.Clear(waveData, 0, waveData.Length);
                m_source.RemoveArb("TrailingZeros", true);
                m_source.UploadArbD("TrailingZeros", waveData, arbSampleRate, arbRmsValue, 1);
            }

            //Create the sequence
            m_source.Sequence.Create("Sequence");
            if (leadTime > 0)
            {
                m_source.Sequence.AddStep("LeadingZeros");
                m_source.Sequence.AddSegment("LeadingZeros");
                m_source.Sequence.StepRepetitions = 1;
            }

            m_source.Sequence.AddStep(refName);
            m_source.Sequence.AddSegment(refName);
            m_source.Sequence.StepRepetitions = 1;

            if (trailTime > 0)
            {
                m_source.Sequence.AddStep("TrailingZeros");
                m_source.Sequence.AddSegment("TrailingZeros");
                m_source.Sequence.StepRepetitions = 1;
            }

            m_source.Sequence.End();


        }

        /// <summary>
        /// Calculate the LCM
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        private static long lcm(long a, long b)
        {
            // The least common multiple as |a·b| over their gcd; 200e6 and 10e6 have a gcd of
            // 10e6, so the result is 200e6.
            return Math.Abs(a * b) / Dsp.Gcd(a, b);
        }

        /// <summary>
        /// Get the number of Arb samples
        /// </summary>
        /// <param name="refName"></param>
        /// <returns></returns>
        private int GetNumberSamples(string refName)
        {
            // Expects the catalog text to hold the name followed by a comma and the sample count;
            // it drops everything before the first match and parses the second comma field. A name
            // not in the catalog makes IndexOf return -1, and Remove then throws.
            string cat = m_source.CatalogContents();
            cat = cat.Remove(0, cat.IndexOf(refName, 0));
            return Convert.ToInt32(cat.Split(',')[1]);
        }

        public void LockSlot(UInt16 index)
        {
            m_source.WaveformLicenseCatalog.LockSlot(index);
        }

        public void UpdateSlot(UInt16 index, String fileName, String waveformIndentifier)
        {
            m_source.WaveformLicenseCatalog.UpdateSlot(index, fileName);
        }

        public void ReadSlot(UInt16 index, out String status, out String time, out String fileName, out String waveformIdentifier)
        {
            m_source.WaveformLicenseCatalog.ReadSlot(index, out status, out time, out fileName, out waveformIdentifier);
        }

        public void RestoreSlot(UInt16 index, String directoryName)
        {
            m_source.WaveformLicenseCatalog.RestoreSlot(index, directoryName);
        }

        public String Summary()
        {
            return m_source.WaveformLicenseCatalog.Summary;
        }

        public PeerToPeerPort[] getVsgAvailablePeerToPeerPorts()
        {
            List<PeerToPeerPort> portList = new List<PeerToPeerPort>();
            // Each module port is copied into a plain PeerToPeerPort, so callers get a snapshot
            // rather than the live port objects.
            foreach (ModuleDriver.TRxModule.Peer2Peer.IPeerToPeerPort port in m_source.BBG.AvailablePeerToPeerPorts)
            {
                PeerToPeerPort tempPort = new PeerToPeerPort
                {
                    PortID = port.PortID,
                    Role = port.Role,
                    IsFifo = port.IsFifo,
                    VisaSessionID = port.VisaSessionID,
                };
                portList.Add(tempPort);
            }
            return portList.ToArray();
        }
        public void PrepareMaster(PhysicsPeerToPeerVectorModulatorArgs args, int PortIndex)
        {
            ModuleDriver.TRxModule.Peer2Peer.IPeerToPeerPort[] ports = m_source.BBG.AvailablePeerToPeerPorts;
            ModuleDriver.TRxModule.Peer2Peer.PeerToPeerVectorModulatorArgs peerArgs = new ModuleDriver.TRxModule.Peer2Peer.PeerToPeerVectorModulatorArgs
            {
                ReferenceName = args.ReferenceName,
                ModulationType = args.ModulationType,
                NumBytes = args.NumBytes,
                DataFormat = args.DataFormat,
            };
            // Prepare may change the byte count, modulation type and data format, and those three
            // are copied back into the caller's args; the reference name is not copied back.
            ports[PortIndex].Prepare(peerArgs);

            args.NumBytes = peerArgs.NumBytes;
            args.ModulationType = peerArgs.ModulationType;
            args.DataFormat = peerArgs.DataFormat;
        }
        public int StartAsync(int PeerVisaSessionId, Int16 PeerSpace, UInt64 PeerOffset, Int64 Length, int PortIndex)
        {
            int handle = 0;
            // The handle comes from the port through the out parameter and starts at 0 before the
            // call.
            m_source.BBG.AvailablePeerToPeerPorts[PortIndex].StartAsync(PeerVisaSessionId, PeerSpace, PeerOffset, Length, out handle);
            return handle;
        }
        public bool Wait(int timeoutMs, int PortIndex)
        {
            return m_source.BBG.AvailablePeerToPeerPorts[PortIndex].Wait(timeoutMs);
        }
        public void Stop(int PortIndex)
        {
            m_source.BBG.AvailablePeerToPeerPorts[PortIndex].Stop();
        }

        public void SetValue(string key, string value)
        {
            // This key also sets the local software-restart flag, and the pair is still passed on
            // to the module; only a case-insensitive "True" enables the flag.
            if (string.Compare(key, "RestartArbBySoftwareTrigger", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                mRestartArbBySoftwareTrigger = string.Compare(value, "True", StringComparison.InvariantCultureIgnoreCase) == 0 ? true : false;
            }

            m_source.SetValue(key, value);
        }

        public string GetValue(string key)
        {
            if (string.Compare(key, "RestartArbBySoftwareTrigger", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                // This key is answered locally as the flag's "True" or "False" text and never
                // reaches the module.
                return mRestartArbBySoftwareTrigger.ToString();
            }

            return m_source.GetValue(key);
        }

        #endregion

        #region ** ICapability Implementation **
        public void GetCapability(HWCapability.CompleteEventArgs eventArgs)
        {
        }

        public void GetCapabilities(ref HWCapabilitiesContainer hwCapabilities, HWConstructInfo hwConstructInfo)
        {
            InternalSourceCapabilitiesContainer sourceCaps = new InternalSourceCapabilitiesContainer();

            // Free arb memory is read at the time of the call, so the reported capacity changes as
            // waveforms are loaded.
            sourceCaps.SourceArbMemorySizeBytes = GetFreeBytesInArbMemory();
            sourceCaps.SourceArbSampleRateMaximum = 2e8;
            sourceCaps.SourceListSequence = true;
            sourceCaps.SourcePowerSearch = false;
            sourceCaps.RuntimeScalingSupported = false;
            sourceCaps.AlcAvailable = false;
            sourceCaps.SourceRepeatSupported = true;
            sourceCaps.ExternalTriggerDelayPrecision = m_source.BBG.ExternalTriggerDelayPrecision;
            sourceCaps.MaxExternalTriggerDelay = m_source.BBG.MaxExternalTriggerDelay;

            // Two particular model numbers get per-port amplitude limits and option-based sync
            // flags; every other model reports PXIe sync as supported.
            if (hwConstructInfo.InstrumentModelNumber == "M9420A" || hwConstructInfo.InstrumentModelNumber == "M9421A")
            {
                ModuleDriver.TRxModule.Transceiver mod = m_source.TransceiverModule;
                string swOptions = mod.Options;

                System.Collections.Hashtable RangeRFOutMain = new System.Collections.Hashtable();
                System.Collections.Hashtable RangeRFOUTAux = new System.Collections.Hashtable();
                System.Collections.Hashtable RangeRFOUTBase = new System.Collections.Hashtable();

                // Options containing "CAL" are pushed to the module first, so the port maximums
                // read below reflect them.
                if (hwConstructInfo.Options != null && hwConstructInfo.Options.Contains("CAL"))
                {
                    mod.UpdateSwOptions(hwConstructInfo.Options);
                }
                RangeRFOutMain.Add("AmplitudeMax", mod.MaxPortPower(RFIOPort.RFOutputPath));
                RangeRFOUTAux.Add("AmplitudeMax", mod.MaxPortPower(RFIOPort.RFOutAux));
                RangeRFOUTBase.Add("AmplitudeMax", mod.MaxPortPower(RFIOPort.ExternalPortOutPath));

                Hashtable ouputpros = new Hashtable();
                ouputpros.Add(CRFSourceRFIO.Main, RangeRFOutMain);
                ouputpros.Add(CRFSourceRFIO.Aux, RangeRFOUTAux);
                ouputpros.Add(CRFSourceRFIO.Base, RangeRFOUTBase);
                sourceCaps.OutputPorts = ouputpros;

                // This method can clear IsMimoSupported but never sets it, so a true value must
                // come from elsewhere.
                if (!mod.Options.Contains("MMO"))
                {
                    IsMimoSupported = false;
                }

                if (mod.Options.Contains("MTS"))
                {
                    sourceCaps.SyncMultipleChassisSupported = true;
                }
                else
                {
                    sourceCaps.SyncMultipleChassisSupported = false;
                }


                if (IsMimoSupported)
                {
                    sourceCaps.SyncPXIeSupported = true;
                    sourceCaps.SyncPXIeID = m_source.BBG.GetZeroIndexModuleNumber();
                }
                else
                {
                    sourceCaps.SyncPXIeSupported = false;
                    sourceCaps.SyncPXIeID = 0;
                }
            }
            else
            {
                sourceCaps.SyncPXIeSupported = true;
                sourceCaps.SyncPXIeID = m_source.BBG.GetZeroIndexModuleNumber();
            }

            hwCapabilities.SetInternalSourceCapabilitiesContainer(sourceCaps);

            // Keeps the container filled in here along with the caller's reference.
            m_HWCapabilities = hwCapabilities;
        }
        #endregion * ICapability Implementation **

        /// <summary>
        /// ReferenceStatusChanged reads this to decide whether to reinitialise the 10 MHz sync
        /// reference.
        /// </summary>
        public bool IsMimoSupported { get; set; }

        /// <summary>
        /// These three fields cache what PATestSetupVsg last played so it can skip an unchanged
        /// replay; the play, remove and ramp methods also reset the name.
        /// </summary>
        private bool currentUseShortWaveform = false;
        private double currentShortWaveformTime = 0;
        private String currentWavform = "";
        /// <summary>
        /// Results of the last ArbInformation lookup in PATestSetupVsg, kept between calls and
        /// reused when no waveform name is given.
        /// </summary>
        private double arbSampleRate = 0;
        private double arbRmsValue = 1;
        private double arbScale = 0.5;
        Marker rfMarker = Marker.None;
        Marker alcMarker = Marker.None;

        private double m_ServoHeadRoom = 7.0;//10 dB for V2 header, but we should have a 7dB margine to prevent OLP.
        /// <summary>
        /// Computed in PATestSetupVsg from the waveform's peak-to-average ratio and capped at 10
        /// dB.
        /// </summary>
        private double m_LevelOffest = 0;
        /// <summary>
        /// The start event of the last replay; starting at Disable means the first call with a
        /// different event forces a replay.
        /// </summary>
        private ArbPlayStartEvent backupState = ArbPlayStartEvent.Disable;
        /// <summary>
        /// Set only through SetValue and read by the arb restart and stop methods.
        /// </summary>
        private bool mRestartArbBySoftwareTrigger = false;
        private HWCapabilitiesContainer m_HWCapabilities;
        private HWSettingForCalibration m_HWSettingForCalibration = new HWSettingForCalibration();
    }
}
