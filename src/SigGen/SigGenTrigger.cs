/*
 * Configures a signal-source module's trigger hardware. It sets where the baseband generator takes
 * its start trigger from, which front-panel, shared and PXI trigger ports carry a trigger-out or
 * data-marker signal, and with what polarity. InitTrigInTrigOut and SetupTrigger read the first
 * segment of a SigGenBaseConfig and cache its trigger settings in fields. The parameterless
 * SetTriggerOut and the two-argument SetTriggerOut and SetPXITriggerOut overloads reuse that
 * cached state, so one of those setup calls must come first. All output routing passes through
 * ConfigureTrigOutHW, ConfigurePXITrigOutHW and DisableTrigOut, which write ICoreTrigger objects
 * fetched from the source by index. The chosen trigger source is also written to a baseband user
 * register, which SwTrigger reads back, while PreConfigureRemoteTriggerPort claims or releases the
 * receiver's shared trigger port through its User string.
 */
using System;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Common;
using Agilent.ModularInstruments;
using Agilent.ModularInstruments.Core.Module;
using Agilent.Physics;
using Agilent.SAPhysics;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG;
using Agilent.ModularInstruments.Trigger;
using TriggerSource = Agilent.ModularInstruments.Trigger.TriggerSource;

namespace Agilent.ObtPhysics.SigGen
{
    /// <summary>
    /// Works on one SourceModule for its whole lifetime, and every hardware access goes through it.
    /// The last trigger source and output routing are cached in fields, so later calls can rebuild
    /// the trigger-out path without a config object.
    /// </summary>
    public class SigGenTrigger
    {
        #region "Constants"

        /// <summary>
        /// Indices passed to GetTrigger on the source. Index 0 is also fetched from the receiver in
        /// PreConfigureRemoteTriggerPort, and it is the one port that DisableTrigOut may leave
        /// untouched.
        /// </summary>
        private const int TrigInSharedIndex = 0;
        private const int TrigIn2Index = 1;
        private const int TrigSigbus1Index = 2;
        private const int TrigOutSharedIndex = 3;
        private const int Pxi7Index = 6;

        /// <summary>
        /// User-register numbers on the baseband generator. TriggerSourceIdRegister receives one of
        /// the three TriggerSourceId values below from both SetupTrigger overloads, and SwTrigger
        /// reads it back.
        /// </summary>
        private const int TriggerSourceIdRegister = 2;
        private const int OperationModeIdRegister = 3;

        /// <summary>
        /// External1 and SigBus1 are both recorded as TriggerSourceIdExternal, so the register
        /// cannot tell them apart.
        /// </summary>
        private const int TriggerSourceIdExternal = 0;
        private const int TriggerSourceIdSoftware = 1;
        private const int TriggerSourceIdImmediate = 2;

        /// <summary>
        /// Bits tested against the value returned by BBG.ReadStatus in SwTrigger.
        /// </summary>
        private const int ModuleStatusIdle = 16;
        private const int ModuleStatusError = 32;

        /// <summary>
        /// Command words sent through BBG.SendCommand by SwTrigger.
        /// </summary>
        private const int ForceTriggerCommand = 0x10000000;
        private const int StartEnvMemDspCommand = 1;

        /// <summary>
        /// Values read from OperationModeIdRegister in SwTrigger. Any other mode in the error state
        /// leads to no start command after the forced trigger.
        /// </summary>
        private const int MainOperationMode = 1;
        private const int StandbyToMainOperationMode = 2;

        /// <summary>
        /// Event number cleared by SetupTrigger(CRFSTriggerSource) after the new source is
        /// committed.
        /// </summary>
        private const int InvalidCommandEvent = 4096;

        /// <summary>
        /// Ownership tags written to the User string of the receiver's shared trigger port. The
        /// source throws instead of taking the port while it carries ReceiverTriggerUser.
        /// </summary>
        private const string ReceiverTriggerUser = "Receiver";
        private const string SourceTriggerUser = "Source";

        #endregion "Constants"

        #region "Fields"

        private SourceModule m_source;

        /// <summary>
        /// Set by SetupTrigger from the current step. ShutdownTrigger resets it to Immediate, which
        /// turns the parameterless SetTriggerOut into a no-op.
        /// </summary>
        private CRFSTriggerSource m_TrigSrc;
        private CRFSTriggerOutput m_TrigOut;
        /// <summary>
        /// Chooses whether front-panel trigger out follows the trigger-in source or a data marker.
        /// It is set by Init, InitTrigInTrigOut and ShutdownTrigger; SetupTrigger passes the step's
        /// selection directly and does not store it here.
        /// </summary>
        private CRFSTriggerOutSelection m_TriggerOutSelection;

        /// <summary>
        /// Marker number used under the data-marker selection. Only 1 to 4 produce an output
        /// source; any other value yields None.
        /// </summary>
        private byte m_UserDefinedDataMarkRouting;

        /// <summary>
        /// PXI counterparts of the trigger-out fields above, used by SetPXITriggerOut.
        /// </summary>
        private CRFSTriggerOutput m_PXITrigOut;
        private CRFSTriggerOutSelection m_PXITriggerOutSelection;

        private byte m_PXIDataMarkRouting;
        /// <summary>
        /// Cast to PxiTrigger in ConfigurePXITrigOutHW to choose the backplane line for port 6.
        /// </summary>
        private int m_PXITrigIndex;

        /// <summary>
        /// One bit per marker: when bit n-1 is set, marker n drives the trigger out inverted.
        /// </summary>
        private ushort m_MarkerPolarity;

        private TriggerSlope m_TrigInPolarity;
        /// <summary>
        /// Decides inversion on the trigger-in path and the final pulse polarity in both
        /// ConfigureTrigOutHW and ConfigurePXITrigOutHW.
        /// </summary>
        private TriggerOutPolarity m_TrigOutPolarity;

        #endregion "Fields"

        #region "Properties"

