/*
 * Configures a receiver module for signal analysis and reads its results: it routes the RF input
 * and the trigger lines, sets up power, FFT, IQ and spectrum acquisitions, waits for the trigger,
 * and reads power or FFT data back. SetupVsa stores the input and trigger settings in
 * m_ReceiverInputSetting and m_ReceiverTriggerSetting, and every Configure method re-runs
 * SetupTriggerForPaTest from those fields, so SetupVsa has to run first. Each configuration step
 * ends with m_receiver.Apply to commit the settings it wrote. ReadMagnitudeData fills the shared
 * m_FftData buffer, ConfigureFFTAcquisition sets windowEnbw, and the two CalcPowerFromFftData
 * methods turn weighted bins of that buffer into channel power in dB. The shared Trigger1 line is
 * claimed by writing "Receiver" into its User string and is released only while that string is
 * still there.
 */
using System;
using Agilent.Physics;
using Agilent.ObtPhysics.ModuleDriver.TRxModule;
using System.ServiceModel;
using System.Threading;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Common;

using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Agilent.ObtPhysics.ModuleDriver.Core;
using HADS;
using HADS.SigAcq;

using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.ModularInstruments.Core.Events;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Receiver;
using Agilent.SAPhysics.FixedTunedAcquisition;
using Agilent.SAPhysics.PowerServo;

namespace Agilent.ObtPhysics
{
    /// <summary>
    /// An ObsReceiver class that supports B2900 CW time sweep receiver.
    /// </summary>
    public partial class PimB2Receiver : PimObject, IPimReceiver, IPimDiagAccess, IPimSharingResources, ICapability
    {
        /// <summary>
        /// Verify trigger and clear event.
        /// </summary>
        /// <param name="acquisitionID">This is given by the AP, but not used, just use directly.</param>
        /// <param name="abortHandler">AbortHandler for gettting AbortEvent</param>
        /// <returns></returns>
        public SacqReturnCODE VerifyTrigger(int acquisitionID, AbortHandler abortHandler)
        {
            // Set when the wait runs out; the method then still reports the trigger as reached,
            // but returns a timeout code instead of SACQ_OK.
            bool timedOut = false;
            // Abort can be flagged in two ways: by getAbortEvent through its ref argument, which
            // skips the wait, or by the abort exception raised while waiting.
            bool abortFailure = false;

            // Wait for the trigger
            try
            {
                // The abort event is handed to the wait so that an abort request wakes it early.
                // The finally block always gives the event back, even when this call already
                // reports a failure.
                AutoResetEvent abortEvent = abortHandler.getAbortEvent(ref abortFailure);
                if (!abortFailure)
                {
                    // A TriggerTimeout of 0 means wait forever (-1 ms). Otherwise seconds become
                    // milliseconds, so 2.5 gives 2500.
                    int triggerTimeoutMs = (m_inputs.TriggerTimeout == 0) ? -1 : (int)(m_inputs.TriggerTimeout * 1000.0);
                    // The wait-for-trigger state is raised only for the length of the wait; the
                    // finally block clears it on every path.
                    SignalWaitForTriggerState(true);
                    // A false return means the timeout ran out with no trigger event. In that case
                    // the digitizer is forced to trigger so that the acquisition still completes.
                    if (!m_receiver.CoreEvents.WaitForEvent(m_triggeredEvent, triggerTimeoutMs, abortEvent))
                    {
                        m_receiver.Digitizer.ForceTrigger();
                        timedOut = true;
                    }
                }
            }
            catch (WaitForEventAbortException)
            {
                abortFailure = true;
            }
            finally
            {
                abortHandler.releaseAbortEvent();
                // On abort, the pending triggered and done signals are removed so that a later
                // acquisition does not see stale events.
                if (abortFailure)
                {
                    m_receiver.CoreEvents.RemoveSignal(m_triggeredEvent);
                    m_receiver.CoreEvents.RemoveSignal(m_doneEvent);
                }
                SignalWaitForTriggerState(false);
            }

            // Verify
            if (abortFailure)
            {
                return SacqReturnCODE.ACQ_ABORT_ERROR;
            }
            else
            {
                // The triggered state is signalled only on the path without an abort, whether the
                // trigger was real or forced.
                SignalTriggeredState(true);
                return timedOut ? SacqReturnCODE.ACQ_EWAITTIMDEOUT : SacqReturnCODE.SACQ_OK;
            }
        }

