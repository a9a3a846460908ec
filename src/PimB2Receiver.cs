/*
 * Runs list-sequence signal acquisition on a receiver module and derives the digitizer timing for
 * power measurements. Calls go in order: InitiateSignalAcquisition sizes the result and runs
 * EarlyConfig, SetupSignalAcquisition runs LateConfigure, StartSignalAcquisition arms the trigger,
 * and RetrieveSignalAcquisitionResults polls captures through VerifyTrigger and hands data to the
 * caller's delegates. The sequence config and result in m_Config and m_Result are shared by all
 * these steps. SetupListSequenceHardware also sets them, and it loads per-acquisition fixture-loss
 * tables when an external switch box is used. On a failed step the recording is aborted and
 * DoneWithHw releases the hardware.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Agilent.M9010.BlockMemoryManager;
using HADS;
using HADS.SigAcq;
using Agilent.ObtPhysics.ModuleDriver.Core;
using Agilent.ObtPhysics.ModuleDriver.TRxModule;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Agilent.ObtPhysics.Mpa;
using Agilent.Physics;
using Agilent.SAPhysics;
using Agilent.SAPhysics.FixedTunedAcquisition;
using Agilent.SAPhysics.PowerRanging;
using Agilent.ModularInstruments.Core.Events;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Utility;
using Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter;

namespace Agilent.ObtPhysics
{
    public unsafe partial class PimB2Receiver : PimObject, IPimReceiver, IPimDiagAccess, IPimSharingResources, ICapability
    {
        /// <summary>
        /// EarlyConfig and SetupListSequenceHardware replace this config and the result below, and
        /// VerifyTrigger and LateConfigure read them, so they must be set before those run.
        /// </summary>
        private SacqListSeqConfig m_Config;
        private SacqListSeqResult m_Result;
        private int[] m_rawPowerData;
        private double[] m_ActualRfInputLevelInDB;
        private double[] m_RxGainCompensation;
        private double[] m_TriggerDelayRemainderInSecs;
        /// <summary>
        /// StartSignalAcquisition clears this before arming, and aborts the recording on a failed
        /// arm only when it is true.
        /// </summary>
        private bool m_recordingStarted;
        private DataAvailableDelegate m_DataAvailableDelegate;
        private AcquisitionCompleteDelegate m_AcquisitionCompleteDelegate;
        private EventHandler m_SequencePreparedDelegate;
        private int m_nextResultAcqIndex;
        private int m_powerReadAcqIndex;
        private ListSequenceAcquisitionInfo[] m_Segments;
        /// <summary>
        /// Packed sample-select words built by SetPowerMeasRegisters: one per output segment of
        /// each power accumulation, plus one per gap of at least 5 samples, so it must hold at
        /// least that many entries.
        /// </summary>
        private int[] m_sampleSelect;
        /// <summary>
        /// Re-registered for CaptureAvailable on every pass of the VerifyTrigger loop and waited on
        /// by WaitForSequenceStep, so it always refers to the most recent registration.
        /// </summary>
        private ICoreWaitObject m_waitEventUser;
        /// <summary>
        /// When set, VerifyTrigger waits on it once before polling captures, then removes the
        /// signal and nulls the field so later calls skip that wait.
        /// </summary>
        private ICoreWaitObject m_waitEventRunState1;
        private ReceiverModule m_receiver;
        private SignalInput[] m_SignalInputs;
        private const double sm_videoDecBWLimit = 3e6;
        /// <summary>
        /// Used by ComputeSampleRate: an IF bandwidth of 8e6 Hz gives a sample rate of 1e7 Hz.
        /// </summary>
        private const double sm_OverSampleRatio = 1.25;
        private const double sm_flatTopBwRatio = 1.65;
        private const int sm_minimumShortNyquistTaps = 16;
        private const int sm_maximumShortNyquistTaps = 256;
        private const double sm_filterConstant = 6.592;
        private const double sm_MediumBandIFBWThesholdInHz = 1e7;
        private const double sm_MediumBandSampleRateInHz = 1.5e7;
        private const double sm_WideBandIFBWInHz = 2.5e7;
        private const double sm_WideBandSampleRateInHz = 4.5e7;
        private const double RFBurstPositiveEdgeDelayOffset = -5.2e-6;
        private const double RFBurstNegativeEdgeDelayOffset = -2.4e-6;
        protected SacqResolvedSettings m_resolvedSettings;
        protected FixedTunedAcquisitionParameters m_inputs = new FixedTunedAcquisitionParameters();
        protected double m_scaleFactor;
        private CaptureSettings m_captureSettings;
        private ICoreWaitObject m_armed;
        private ICoreWaitObject m_doneEvent;
        private ICoreWaitObject m_triggeredEvent;
        /// <summary>
        /// Holds the abort event borrowed from the abort handler only for the length of one
        /// WaitForSequenceStep; the finally block there returns it.
        /// </summary>
        private AutoResetEvent abortEvent;
        protected double m_PeriodicTriggerLastSyncedOffset;
        protected double m_PeriodicTriggerLastRequestedOffset;
        private const string EXTERNAL_ATTEN_TABLE_NAME = "ExtAtten";
        private FireWaitForTriggerDelegate m_FireWaitForTriggerMethod;
        private FireTriggerDelegate m_FireTriggerMethod;
        private FireWaitingToArmTriggerDelegate m_FireWaitingToArmTriggerMethod;
        private InsertErrorDelegate m_InsertError;
        private bool m_WaitForTriggerState;
        private bool m_TriggeredState;
        private bool m_WaitingToArmTriggerState;
        private const int m_GaussLength = 160;
        private const int m_FlatLength = 134;
        private const int m_CustomLength = 2;
        private Hashtable m_calibraionFileMap;
        private List<int> m_calibrationFileIds;
        private const int SIMULATED_TEST_DATA_SIZE = 10;
        private const double ZERO_DBM = 0.2236068;
        private const double TEN_DBM = 0.707107;
        private const double MINUS_EIGHTY_DBM = 2.23606e-5;
        private const double NOISE_VOLT_DENSITY = 2e-8;
        private Dictionary<LatchDef, IPimLatchAccess> m_LatchContainer;
        private EventHandler SetLOUnlockEventHandler;
        private EventHandler ClearLOUnlockEventHandler;
        private EventHandler Set2ndLOUnlockEventHandler;
        private EventHandler Clear2ndLOUnlockEventHandler;
        private EventHandler SetExternalReferenceMissingHandler;
        private EventHandler ClearExternalReferenceMissingHandler;
        public EventHandler ReferenceStatusChangedHandler;
        public EventHandler SignalResetAfterExtRefRecoverHandler;
        public EventHandler AbortAndRestartAfterExtRefRecoverHandler;
        private PowAcqResolvedSettings m_PowAcqResolvedSettings;
        private PowerAcquisitionParameters m_PowAcqInputs;
        private HWCapabilitiesContainer m_HWCapabilities;
        private MpaPreampLevel m_MpaPreampLevel;
        private ReceiverTriggerInSetting m_ReceiverTriggerSetting;
        private VsaSetup m_ReceiverInputSetting;
        private VsaSetup m_LastVsaSetup;
        private ReceiverTriggerInSetting m_LastTrigger;
        private double[] m_FftData;
        private const int m_ChnIndex = 0;
        private static double CurrentFrequency;
        private static double CurrentOffsetFreuency;
        private ICoreWaitObject m_Armed;
        private ICoreWaitObject m_Triggered;
        private ICoreWaitObject m_Done;
        protected ISteppedSpectrumAdapter m_DataAdapter;
        private bool m_IsMimoSupported;

        public void StartSignalAcquisition(int acqID, AbortHandler abortHandler)
        {
            // Clears the triggered, waiting-for-trigger and waiting-to-arm states before arming,
            // so a new acquisition starts without the previous one's state.
            SignalTriggeredState(false);
            SignalWaitForTriggerState(false);
            SignalWaitingToArmTriggerState(false);
            m_recordingStarted = false;
            // On any arm result other than NoErrors, the recording is aborted only if it had
            // started, and the hardware is released. On success the hardware stays held until
            // RetrieveSignalAcquisitionResults calls DoneWithHw.
            if (ArmTrigger(abortHandler) != SacqReturnCODE.NoErrors)
            {
                if (m_recordingStarted)
                {
                    m_receiver.RecordingControl.Abort();
                }
                DoneWithHw();
            }
        }

        /// <summary>
        /// Throws if the summed capture sizes would not fit in digitizer memory. The check runs
        /// before any capture memory is allocated.
        /// </summary>
        public void CheckCaptureMemoryUsage(ListSequenceParameters parameters, object listSeqConfig_obj)
        {
            ulong totalMemory = 0;
            SacqListSeqConfig listSeqConfig = listSeqConfig_obj as SacqListSeqConfig;
            // Space reserved for capture tags (one tag block per possible capture) is subtracted
            // from total memory before any samples are counted.
            int tagBufferSize = m_receiver.Digitizer.MaxCaptures * m_receiver.Digitizer.MemoryManager.TagSizeWords;
            ulong availableMemory = (ulong)m_receiver.Digitizer.TotalMemorySizeWords - (ulong)tagBufferSize;

            for (int i = 0; i < listSeqConfig.NumAcquisitions; ++i)
            {
                int numSamples = listSeqConfig.Acquisitions[i].AdjustedPoints;
                // Each acquisition takes its point count rounded up to a power of two: 1000 points
                // gives log2 ≈ 9.97, ceiling 10, so 1024 words. One point counts as 1 word, and
                // zero points give 2^-∞ = 0.
                totalMemory += (ulong)Math.Pow(2, Math.Ceiling(Math.Log(numSamples, 2)));
                if (totalMemory > availableMemory)
                {
                    // The message gives the 1-based index of the first acquisition that overflows
                    // memory.
                    throw new Exception(string.Format("Sequence requires more capture memory than is available at acquisition {0}.", i + 1));
                }
            }
        }

        SacqReturnCODE VerifyTrigger(AbortHandler abortHandler)
        {
            // Clamped to the array length so a NumAcquisitions larger than the Acquisitions array
            // never indexes past it.
            int numAcquisitions = Math.Min(m_Config.NumAcquisitions, m_Config.Acquisitions.Length);
            int totalCaptures = 0;
            int transferredSteps = 0;
            SacqReturnCODE result;

            bool allCapture = false;
            bool allDone = false;
            int onePointsDone = 0;

            // The optional first-trigger wait uses the first acquisition's AutoTrigger seconds as
            // its timeout. A value of 0 means wait forever (-1), and 0.5 gives 500 ms.
            if (m_waitEventRunState1 != null)
            {
                try
                {
                    double autoTrig = m_Config.Acquisitions[0].TriggerConfig.AutoTrigger;
                    int timeoutMs = autoTrig == 0 ? -1 : (int)(autoTrig * 1000);
                    bool alreadyAborted = false;
                    AutoResetEvent abortEvent1 = abortHandler.getAbortEvent(ref alreadyAborted);
                    if (!m_receiver.CoreEvents.WaitForEvent(m_waitEventRunState1, timeoutMs, abortEvent1))
                    {
                        return SacqReturnCODE.Timeout;
                    }
                }
                catch (WaitForEventAbortException)
                {
                    return SacqReturnCODE.Aborted;
                }
                finally
                {
                    // Runs on timeout, abort and success alike: the abort event is returned and
                    // the one-shot wait object is dropped, so a retry does not wait on it again.
                    abortHandler.releaseAbortEvent();
                    m_receiver.CoreEvents.RemoveSignal(m_waitEventRunState1);
                    m_waitEventRunState1 = null;
                }
                // Reached only after the first trigger event arrived, so the state moves from
                // waiting to triggered.
                SignalWaitForTriggerState(false);
                SignalTriggeredState(true);
            }
            while (true)
            {
                // Each loop pass polls for abort, so a long sequence can be stopped between steps
                // even without a wait in progress.
                if (abortHandler.abortRequested())
                {
                    return SacqReturnCODE.Aborted;
                }

                if (m_waitEventUser != null)
                {
                    m_receiver.CoreEvents.RemoveSignal(m_waitEventUser);
                }
                // The capture-available wait is registered before the capture count is read, so a
                // capture that completes after the read still signals the new wait object.
                m_waitEventUser = m_receiver.CoreEvents.RegisterWaitForEvent(DigitizerEventBits.CaptureAvailable);

                // User register 1 is read as the number of completed captures. A value below 0 or
                // above the acquisition count is treated as a hardware fault.
                totalCaptures = m_receiver.Digitizer.ReadUserRegister(1);
                if (totalCaptures < 0 || totalCaptures > numAcquisitions)
                {
                    return SacqReturnCODE.HardwareError;
                }
                allCapture = totalCaptures == numAcquisitions;
                // Success only when every acquisition is captured and the data hand-off has
                // finished; either alone keeps the loop running.
                if (allCapture && allDone)
                {
                    return SacqReturnCODE.NoErrors;
                }
                // transferredSteps counts the steps already transferred. While DataAvailableMethod
                // reports fewer points done than that, it is called again. A return of -1, or the
                // transfer of every step, ends the data hand-off.
                if (!allDone && (onePointsDone < transferredSteps))
                {
                    // Passes the index of the newest capture and of the newest transferred step.
                    // On the first pass both counters are 0, so this branch is skipped until a
                    // step has been transferred.
                    onePointsDone = m_Config.DataAvailableMethod(totalCaptures - 1, (transferredSteps - 1), m_Result);
                    allDone = (onePointsDone == -1) || (transferredSteps == numAcquisitions);
                }
                else if (totalCaptures > transferredSteps)
                {
                    //have data but not ready to transfer, do it now. probably a slower machine and even the underrun detection somehow failed.
                    int doneAcqIndex = transferredSteps;
                    result = FillAcqResult(doneAcqIndex, abortHandler);
                    if (result != SacqReturnCODE.NoErrors)
                    {
                        return result;
                    }

                    if (abortHandler.abortRequested())
                    {
                        return SacqReturnCODE.Aborted;
                    }
                    //Move on to next step
                    m_Config.AcquisitionCompleteMethod(doneAcqIndex);
                    transferredSteps++;
                }
                else if (!allCapture)
                {
                    // No captured step is waiting, so it blocks on the capture-available event for
                    // step index totalCaptures. A timeout or abort leaves the loop and is returned
                    // as the result.
                    result = WaitForSequenceStep(totalCaptures, abortHandler, m_Config);
                    if (result != SacqReturnCODE.NoErrors)
                    {
                        break; ;
                    }
                }
            }
            return result;
        }

        public SacqReturnCODE RetrieveSignalAcquisitionResults(int acqID, AbortHandler abortHandler)
        {
            SacqReturnCODE result = SacqReturnCODE.NoErrors;

            if (abortHandler.abortRequested())
            {
                result = SacqReturnCODE.Aborted;
            }
            else
            {
                result = VerifyTrigger(abortHandler);
                // SignalOverload is handled like NoErrors: data is still retrieved and the
                // recording is not aborted.
                if (result == SacqReturnCODE.NoErrors || result == SacqReturnCODE.SignalOverload)
                {
                    if (abortHandler.abortRequested())
                    {
                        result = SacqReturnCODE.Aborted;
                    }
                    else if (!AutoRetrieval(abortHandler))
                    {
                        result = SacqReturnCODE.HardwareError;
                    }
                    else if (abortHandler.abortRequested())
                    {
                        result = SacqReturnCODE.Aborted;
                    }
                    else
                    {
                        // Blocks without a timeout until the recording finishes. The end-loss and
                        // flag values it reports are discarded.
                        m_receiver.RecordingControl.WaitUntilFinished(-1, out int endLoss, out int flags);
                    }
                }
            }

            // Every outcome other than NoErrors or SignalOverload aborts the recording; the
            // hardware is released in all cases.
            switch (result)
            {
                case SacqReturnCODE.NoErrors:
                case SacqReturnCODE.SignalOverload:
                    break;
                default:
                    m_receiver.RecordingControl.Abort();
                    break;
            }
            DoneWithHw();
            return result;
        }

        /// <summary>
        /// Waits for a single sequence step to occur.  In the case of periodic start timer, this will be very fast,
        /// in the case of external trigger, the duration will depend on what is coming in on the trigger.
        /// </summary>
        private SacqReturnCODE WaitForSequenceStep(int acqIndex, AbortHandler abortHandler, SacqListSeqConfig sacqListSeqConfig)
        {
            bool alreadyAborted = false;
            // Stored in the field so it is the same event handed back by releaseAbortEvent in the
            // finally block.
            abortEvent = abortHandler.getAbortEvent(ref alreadyAborted);
            int timeout = -1;
            // Only steps after the first with a trigger type other than Auto or Time wait on an
            // external trigger. Those steps signal the waiting state and get a finite timeout:
            // AutoTrigger 0.2 s plus AcquisitionTime 0.05 s gives 250 ms. An AutoTrigger of 0, or
            // any other step, waits forever.
            if (sacqListSeqConfig.Acquisitions[acqIndex].TriggerConfig.TriggerType != TriggerSource.Auto &&
                sacqListSeqConfig.Acquisitions[acqIndex].TriggerConfig.TriggerType != TriggerSource.Time && acqIndex > 0)
            {
                SignalTriggeredState(false);
                SignalWaitForTriggerState(true);

                int timeoutMs = (int)(sacqListSeqConfig.Acquisitions[acqIndex].TriggerConfig.AutoTrigger * 1000);
                if (timeoutMs != 0)
                {
                    timeout = timeoutMs + (int)(sacqListSeqConfig.Acquisitions[acqIndex].AcquisitionTime * 1000);
                }
            }
            try
            {
                if (!m_receiver.CoreEvents.WaitForEvent(m_waitEventUser, timeout, abortEvent))
                {
                    return SacqReturnCODE.Timeout;
                }
            }
            catch (WaitForEventAbortException)
            {
                return SacqReturnCODE.Aborted;
            }
            finally
            {
                // Runs on success, timeout and abort: the abort event is returned, and for
                // trigger-waiting steps the state is flipped to triggered so it never stays stuck
                // in waiting.
                abortHandler.releaseAbortEvent();

                if (sacqListSeqConfig.Acquisitions[acqIndex].TriggerConfig.TriggerType != TriggerSource.Auto &&
                    sacqListSeqConfig.Acquisitions[acqIndex].TriggerConfig.TriggerType != TriggerSource.Time && acqIndex > 0)
                {
                    SignalWaitForTriggerState(false);
                    SignalTriggeredState(true);
                }
            }
            return SacqReturnCODE.NoErrors;
        }

        public void FreeCaptureMemorySegment(object segment)
        {
            m_receiver.Digitizer.MemoryManager.Free((CaptureMemorySegment)segment);
        }

        public void GetTriggerAdjustments(int channelIndex, object segment, object settings, out double trigOffset0, out double trigOffset1)
        {
            m_receiver.Digitizer.GetTriggerAdjustments(channelIndex, (CaptureMemorySegment)segment, (CaptureSettings)settings, out trigOffset0, out trigOffset1);
        }

        public object AllocateCaptureMemorySegment(int numberOfAcqPoints)
        {
            CaptureMemorySegment capSeg = null;
            // Requests of 0, 1 or 2 points are all raised to a 3-point segment; larger requests
            // are allocated at their exact size.
            if (numberOfAcqPoints <= 2)
            {
                capSeg = m_receiver.Digitizer.MemoryManager.Allocate(3, CaptureMemoryType.Normal);
            }
            else
            {
                capSeg = m_receiver.Digitizer.MemoryManager.Allocate((uint)numberOfAcqPoints, CaptureMemoryType.Normal);
            }
            return capSeg;
        }

        public SacqReturnCODE SetupListSequenceHardware(ListSequenceParameters listSequenceInputs, object sacqListSeqConfig, SacqListSeqResult sacqListSeqResult, AbortHandler abortHandler)
        {
            SacqReturnCODE result = SacqReturnCODE.NoErrors;
            SacqListSeqConfig config = (SacqListSeqConfig)sacqListSeqConfig;
            // The segment list, config and result are kept for later steps; the first acquisition
            // alone sets the signal path and center frequency.
            m_Segments = listSequenceInputs.ListSequenceAcquisitionInfo;

            m_Config = config;
            m_Result = sacqListSeqResult;

            ListSequenceAcquisitionInfo setupAcq = listSequenceInputs.ListSequenceAcquisitionInfo[0];
            int numAcqs = Math.Min(listSequenceInputs.NumAcquisitions, listSequenceInputs.ListSequenceAcquisitionInfo.Length);

            // With a switch box, fixture loss is enabled with one table slot per acquisition, and
            // the slots are filled by SetupExternalMpaSequence. Otherwise a single fixture-loss
            // table is used with no sequence slots.
            if (listSequenceInputs.UseExternalSwitchBox)
            {
                m_receiver.SetupFixtureLoss(true, true, numAcqs);
                SetupExternalMpaSequence(listSequenceInputs, numAcqs);
            }
            else
            {
                m_receiver.SetupFixtureLoss(true, false, 0);
            }

            SetupSignalPath(listSequenceInputs, setupAcq);
            m_receiver.Frequency = (setupAcq.CenterFrequency);
            // Always returns NoErrors; failures inside the setup calls surface only as exceptions.
            return result;
        }

        private void SetupExternalMpaSequence(ListSequenceParameters listSequenceInputs, int numAcquisitions)
        {
            // The receive temperature is refreshed before preamp ranges and flatness tables are
            // looked up for the sequence.
            Mpa.UpdateRxTemperature();
            int[] switchSettings = new int[numAcquisitions];
            MpaPreampLevel[] mpaLevels = new MpaPreampLevel[numAcquisitions];
            for (int i = 0; i < numAcquisitions; ++i)
            {
                ListSequenceAcquisitionInfo setupAcq = listSequenceInputs.ListSequenceAcquisitionInfo[i];
                ModularFrontEndSetup feSetup;
                feSetup = (setupAcq.FrontEndSetup) as ModularFrontEndSetup;
                double inputLevel;
                if (feSetup != null)
                {
                    // The preamp range is chosen for an input 10 below the front end's InputPower,
                    // so 5 gives -5. Without a modular front-end setup, -10 is used.
                    inputLevel = feSetup.InputPower - 10;
                }
                else
                {
                    inputLevel = -10;
                }
                Mpa.GetRxPreampAutoRange(setupAcq.CenterFrequency, inputLevel, out mpaLevels[i]);
                double[] frequencies;
                double[] losses;
                int switchSetting = switchSettings[i] = (int)setupAcq.ExternalRxInSwitch;
                Mpa.GetRxRfFlatnessTable(
                    setupAcq.CenterFrequency,
                    switchSetting,
                    mpaLevels[i],
                    out frequencies,
                    out losses);
                // Selects this acquisition's fixture-loss slot before loading the table, so each
                // step gets its own flatness-correction table.
                m_receiver.SetupFixtureLossSequenceIndex(i);
                m_receiver.ExternalFixtureLoss.SetTable("Mpa", frequencies, losses);
                m_receiver.ExternalFixtureLoss.Enabled = true;
            }
            // All switch settings and preamp levels are sent in one call after the loop, in
            // acquisition order.
            Mpa.SetupRx(switchSettings, mpaLevels);
        }

        private void SetupSignalPath(ListSequenceParameters inputs, ListSequenceAcquisitionInfo acqInfo)
        {
            SetSignalInputPort(inputs.SignalInput);
        }

        double ComputeSampleRate(double requestedIFBW, double requestedSampleRate)
        {
            double sampleRate;
            // A nonzero IF bandwidth wins over the requested sample rate: 8e6 Hz becomes 1e7 Hz.
            // Otherwise the requested rate is passed through unchanged.
            if (requestedIFBW != 0)
            {
                sampleRate = sm_OverSampleRatio * requestedIFBW;
            }
            else
            {
                sampleRate = requestedSampleRate;
            }
            return sampleRate;
        }

        double PreviewIfBandwidth(double requestedBw, double requestedSampleRate)
        {
            double bw = 0;
            // This is the reverse of ComputeSampleRate, since 0.8 is 1/1.25: a 1e7 Hz sample rate
            // previews as an 8e6 Hz bandwidth when no bandwidth is given.
            if (requestedBw != 0)
            {
                bw = requestedBw;
            }
            else
            {
                bw = requestedSampleRate * 0.8;
            }
            return bw;
        }

        public SacqReturnCODE InitiateSignalAcquisition(ref int transactionId, SacqBaseConfig config, SacqBaseResult result, AbortHandler abortHandler)
        {
            // The result buffer is sized from the config before EarlyConfig builds the
            // per-acquisition result objects.
            result.SetDataBufferSize(config);
            return EarlyConfig(config, result);
        }

        public SacqReturnCODE SetupSignalAcquisition(int transactionId, AbortHandler abortHandler)
        {
            SacqReturnCODE result = SacqReturnCODE.NoErrors;

            if (abortHandler.abortRequested())
            {
                result = SacqReturnCODE.Aborted;
            }
            else
            {
                try
                {
                    // A false return from LateConfigure is reported with the
                    // GreaterThanFiveHundredTestDataSize code, like an exception is.
                    if (!LateConfigure(abortHandler))
                    {
                        result = SacqReturnCODE.GreaterThanFiveHundredTestDataSize;
                    }
                }
                catch (Exception ex)
                {
                    // On an exception the recording is aborted and the hardware released here,
                    // then a new exception carrying only the message is thrown. That path never
                    // reaches the cleanup below.
                    result = SacqReturnCODE.GreaterThanFiveHundredTestDataSize;
                    m_receiver.RecordingControl.Abort();
                    DoneWithHw();
                    throw new Exception(ex.Message.ToString());
                }
                if (result == SacqReturnCODE.NoErrors && abortHandler.abortRequested())
                {
                    result = SacqReturnCODE.Aborted;
                }
            }

            // Any non-success, including an abort seen after configuration, aborts the recording
            // and releases the hardware.
            if (result != SacqReturnCODE.NoErrors)
            {
                m_receiver.RecordingControl.Abort();
                DoneWithHw();
            }

            return result;
        }

        /// <summary>
        /// Performs early signal capture configuration
        /// </summary>
        /// <param name="config">The Signal Capture configuration.</param>
        /// <param name="result">The preallocated Signal Capture result</param>
        SacqReturnCODE EarlyConfig(SacqBaseConfig config, SacqBaseResult result)
        {
            SacqReturnCODE ret = SacqReturnCODE.NoErrors;
            try
            {
                // The config and result become the shared state for the rest of the acquisition.
                // Base types of another kind give null here and fail below, which the catch
                // reports as HardwareError.
                m_Config = config as SacqListSeqConfig;
                m_Result = result as SacqListSeqResult;

                int numAcquisitions = m_Config.NumAcquisitions;
                for (int i = 0; i < numAcquisitions; ++i)
                {
                    double freq = m_Config.Acquisitions[i].CenterFrequency;
                    // An out-of-band frequency does not fail the call: an error is inserted, the
                    // acquisition is retuned to 1.1e9 Hz, and the return stays NoErrors.
                    if (!m_receiver.TransceiverModule.CheckFrequency(freq))
                    {
                        HadsErrorBuilder.Instance.insertError(7, "Parameter", "Value Out Of Range", "CenterFrequency is outside of licensed bands");
                        m_Config.Acquisitions[i].CenterFrequency = 1.1e9;
                    }
                }

                // One result object is built per acquisition, with one power-accumulation result
                // per configured accumulation, so later index-based fills never see null slots.
                m_Result.Acquisitions = new SacqListSeqAcqResult[numAcquisitions];

                for (int i = 0; i < numAcquisitions; ++i)
                {
                    m_Result.Acquisitions[i] = new SacqListSeqAcqResult();
                    m_Result.Acquisitions[i].PwrAccResults = new SacqListSeqPwrAccResult[m_Config.Acquisitions[i].NumPowerAccumulations];
                    for (int j = 0; j < m_Result.Acquisitions[i].PwrAccResults.Length; ++j)
                    {
                        m_Result.Acquisitions[i].PwrAccResults[j] = new SacqListSeqPwrAccResult();
                    }
                }

                // The callbacks are cached from the config at this point, so replacing them in the
                // config later has no effect on these fields.
                m_DataAvailableDelegate = m_Config.DataAvailableMethod;
                m_SequencePreparedDelegate = m_Config.SequencePreparedMethod;
                m_AcquisitionCompleteDelegate = m_Config.AcquisitionCompleteMethod;
            }
            catch (Exception)
            {
                // Any exception during early configuration is turned into HardwareError rather
                // than thrown.
                ret = SacqReturnCODE.HardwareError;
            }
            return ret;
        }

        /// <summary>
        /// Performs late signal capture configuration
        /// </summary>
        /// <param name="abortHandler">handles abort if requested.</param>
        /// <returns>true if no errors occurred during configuration, false if there were errors.</returns>
        bool LateConfigure(AbortHandler abortHandler)
        {
            bool ret = true;
            int numAcquisitions = Math.Min(m_Config.NumAcquisitions, m_Config.Acquisitions.Length);
            // The gain-compensation array is rebuilt per call, one entry per acquisition, using
            // the same clamped count as VerifyTrigger.
            m_RxGainCompensation = new double[numAcquisitions];

            try
            {
                // The remote trigger port is configured before the receiver. An exception in
                // either is recorded as a hardware error and gives false.
                PreConfigureRemoteTriggerPort(m_Config);
                if (!SetupReceiver(m_Config, m_Result, abortHandler))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                ret = false;
                InsertError(ReportEnumType.HARDWARE, ex.Message.ToString());
            }
            return ret;
        }

        private void SetupChannelFilter(DigitizerChannel channel, ChannelFilterShapeEnum shape, int tapCount, double alpha, double bandwidth, double[] customTaps, double customDelay)
        {
            // The shape is written even for NONE. Tap count, mode, delay and coefficients are
            // written only for a real filter.
            channel.ChannelFilter.Shape = TranslateChannelFilterShape(shape);
            if (shape != ChannelFilterShapeEnum.NONE)
            {
                channel.ChannelFilter.TapCount = tapCount;
                channel.ChannelFilter.Mode = Agilent.ModularInstruments.M9214.MoonstoneAPI.Filter.FilterModes.Cycled;
                if (shape == ChannelFilterShapeEnum.CUSTOM)
                {
                    channel.ChannelFilter.Delay = customDelay;
                    channel.ChannelFilter.SetCustomFilterTaps(customTaps);
                }
                else
                {
                    channel.ChannelFilter.Alpha = alpha;
                    channel.ChannelFilter.Bandwidth = bandwidth;
                    // Built-in shapes use half the tap count, by integer division, as their delay:
                    // 33 taps give 16.
                    channel.ChannelFilter.Delay = tapCount / 2;
                }
            }
        }

        private void SetPowerMeasRegisters(SacqListSeqAcqConfig acqConfig, int powerIndex)
        {
            SacqListSeqPowerAccConfig powerConfig = acqConfig.PowerAccumulations[powerIndex];
            int numPwrAccs = acqConfig.NumPowerAccumulations;

            m_receiver.Digitizer.Channels[0].OutputDataType = DataTypes.Power;
            // The offset frequency cancels the downconverter's frequency error, with its sign
            // flipped when the downconverter inverts the spectrum.
            m_receiver.Digitizer.Channels[0].OffsetFrequency = m_receiver.DownConverter.SpectralInversion ?
                -m_receiver.DownConverter.FrequencyError : m_receiver.DownConverter.FrequencyError;
            m_receiver.Digitizer.Channels[0].OutputDomain = OutputDomains.Time;
            // The block starts at this accumulation's sample count. The loop below adds gap and
            // sample counts of the following accumulations when they are combined.
            m_receiver.Digitizer.Channels[0].BlockSize = powerConfig.PwrAccSamples;
            m_receiver.Digitizer.Channels[0].BlocksPerCapture = 1;
            m_receiver.Digitizer.Channels[0].Accumulation.Mode = AccumulationModes.Continuous;
            m_receiver.Digitizer.Channels[0].DataSampleSize = DataSizes.IqFloat32;
            m_receiver.Digitizer.Channels[0].FifoMode = true;
            m_receiver.Digitizer.Channels[0].InputDataSelect = DataSelection.IQ;
            m_receiver.Digitizer.Channels[0].SampleRate = powerConfig.SampleRate;
            m_receiver.Digitizer.Channels[0].TriggerArmRequired = false;
            m_receiver.Digitizer.Channels[0].SyncFreeRun = false;

            // When the combined output count is above 1, one sample-select word is written per
            // output segment, starting at powerIndex and running through the later accumulations.
            if (powerConfig.CombinedOutSampleCount > 1)
            {
                m_receiver.Digitizer.Channels[0].SampleSelectEnable = true;
                int segmentIndexSampleSelect = 0;
                while (true)
                {
                    int totalInputSamples = powerConfig.PwrAccSamples;
                    // Each accumulation is split into OutSampleCount segments of the rounded-up
                    // size, and the last one takes the remainder. For 300000 samples and 3 outputs
                    // that is 100000, 100000 and 100000, each written as its length minus 5.
                    int sampleDuration = (totalInputSamples + powerConfig.OutSampleCount - 1) / powerConfig.OutSampleCount;
                    for (int j = 0; j < powerConfig.OutSampleCount - 1; ++j)
                    {
                        m_sampleSelect[segmentIndexSampleSelect++] = new DigitizerSubModule.SampleSelect(1, 1, sampleDuration - 5).ToInt32();
                        totalInputSamples -= sampleDuration;
                    }
                    m_sampleSelect[segmentIndexSampleSelect++] = new DigitizerSubModule.SampleSelect(1, 1, totalInputSamples - 5).ToInt32();

                    powerIndex++;
                    if (powerIndex == numPwrAccs)
                    {
                        break;
                    }
                    powerConfig = acqConfig.PowerAccumulations[powerIndex];
                    // A gap word is added only when the gap is at least 5 samples. Shorter gaps,
                    // which SetPowerTimes reduces to 0, add neither a word nor block size.
                    if (powerConfig.GapCount >= 5)
                    {
                        m_sampleSelect[segmentIndexSampleSelect++] = new DigitizerSubModule.SampleSelect(0, 0, powerConfig.GapCount - 5).ToInt32();
                        m_receiver.Digitizer.Channels[0].BlockSize += powerConfig.GapCount;
                    }
                    m_receiver.Digitizer.Channels[0].BlockSize += powerConfig.PwrAccSamples;
                }
                m_receiver.Digitizer.Channels[0].SampleSelectArray = m_sampleSelect;
                // The segment count written to hardware is one less than the number of words
                // filled.
                m_receiver.Digitizer.Channels[0].SampleSelectSegmentcount = segmentIndexSampleSelect - 1;
            }
            else
            {
                m_receiver.Digitizer.Channels[0].SampleSelectEnable = false;
            }
        }

        private void SetPowerTimes(SacqListSeqAcqConfig acqConfig, SacqListSeqAcqResult acqResult, double inputSampleRate, double lastTriggerTime)
        {
            int numPwrAccs = acqConfig.NumPowerAccumulations;
            for (int i = 0; i < numPwrAccs; ++i)
            {
                SacqListSeqPowerAccConfig acq = acqConfig.PowerAccumulations[i];
                SacqListSeqPwrAccResult res = acqResult.PwrAccResults[i];

                // The sample count is time times rate, rounded, with a minimum of 5.
                // OutSampleCount is the count divided by 131072, rounded up: 200000 samples give
                // (199999 >> 17) + 1 = 2, and 5 samples give 1.
                int numSamples = (int)Math.Round(acq.PwrAccTime * acq.SampleRate);
                numSamples = Math.Max(5, numSamples);
                acq.PwrAccSamples = numSamples;
                acq.OutSampleCount = (numSamples - 1 >> 0x11) + 1;
            }
            SacqListSeqPowerAccConfig acqconfig1 = acqConfig.PowerAccumulations[0];
            SacqListSeqPwrAccResult acqresult1 = acqResult.PwrAccResults[0];

            int firstIndex = 0;
            // The first accumulation has no gap, and its actual delay is the requested one; every
            // later delay is chained from it.
            acqconfig1.GapCount = 0;
            acqresult1.ActualDelay = acqconfig1.PwrAccDelay;

            int combinedTotalInputSamples = acqconfig1.PwrAccSamples;
            int combinedOutSampleCount = acqconfig1.OutSampleCount;
            for (int i = 0; i < numPwrAccs - 1; ++i)
            {
                SacqListSeqPowerAccConfig acqconfig = acqConfig.PowerAccumulations[i];
                SacqListSeqPowerAccConfig acqconfig2 = acqConfig.PowerAccumulations[i + 1];
                SacqListSeqPwrAccResult acqresult = acqResult.PwrAccResults[i];
                SacqListSeqPwrAccResult acqresult2 = acqResult.PwrAccResults[i + 1];

                double sampleRate = acqconfig.SampleRate;
                double measurementTime = acqconfig.PwrAccSamples / sampleRate;

                int nextNumSamples = acqconfig2.PwrAccSamples;
                // The gap in samples is taken at the previous accumulation's sample rate. A gap
                // below 2.5, including a negative one from overlap, becomes 0; from 2.5 up to 5 it
                // becomes 5. At 1e6 Hz, a gap of 3.2 rounds to 3, which becomes 5.
                int gap = (int)Math.Round((acqconfig2.PwrAccDelay - acqresult.ActualDelay - measurementTime) * sampleRate);
                if (gap < 5)
                {
                    gap = gap < 2.5 ? 0 : 5;
                }
                acqconfig2.GapCount = gap;
                acqconfig2.CombinedInSampleCount = 0;
                acqconfig2.CombinedOutSampleCount = 0;
                double gapTime = gap / sampleRate;
                // Each actual delay is the previous actual delay plus its measured time plus the
                // gap. For 1000 samples at 1e6 Hz from 0, with a 5-sample gap, that is 0.001005 s.
                acqresult2.ActualDelay = acqresult.ActualDelay + measurementTime + gapTime;

                double measurementEnd = acqresult2.ActualDelay + nextNumSamples / sampleRate;
                //measure number of samples lost due to rounding the delay (negative number)
                int delta = (int)Math.Round((acqconfig2.PwrAccDelay + acqconfig2.PwrAccTime - measurementEnd) * sampleRate);
                delta = Math.Min(0, delta);

                //adjust number of samples by the shrinkage due to the delay rounding
                nextNumSamples = Math.Max(5, nextNumSamples + delta);
                acqconfig2.PwrAccSamples = nextNumSamples;
                combinedTotalInputSamples += gap + nextNumSamples;
                combinedOutSampleCount += acqconfig2.OutSampleCount;

            }
            // The combined input and output totals are stored only on the first accumulation,
            // while every later entry has its own combined counts zeroed.
            acqConfig.PowerAccumulations[firstIndex].CombinedInSampleCount = combinedTotalInputSamples;
            acqConfig.PowerAccumulations[firstIndex].CombinedOutSampleCount = combinedOutSampleCount;
        }

        private bool PowerChannelFilterEquals(SacqListSeqPowerAccConfig pwrConfig1, SacqListSeqPowerAccConfig pwrConfig2)
        {
            // Filters compare equal when the shapes match and the shape is NONE, or when the tap
            // counts match and then either the custom delay and every tap match, or alpha and
            // bandwidth match. All values are compared exactly.
            if (pwrConfig1.ChannelFilterShape != pwrConfig2.ChannelFilterShape)
            {
                return false;
            }

            if (pwrConfig1.ChannelFilterShape == ChannelFilterShapeEnum.NONE)
            {
                return true;
            }

            if (pwrConfig1.ChannelFilterTapCount != pwrConfig2.ChannelFilterTapCount)
            {
                return false;
            }

            if (pwrConfig1.ChannelFilterShape == ChannelFilterShapeEnum.CUSTOM)
            {
                if (pwrConfig1.ChannelFilterDelay != pwrConfig2.ChannelFilterDelay)
                {
                    return false;
                }

                for (int i = 0; i < pwrConfig1.ChannelFilterTapCount; ++i)
                {
                    if (pwrConfig1.ChannelFilterTaps[i] != pwrConfig2.ChannelFilterTaps[i])
                    {
                        return false;
                    }
                }
                return true;
            }

            return pwrConfig1.ChannelFilterAlpha == pwrConfig2.ChannelFilterAlpha &&
                    pwrConfig1.ChannelFilterBandwidth == pwrConfig2.ChannelFilterBandwidth;
        }
    }
}