        /// <summary>
        /// Setting this changes which marker a later SetTriggerOut call routes, without touching
        /// hardware.
        /// </summary>
        public byte UserDefinedDataMarkRouting
        {
            get { return m_UserDefinedDataMarkRouting; }
            set { m_UserDefinedDataMarkRouting = value; }
        }

        /// <summary>
        /// Setting this changes which marker a later SetPXITriggerOut call routes, without touching
        /// hardware.
        /// </summary>
        public byte PXIDataMarkRouting
        {
            get { return m_PXIDataMarkRouting; }
            set { m_PXIDataMarkRouting = value; }
        }
        #endregion

        #region "Constructor"

        /// <summary>
        /// Does no hardware access. Until Init or InitTrigInTrigOut runs, the cached selections and
        /// polarities keep their enum defaults.
        /// </summary>
        public SigGenTrigger(SourceModule source)
        {
            m_source = source;
        }

        #endregion

        #region "Methods"

        /// <summary>
        /// Resets the cached selections to follow the trigger-in source and clears the marker
        /// routing and polarity mask. Hardware is not touched, and the cached PXI routing, trigger
        /// source and outputs keep their values.
        /// </summary>
        public void Init()
        {
            m_TriggerOutSelection = CRFSTriggerOutSelection.TriggerInSource;
            m_PXITriggerOutSelection = CRFSTriggerOutSelection.TriggerInSource;
            m_UserDefinedDataMarkRouting = 0;
            m_MarkerPolarity = 0;
        }

        /// <summary>
        /// Puts the trigger ports at indices 0 and 1 into a passive state with identical settings
        /// and commits them with one Apply. It then caches the out-selections of the first segment
        /// only, so an empty SourceSegmentInfoList throws.
        /// </summary>
        public void InitTrigInTrigOut(SigGenBaseConfig sigGenConfig)
        {
            ICoreTrigger triginModule;
            ICoreTrigger trigoutModule;

            m_TrigInPolarity = sigGenConfig.TrigInPolarity;
            m_TrigOutPolarity = sigGenConfig.TrigOutPolarity;

            #region Trig Out and Trig In config

            // Both objects get the same threshold, duration, termination and timeout below.
            // Direction is left for SetupTrigger and the trigger-out helpers to set.
            triginModule = m_source.GetTrigger(TrigInSharedIndex);
            trigoutModule = m_source.GetTrigger(TrigIn2Index);

            // Configure Trig in
            SetTriggerInPolarity(sigGenConfig.TrigInPolarity);
            // A 1.0 threshold is set for both ports, as the External1 input setup also uses.
            triginModule.Threshold = 1.0;
            trigoutModule.Threshold = 1.0;

            // Configure Trig out
            SetTriggerOutPolarity(sigGenConfig.TrigOutPolarity);
            // 1 µs pulse width until a trigger-out helper rewrites it.
            triginModule.Duration = 1.0e-6;
            trigoutModule.Duration = 1.0e-6;
            
            // No output source, so neither port drives a signal after this call.
            triginModule.OutputPortSource = TriggerSource.None;
            trigoutModule.OutputPortSource = TriggerSource.None;
            triginModule.InputTermination = TriggerTermination.Low;
            trigoutModule.InputTermination = TriggerTermination.Low;
            triginModule.TimeoutMode = TriggerTimeoutMode.Disabled;
            trigoutModule.TimeoutMode = TriggerTimeoutMode.Disabled;

            // Commits all pending port settings, including the Invert change that
            // SetTriggerOutPolarity made on port 0.
            m_source.Apply();

            #endregion

            // Only element 0 is read, so any later segments do not affect the cached selections.
            m_TriggerOutSelection = sigGenConfig.SourceSegmentInfoList[0].RequestedSourceStep.TriggerOutSelection;
            m_PXITriggerOutSelection = sigGenConfig.SourceSegmentInfoList[0].RequestedSourceStep.PXITriggerOutSelection;
        }

        /// <summary>
        /// Resets only the cached fields; the hardware keeps whatever was last applied.
        /// </summary>
        public void ShutdownTrigger()
        {
            m_TrigSrc = CRFSTriggerSource.Immediate;
            m_TrigOut = CRFSTriggerOutput.None;
            m_PXITrigOut = CRFSTriggerOutput.None;
            m_TriggerOutSelection = CRFSTriggerOutSelection.TriggerInSource;
            m_PXITriggerOutSelection = CRFSTriggerOutSelection.TriggerInSource;
        }