        /// <summary>
        /// Maps a SignalInput onto an input port and loopback settings, using a different table for
        /// each of two RFIO hardware families. Any choice that is not listed throws, so only the
        /// listed paths can be selected.
        /// </summary>
        private void SetSignalInputPort(SignalInput signalInput)
        {
            // The first table covers the two hardware IDs tested here; every other RFIO uses the
            // wider band table in the else branch.
            if (m_receiver.RFIO.HardwareID == (int)RFIO.M9113HardwareIDEnum.M9113Serial || m_receiver.RFIO.HardwareID == (int)RFIO.M9117HardwareIDEnum.M9117Serial)
            {
                switch (signalInput)
                {
                    // Each external-port case also clears LoopBack and loopback limiting, so
                    // switching away from a loopback path does not leave the loopback engaged.
                    case SignalInput.SIGNAL_PATH_RF:
                        m_receiver.PortIn = RFIOPort.RFIOPort0;
                        m_receiver.LoopBack = false;
                        m_receiver.RFIO.LoopBackLimiting = false;
                        break;
                    case SignalInput.SIGNAL_PATH_BASE_RF:
                        // On the first of these boards, BASE_RF is accepted only for the M9113 ID;
                        // the M9117 ID rejects it with the same exception as an unknown input.
                        if (m_receiver.RFIO.HardwareID == (int)RFIO.M9117HardwareIDEnum.M9117Serial)
                        {
                            throw new Exception("Not supported SignalInput choice");
                        }
                        else
                        {
                        m_receiver.PortIn = RFIOPort.RFIOPort1;
                        m_receiver.LoopBack = false;
                        m_receiver.RFIO.LoopBackLimiting = false;
                        }
                        break;
                    case SignalInput.SIGNAL_PATH_SHORT_NYQUIST:
                        m_receiver.PortIn = RFIOPort.RFIOPort6;
                        m_receiver.LoopBack = false;
                        m_receiver.RFIO.LoopBackLimiting = false;
                        break;
                    // The loopback cases leave PortIn as it was and only set the loopback flag and
                    // the limiting flag.
                    case SignalInput.SIGNAL_PATH_INTERNAL_LOOPBACK_NO_LIMITING:
                        m_receiver.LoopBack = true;
                        m_receiver.RFIO.LoopBackLimiting = false;
                        break;
                    case SignalInput.SIGNAL_PATH_INTERNAL_LOOPBACK_LIMITING:
                        m_receiver.LoopBack = true;
                        m_receiver.RFIO.LoopBackLimiting = true;
                        break;
                    default:
                        throw new Exception("Not supported SignalInput choice");
                }
            }
            else
            {
                // On other hardware, SHORT_NYQUIST and RF share port 0, and LONG_NYQUIST uses port
                // 5. This is the same path grouping that GetDanlValue uses to pick an RFIOPath.
                switch (signalInput)
                {
                    case SignalInput.SIGNAL_PATH_RF_LOW_BAND:
                        m_receiver.PortIn = RFIOPort.RFIOPort2;
                        m_receiver.LoopBack = false;
                        m_receiver.RFIO.LoopBackLimiting = false;
                        break;
                    case SignalInput.SIGNAL_PATH_BASE_RF:
                        m_receiver.PortIn = RFIOPort.RFIOPort1;
                        m_receiver.LoopBack = false;
                        m_receiver.RFIO.LoopBackLimiting = false;
                        break;
                    case SignalInput.SIGNAL_PATH_RF_HIGH_BAND:
                        m_receiver.PortIn = RFIOPort.RFIOPort3;
                        m_receiver.LoopBack = false;
                        m_receiver.RFIO.LoopBackLimiting = false;

                        break;
                    case SignalInput.SIGNAL_PATH_RF_HIGH_BAND2:
                        m_receiver.PortIn = RFIOPort.RFIOPort4;
                        m_receiver.LoopBack = false;
                        m_receiver.RFIO.LoopBackLimiting = false;
                        break;
                    case SignalInput.SIGNAL_PATH_SHORT_NYQUIST:
                    case SignalInput.SIGNAL_PATH_RF:
                        m_receiver.PortIn = RFIOPort.RFIOPort0;
                        m_receiver.LoopBack = false;
                        m_receiver.RFIO.LoopBackLimiting = false;
                        break;
                    case SignalInput.SIGNAL_PATH_LONG_NYQUIST:
                        m_receiver.PortIn = RFIOPort.RFIOPort5;
                        m_receiver.LoopBack = false;
                        m_receiver.RFIO.LoopBackLimiting = false;

                        break;
                    case SignalInput.SIGNAL_PATH_INTERNAL_LOOPBACK_NO_LIMITING:
                        m_receiver.LoopBack = true;
                        m_receiver.RFIO.LoopBackLimiting = false;
                        break;
                    case SignalInput.SIGNAL_PATH_INTERNAL_LOOPBACK_LIMITING:
                        m_receiver.LoopBack = true;
                        m_receiver.RFIO.LoopBackLimiting = true;
                        break;
                    default:
                        throw new Exception("Not supported SignalInput choice");
                }
            }
        }

        /// <summary>
        /// Routes the dedicated trigger input of the source module to the digitizer. The input edge
        /// drives the source's ADC trigger output over Bus0, and the receiver's Trig2 line, driven
        /// from CoreRouter0_16, feeds digitizer channel 0. Each trigger's settings take effect only
        /// when its Apply call runs.
        /// </summary>
        public void RouteTrigInSignalFromBBG(bool triggerSlopeInvert, double triggerLevel)
        {
            // The cast assumes that the transceiver's source module is a SourceModule, which is
            // needed to get at its trigger cores by index.
            SourceModule sourceModule = (SourceModule)(m_receiver.TransceiverModule.SourceModule);

            Agilent.ModularInstruments.Trigger.ICoreTrigger receiverSrc = sourceModule.GetTrigger((int)SourceModule.SourceTriggerCoreIndexes.TrigInDedicated);
            Agilent.ModularInstruments.Trigger.ICoreTrigger adcTrig = sourceModule.GetTrigger((int)SourceModule.SourceTriggerCoreIndexes.ADCTrigger);

            receiverSrc.Duration = 4e-9;
            receiverSrc.Invert = false;
            receiverSrc.Mode = Agilent.ModularInstruments.Trigger.TriggerMode.Edge;
            // triggerSlopeInvert chooses a falling edge; the threshold that decides the edge is
            // triggerLevel.
            receiverSrc.Polarity = triggerSlopeInvert ? Agilent.ModularInstruments.Trigger.TriggerPolarity.Negative : Agilent.ModularInstruments.Trigger.TriggerPolarity.Positive;
            receiverSrc.Direction = Agilent.ModularInstruments.Trigger.TriggerDirection.PortInput;
            receiverSrc.OutputPortSource = Agilent.ModularInstruments.Trigger.TriggerSource.Software;
            receiverSrc.Threshold = triggerLevel;
            receiverSrc.InputTermination = Agilent.ModularInstruments.Trigger.TriggerTermination.Open;
            receiverSrc.TimeoutMode = Agilent.ModularInstruments.Trigger.TriggerTimeoutMode.AutoTimeout;
            receiverSrc.Apply();

            // The ADC trigger becomes an output that sends a 1 µs positive edge, sourced from
            // Bus0, once the input trigger fires.
            adcTrig.Invert = false;
            adcTrig.Direction = Agilent.ModularInstruments.Trigger.TriggerDirection.PortOutput;
            adcTrig.Enabled = true;
            adcTrig.OutputPortSource = Agilent.ModularInstruments.Trigger.TriggerSource.Bus0;
            adcTrig.Duration = 1e-6;
            adcTrig.Mode = Agilent.ModularInstruments.Trigger.TriggerMode.Edge;
            adcTrig.Polarity = Agilent.ModularInstruments.Trigger.TriggerPolarity.Positive;
            adcTrig.Apply();

            // Trig2 on the receiver is set to level mode, unlike the two edge-mode source
            // triggers, and channel 0 is pointed at DigitizerTrig2 so that the digitizer starts
            // from this line.
            Agilent.ModularInstruments.Trigger.ICoreTrigger digTrig = m_receiver.GetTrigger((int)ReceiverModule.TriggerIndexes.Trig2);
            m_receiver.Digitizer.Channels[0].TriggerSource = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.TriggerSources.DigitizerTrig2;
            digTrig.Direction = Agilent.ModularInstruments.Trigger.TriggerDirection.PortOutput;
            digTrig.OutputPortSource = Agilent.ModularInstruments.Trigger.TriggerSource.CoreRouter0_16;
            digTrig.Enabled = true;
            digTrig.Mode = Agilent.ModularInstruments.Trigger.TriggerMode.Level;
            digTrig.Invert = false;
            digTrig.Duration = 1e-6;
            digTrig.Polarity = Agilent.ModularInstruments.Trigger.TriggerPolarity.Positive;
            digTrig.Apply();
        }