        /// <summary>
        /// Caches the first segment's requested step, programs the baseband trigger source and its
        /// port, and records the source in the user register. For Immediate it also wires the
        /// trigger outputs at once; other sources leave that to a later SetTriggerOut() call.
        /// </summary>
        public void SetupTrigger(SigGenBaseConfig sigGenConfig)
        {
            SAPhysics.CRFSPlay.TimeStepData timeStepData = sigGenConfig.SourceSegmentInfoList[0].RequestedSourceStep;
            m_TrigSrc = timeStepData.TriggerSource;
            m_TrigOut = timeStepData.TriggerOut;
            m_PXITrigOut = timeStepData.PXITriggerOut;
            m_PXITrigIndex = timeStepData.PXITriggerIndex;
            m_UserDefinedDataMarkRouting = timeStepData.UserDefinedDataMarkRouting;
            m_PXIDataMarkRouting = timeStepData.PXIDataMarkRouting;
            m_MarkerPolarity = timeStepData.MarkerPolarity;
            // Cleared first so that only the External1 case with a non-zero delay ends up enabled.
            m_source.BBG.Trigger2DelayEnabled = 0;

            #region "Trigger Setup"
            switch (m_TrigSrc)
            {
                case CRFSTriggerSource.Immediate:
                    m_source.BBG.TriggerSource = BBG_SubModule.TrigSource.Immediate;
                    break;
                case CRFSTriggerSource.External1:
                    m_source.BBG.TriggerSource = BBG_SubModule.TrigSource.Ext2;

                    // The count is the delay divided by ExternalTriggerDelayPrecision, truncated
                    // by the uint cast. For example, a delay of 2.5e-8 with a precision of 1e-8
                    // gives 2.5, stored as 2.
                    if (sigGenConfig.TriggerDelay != 0)
                    {
                        m_source.BBG.Trigger2DelayEnabled = 1;
                        m_source.BBG.Trigger2DelayCount =
                            (uint)(sigGenConfig.TriggerDelay / m_source.BBG.ExternalTriggerDelayPrecision);
                    }

                    // Port 1 becomes a 4 ns rising-edge input at 1.0 threshold with low
                    // termination. It is applied here on its own rather than by the final
                    // m_source.Apply.
                    ICoreTrigger triggerModule = m_source.GetTrigger(TrigIn2Index);
                    triggerModule.Direction = TriggerDirection.Input;
                    triggerModule.Threshold = 1.0;
                    triggerModule.InputTermination = TriggerTermination.Low;
                    triggerModule.Mode = TriggerMode.Edge;
                    triggerModule.Invert = false;
                    triggerModule.Duration = 4.0e-9;
                    triggerModule.Polarity = TriggerPolarity.Rising;
                    triggerModule.TimeoutMode = TriggerTimeoutMode.Disabled;
                    triggerModule.OutputPortSource = TriggerSource.None;
                    triggerModule.Apply();
                    break;
                case CRFSTriggerSource.SigBus1:
                    m_source.BBG.TriggerSource = BBG_SubModule.TrigSource.SigBus1;

                    // The SigBus1 port is driven as an output from BaseCalibrator with 4 ns edge
                    // pulses, and it is applied immediately.
                    ICoreTrigger sigbusTriggerModule = m_source.GetTrigger(TrigSigbus1Index);
                    sigbusTriggerModule.Direction = TriggerDirection.Output;
                    sigbusTriggerModule.Enabled = true;
                    sigbusTriggerModule.OutputPortSource = TriggerSource.BaseCalibrator;
                    sigbusTriggerModule.Duration = 4.0e-9;
                    sigbusTriggerModule.Invert = false;
                    sigbusTriggerModule.Mode = TriggerMode.Edge;
                    sigbusTriggerModule.Apply();
                    break;

                case CRFSTriggerSource.Software:
                    m_source.BBG.TriggerSource = BBG_SubModule.TrigSource.SoftwareTrigger;
                    break;
            }

            // The register mirrors the source so that SwTrigger acts only when Software was
            // selected; every source other than Software and Immediate is written as external.
            if (m_TrigSrc == CRFSTriggerSource.Software)
            {
                m_source.BBG.WriteUserRegister(TriggerSourceIdRegister, TriggerSourceIdSoftware);
            }
            else if (m_TrigSrc == CRFSTriggerSource.Immediate)
            {
                m_source.BBG.WriteUserRegister(TriggerSourceIdRegister, TriggerSourceIdImmediate);
            }
            else
            {
                m_source.BBG.WriteUserRegister(TriggerSourceIdRegister, TriggerSourceIdExternal);
            }

            #endregion

            #region "Trigger Out Setup"

            // Only Immediate routes outputs here, using the step's selections passed in directly.
            // The cached m_TriggerOutSelection and m_PXITriggerOutSelection are not updated by
            // this method.
            if (m_TrigSrc == CRFSTriggerSource.Immediate)
            {
                // It is required to route the trigger to PXI7
                // - for MIMO HW trigger shared
                // - for causality, i.e. firmware check the received trigger from PXI7
                SetTriggerOut(m_TrigOut, m_TrigSrc, timeStepData.TriggerOutSelection);
                SetPXITriggerOut(m_PXITrigOut, m_TrigSrc, timeStepData.PXITriggerOutSelection, m_PXITrigIndex);
            }

            // Runs after the source switch, so with External1 and a routing of 1 to 4 it turns
            // port 1 into an output. It also clears the trigger delay enabled above.
            if (sigGenConfig.MarkerBlankingOutTrig1)
            {
                SetExtTrigger1ToMarkerOut(timeStepData.PulseRouting);
            }

            // One commit for the baseband settings and for port changes not applied individually,
            // such as the marker-out setup.
            m_source.Apply();

            #endregion "Trigger Out Setup"
        }

        /// <summary>
        /// Deferred output routing for non-immediate sources. It uses the source and outputs cached
        /// by SetupTrigger and the selections from Init or InitTrigInTrigOut; Immediate returns at
        /// once because SetupTrigger already routed it.
        /// </summary>
        public void SetTriggerOut()
        {
            if (m_TrigSrc != CRFSTriggerSource.Immediate)
            {
                SetTriggerOut(m_TrigOut, m_TrigSrc);
                SetPXITriggerOut(m_PXITrigOut, m_TrigSrc);
                m_source.Apply();
            }
        }

        /// <summary>
        /// Removes only port 0's output source; the port stays enabled with its other settings.
        /// </summary>
        public void ClearTriggerOut()
        {
            m_source.GetTrigger(TrigInSharedIndex).OutputPortSource = TriggerSource.None;
            m_source.Apply();
        }