        /// <summary>
        /// Walks a list sequence ahead of time. It programs the same source input and ADC triggers
        /// as RouteTrigInSignalFromBBG for Ext2 entries, and claims Trigger1 for entries that drive
        /// it.
        /// </summary>
        public void PreConfigureRemoteTriggerPort(SacqListSeqConfig listConfig)
        {
            // Taking the smaller of the declared count and the array length keeps the loop inside
            // Acquisitions even when NumAcquisitions is larger.
            int total = Math.Min(listConfig.NumAcquisitions, listConfig.Acquisitions.Length);

            SourceModule sourceModule = (SourceModule)(m_receiver.TransceiverModule.SourceModule);

            Agilent.ModularInstruments.Trigger.ICoreTrigger receiverSrc = sourceModule.GetTrigger((int)SourceModule.SourceTriggerCoreIndexes.TrigInDedicated);
            Agilent.ModularInstruments.Trigger.ICoreTrigger adcTrig = sourceModule.GetTrigger((int)SourceModule.SourceTriggerCoreIndexes.ADCTrigger);

            for (int i = 0; i < total; ++i)
            {
                SacqListSeqAcqConfig acqSetup = listConfig.Acquisitions[i];

                // Both trigger objects are shared by all entries, so when several entries use
                // Ext2, the slope and level of the last such entry are what remain programmed.
                if (acqSetup.TriggerConfig.TriggerType == TriggerSource.Ext2)
                {
                    receiverSrc.Duration = 4e-9;
                    receiverSrc.Invert = false;
                    receiverSrc.Mode = Agilent.ModularInstruments.Trigger.TriggerMode.Edge;
                    receiverSrc.Polarity = acqSetup.TriggerConfig.TriggerSlopeInvert ? Agilent.ModularInstruments.Trigger.TriggerPolarity.Negative : Agilent.ModularInstruments.Trigger.TriggerPolarity.Positive;
                    receiverSrc.Direction = Agilent.ModularInstruments.Trigger.TriggerDirection.PortInput;
                    receiverSrc.OutputPortSource = Agilent.ModularInstruments.Trigger.TriggerSource.Software;
                    receiverSrc.Threshold = acqSetup.TriggerConfig.TriggerLevel;
                    receiverSrc.InputTermination = Agilent.ModularInstruments.Trigger.TriggerTermination.Open;
                    receiverSrc.TimeoutMode = Agilent.ModularInstruments.Trigger.TriggerTimeoutMode.AutoTimeout;
                    receiverSrc.Apply();

                    adcTrig.Invert = false;
                    adcTrig.Direction = Agilent.ModularInstruments.Trigger.TriggerDirection.PortOutput;
                    adcTrig.Enabled = true;
                    adcTrig.OutputPortSource = Agilent.ModularInstruments.Trigger.TriggerSource.Bus0;
                    adcTrig.Duration = 1e-6;
                    adcTrig.Mode = Agilent.ModularInstruments.Trigger.TriggerMode.Edge;
                    adcTrig.Polarity = Agilent.ModularInstruments.Trigger.TriggerPolarity.Positive;
                    adcTrig.Apply();
                }

                // Only the User tag is written here and no Apply is made. ReleaseResources later
                // finds the claim by comparing this same "Receiver" string.
                if (acqSetup.Trigger1Output != TriggerOutType.None)
                {
                    // Claim trigger output Trigger1.
                    m_receiver.GetTrigger((int)ReceiverModule.TriggerIndexes.Trigger1).User = "Receiver";
                }
            }
        }