        /// <summary>
        /// Acts only when the user register holds TriggerSourceIdSoftware. Status is sampled before
        /// ForceTriggerCommand, so the branches reflect the state before the force. When the idle
        /// bit is set, one start is sent; when the error bit is set, main mode sends one start and
        /// standby-to-main sends one start, waits, then sends another; with neither bit set, only
        /// the force command goes out.
        /// </summary>
        public void SwTrigger()
        {
            if ((m_source).BBG.ReadUserRegister(TriggerSourceIdRegister) == TriggerSourceIdSoftware)
            {
                int status = (m_source).BBG.ReadStatus();
                (m_source).BBG.SendCommand(ForceTriggerCommand);
                if ((status & ModuleStatusIdle) != 0)
                {
                    (m_source).BBG.SendCommand(StartEnvMemDspCommand);
                }
                else if ((status & ModuleStatusError) != 0)
                {
                    // The mode is read only on the error path, so mode values do not matter when
                    // the module is idle.
                    int curMode = (m_source).BBG.ReadUserRegister(OperationModeIdRegister);
                    if (curMode == MainOperationMode)
                    {
                        (m_source).BBG.SendCommand(StartEnvMemDspCommand);
                    }
                    else if (curMode == StandbyToMainOperationMode)
                    {
                        (m_source).BBG.SendCommand(StartEnvMemDspCommand);
                        // The loop ends when the idle bit appears or the DelayTimer set to 2
                        // expires. The second start command is sent in both cases, and nothing
                        // reports which one ended the wait.
                        bool isTimeout = false;
                        Agilent.Physics.Timing.DelayTimer timer = new Agilent.Physics.Timing.DelayTimer();
                        timer.SetDelay(2);

                        do
                        {
                            status = (m_source).BBG.ReadStatus();
                            isTimeout = timer.DelayDone();
                        } while ((status & ModuleStatusIdle) == 0 && isTimeout == false);

                        (m_source).BBG.SendCommand(StartEnvMemDspCommand);
                    }
                }
            }
        }

        /// <summary>
        /// Takes only a source. It sets the User1 signal level, commits, clears InvalidCommandEvent
        /// and then writes the source register. It does not update m_TrigSrc or touch trigger
        /// outputs, so SetTriggerOut() keeps following the last SetupTrigger(SigGenBaseConfig).
        /// </summary>
        public void SetupTrigger(CRFSTriggerSource trigSource)
        {
            // The default trigger output source
            m_source.BBG.Signal.User1 = SignalSources.Low;
            // Delay stays off on this path, including for External1.
            m_source.BBG.Trigger2DelayEnabled = 0;

            // User1 mapping: Immediate gives Low, External1 gives Trig2, SigBus1 gives Trig1, and
            // Software gives High. Any other value keeps the Low default set above and leaves the
            // baseband trigger source unchanged.
            switch (trigSource)
            {
                case CRFSTriggerSource.Immediate:
                    m_source.BBG.TriggerSource = BBG_SubModule.TrigSource.Immediate;
                    m_source.BBG.Signal.User1 = SignalSources.Low;
                    break;

                case CRFSTriggerSource.External1:
                    m_source.BBG.TriggerSource = BBG_SubModule.TrigSource.Ext2;
                    m_source.BBG.Signal.User1 = SignalSources.Trig2;
                    // Same input settings as the External1 case of the config-based overload,
                    // applied on this port before the module-wide Apply.
                    ICoreTrigger triggerModule = m_source.GetTrigger(TrigIn2Index);
                    {
                        triggerModule.Duration = 4.0e-9;
                        triggerModule.Invert = false;
                        triggerModule.Mode = TriggerMode.Edge;
                        triggerModule.Polarity = TriggerPolarity.Rising;
                        triggerModule.Direction = TriggerDirection.Input;
                        triggerModule.OutputPortSource = TriggerSource.None;
                        triggerModule.Threshold = 1.0;
                        triggerModule.InputTermination = TriggerTermination.Low;
                        triggerModule.TimeoutMode = TriggerTimeoutMode.Disabled;
                        triggerModule.Apply();
                    }

                    break;

                case CRFSTriggerSource.SigBus1:
                    m_source.BBG.TriggerSource = BBG_SubModule.TrigSource.SigBus1;
                    m_source.BBG.Signal.User1 = SignalSources.Trig1;
                    // Same BaseCalibrator-driven output as the config-based overload.
                    ICoreTrigger sigbusTriggerModule = m_source.GetTrigger(TrigSigbus1Index);
                    {
                        sigbusTriggerModule.Direction = TriggerDirection.Output;
                        sigbusTriggerModule.Enabled = true;
                        sigbusTriggerModule.OutputPortSource = TriggerSource.BaseCalibrator;
                        sigbusTriggerModule.Duration = 4.0e-9;
                        sigbusTriggerModule.Invert = false;
                        sigbusTriggerModule.Mode = TriggerMode.Edge;
                        sigbusTriggerModule.Apply();
                    }
                    break;

                case CRFSTriggerSource.Software:
                    m_source.BBG.TriggerSource = BBG_SubModule.TrigSource.SoftwareTrigger;
                    m_source.BBG.Signal.User1 = SignalSources.High;
                    break;
            }

            // The source is committed before the event is cleared and before the register is
            // written, so SwTrigger only sees the new register value after the hardware change.
            m_source.Apply();

            m_source.BBG.ClearEvent(InvalidCommandEvent);

            if (trigSource == CRFSTriggerSource.Software)
            {
                m_source.BBG.WriteUserRegister(TriggerSourceIdRegister, TriggerSourceIdSoftware);
            }
            else if (trigSource == CRFSTriggerSource.Immediate)
            {
                m_source.BBG.WriteUserRegister(TriggerSourceIdRegister, TriggerSourceIdImmediate);
            }
            else
            {
                m_source.BBG.WriteUserRegister(TriggerSourceIdRegister, TriggerSourceIdExternal);
            }
        }

        /// <summary>
        /// Routes marker 1 to 4 to port 1 as a 2 µs stretched output on rising and falling edges,
        /// and clears the baseband trigger-2 delay. Any other number changes nothing. Nothing is
        /// applied here; SetupTrigger's final m_source.Apply commits it.
        /// </summary>
        public void SetExtTrigger1ToMarkerOut(byte rfBlankMrkNum)
        {
            if ((rfBlankMrkNum >= 1) && (rfBlankMrkNum <= 4))
            {
                ICoreTrigger triggerModule = m_source.GetTrigger(TrigIn2Index);
                m_source.BBG.Trigger2DelayEnabled = 0;
                double pulseDuration = 2.0e-6;
                triggerModule.Duration = pulseDuration;
                triggerModule.Mode = TriggerMode.Stretched;
                triggerModule.Polarity = TriggerPolarity.RisingAndFalling;
                triggerModule.Direction = TriggerDirection.Output;
                {
                    triggerModule.Enabled = true;
                    switch (rfBlankMrkNum)
                    {
                        case 1: // marker 1
                            triggerModule.OutputPortSource = TriggerSource.StandbyDsp1;
                            break;
                        case 2: // marker 2
                            triggerModule.OutputPortSource = TriggerSource.StandbyDsp2;
                            break;
                        case 3: // marker 3
                            triggerModule.OutputPortSource = TriggerSource.StandbyDsp3;
                            break;
                        case 4: // marker 4
                            triggerModule.OutputPortSource = TriggerSource.StandbyDsp4;
                            break;
                    }

                    triggerModule.Invert = false;
                }
            }
        }