        /// <summary>
        /// Gives back Trigger1 only when this class still holds it, so a trigger tagged by another
        /// user stays untouched.
        /// </summary>
        public void ReleaseResources()
        {
            // Release shared triggers.
            Agilent.ModularInstruments.Trigger.ICoreTrigger trigger = m_receiver.GetTrigger((int)ReceiverModule.TriggerIndexes.Trigger1);
            if (trigger.User == "Receiver")
            {
                // Clearing the tag, turning the line into a disabled, software-sourced output and
                // applying it returns the shared trigger to an idle state. After this,
                // GetWdifTrigger1User returns an empty string.
                trigger.User = string.Empty;
                trigger.Direction = Agilent.ModularInstruments.Trigger.TriggerDirection.PortOutput;
                trigger.OutputPortSource = Agilent.ModularInstruments.Trigger.TriggerSource.Software;
                trigger.Enabled = false;

                trigger.Apply();
            }
        }
        /// <summary>
        /// Reports who holds Trigger1: "Receiver" after PreConfigureRemoteTriggerPort has claimed
        /// it, an empty string after ReleaseResources has released it.
        /// </summary>
        public string GetWdifTrigger1User()
        {
            Agilent.ModularInstruments.Trigger.ICoreTrigger trigger = m_receiver.GetTrigger((int)ReceiverModule.TriggerIndexes.Trigger1);
            return trigger.User;
        }


        /// <summary>
        /// GetDAnlValue
        /// </summary>
        /// <param name="Frequency"></param>
        /// <param name="PeakPower"></param>
        /// <param name="signalInput"></param>
        /// <returns></returns>
        public double GetDanlValue(double Frequency, double PeakPower, SignalInput signalInput)
        {
            // Translates a SignalInput into the RFIOPath and limiting flag that the receiver's
            // DANL lookup expects. The mapping follows the port grouping in SetSignalInputPort.
            RFIOPath PathOut = RFIOPath.Multi;
            bool ActiveLimiting = false;
            switch (signalInput)
            {
                case SignalInput.SIGNAL_PATH_RF_LOW_BAND:
                    PathOut = RFIOPath.Low;
                    break;
                case SignalInput.SIGNAL_PATH_BASE_RF:
                    PathOut = RFIOPath.Multi;
                    break;
                case SignalInput.SIGNAL_PATH_RF_HIGH_BAND:
                    PathOut = RFIOPath.High1;
                    break;
                case SignalInput.SIGNAL_PATH_RF_HIGH_BAND2:
                    PathOut = RFIOPath.High2;
                    break;
                case SignalInput.SIGNAL_PATH_SHORT_NYQUIST:
                case SignalInput.SIGNAL_PATH_RF:
                    PathOut = RFIOPath.RF;
                    break;
                case SignalInput.SIGNAL_PATH_LONG_NYQUIST:
                    PathOut = RFIOPath.Ref;
                    break;
                // Both loopback inputs share ConverterLoop and differ only in ActiveLimiting,
                // which stays false for every other input.
                case SignalInput.SIGNAL_PATH_INTERNAL_LOOPBACK_NO_LIMITING:
                    PathOut = RFIOPath.ConverterLoop;
                    ActiveLimiting = false;
                    break;
                case SignalInput.SIGNAL_PATH_INTERNAL_LOOPBACK_LIMITING:
                    PathOut = RFIOPath.ConverterLoop;
                    ActiveLimiting = true;
                    break;
                default:
                    throw new Exception("Not supported SignalInput choice");
            }

            return m_receiver.GetDanlValue(Frequency, PeakPower, PathOut, ActiveLimiting);
        }

        /// <summary>
        /// Passes through the digitizer's zero-based module number unchanged.
        /// </summary>
        public int GetZeroIndexModuleNumber()
        {
            return m_receiver.Digitizer.GetZeroIndexModuleNumber();
        }

        /// <summary>
        /// Get peak power limits for given signal input
        /// </summary>
        /// <param name="sigInput">Signal input</param>
        /// <param name="min">Peak power min returned</param>
        /// <param name="max">Peak power max returned</param>
        public void GetPeakPowerLimits(SignalInput sigInput, bool useMpa, out double min, out double max)
        {
            // The lower limit is -50 for every input. Only the upper limit depends on useMpa and
            // on the path.
            min = -50.0;
            if (useMpa)
            {
                // With useMpa set, the upper limit is 45 whatever sigInput is, so the switch is
                // skipped.
                max = 45.0;
            }
            else
            {
                switch (sigInput)
                {
                    case SignalInput.SIGNAL_PATH_RF_LOW_BAND:
                    case SignalInput.SIGNAL_PATH_BASE_RF:
                    case SignalInput.SIGNAL_PATH_RF_HIGH_BAND:
                    case SignalInput.SIGNAL_PATH_RF_HIGH_BAND2:
                        // The four band paths allow 48. The Nyquist, RF and loopback paths, and
                        // any value not listed, get 40.
                        max = 48.0;
                        break;
                    case SignalInput.SIGNAL_PATH_SHORT_NYQUIST:
                    case SignalInput.SIGNAL_PATH_RF:
                    case SignalInput.SIGNAL_PATH_LONG_NYQUIST:
                        max = 40.0;
                        break;
                    case SignalInput.SIGNAL_PATH_INTERNAL_LOOPBACK_NO_LIMITING:
                    case SignalInput.SIGNAL_PATH_INTERNAL_LOOPBACK_LIMITING:
                    default:
                        max = 40.0;
                        break;
                }
            }
        }

        /// <summary>
        /// Setup the receiver and vsa settings.Async method. May use m_LastVsaSetup to figure out.
        /// </summary>
        /// <param name="vsaSettings">The vsa setup.For M9301A, since it's not the pure standard soome of the properties have different meanings</param>
        /// <param name="trigIn">trigger</param>
        /// <remarks>
        /// Need to check for: FrequencyMode, LOOffset, CableLossCompensation and IsExternalLoopBack especially.
        /// especially about the FrequencyMode, it's also the critival part.
        /// </remarks>
        public void SetupVsa(VsaSetup vsaSettings, ReceiverTriggerInSetting trigIn)
        {
            // These two fields are read later by ConfigureFFTAcquisition,
            // ConfigurePowerAcquisition, ConfigIqAcquisition and ConfigSpectrumAcquisition, which
            // re-apply this trigger at this CenterFreq.
            m_ReceiverInputSetting = vsaSettings;
            m_ReceiverTriggerSetting = trigIn;

            m_receiver.Power = vsaSettings.InputPower;
            m_receiver.DownConverter.PeakToAverage = vsaSettings.PeakToAverage;
            m_receiver.DownConverter.MixerLevelOffset = vsaSettings.MixerLevelOffset;
            m_receiver.DownConverter.NoiseFigure = vsaSettings.NoiseFigurePath;


            // set IF Bandwidth and IF Fileter Type back
            if (vsaSettings.IFBandWidthAutoMdoe == false)
            {
                // The stored IF filter is written only when automatic IF bandwidth is off, so a
                // filter value kept in the settings is ignored in auto mode.
                m_receiver.IfFilter = (int)vsaSettings.IfFilter;
            }
            m_receiver.IFBandWidthAutoMdoe = vsaSettings.IFBandWidthAutoMdoe;

            // Speed uses 128 filter taps and turns all three corrections off; Accuracy uses 512
            // taps and turns them on. Any other mode throws after the power and down-converter
            // values above have already been written, but before the port or the frequency
            // changes.
            switch (vsaSettings.OptimizationMode)
            {
                case WorkOptimization.Speed:
                    m_receiver.Digitizer.FilterTapsNum = 128;
                    m_receiver.UseIfAttenCorrection = false;
                    m_receiver.UseIfSlopeCorrection = false;
                    m_receiver.UseStepCalCorrection = false;
                    break;
                case WorkOptimization.Accuracy:
                    m_receiver.Digitizer.FilterTapsNum = 512;
                    m_receiver.UseIfAttenCorrection = true;
                    m_receiver.UseIfSlopeCorrection = true;
                    m_receiver.UseStepCalCorrection = true;
                    break;
                default:
                    {
                        throw new Exception("Unsupported Optimization Mode");
                    }
            }

            SetSignalInputPort(vsaSettings.SignalInput);
            // The offset is always applied here. The fourth argument is false, whereas the public
            // SetTestFreq overload passes true.
            SetTestFreq(vsaSettings.CenterFreq, vsaSettings.OffsetFreq, true, false);

            //Pre configure trigger.
            if (vsaSettings.ApplyOptimize)
            {
                // With ApplyOptimize set, the trigger is reprogrammed only when trigIn differs
                // from the clone kept from the last call, compared with Equals.
                if (m_LastTrigger == null || !m_LastTrigger.Equals(trigIn))
                {
                    m_LastTrigger = (ReceiverTriggerInSetting)trigIn.Clone();
                    SetupTriggerForPaTest(m_receiver.Digitizer.Channels[0],
                        trigIn, m_ReceiverInputSetting.CenterFreq);
                }
            }
            else
            {
                // Without optimization the cache is cleared, so that the next optimized call is
                // compared against nothing and always reprograms.
                m_LastTrigger = null;
                SetupTriggerForPaTest(m_receiver.Digitizer.Channels[0],
                    trigIn, m_ReceiverInputSetting.CenterFreq);
            }

            if (vsaSettings.ApplyOptimize)
            {
                // The receiver settings are compared with EqualsAll against the stored clone. When
                // they match, m_receiver.Apply is skipped entirely.
                if (m_LastVsaSetup == null || !m_LastVsaSetup.EqualsAll(vsaSettings))
                {
                    m_LastVsaSetup = (VsaSetup)vsaSettings.Clone();
                    m_receiver.Apply();
                }
            }
            else
            {
                m_LastVsaSetup = null;
                m_receiver.Apply();
            }

        }

        /// <summary>
        /// Configure Fft acquisition.FFT try continue to set for group delay measurement
        /// Should consider lots of cases.
        /// </summary>
        public void ConfigureFFTAcquisition(FFTAcqSetting fftsetting)
        {
            // The number of FFTs averaged is the sample count in AcqTime, divided by FFTSize and
            // rounded up. For example, if AcqTime*IFBW*sm_OverSampleRatio is 2048 samples and
            // FFTSize is 512, then 4 FFTs are averaged; 2049 samples would give 5.
            int actualvideoAverage = (int)Math.Ceiling(fftsetting.AcqTime * fftsetting.IFBW * sm_OverSampleRatio / (int)fftsetting.FFTSize);
            FftWindows fftWin;
            // handle this mapping first.
            switch (fftsetting.FFTWindowShape)
            {
                case FFTWindowShapeEnum.Uniform:
                    // windowEnbw is kept in the field because CalcPowerFromFftData and
                    // CalcPowerFromFftData4Dralabex subtract 10*log10(windowEnbw) from summed bin
                    // power. It must stay consistent with the window chosen below.
                    windowEnbw = 1.0;
                    break;
                case FFTWindowShapeEnum.Flattop:
                    windowEnbw = 3.822108760;
                    break;
                case FFTWindowShapeEnum.BlackmanHarris:
                    windowEnbw = 2.215349684;
                    break;
                case FFTWindowShapeEnum.Hanning:
                    windowEnbw = 1.50;
                    break;
                default:
                    throw new Exception("Window Mode Not Supported:" + fftsetting.FFTWindowShape.ToString());
            }
            // This second switch maps the same shape onto the driver's window type. BlackmanHarris
            // maps to FftWindows.Blackman. An unknown shape has already thrown in the first
            // switch.
            fftWin = FftWindows.Rect;
            switch (fftsetting.FFTWindowShape)
            {
                case FFTWindowShapeEnum.Hanning:
                    fftWin = FftWindows.Hanning;
                    break;
                case FFTWindowShapeEnum.BlackmanHarris:
                    fftWin = FftWindows.Blackman;
                    break;
                case FFTWindowShapeEnum.Flattop:
                    fftWin = FftWindows.FlatTop;
                    break;
                case FFTWindowShapeEnum.Uniform:
                    fftWin = FftWindows.Rect;
                    break;
                default:
                    throw new Exception("Window Mode Not Supported:" + fftsetting.FFTWindowShape.ToString());
            }
            // The sample rate passed here is IFBW times sm_OverSampleRatio. This matches the
            // delta_f that the CalcPowerFromFftData methods later use to place bins.
            m_receiver.ConfigureFFTAcquisition((int)fftsetting.FFTSize, fftsetting.IFBW * sm_OverSampleRatio, actualvideoAverage, fftWin, false);

            // The trigger is set again from the settings that SetupVsa stored. Then a full Apply
            // commits the FFT setup.
            SetupTriggerForPaTest(m_receiver.Digitizer.Channels[0],
                m_ReceiverTriggerSetting, m_ReceiverInputSetting.CenterFreq);
            m_receiver.Apply();
        }