        /// <summary>
        /// Registers a wait on TriggerRecognized in the source's recording for every source except
        /// Immediate, where no trigger event is awaited.
        /// </summary>
        public void WaitForTrigger(CRFSTriggerSource trigSource)
        {
            // no need to wait for fixed 40us ltactive, but has to bo before the next trigger in case memory overwrites the other
            if (trigSource != CRFSTriggerSource.Immediate)
            {
                m_source.RegisterRecordingWaitForEvent(ModuleEvent.TriggerRecognized, 0);
            }
        }

        /// <summary>
        /// Uses the cached m_TriggerOutSelection, not a selection from the current step.
        /// </summary>
        public void SetTriggerOut(CRFSTriggerOutput trigOut, CRFSTriggerSource trigSource)
        {
            SetTriggerOut(trigOut, trigSource, m_TriggerOutSelection);
        }

        /// <summary>
        /// Uses the cached PXI selection and backplane index stored by InitTrigInTrigOut and
        /// SetupTrigger.
        /// </summary>
        public void SetPXITriggerOut(CRFSTriggerOutput PXItrigOut, CRFSTriggerSource trigSource)
        {
            SetPXITriggerOut(PXItrigOut, trigSource, m_PXITriggerOutSelection, m_PXITrigIndex);
        }

        /// <summary>
        /// First picks the signal: None when trigOut is None; the trigger-in source mapped
        /// one-to-one under TriggerInSource; or StandbyDsp1 to StandbyDsp4 for routing 1 to 4 under
        /// UserDefinedDataMarker. Any other selection keeps None without inversion. It then routes
        /// the signal: Both and In1 drive ports 0 and 3, Out drives port 3 and releases port 0, and
        /// None, Out1 and Out2 release both. Values not listed, such as PXI, change no port.
        /// </summary>
        public void SetTriggerOut(CRFSTriggerOutput trigOut, CRFSTriggerSource trigSource, CRFSTriggerOutSelection trigOutSelection)
        {
            bool trigInvert = false;
            Agilent.ModularInstruments.Trigger.TriggerSource trigOutSrc = TriggerSource.None;  // Default to None

            #region "Selecting the Trigger Out signal source"

            if (trigOut != CRFSTriggerOutput.None)
            {
                if (trigOutSelection == CRFSTriggerOutSelection.TriggerInSource)  // Trigger In
                {
                    switch (trigSource)
                    {
                        case CRFSTriggerSource.Immediate:
                            trigOutSrc = TriggerSource.Immediate;
                            break;

                        case CRFSTriggerSource.External1:
                            trigOutSrc = TriggerSource.External1;
                            break;

                        case CRFSTriggerSource.SigBus1:
                            trigOutSrc = TriggerSource.SigBus1;
                            break;

                        case CRFSTriggerSource.Software:
                            trigOutSrc = TriggerSource.SoftwareTrigger;
                            break;
                    }

                    // The trigger-in path is inverted only when the user polarity is Negative.
                    trigInvert = m_TrigOutPolarity == TriggerOutPolarity.Negative;
                }
                else if (trigOutSelection == CRFSTriggerOutSelection.UserDefinedDataMarker)  // Data Mark
                {
                    // Example: routing 3 with a polarity mask of 0b0100 shifts right by 2 and
                    // leaves bit value 1, so the output is inverted. A mask of 0b0011 gives 0, so
                    // it is not.
                    if ((m_UserDefinedDataMarkRouting >= 1) && (m_UserDefinedDataMarkRouting <= 4))
                    {
                        switch (m_UserDefinedDataMarkRouting)
                        {
                            case 1: // marker 1
                                trigOutSrc = TriggerSource.StandbyDsp1;
                                break;

                            case 2: // marker 2
                                trigOutSrc = TriggerSource.StandbyDsp2;
                                break;

                            case 3: // marker 3
                                trigOutSrc = TriggerSource.StandbyDsp3;
                                break;

                            case 4: // marker 4
                                trigOutSrc = TriggerSource.StandbyDsp4;
                                break;
                        }

                        // In Fwm mode, mark invert will modify the hardware polarity when used as trigger out
                        if (((m_MarkerPolarity >> (m_UserDefinedDataMarkRouting - 1)) & 0x1) == 1)
                        {
                            trigInvert = true;
                        }
                        else
                        {
                            trigInvert = false;
                        }
                    }
                    else
                    {
                        // Out-of-range routing yields no source, yet ConfigureTrigOutHW still
                        // enables the port when trigOut asks for one.
                        trigOutSrc = TriggerSource.None;
                    }
                }
            }

            #endregion "Selecting the Trigger Out signal source"

            #region "Setting the Trigger Out routing"

            // Port 3 is configured whenever any output is requested, and port 0 is added only for
            // Both and In1.
            switch (trigOut)
            {
                case CRFSTriggerOutput.Both:
                case CRFSTriggerOutput.In1:
                    ConfigureTrigOutHW(TrigInSharedIndex, trigInvert, trigOutSrc);
                    ConfigureTrigOutHW(TrigOutSharedIndex, trigInvert, trigOutSrc);
                    break;

                case CRFSTriggerOutput.Out:
                    ConfigureTrigOutHW(TrigOutSharedIndex, trigInvert, trigOutSrc);
                    DisableTrigOut(TrigInSharedIndex);
                    break;

                case CRFSTriggerOutput.None:
                case CRFSTriggerOutput.Out1:
                case CRFSTriggerOutput.Out2:
                    DisableTrigOut(TrigInSharedIndex);
                    DisableTrigOut(TrigOutSharedIndex);
                    break;
            }

            #endregion "Setting the Trigger Out routing"
        }
        