        /// <summary>
        /// Configure Power acquisition.
        /// </summary>
        public void ConfigurePowerAcquisition(PwrAcqSetting pwrSettings)
        {
            // The filter object is taken from the power acquisition and filled in place. Its
            // bandwidth is absolute, unlike the normalized value that ConfigureChanFilter writes.
            Agilent.ModularInstruments.Receiver.IChannelFilter filter = m_receiver.PowerAcquisition.ChannelFilter;
            ConfigureAcquistionChanFilter(pwrSettings.FilterSetting, ref filter);

            // IFBW is passed here without sm_OverSampleRatio, unlike the FFT and IQ paths.
            m_receiver.ConfigurePowerAcquisition(
            pwrSettings.IFBW,
            pwrSettings.AcqTime);
            SetupTriggerForPaTest(m_receiver.Digitizer.Channels[0],
                m_ReceiverTriggerSetting, m_ReceiverInputSetting.CenterFreq);
            m_receiver.Apply();
        }

        /// <summary>
        /// ConfigIqAcquisition
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="numSamples"></param>
        public void ConfigIqAcquisition(IQAcqSetting setting, ref int numSamples)
        {
            // The channel filter is set on digitizer channel 0 with a bandwidth normalized to
            // IFBW*sm_OverSampleRatio, the same rate the IQ acquisition then uses.
            ConfigureChanFilter(setting.FilterSetting, setting.IFBW);
            m_receiver.ConfigureIQAcquisition(
                OutputDomains.Time,
                setting.Samples,
                setting.IFBW * sm_OverSampleRatio);
            // The caller is given channel 0's BlockSize as read after configuration, not
            // setting.Samples as it was passed in.
            numSamples = m_receiver.Digitizer.Channels[0].BlockSize;

            SetupTriggerForPaTest(m_receiver.Digitizer.Channels[0],
                m_ReceiverTriggerSetting, m_ReceiverInputSetting.CenterFreq);
            m_receiver.Apply();
        }

        /// <summary>
        /// Configure spectrum acquisition
        /// </summary>
        public void ConfigSpectrumAcquisition(SpecAcqSettings specAcqSettings, ref int specBins)
        {
            // After the overload has configured the spectrum, Bins is read back so that the caller
            // can size its trace.
            ConfigSpectrumAcquisition(specAcqSettings, false);
            specBins = m_receiver.SpectrumAcquisition.Bins;
            SetupTriggerForPaTest(m_receiver.Digitizer.Channels[0],
                m_ReceiverTriggerSetting, m_ReceiverInputSetting.CenterFreq);
            m_receiver.Apply();
        }

        /// <summary>
        /// SetupVSATrigger
        /// </summary>
        /// <param name="trigIn"></param>
        public void SetupVSATrigger(ReceiverTriggerInSetting trigIn)
        {
            SetupTriggerForPaTest(m_receiver.Digitizer.Channels[0], trigIn, m_ReceiverInputSetting.CenterFreq);
        }

        /// <summary>
        /// Set Center Frequency and offset 
        /// Update programming for offset settings. Center Frequency is the acquisition frequency.
        /// UseOffset means use or not use the test frequency and lo frequency offset
        /// </summary>
        /// <param name="centerFreq"></param>
        /// <param name="offset"></param>
        /// <param name="useOffset"></param>
        public void SetTestFreq(double centerFreq, double offset, bool useOffset)
        {
            // Passes true as the fourth argument; SetupVsa calls the same four-argument overload
            // with false.
            SetTestFreq(centerFreq, offset, useOffset, true);
        }
        
        /// <summary>
        /// Read overload and power from the digitizer of VSA. 
        /// </summary>
        ///<param name="overload">Overload indicator.</param>
        public double ReadPower(ref bool overload)
        {
            double power = 0.0;
            // Reads channel 0 in dBm together with the overload flag. Then the event signals are
            // cleared before the power is returned.
            m_receiver.GetPower(0, PowerUnits.dBm, out power, out overload);
            RemoveEventSignal();
            return power;
        }

        /// <summary>
        /// Read the FFT trace from the PRZ module.
        /// </summary>
        /// <param name="overload">Overload indicator.</param>
        /// <param name="samples">FFT number.</param>
        public void ReadMagnitudeData(ref bool overload, int samples)
        {
            // The buffer is allocated only once. Later calls zero the existing array whatever its
            // length, and then pass it by ref so that GetFFTSpectrum fills it.
            if (m_FftData == null)
            {
                m_FftData = new double[samples];
            }
            else
            {
                for (int i = 0; i < m_FftData.Length; ++i)
                {
                    m_FftData[i] = 0.0;
                }
            }
            m_receiver.GetFFTSpectrum(samples, ref m_FftData, out overload);
            RemoveEventSignal();
        }