        /// <summary>
        /// Same selection and routing rules as the source-based overload, except that the caller
        /// supplies the output-port source directly. Under the data-marker selection that source is
        /// used only when the cached routing is 1 to 4, and the routing still picks the
        /// polarity-mask bit.
        /// </summary>
        public void SetTriggerOut(CRFSTriggerOutput trigOut, CRFSTriggerOutSelection trigOutSelection, Agilent.ModularInstruments.Trigger.TriggerSource outputPortSource)
        {
            bool trigInvert = false;
            Agilent.ModularInstruments.Trigger.TriggerSource trigOutSrc = TriggerSource.None;  // Default to None

            #region "Selecting the Trigger Out signal source"
            if (trigOut != CRFSTriggerOutput.None)
            {
                if (trigOutSelection == CRFSTriggerOutSelection.TriggerInSource)  // Trigger In
                {
                    trigOutSrc = outputPortSource;
                    trigInvert = m_TrigOutPolarity == TriggerOutPolarity.Negative;
                }
                else if (trigOutSelection == CRFSTriggerOutSelection.UserDefinedDataMarker)  // Data Mark
                {
                    if ((m_UserDefinedDataMarkRouting >= 1) && (m_UserDefinedDataMarkRouting <= 4))
                    {
                        trigOutSrc = outputPortSource;

                        // In Fwm mode, mark invert will modify the hardware polarity when used as trigger out
                        if (((m_MarkerPolarity >> (m_UserDefinedDataMarkRouting - 1)) & 0x1) == 1)
                        {
                            trigInvert = true;
                        }
                        else
                        {
                            trigInvert = false;
                        }
                    }
                    else
                    {
                        trigOutSrc = TriggerSource.None;
                    }
                }
            }
            #endregion "Selecting the Trigger Out signal source"

            #region Setting the Trigger Out routing
            switch (trigOut)
            {
                case CRFSTriggerOutput.Both:
                case CRFSTriggerOutput.In1:
                    ConfigureTrigOutHW(TrigInSharedIndex, trigInvert, trigOutSrc);
                    ConfigureTrigOutHW(TrigOutSharedIndex, trigInvert, trigOutSrc);
                    break;

                case CRFSTriggerOutput.Out:
                    ConfigureTrigOutHW(TrigOutSharedIndex, trigInvert, trigOutSrc);
                    DisableTrigOut(TrigInSharedIndex);
                    break;

                case CRFSTriggerOutput.None:
                case CRFSTriggerOutput.Out1:
                case CRFSTriggerOutput.Out2:
                    DisableTrigOut(TrigInSharedIndex);
                    DisableTrigOut(TrigOutSharedIndex);
                    break;
            }
            #endregion Setting the Trigger Out routing
        }

		/// <summary>
		/// PXI counterpart that uses m_PXIDataMarkRouting for the marker choice and inversion. PXI
		/// configures port 6 on backplane line PXITriggerIndex. Both and In1 configure front ports
		/// 0 and 3, and Out configures port 3 and releases port 0. None, Out1 and Out2 release only
		/// port 6.
		/// </summary>
		public void SetPXITriggerOut(Agilent.Physics.CRFSTriggerOutput trigOut, CRFSTriggerSource trigSource, CRFSTriggerOutSelection trigOutSelection, int PXITriggerIndex)
        {
            bool trigInvert = false;
            Agilent.ModularInstruments.Trigger.TriggerSource trigOutSrc = TriggerSource.None;  // Default to None

            #region "Selecting the PXI Trigger Out signal source"

            if (trigOut != CRFSTriggerOutput.None)
            {
                if (trigOutSelection == CRFSTriggerOutSelection.TriggerInSource)  // Trigger In
                {
                    switch (trigSource)
                    {
                        case CRFSTriggerSource.Immediate:
                            trigOutSrc = TriggerSource.Immediate;
                            break;

                        case CRFSTriggerSource.External1:
                            trigOutSrc = TriggerSource.External1;
                            break;

                        case CRFSTriggerSource.SigBus1:
                            trigOutSrc = TriggerSource.SigBus1;
                            break;

                        case CRFSTriggerSource.Software:
                            trigOutSrc = TriggerSource.SoftwareTrigger;
                            break;
                    }

                    trigInvert = m_TrigOutPolarity == TriggerOutPolarity.Negative;
                }
                else if (trigOutSelection == CRFSTriggerOutSelection.UserDefinedDataMarker)  // Data Mark
                {
                    // This range check uses the PXI routing field, independent of the front-panel
                    // marker routing.
                    if ((m_PXIDataMarkRouting >= 1) && (m_PXIDataMarkRouting <= 4))
                    {
                        switch (m_PXIDataMarkRouting)
                        {
                            case 1: // marker 1
                                trigOutSrc = TriggerSource.StandbyDsp1;
                                break;

                            case 2: // marker 2
                                trigOutSrc = TriggerSource.StandbyDsp2;
                                break;

                            case 3: // marker 3
                                trigOutSrc = TriggerSource.StandbyDsp3;
                                break;

                            case 4: // marker 4
                                trigOutSrc = TriggerSource.StandbyDsp4;
                                break;
                        }

                        // In Fwm mode, mark invert will modify the hardware polarity when used as trigger out
                        if (((m_MarkerPolarity >> (m_PXIDataMarkRouting - 1)) & 0x1) == 1)
                        {
                            trigInvert = true;
                        }
                        else
                        {
                            trigInvert = false;
                        }
                    }
                    else
                    {
                        trigOutSrc = TriggerSource.None;
                    }
                }
            }

            #endregion "Selecting the PXI Trigger Out signal source"

            #region "Setting the Trigger Out routing"

            // Only the PXI case touches port 6 to drive it, and only the release cases disable it.
            switch (trigOut)
            {
                case CRFSTriggerOutput.Both:
                case CRFSTriggerOutput.In1:
                    ConfigureTrigOutHW(TrigInSharedIndex, trigInvert, trigOutSrc);
                    ConfigureTrigOutHW(TrigOutSharedIndex, trigInvert, trigOutSrc);
                    break;

                case CRFSTriggerOutput.PXI:
                    ConfigurePXITrigOutHW(Pxi7Index, trigInvert, trigOutSrc, PXITriggerIndex);
                    break;

                case CRFSTriggerOutput.Out:
                    ConfigureTrigOutHW(TrigOutSharedIndex, trigInvert, trigOutSrc);
                    DisableTrigOut(TrigInSharedIndex);
                    break;

                case CRFSTriggerOutput.None:
                case CRFSTriggerOutput.Out1:
                case CRFSTriggerOutput.Out2:
                    DisableTrigOut(Pxi7Index);
                    break;
            }

            #endregion "Setting the Trigger Out routing"
        }