        /// <summary>
        /// Copies RawFftData.Length values, so the caller sizes the destination. m_FftData must
        /// already hold at least that many values from ReadMagnitudeData.
        /// </summary>
        public void GetRawFftData(ref double[] RawFftData)
        {
            Array.Copy(m_FftData, RawFftData, RawFftData.Length);
        }

        /// <summary>
        /// Integrates the bins of m_FftData across a channel placed at the receiver frequency plus
        /// offset, weighting each bin by the channel filter's response. It returns the sum, or the
        /// peak bin, in dB less the window gain. An empty buffer gives 0.0, and any exception, such
        /// as an index outside m_FftData, gives -999.
        /// </summary>
        public double CalcPowerFromFftData(double offset, double span, RxChannleFilterSetting filterSetup, int fftSize = 512, bool detectPeakValue = false)
        {
            if (m_FftData == null)
            {
                return 0.0;
            }
            try
            {
                double max = 0.0;
                double centerFreq = this.m_receiver.Frequency;

                // Bin spacing is span*sm_OverSampleRatio/fftSize. For example, 10 MHz over 512
                // bins gives 19531.25 Hz, and the first bin then sits 5 MHz below center.
                double delta_f = span * sm_OverSampleRatio / fftSize;
                // fftSize / 2 is integer division, so an odd size such as 513 puts the first bin
                // 256 bins below center.
                double firstBucketFreq = centerFreq - (fftSize / 2 * delta_f);

                bool useRrcWeight = false;
                bool useGaussianWeight = false;
                // expand the BW at edges.
                double effectiveBW = filterSetup.FilterBW;

                // The integration window is wider than FilterBW so that the filter skirts are
                // included: 1.3 times for root-raised-cosine-squared, 2 times for Gaussian and 1.1
                // times for any other shape.
                if (filterSetup.FilteType == ChannelFilterShapeEnum.RootRaisedCosineSquared)
                {
                    useRrcWeight = true;
                    effectiveBW = (filterSetup.FilterBW * 1.3);
                }
                else if (filterSetup.FilteType == ChannelFilterShapeEnum.Gaussian)
                {
                    useGaussianWeight = true;
                    effectiveBW = filterSetup.FilterBW * 2.0;
                }
                else
                {
                    //
                    // Added to widen the power measurement channel to correct for the difference in
                    // passbands between the reference RBW filter and ours
                    //
                    filterSetup.FilterAlpha = 0.03;
                    // For other shapes the alpha on filterSetup is overwritten with 0.03 before
                    // the RRC weight is computed with it.
                    effectiveBW = filterSetup.FilterBW * (1.1);
                }
                double leftEdge = centerFreq + offset - effectiveBW / 2.0;
                // Continuing the 10 MHz example with offset 0 and an effective bandwidth of 1.1
                // MHz: the left edge is at bin 227.84, so leftIndex is 227; the right edge is at
                // bin 284.16, so rightIndex is 285. The loop covers both of these bins.
                int leftIndex = (int)Math.Floor((leftEdge - firstBucketFreq) / delta_f);
                int rightIndex = (int)(Math.Ceiling((leftEdge - firstBucketFreq + effectiveBW) / delta_f));

                for (int i = leftIndex; i <= rightIndex; ++i)
                {
                    // freqDiff is the distance of bin i from the channel center, which is what the
                    // weight functions take.
                    double freqDiff = firstBucketFreq + i * delta_f - centerFreq - offset;
                    double factor;
                    if (useRrcWeight)
                    {
                        factor = getRrcFilterWeight(freqDiff, filterSetup.FilterBW, filterSetup.FilterAlpha);
                    }
                    else
                    {
                        if (useGaussianWeight)
                        {
                            factor = getGausFilterWeight(freqDiff, filterSetup.FilterBW);
                        }
                        else
                        {
                            // Shapes other than RRC-squared and Gaussian use the RRC weight
                            // squared, while the RRC-squared shape uses a single RRC weight.
                            factor = getRrcFilterWeight(freqDiff, filterSetup.FilterBW, filterSetup.FilterAlpha);
                            factor *= factor;
                        }
                    }

                    double curPow = m_FftData[i] * factor;
                    // In peak mode the largest weighted bin is kept. Otherwise all weighted bins
                    // are added up as linear power.
                    if (detectPeakValue)
                    {
                        if (curPow > max)
                        {
                            max = curPow;
                        }
                    }
                    else
                    {
                        max += curPow;
                    }
                }
                // The linear result becomes dB. A sum of zero gives negative infinity, not an
                // exception.
                max = 10.0 * Math.Log10(max);
                // This removes the window's noise-bandwidth gain so summed bins read as channel
                // power. For example, Hanning at 1.5 subtracts about 1.76 dB.
                max -= 10.0 * Math.Log10(this.windowEnbw);

                return max;
            }
            catch
            {
                return -999;
            }
        }

        /// <summary>
        /// CalcPowerFromFftData4Dralabex
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="span"></param>
        /// <param name="filterSetup"></param>
        /// <param name="fftSize"></param>
        /// <param name="detectPeakValue"></param>
        /// <returns></returns>
        public double CalcPowerFromFftData4Dralabex(double offset, double span, RxChannleFilterSetting filterSetup, int fftSize = 512, bool detectPeakValue = false)
        {
            // Works like CalcPowerFromFftData, but shifts the bin grid half a bin lower and
            // weights only root-raised-cosine channels, using SymbolRate. Every other shape is
            // summed flat, with fractional edge bins. The same 0.0 and -999 returns apply.
            if (m_FftData == null)
            {
                return 0.0;
            }
            try
            {
                double max = 0.0;
                double curPow = 0.0;
                double centerFreq = this.m_receiver.Frequency;

                // since FFT != 2^n. there in an aditional FFT size at the front end and back end
                double delta_f = span * sm_OverSampleRatio / fftSize;
                // The extra half-bin shift puts the edge of each bin, rather than its center, at
                // the computed grid position.
                double firstBucketFreq = centerFreq - (fftSize / 2 * delta_f) - (delta_f / 2.0);

                bool useRrcWeight = false;
                // expand the BW at edges.
                double effectiveBW = filterSetup.FilterBW;

                // Only RootRaisedCosine widens the window, by 1.3 times; other shapes integrate
                // exactly FilterBW.
                if (filterSetup.FilteType == ChannelFilterShapeEnum.RootRaisedCosine)
                {
                    useRrcWeight = true;
                    effectiveBW = (filterSetup.FilterBW * 1.3);
                }



                double leftEdge = centerFreq + offset - effectiveBW / 2.0;
                int leftIndex = (int)Math.Floor((leftEdge - firstBucketFreq) / delta_f);
                // Floor is used here where CalcPowerFromFftData uses Ceiling, so the right edge
                // falls into the bin that contains it.
                int rightIndex = (int)(Math.Floor((leftEdge - firstBucketFreq + effectiveBW) / delta_f));

                for (int i = leftIndex; i <= rightIndex; ++i)
                {
                    double freqDiff = firstBucketFreq + i * delta_f - centerFreq - offset;
                    double factor = 1.0;
                    // Check which filter is being used
                    if (useRrcWeight)
                    {
                        // The weight uses the SymbolRate property, not FilterBW, so SymbolRate
                        // must be set before an RRC channel is measured.
                        factor = getRrcFilterWeightSquared(freqDiff, this.SymbolRate, filterSetup.FilterAlpha);
                    }
                    else
                    {
                        // When leftIndex equals rightIndex, only the left-edge factor applies.
                        if (i == leftIndex)
                        {
                            // The factor is the fractional part of the left edge's bin position.
                            // An edge at 227.84 gives leftIndex 227 and a factor of 0.84.
                            factor = (((leftEdge - firstBucketFreq) / delta_f)) - leftIndex; // part of the additional FFT bins before the first Fft bin
                        }
                        else if (i == rightIndex)
                        {
                            // The factor is i+1 minus the right edge's bin position. An edge at
                            // 284.16 gives rightIndex 284 and a factor of 0.84.
                            factor = (((i + 1) - ((leftEdge - firstBucketFreq + effectiveBW) / delta_f))); // part of the additional FFT bins after the last FFT bin
                        }
                        else
                        {
                            factor = 1.0;
                        }
                    }

                    curPow = m_FftData[i] * factor;
                    if (detectPeakValue)
                    {
                        if (curPow > max)
                        {
                            max = curPow;
                        }
                    }
                    else
                    {
                        max += curPow;
                    }
                }
                max = 10.0 * Math.Log10(max);
                // The same window correction as in CalcPowerFromFftData, based on the windowEnbw
                // that ConfigureFFTAcquisition last set.
                max -= 10.0 * Math.Log10(this.windowEnbw);
                return max;
            }
            catch
            {
                return -999;
            }
        }
        /// <summary>
        /// In the code shown, only CalcPowerFromFftData4Dralabex reads this, as the rate for its
        /// RRC weighting.
        /// </summary>
        public double SymbolRate { get; set; }
        public IFFilterType IFFilterType
        {
            get
            {
                // Reads back the IF filter index that SetupVsa writes when automatic IF bandwidth
                // is off.
                return (IFFilterType)m_receiver.IfFilter;
            }
        }
        public bool HwOptionIsAvailable(string hwOptionName)
        {
            // An exact Contains test against the transceiver module's option list.
            if (m_receiver.TransceiverModule.Options.Contains(hwOptionName))
                return true;

            return false;
        }

        #region Receiver.Configure functions
        /// <summary>
        /// Configure Channel filter 
        /// </summary>
        /// <param name="filtSettings"></param>
        private void ConfigureChanFilter(RxChannleFilterSetting filtSettings, double ifbw, bool needApply = false)
        {
            // Only digitizer channel 0 is configured. Apply runs only when needApply is set; the
            // callers in this file leave needApply false and rely on their own m_receiver.Apply
            // call.
            this.m_receiver.Digitizer.Channels[0].ChannelFilter.Shape =
                TranslateChannelFilterShape(filtSettings.FilteType);
            this.m_receiver.Digitizer.Channels[0].ChannelFilter.Alpha = filtSettings.FilterAlpha;
            // The bandwidth is normalized to the sample rate. For example, a FilterBW of 3.84e6
            // with ifbw*sm_OverSampleRatio of 7.68e6 gives 0.5.
            this.m_receiver.Digitizer.Channels[0].ChannelFilter.Bandwidth = filtSettings.FilterBW / (ifbw * sm_OverSampleRatio);

            if (needApply)
            {
                this.m_receiver.Digitizer.Apply();
            }
        }

        /// <summary>
        /// Configure Channel filter for acquisition. Not contains Half RRC filter.
        /// </summary>
        /// <param name="filtSettings"></param>
        private void ConfigureAcquistionChanFilter(RxChannleFilterSetting filtSettings,
                    ref Agilent.ModularInstruments.Receiver.IChannelFilter channelFilter, bool needApply = false)
        {
            // Writes into the filter object the caller supplies. The bandwidth is set in absolute
            // units, and needApply applies the digitizer rather than the filter's owner.
            channelFilter.Shape = TranslateToIChannelFilterShape(filtSettings.FilteType);
            channelFilter.Alpha = filtSettings.FilterAlpha;
            channelFilter.Bandwidth = filtSettings.FilterBW;

            if (needApply)
            {
                this.m_receiver.Digitizer.Apply();
            }
        }
        #endregion
    }
}