        /// <summary>
        /// Starts from 1 µs, edge, rising and not inverted. It switches to stretched mode for
        /// marker sources, sets the source and inversion, lets m_TrigOutPolarity override the
        /// polarity, and then applies. The marker test compares the underlying enum values of
        /// StandbyDsp1 and StandbyDsp4.
        /// </summary>
        public void ConfigureTrigOutHW(int trigId, bool trigInvert, Agilent.ModularInstruments.Trigger.TriggerSource outputPortSource)
        {
            ICoreTrigger triggerModule = m_source.GetTrigger(trigId);
            {
                triggerModule.Duration = 1.0e-6;
                triggerModule.Invert = false;
                triggerModule.Mode = TriggerMode.Edge;
                triggerModule.Polarity = TriggerPolarity.Rising;

                // direction is important for PXI trigger
                triggerModule.Direction = TriggerDirection.Output;
                triggerModule.Enabled = true;

                // Set the mode for DataMarker
                if ((outputPortSource >= TriggerSource.StandbyDsp1) && (outputPortSource <= TriggerSource.StandbyDsp4))
                {
                    triggerModule.Mode = TriggerMode.Stretched;
                }

                triggerModule.OutputPortSource = outputPortSource;

                // Invert the trigger polarity
                triggerModule.Invert = trigInvert;
            }

            // TrigOutPolarity is the output trigger polarity manually selected by the user
            switch (m_TrigOutPolarity)
            {
                // Polarity table: Positive gives Both when stretched and Rising on an edge;
                // Negative gives RisingAndFalling when stretched and Falling on an edge. Any other
                // value keeps the Rising set above. Invert is set independently of this table.
                case TriggerOutPolarity.Positive:
                    if (triggerModule.Mode == TriggerMode.Stretched)
                    {
                        triggerModule.Polarity = TriggerPolarity.Both;
                    }
                    else if (triggerModule.Mode == TriggerMode.Edge)
                    {
                        triggerModule.Polarity = TriggerPolarity.Rising;
                    }

                    break;

                case TriggerOutPolarity.Negative:
                    if (triggerModule.Mode == TriggerMode.Stretched)
                    {
                        triggerModule.Polarity = TriggerPolarity.RisingAndFalling;
                    }
                    else if (triggerModule.Mode == TriggerMode.Edge)
                    {
                        triggerModule.Polarity = TriggerPolarity.Falling;
                    }

                    break;
            }

            // Commits this port only; other ports and the baseband generator need their own Apply.
            triggerModule.Apply();
        }
        /// <summary>
        /// Same defaults, marker test and polarity table as ConfigureTrigOutHW. For port 6 only, it
        /// also casts PXITriggerIndex to PxiTrigger to choose the backplane line and turns on
        /// output drive.
        /// </summary>
        public void ConfigurePXITrigOutHW(int trigId, bool trigInvert, Agilent.ModularInstruments.Trigger.TriggerSource outputPortSource, int PXITriggerIndex)
        {
            ICoreTrigger triggerModule = m_source.GetTrigger(trigId);
            {
                triggerModule.Duration = 1.0e-6;
                triggerModule.Invert = false;
                triggerModule.Mode = TriggerMode.Edge;
                triggerModule.Polarity = TriggerPolarity.Rising;

                // direction is important for PXI trigger
                triggerModule.Direction = TriggerDirection.Output;
                triggerModule.Enabled = true;

                // Set the mode for DataMarker
                if ((outputPortSource >= TriggerSource.StandbyDsp1) && (outputPortSource <= TriggerSource.StandbyDsp4))
                {
                    triggerModule.Mode = TriggerMode.Stretched;
                }

                // Other indices skip the backplane selection, so they behave exactly as in
                // ConfigureTrigOutHW.
                if (trigId == Pxi7Index)
                {
                    triggerModule.PxiTriggerSelect = (PxiTrigger)PXITriggerIndex;
                    triggerModule.OutputDriveEnabled = true;
                }

                triggerModule.OutputPortSource = outputPortSource;

                // Invert the trigger polarity
                triggerModule.Invert = trigInvert;
            }

            // TrigOutPolarity is the output trigger polarity manually selected by the user
            switch (m_TrigOutPolarity)
            {
                case TriggerOutPolarity.Positive:
                    if (triggerModule.Mode == TriggerMode.Stretched)
                    {
                        triggerModule.Polarity = TriggerPolarity.Both;
                    }
                    else if (triggerModule.Mode == TriggerMode.Edge)
                    {
                        triggerModule.Polarity = TriggerPolarity.Rising;
                    }

                    break;

                case TriggerOutPolarity.Negative:
                    if (triggerModule.Mode == TriggerMode.Stretched)
                    {
                        triggerModule.Polarity = TriggerPolarity.RisingAndFalling;
                    }
                    else if (triggerModule.Mode == TriggerMode.Edge)
                    {
                        triggerModule.Polarity = TriggerPolarity.Falling;
                    }

                    break;
            }

            triggerModule.Apply();
        }

        /// <summary>
        /// Clears the output source and disables the port, then applies. For port 0 with a MIMO
        /// role of Manager or TxClient, the early return leaves the port exactly as last applied,
        /// including its source.
        /// </summary>
        public void DisableTrigOut(int trigId)
        {
            if (trigId == TrigInSharedIndex)
            {
                // Don't disable if we are in Multi-Module RF Sync Environment
                if (m_source.MimoRole == eMimoRole.Manager || m_source.MimoRole == eMimoRole.TxClient)
                {
                    return;
                }
            }

            ICoreTrigger triggerModule = m_source.GetTrigger(trigId);
            {
                triggerModule.OutputPortSource = TriggerSource.None;
                triggerModule.Enabled = false;
            }

            triggerModule.Apply();
        }

        /// <summary>
        /// Claims or releases the receiver's shared trigger port for a set of per-source configs.
        /// Each entry with TriggerOut set to Out checks and rewrites the same port, so a repeated
        /// entry just reapplies it. If the receiver owns the port, an exception is thrown and
        /// changes made for earlier entries stay applied. With no Out entry, including an empty
        /// array, the port is released unless the receiver owns it.
        /// </summary>
        public void PreConfigureRemoteTriggerPort(SigGenFeldsparSourceConfig[] config)
        {
            var isRemoteUsed = false;
            for (int i = 0; i < config.Length; i ++)
            {

                if (config[i].TriggerOut == CRFSTriggerOutput.Out)
                {
                    isRemoteUsed = true;
                    var receiver = this.GetReceiverModule();
                    var wdifTrigger = receiver.GetTrigger(TrigInSharedIndex);
                    if (wdifTrigger.User == ReceiverTriggerUser) {
                        throw new Exception("Sharing WDIF-Trigger1 port is used by receiver, not available for source");
                    }

                    wdifTrigger.User = SourceTriggerUser;
                    wdifTrigger.Direction = TriggerDirection.Output;
                    wdifTrigger.Polarity = TriggerPolarity.Both;
                    wdifTrigger.Mode = TriggerMode.Edge;
                    wdifTrigger.Enabled = true;
                    wdifTrigger.Duration = 1.0e-6;
                    // The claimed port is a 1 µs edge output on both edges, driven by
                    // BaseCalibrator.
                    wdifTrigger.OutputPortSource = TriggerSource.BaseCalibrator;
                    wdifTrigger.Apply();
                }
            }

            if (!isRemoteUsed)
            {
                var receiver = this.GetReceiverModule();
                var wdifTrigger = receiver.GetTrigger(TrigInSharedIndex);

                // Release resets User to empty, which drops both the source tag and an untagged
                // state alike.
                if (wdifTrigger.User != ReceiverTriggerUser)
                {
                    wdifTrigger.User = string.Empty;
                    wdifTrigger.OutputPortSource = TriggerSource.None;
                    wdifTrigger.Enabled = false;
                    wdifTrigger.Apply();
                }
            }
        }
        /// <summary>
        /// Single-config form: the first segment's TriggerOut alone decides whether to claim or
        /// release, using the same rules as the array form. An empty SourceSegmentInfoList throws.
        /// </summary>
        public void PreConfigureRemoteTriggerPort(SigGenBaseConfig config)
        {
            SAPhysics.CRFSPlay.TimeStepData timeStepData =
                config.SourceSegmentInfoList[0].RequestedSourceStep;
            var trigOut = timeStepData.TriggerOut;
            var receiver = this.GetReceiverModule();
            var wdifTrigger = receiver.GetTrigger(TrigInSharedIndex);

            if (trigOut == CRFSTriggerOutput.Out)
            {
                if (wdifTrigger.User == ReceiverTriggerUser)
                {
                    throw new Exception("Sharing WDIF-Trigger1 port is used by receiver, not available for source");
                }

                wdifTrigger.User = SourceTriggerUser;
                wdifTrigger.Direction = TriggerDirection.Output;
                wdifTrigger.Polarity = TriggerPolarity.Both;
                wdifTrigger.Mode = TriggerMode.Edge;
                wdifTrigger.Enabled = true;
                wdifTrigger.Duration = 1.0e-6;
                wdifTrigger.OutputPortSource = TriggerSource.BaseCalibrator;
                wdifTrigger.Apply();
            }
            else
            {
                if (wdifTrigger.User != ReceiverTriggerUser)
                {
                    wdifTrigger.User = string.Empty;
                    wdifTrigger.OutputPortSource = TriggerSource.None;
                    wdifTrigger.Enabled = false;
                    wdifTrigger.Apply();
                }
            }
        }
        /// <summary>
        /// Throws when the source has no transceiver module. The explicit cast throws
        /// InvalidCastException if the receiver is of another type.
        /// </summary>
        private ReceiverModule GetReceiverModule()
        {
            var transceiverModule = m_source.TransceiverModule;

            if (transceiverModule == null)
            {
                throw new Exception("No Traceiver Module");
            }

            return (ReceiverModule)transceiverModule.ReceiverModule;
        }

        public void SetTriggerInPolarity(TriggerSlope trigPolarity)
        {
        }

        /// <summary>
        /// Only sets Invert on port 0's object and commits nothing; InitTrigInTrigOut's Apply
        /// commits it. Values other than Positive and Negative leave Invert unchanged.
        /// ConfigureTrigOutHW later overwrites this Invert whenever it configures port 0.
        /// </summary>
        public void SetTriggerOutPolarity(TriggerOutPolarity trigPolarity)
        {
            ICoreTrigger coreTriggerModule = m_source.GetTrigger(TrigInSharedIndex);

            switch (trigPolarity)
            {
                case TriggerOutPolarity.Positive:
                    coreTriggerModule.Invert = false;
                    break;

                case TriggerOutPolarity.Negative:
                    coreTriggerModule.Invert = true;
                    break;
            }
        }

        #endregion Methods
    }
}
