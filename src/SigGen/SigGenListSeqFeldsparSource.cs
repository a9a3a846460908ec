using System;
using Agilent.ModularInstruments;
using Agilent.ModularInstruments.M9214.MoonstoneAPI;
using Agilent.ModularInstruments.Trigger;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Common;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.Physics;
using Agilent.Physics.Logging;
using HADS.SigGen;
using TriggerSource = Agilent.ModularInstruments.Trigger.TriggerSource;

namespace Agilent.ObtPhysics.SigGen
{
    /// <summary>
    /// Plays an ordered list of steps by preloading them as a hardware sequence list and stepping
    /// through them with trigger-driven control; the constructor only forwards its four
    /// collaborators to the base class.
    /// </summary>
    public class SigGenListSeqFeldsparSource:SigGenBaseFeldsparSource
    {
        public SigGenListSeqFeldsparSource(SourceModule source, SigGenFeldsparArbManager arbManager, SigGenTrigger sigGenTrigger, SigGenMonitor sigGenMonitor) : base(source, arbManager, sigGenTrigger, sigGenMonitor)
        {
        }

        /// <summary>
        /// Returns the first failure. A non-success from the sequence-list build returns before the
        /// trigger port or control stream are touched; otherwise the control stream result is
        /// returned. A missing custom waveform throws out of SetupSequenceList and is not caught
        /// here, whereas exceptions inside SetupControlStream come back as SigGenReturnCode.Fail.
        /// The same repeatCount reaches both builders: one uses it to decide whether the last entry
        /// loops, the other whether the stream records a loopback.
        /// </summary>
        public override SigGenReturnCode SetupFeldsparSource(SigGenFeldsparSourceConfig[] config, int repeatCount)
        {
            // Set before anything else because SetupSequenceList, PreConfigureRemoteTriggerPort
            // and SetupControlStream read the steps from this field rather than from a parameter.
            m_Config = config;
            PreloadWaveformData();
            var setupSeqListResult = SetupSequenceList(repeatCount);

            if (setupSeqListResult != SigGenReturnCode.PhysicsSuccess)
            {
                return setupSeqListResult;
            }

            // Runs only after the sequence list succeeded and before any recording starts, and
            // receives the whole step array.
            m_sigGenTrigger.PreConfigureRemoteTriggerPort(m_Config);

            return SetupControlStream(repeatCount);
        }

        /// <summary>
        /// Each waveform step is played either continuously or for a fixed number of samples. The
        /// duration is the step's channel-0 MarkPeriod plus the MarkPeriods of the BreakingPoint
        /// steps directly after it that are in a counted mode; the scan stops at the next waveform
        /// step. For a CustomWaveform, the steps [Custom StepAndRepeat 1000, BreakingPoint
        /// StepAndRepeat 500, BreakingPoint StepAndStop 300, Custom ...] give 1800 samples. A
        /// following BreakingPoint in a hold mode, or a scan that runs off the end with repeatCount
        /// 0, makes the step continuous instead.
        /// </summary>
        private SigGenReturnCode SetupSequenceList(int repeatCount)
        {
            //
            // Setup the sequence list that is preloaded into the hardware.
            //

            SequenceList seqList = m_source.BBG.Channels[0].Arb.SequenceList;
            // Shared by ref across all steps and pre-incremented by each helper as it appends an
            // entry, so the entry at list position 0 is built with index 1, position 1 with 2, and
            // so on.
            int sequenceIndex = 0;

            // create each sequence in the list
            for (int stepIndex = 0; stepIndex < m_Config.Length; stepIndex++)
            {
                CRFSWaveformType waveformType = m_Config[stepIndex].WaveformType;

                switch (waveformType)
                {
                    // Adds no entry itself; its MarkPeriod is added to the waveform step before it
                    // during that step's look-ahead scan.
                    case CRFSWaveformType.BreakingPoint:
                        // ignored by the hardware.
                        break;

                    case CRFSWaveformType.Alc:
                    {
                        // Guard against hardware configurations limitations
                        ulong totalSamples = 0;
                        // For an idle step, StepAndStop counts as continuous from the start, so
                        // only StepAndRepeat gets a computed duration. Modes not listed here keep
                        // continuous false and totalSamples 0.
                        bool continuous = (m_Config[stepIndex].PlaybackMode == CRFSPlaybackMode.HoldAndStop ||
                                            m_Config[stepIndex].PlaybackMode == CRFSPlaybackMode.StepAndStop);

                        if(m_Config[stepIndex].PlaybackMode == CRFSPlaybackMode.StepAndRepeat)
                        {
                            // With no repeat and no step after it, the last step is held instead
                            // of timed, since no later step follows to end it.
                            if (stepIndex == m_Config.Length - 1 && repeatCount == 0)
                            {
                                // this is the last step, play it continuously
                                continuous = true;
                            }
                            else
                            {
                                // Channel 0's MarkPeriod is used as the step's own length in
                                // samples.
                                totalSamples = m_Config[stepIndex].SourceChannelConfig[0].MarkPeriod;

                                int subStepIndex;
                                // subStepIndex is declared outside the loop so the check after the
                                // loop can tell whether the scan reached the end of the array.
                                for (subStepIndex = stepIndex + 1; subStepIndex < m_Config.Length; subStepIndex++)
                                {
                                    // The scan stops at the next waveform step, which gets its own
                                    // entry when the outer loop reaches it.
                                    if (m_Config[subStepIndex].WaveformType != CRFSWaveformType.BreakingPoint)
                                    {
                                        break;
                                    }
                                    else if (m_Config[subStepIndex].PlaybackMode == CRFSPlaybackMode.StepAndRepeat)
                                    {
                                        // For idle steps, only StepAndRepeat breaking points add
                                        // their MarkPeriod; a StepAndStop breaking point adds
                                        // nothing, and the scan continues past it.
                                        totalSamples += m_Config[subStepIndex].SourceChannelConfig[0].MarkPeriod;
                                    }
                                    else if (m_Config[subStepIndex].PlaybackMode == CRFSPlaybackMode.HoldAndStop)
                                    {
                                        // A held breaking point has no fixed end, so the idle step
                                        // before it keeps playing instead of stopping after a
                                        // sample count.
                                        continuous = true;
                                        break;
                                    }

                                }

                                // Only breaking points followed this step up to the end of the
                                // list. With repeatCount 0 nothing plays afterwards, so the step
                                // is held; with a repeat it stays timed because playback continues
                                // at the first step.
                                if (subStepIndex == m_Config.Length && repeatCount == 0)
                                {
                                    // this is the last step, play it continuously
                                    continuous = true;
                                }
                            }
                        }

                        if (continuous)
                        {
                            // Idle entries pass neither a waveform nor a sequence, and always pass
                            // false as the abort flag.
                            SetupPlayContinuous(m_Config[stepIndex].WaveformType, null, null, seqList, ref sequenceIndex, false);
                        }
                        else
                        {
                            // totalSamples is the step's MarkPeriod plus any breaking-point
                            // MarkPeriods summed above.
                            SetupPlayDuration(m_Config[stepIndex].WaveformType, null, null, totalSamples, seqList, ref sequenceIndex);
                        }

                        break;
                    }

                    case CRFSWaveformType.CustomWaveform:
                    {
                        // find the defined waveform
                        SigGenArbWaveform arbWaveform = m_sigGenFeldsparArbManager.FindArbWaveform(m_Config[stepIndex].ID);

                        // The step is traced as an error and an exception is thrown that names the
                        // step ID and its position; nothing in SetupFeldsparSource catches it.
                        if (arbWaveform == null)
                        {
                            string msg = string.Format("Waveform not found {0}, step {1}", m_Config[stepIndex].ID, stepIndex);
                            PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Error, msg);
                            throw new Exception(msg);
                        }

                        // Guard against hardware configurations limitations
                        ulong totalSamples = 0;
                        // HoldAndAbort is held like HoldAndStop, and it also flags the entry for
                        // abort, which SetupPlayContinuous passes into the Sequence.
                        bool hold = (m_Config[stepIndex].PlaybackMode == CRFSPlaybackMode.HoldAndAbort);
                        bool continuous = (m_Config[stepIndex].PlaybackMode == CRFSPlaybackMode.HoldAndStop ||
                                            hold);

                        // Unlike the idle case, StepAndStop is timed here just like StepAndRepeat,
                        // and both step modes also count in the breaking-point scan.
                        if(m_Config[stepIndex].PlaybackMode == CRFSPlaybackMode.StepAndRepeat ||
                            m_Config[stepIndex].PlaybackMode == CRFSPlaybackMode.StepAndStop)
                        {
                            if (stepIndex == m_Config.Length - 1 && repeatCount == 0)
                            {
                                // this is the last step, play it continuously
                                continuous = true;
                            }
                            else
                            {
                                totalSamples = m_Config[stepIndex].SourceChannelConfig[0].MarkPeriod;

                                int subStepIndex;
                                for (subStepIndex = stepIndex + 1; subStepIndex < m_Config.Length; subStepIndex++)
                                {
                                    if (m_Config[subStepIndex].WaveformType != CRFSWaveformType.BreakingPoint)
                                    {
                                        break;
                                    }
                                    else if (m_Config[subStepIndex].PlaybackMode == CRFSPlaybackMode.StepAndRepeat ||
                                            m_Config[subStepIndex].PlaybackMode == CRFSPlaybackMode.StepAndStop)
                                    {
                                        // Both step modes on a following breaking point add its
                                        // MarkPeriod to this step's duration.
                                        totalSamples += m_Config[subStepIndex].SourceChannelConfig[0].MarkPeriod;
                                    }
                                    else if (m_Config[subStepIndex].PlaybackMode == CRFSPlaybackMode.HoldAndStop ||
                                            m_Config[subStepIndex].PlaybackMode == CRFSPlaybackMode.HoldAndAbort)
                                    {
                                        // Either hold mode on a following breaking point ends the
                                        // scan and makes the step continuous.
                                        continuous = true;
                                        break;
                                    }
                                }

                                if (subStepIndex == m_Config.Length && repeatCount == 0)
                                {
                                    // this is the last step, play it continuously
                                    continuous = true;
                                }
                            }
                        }

                        if (continuous)
                        {
                            // hold is passed on as continuousAbort, so only HoldAndAbort steps get
                            // the abort flag.
                            SetupPlayContinuous(m_Config[stepIndex].WaveformType, arbWaveform, null,
                                                seqList, ref sequenceIndex, hold);
                        }
                        else
                        {
                            SetupPlayDuration(m_Config[stepIndex].WaveformType, arbWaveform, null,
                                            totalSamples, seqList, ref sequenceIndex);
                        }
                        break;
                    }

                    // Follows the same duration and continuous rules as custom waveforms, but
                    // passes the sequence found by ID in place of a single waveform.
                    case CRFSWaveformType.SoftwareSequence:
                    {
                        // find the defined sequence
                        SigGenSequence seq = m_sigGenFeldsparArbManager.FindSequence(m_Config[stepIndex].ID);

                        // Guard against hardware configurations limitations
                        ulong totalSamples = 0;
                        bool hold = (m_Config[stepIndex].PlaybackMode == CRFSPlaybackMode.HoldAndAbort);
                        bool continuous = (m_Config[stepIndex].PlaybackMode == CRFSPlaybackMode.HoldAndStop ||
                                            hold);

                        if(m_Config[stepIndex].PlaybackMode == CRFSPlaybackMode.StepAndRepeat ||
                           m_Config[stepIndex].PlaybackMode == CRFSPlaybackMode.StepAndStop)
                        {
                            if (stepIndex == m_Config.Length - 1 && repeatCount == 0)
                            {
                                // this is the last step, play it continuously
                                continuous = true;
                            }
                            else
                            {
                                totalSamples = m_Config[stepIndex].SourceChannelConfig[0].MarkPeriod;

                                int subStepIndex;
                                for (subStepIndex = stepIndex + 1; subStepIndex < m_Config.Length; subStepIndex++)
                                {
                                    if (m_Config[subStepIndex].WaveformType != CRFSWaveformType.BreakingPoint)
                                    {
                                        break;
                                    }
                                    else if (m_Config[subStepIndex].PlaybackMode == CRFSPlaybackMode.StepAndRepeat ||
                                             m_Config[subStepIndex].PlaybackMode == CRFSPlaybackMode.StepAndStop)
                                    {
                                        totalSamples += m_Config[subStepIndex].SourceChannelConfig[0].MarkPeriod;
                                    }
                                    else if (m_Config[subStepIndex].PlaybackMode == CRFSPlaybackMode.HoldAndStop ||
                                             m_Config[subStepIndex].PlaybackMode == CRFSPlaybackMode.HoldAndAbort)
                                    {
                                        continuous = true;
                                        break;
                                    }
                                }

                                if (subStepIndex == m_Config.Length && repeatCount == 0)
                                {
                                    // this is the last step, play it continuously
                                    continuous = true;
                                }
                            }
                        }

                        if (continuous)
                        {
                            SetupPlayContinuous(m_Config[stepIndex].WaveformType, null, seq,
                                                seqList, ref sequenceIndex, hold);
                        }
                        else
                        {
                            SetupPlayDuration(m_Config[stepIndex].WaveformType, null, seq,
                                            totalSamples, seqList, ref sequenceIndex);
                        }

                        break;
                    }

                    // Any other waveform type adds no entry and does not change sequenceIndex.
                    default:
                    {
                        // ignore the [default] state
                        break;
                    }
                }
            }

            // seqList.Count - 1 is the last entry appended by any step. Setting its NextSequence
            // to 0 replaces the index it was built with, so playback wraps to the first entry.
            if (repeatCount != 0)
            {
                // set the last sequence to loop to the first sequence
                seqList[seqList.Count - 1].NextSequence = 0;
            }

            // The result of the count check becomes this method's result, and the caller stops on
            // anything other than success.
            return CheckSequenceAndFieldCounts(seqList);
        }

        /// <summary>
        /// Records the control stream. Step 0 is configured and output is started before the loop.
        /// Each loop pass then waits for the current step's trigger and applies its channels. It
        /// then prepares the BBG signals, abort interval, trigger output and sample rate for the
        /// next step, or for the first step when repeating. Flags such as fixSampleRateBug,
        /// advanceToHold, pauseUntilPulse and waitForArbPulse carry decisions from one pass into
        /// the next. Any exception yields Fail, and recording is switched off on every path.
        /// </summary>
        private SigGenReturnCode SetupControlStream(int repeatCount)
        {
            //
            // Setup the control stream
            //
            // Setup the initial steps
            SigGenReturnCode result = SigGenReturnCode.PhysicsSuccess;

            int i;
            // Value written to the Host user register. Bit 0 (value 1) is set before a
            // software-triggered start and cleared after the following trigger wait. Bit 1 (value
            // 2) is added when the final step is reached.
            int userRegister = 0;
            // Set when a transition leaves the BBG mark period at 1 or ends a hold step. The next
            // pass then checks whether the glitch workaround is needed and restores the step's own
            // mark period.
            bool fixSampleRateBug = false;
            bool waitForSequenceEnd = false;
            // When true, the next trigger wait is followed by clearing bit 0 of the Host register
            // and resetting markers.
            bool advanceToHold = false;
            // Set when a hold step borders a breaking point. Cleared once a breaking point has led
            // into a waveform step.
            bool pauseUntilPulse = false;
            // Set for a breaking point to waveform transition after a held pulse; the block near
            // the end of the pass then re-arms SeqAdvance from waitForPulseTriggerSource.
            bool waitForArbPulse = false;
            // Read only while waitForArbPulse is true; the initial value is never used on its own.
            CRFSTriggerSource waitForPulseTriggerSource = CRFSTriggerSource.UserDefinedData;
            ulong totalSamples;
            // currentConfig is the step played in this pass; nextConfig is the step after it, or
            // step 0 when the last step loops.
            SigGenFeldsparSourceConfig currentConfig = null;
            SigGenFeldsparSourceConfig nextConfig = null;

            try
            {
                // Switched on here and off in the finally block, so every call until then is made
                // while recording, even if the loop throws.
                m_source.RecordingControl.Record = true;

                // Setup the user defined data marks
                m_source.RecordingControl.Clear();

                //
                // Initialize playback parameters using the first step in the list.
                //
                currentConfig = m_Config[0];

                // setup channel configurations
                for (i = 0; i < currentConfig.SourceChannelConfig.Length; i++)
                {
                    // Step 0's channels are configured here, which is why the loop skips this for
                    // i == 0.
                    SetupFeldsparChannel(currentConfig.SourceChannelConfig[i], i);
                }

                // setup trigger source for the first step
                m_sigGenTrigger.SetupTrigger(currentConfig.TriggerSource);

                SetupMarkerRoutingAndPolarity(currentConfig);

                if (currentConfig.PlaybackMode == CRFSPlaybackMode.HoldAndAbort)
                {
                    // HoldAndAbort plays for PlayDuration seconds. For example, 0.5 s at 1e6
                    // samples/s rounds to 500000, while 1e-7 s at the same rate rounds to 0 and is
                    // raised to the minimum of 2. Results above UInt32.MaxValue are clamped to it.
                    double numSamples = Math.Round(currentConfig.PlayDuration * currentConfig.SourceChannelConfig[0].SampleRate);
                    totalSamples = (uint)Math.Max(2, Math.Min(numSamples, UInt32.MaxValue));
                }
                else
                {
                    // Every mode other than HoldAndAbort writes 0 to the abort interval, clearing
                    // any value left by an earlier setup.
                    totalSamples = 0;
                }

                // in case the source was previously setup to step and hold, the sequence abort interval needs to be reset
                m_source.BBG.SequenceAbortInterval = (uint)totalSamples;

                if (currentConfig.MarkerBlankingOutTrig1)
                {
                    m_sigGenTrigger.SetExtTrigger1ToMarkerOut(currentConfig.PulseRouting);
                }

                // The BBG mark period starts at step 0's channel-0 value; later passes may force
                // it to 1 and restore it.
                m_source.BBG.Channels[0].MarkPeriod = currentConfig.SourceChannelConfig[0].MarkPeriod;

                // setup the configs that are fixed regardless of the step used.
                m_source.Apply(true);

                // RF is applied before Start so step 0 begins with its own frequency, power and
                // modulation; later steps set RF inside the loop.
                SetSourceRF(currentConfig);

                // Start the output.
                m_source.BBG.Start();

                // With a user-defined-data trigger, the start waits for user defined data mark 0.
                // Otherwise the start is software-driven: bit 0 of the Host register is set,
                // markers are reset and the stream waits for Soft1Occurred. advanceToHold then
                // makes the first pass clear bit 0 again.
                if (currentConfig.TriggerSource == CRFSTriggerSource.UserDefinedData)
                {
                    m_sigGenTrigger.UserDefinedDataMarkRouting = currentConfig.UserDefinedDataMarkRouting;
                    m_sigGenTrigger.SetTriggerOut(currentConfig.TriggerOut, CRFSTriggerSource.UserDefinedData);
                    m_source.Apply();
                    m_source.RegisterRecordingWaitForEvent((ModuleEvent)BBGEventE.UserDefinedDataMarkOccurred0);
                }
                else
                {
                    // set user reg bit 0 to 1 for UD mark 0
                    userRegister |= 1;
                    m_source.BBG.WriteUserRegister((UInt32)UserRegisters.Host, userRegister);

                    // Reset the marker ounters
                    m_source.BBG.SendCommand((Int32)BbgDynamicCommands.ResetMarkers);

                    // load arb 0
                    advanceToHold = true;

                    //Configure the recording events, then call apply.
                    m_source.RegisterRecordingWaitForEvent((ModuleEvent)BBGEventE.Soft1Occurred);

                    m_sigGenTrigger.UserDefinedDataMarkRouting = currentConfig.UserDefinedDataMarkRouting;

                    m_sigGenTrigger.SetTriggerOut(currentConfig.TriggerOut, currentConfig.TriggerSource);
                    m_source.Apply();
                }

                // Set the delayed load flags so that the BBG registers are not affected until the
                // initial trigger is transmitted.
                m_source.BBG.DelayedLoad = DelayedLoad.OnTrigger;

                //
                // Setup the remaining steps.
                //
                for (i = 0; i < m_Config.Length; i++)
                {
                    // Every pass begins by waiting on the current step's trigger, so the changes
                    // recorded for this step in the previous pass are in place before this wait is
                    // reached.
                    m_sigGenTrigger.WaitForTrigger(currentConfig.TriggerSource);

                    bool enabledSampleRateBugFix = false;
                    if (fixSampleRateBug)
                    {
                        // The workaround applies only when the mark period is about to rise from
                        // 1. The BBG must be at 1, this step's channel-0 value must not be 1, its
                        // sample rate must be below 600000, and it must be a step mode. For
                        // example, after a transition set the mark period to 1, a StepAndRepeat
                        // step with MarkPeriod 1000 at 200000 samples/s qualifies.
                        enabledSampleRateBugFix = (m_source.BBG.Channels[0].MarkPeriod == 1 &&
                                                   currentConfig.SourceChannelConfig[0].MarkPeriod != 1 &&
                                                   currentConfig.SourceChannelConfig[0].SampleRate < 600000 &&
                                                   (currentConfig.PlaybackMode == CRFSPlaybackMode.StepAndRepeat ||
                                                   currentConfig.PlaybackMode == CRFSPlaybackMode.StepAndStop));

                        // Restored whenever the flag was set. The flag is consumed here, so the
                        // check runs once per transition.
                        m_source.BBG.Channels[0].MarkPeriod = currentConfig.SourceChannelConfig[0].MarkPeriod;
                        fixSampleRateBug = false;
                    }

                    SetupMarkerRoutingAndPolarity(currentConfig);

                    if (currentConfig.MarkerBlankingOutTrig1)
                    {
                        m_sigGenTrigger.SetExtTrigger1ToMarkerOut(currentConfig.PulseRouting);
                    }

                    // Step 0's channels were already configured before the loop.
                    if (i != 0)
                    {
                        // setup the channels for the current step
                        for (int j = 0; j < currentConfig.SourceChannelConfig.Length; j++)
                        {
                            SetupFeldsparChannel(currentConfig.SourceChannelConfig[j], j);
                        }
                    }

                    m_source.Apply();

                    // work around M9712A bug:
                    // if the sample rate and mark period is changed from a mark period of 1 to a higher mark period value,
                    // it is possible to create a timing-dependent glitch when starting the trigger.
                    if (enabledSampleRateBugFix)
                    {
                        // start an arbitrarily short timer, whose time-out event will trigger the BBG: mark arrives before event filter
                        double numPulsesPerSec = Math.Max(100, currentConfig.SourceChannelConfig[0].SampleRate);
                        // The timer lasts 200 sample periods, with the rate floored at 100. At
                        // 200000 samples/s that is 1 ms; at 50 samples/s the floor gives 2 s.
                        double timerPeriod = 200 / numPulsesPerSec;
                        m_source.StartTimer(timerPeriod);
                        m_source.BBG.ClearEvent((UInt32)BbgStaticEvents.TimerExpired);
                    }

                    // Later steps get their RF applied here; step 0's RF was applied before Start.
                    if (i != 0)
                    {
                        // start the output
                        SetSourceRF(currentConfig);
                    }
                    else
                    {
                        // initial start was called at the beginning of SetupControlStream(), now set the Section Index:
                        m_source.RecordingControl.SetMainSectionIndex();
                    }

                    // wait for the start time to pass
                    m_source.RecordingControl.Wait(2.0E-4);

                    // setup the first step.
                    if (advanceToHold)
                    {
                        // reset the advance to hold bit
                        userRegister &= ~1;
                        // Clears only bit 0 and keeps any other bits. The markers are reset so the
                        // software-triggered advance does not repeat.
                        m_source.BBG.WriteUserRegister((UInt32)UserRegisters.Host, userRegister);
                        m_source.BBG.SendCommand((Int32)BbgDynamicCommands.ResetMarkers);
                        advanceToHold = false;
                    }

                    // determine if the current step is the last step
                    bool endStep = (i + 1 == m_Config.Length);

                    // check if there is a following step
                    if (!endStep || repeatCount != 0)
                    {
                        // there is a following step, so configure the playback
                        nextConfig = endStep ? m_Config[0] : m_Config[i + 1];

                        // set the total samples for the BBG play loop (OR'd with the trigger source selection below)
                        if (nextConfig.WaveformType != CRFSWaveformType.BreakingPoint)
                        {
                            // A breaking point as next step leaves the abort interval unchanged.
                            // Any other next step gets 0, unless it is HoldAndAbort, which uses
                            // the same duration formula as step 0.
                            if (nextConfig.PlaybackMode != CRFSPlaybackMode.HoldAndAbort)
                            {
                                totalSamples = 0;
                            }
                            else
                            {
                                double numSamples = Math.Round(nextConfig.PlayDuration * nextConfig.SourceChannelConfig[0].SampleRate);
                                totalSamples = (uint)Math.Max(2, Math.Min(numSamples, UInt32.MaxValue));
                            }

                            m_source.BBG.SequenceAbortInterval = (uint)totalSamples;
                        }

                        // set the waitfor trigger for the next step.
                        m_sigGenTrigger.SetupTrigger(nextConfig.TriggerSource);

                        // set the user0 function to the trigger source for the next step
                        m_source.BBG.Signal.User0 = SignalSources.Off;
                        // SeqAdvance and Pause are cleared together with User0, so the mode switch
                        // below starts from all signals off.
                        m_source.BBG.Signal.SeqAdvance = SignalSources.Off;
                        m_source.BBG.Signal.Pause = SignalSources.Off;

                        // Recorded across passes. A hold step with a breaking point on either side
                        // sets the flag, which later lets a breaking point to waveform transition
                        // defer its setup to the waitForArbPulse block.
                        if (currentConfig.PlaybackMode == CRFSPlaybackMode.HoldAndStop ||
                            currentConfig.PlaybackMode == CRFSPlaybackMode.HoldAndAbort)
                        {
                            if ((currentConfig.WaveformType == CRFSWaveformType.BreakingPoint) ||
                                (nextConfig.WaveformType == CRFSWaveformType.BreakingPoint))
                            {
                                // since one of the sequences is not an ARB, the advanced mark must be used
                                pauseUntilPulse = true;
                            }
                        }

                        // The current step's mode decides how the BBG leaves it. A hold step
                        // either free-runs into a following breaking point or ends on SeqAdvance
                        // from the next trigger source. A step mode ends through User0, with
                        // Pause, the sync assert queue and the Arb register chosen by what comes
                        // next.
                        switch (currentConfig.PlaybackMode)
                        {
                            case CRFSPlaybackMode.HoldAndStop:
                            case CRFSPlaybackMode.HoldAndAbort:
                                {
                                    // When a hold step leads into a breaking point that is not the
                                    // wrap back to step 0, all three signals stay off and no
                                    // SequenceEnded wait is recorded.
                                    if (nextConfig.WaveformType == CRFSWaveformType.BreakingPoint && !endStep)
                                    {
                                        m_source.BBG.Signal.User0 = SignalSources.Off;

                                        waitForSequenceEnd = false;

                                        m_source.BBG.Signal.SeqAdvance = SignalSources.Off;
                                    }
                                    else
                                    {
                                        m_source.BBG.Signal.User0 = SignalSources.Program;
                                        waitForSequenceEnd = true;

                                        // Only Immediate and the two external triggers drive
                                        // SeqAdvance; other next trigger sources, including
                                        // UserDefinedData, leave it Off.
                                        switch (nextConfig.TriggerSource)
                                        {
                                            case CRFSTriggerSource.Immediate:
                                            {
                                                m_source.BBG.Signal.SeqAdvance = SignalSources.Immediate;
                                                break;
                                            }
                                            case CRFSTriggerSource.ExternalTrigger1:
                                            {
                                                m_source.BBG.Signal.SeqAdvance = SignalSources.External1;
                                                break;
                                            }
                                            case CRFSTriggerSource.ExternalTrigger2:
                                            {
                                                m_source.BBG.Signal.SeqAdvance = SignalSources.External2;
                                                break;
                                            }
                                            default:
                                            {
                                                break;
                                            }
                                        }
                                    }

                                    m_source.BBG.Signal.Pause = SignalSources.Off;
                                    // After a hold step, the next pass re-checks the workaround
                                    // and reapplies the current step's mark period.
                                    fixSampleRateBug = true;
                                    break;
                                }
                            case CRFSPlaybackMode.StepAndRepeat:
                            case CRFSPlaybackMode.StepAndStop:
                                {
                                    // Advanced is used when a breaking point is on either side.
                                    // Between two waveform steps, Program is used and the timer
                                    // workaround is cancelled for this pass, which also skips the
                                    // PauseEnded wait below.
                                    if (currentConfig.WaveformType == CRFSWaveformType.BreakingPoint ||
                                        nextConfig.WaveformType == CRFSWaveformType.BreakingPoint)
                                    {
                                        m_source.BBG.Signal.User0 = SignalSources.Advanced;
                                    }
                                    else
                                    {
                                        enabledSampleRateBugFix = false;
                                        m_source.BBG.Signal.User0 = SignalSources.Program;
                                    }

                                    waitForSequenceEnd = true;

                                    // Only a breaking point that hands over to a waveform after a
                                    // held pulse defers the next step's setup to the
                                    // waitForArbPulse block.
                                    if (currentConfig.WaveformType == CRFSWaveformType.BreakingPoint &&
                                        nextConfig.WaveformType != CRFSWaveformType.BreakingPoint)
                                    {
                                        if (pauseUntilPulse)
                                        {
                                            // delay the configuring of the next step until the pulse is fully processed
                                            waitForArbPulse = true;
                                            waitForPulseTriggerSource = nextConfig.TriggerSource;
                                        }
                                    }

                                    m_source.BBG.Signal.SeqAdvance = SignalSources.Off;
                                    // Pause stays off, with the sync assert queue disabled and Arb
                                    // register 0, when the next step is a breaking point, triggers
                                    // on user-defined data, or is deferred. Otherwise Pause is
                                    // driven by Program, with the queue enabled and Arb register
                                    // 1.
                                    if (nextConfig.WaveformType == CRFSWaveformType.BreakingPoint ||
                                        (nextConfig.TriggerSource == CRFSTriggerSource.UserDefinedData || waitForArbPulse))
                                    {
                                        // waitfor and pause are equal in this case If next step is break point or trigger source is user defined data
                                        m_source.BBG.Signal.Pause = SignalSources.Off; // waitfor
                                        m_source.BBG.SyncAssertQueueEnabled = false;
                                        m_source.BBG.WriteUserRegister((UInt32)UserRegisters.Arb, 0);
                                    }
                                    else
                                    {
                                        m_source.BBG.Signal.Pause = SignalSources.Program; // pause
                                        m_source.BBG.SyncAssertQueueEnabled = true;
                                        m_source.BBG.WriteUserRegister((UInt32)UserRegisters.Arb, 1);
                                    }

                                    // proceed with the next configuration
                                    if (waitForArbPulse)
                                    {
                                        // hardware ignores Mk1Period for BreakingPoint, so no sample rate bug fix needed until next step:
                                        m_source.BBG.Channels[0].MarkPeriod = 1;
                                        // Each branch that forces the mark period to 1 also sets
                                        // fixSampleRateBug, so the next pass restores the step's
                                        // own value. A user-defined-data next trigger gets the
                                        // next step's mark period directly and leaves the flag
                                        // unchanged.
                                        fixSampleRateBug = true;
                                    }
                                    else if (nextConfig.TriggerSource == CRFSTriggerSource.UserDefinedData)
                                    {
                                        // assume we will hit this case even if the BBG pause signal is not generated correctly (error: workaround)
                                        m_source.BBG.Channels[0].MarkPeriod = nextConfig.SourceChannelConfig[0].MarkPeriod;
                                    }
                                    else
                                    {
                                        // HW bug in "Advanced" signal: must give user0 an additional pulse due to double-advancement issue
                                        m_source.BBG.Channels[0].MarkPeriod = 1;
                                        fixSampleRateBug = true;
                                    }
                                    break;
                                }
                        }

                        m_source.Apply();

                        // wait for start of the following step
                        if (enabledSampleRateBugFix)
                        {
                            // The stream waits for PauseEnded before continuing only when the
                            // timer workaround ran in this pass.
                            m_source.RegisterRecordingWaitForEvent((ModuleEvent)BBGEventE.PauseEnded);
                        }

                        // Clear the startup barrier
                        m_source.BBG.ClearEvent((UInt32)BbgStaticEvents.CommandBarrierHasPassed);

                        // The breaking point to waveform hand-over has now been prepared, so the
                        // hold-related flag is dropped for later transitions.
                        if (currentConfig.WaveformType == CRFSWaveformType.BreakingPoint &&
                            nextConfig.WaveformType != CRFSWaveformType.BreakingPoint)
                        {
                            pauseUntilPulse = false;
                        }

                        //
                        // setup the trigger output for the next step
                        //
                        if (nextConfig.TriggerOut != CRFSTriggerOutput.PulseMarkers0)
                        {
                            // Trigger out for the next step. PulseMarkers0 routes to no source. A
                            // user-defined-data selection uses the next step's routing and trigger
                            // source. A breaking point as next step uses the BBG advanced signal
                            // after a step mode, or the next trigger source after a hold mode. A
                            // waveform as next step uses the BBG marker.
                            if (nextConfig.TriggerOutSelection == CRFSTriggerOutSelection.UserDefinedData)
                            {
                                m_sigGenTrigger.UserDefinedDataMarkRouting = nextConfig.UserDefinedDataMarkRouting;
                                m_sigGenTrigger.SetTriggerOut(nextConfig.TriggerOut, nextConfig.TriggerSource, nextConfig.TriggerOutSelection);
                            }
                            else if (nextConfig.WaveformType == CRFSWaveformType.BreakingPoint)
                            {
                                switch (currentConfig.PlaybackMode)
                                {
                                    case CRFSPlaybackMode.StepAndRepeat:
                                    case CRFSPlaybackMode.StepAndStop:
                                        m_sigGenTrigger.SetTriggerOut(nextConfig.TriggerOut, nextConfig.TriggerOutSelection, TriggerSource.BbgAdvanced);
                                        break;
                                    case CRFSPlaybackMode.HoldAndStop:
                                    case CRFSPlaybackMode.HoldAndAbort:
                                        m_sigGenTrigger.SetTriggerOut(nextConfig.TriggerOut, nextConfig.TriggerSource, nextConfig.TriggerOutSelection);
                                        break;
                                }
                            }
                            else
                            {
                                switch (currentConfig.PlaybackMode)
                                {
                                    case CRFSPlaybackMode.StepAndRepeat:
                                    case CRFSPlaybackMode.StepAndStop:
                                    case CRFSPlaybackMode.HoldAndStop:
                                    case CRFSPlaybackMode.HoldAndAbort:
                                        m_sigGenTrigger.SetTriggerOut(nextConfig.TriggerOut, nextConfig.TriggerOutSelection, TriggerSource.BbgMarker);
                                        break;
                                }
                            }
                        }
                        else
                        {
                            m_sigGenTrigger.SetTriggerOut(nextConfig.TriggerOut, nextConfig.TriggerOutSelection, TriggerSource.None);
                        }

                        // setup the BBG sample rate for the waveform in the next step.
                        if (nextConfig.WaveformType != CRFSWaveformType.BreakingPoint)
                        {
                            // The sample rate is programmed ahead for the next waveform, and mark
                            // 0 is masked to the sequence mark. A breaking point clears the mask
                            // and leaves the rate as it was.
                            m_source.BBG.Channels[0].SampleRate = nextConfig.SourceChannelConfig[0].SampleRate;
                            m_source.BBG.FeldMark0Mask.SequenceMark = 1;
                        }
                        else
                        {
                            m_source.BBG.FeldMark0Mask.ClearMask();
                        }

                        // The wait event triggers will only work for trigger sources that do not require a start barrier.
                        // For other trigger sources, software triggering is needed for this case.
                        if ((currentConfig.PlaybackMode != CRFSPlaybackMode.HoldAndAbort) &&
                            (currentConfig.PlaybackMode != CRFSPlaybackMode.HoldAndStop) &&
                            (nextConfig.TriggerSource != CRFSTriggerSource.UserDefinedData))
                        {
                            // Set for step modes whose next step is not triggered by user-defined
                            // data. Bit 0 is then set after this pass's waits and cleared after
                            // the next trigger.
                            advanceToHold = true;
                        }

                        m_source.Apply();
                    }
                    else
                    {
                        // the last step finished
                        m_sigGenTrigger.SetupTrigger(CRFSTriggerSource.UserDefinedData);

                        // For the last step without a repeat, step modes end on the Advanced
                        // signal and the stream waits for the sequence to end. Hold modes keep
                        // playing, so no end wait is recorded.
                        if ((currentConfig.PlaybackMode != CRFSPlaybackMode.HoldAndAbort) &&
                            (currentConfig.PlaybackMode != CRFSPlaybackMode.HoldAndStop))
                        {
                            m_source.BBG.Signal.User0 = SignalSources.Advanced;
                            m_source.BBG.ClearEvent((UInt32)BbgStaticEvents.CommandBarrierHasPassed);
                            waitForSequenceEnd = true;
                        }
                        else
                        {
                            m_source.BBG.Signal.User0 = SignalSources.Off;
                            waitForSequenceEnd = false;
                        }

                        m_source.BBG.Signal.SeqAdvance = SignalSources.Off;
                        m_source.BBG.Signal.Pause = SignalSources.Off;
                        // The mark period is left at 1 once the last step has been set up.
                        m_source.BBG.Channels[0].MarkPeriod = 1;

                        // In hardware, the last sequence should ignore the advanced signal so the final step ends normally.
                        if (m_Config[m_Config.Length - 1].TriggerOutSelection != CRFSTriggerOutSelection.UserDefinedData)
                        {
                            // Trigger out is reset to marker 0 on user-defined data, unless the
                            // last step itself selects user-defined data output.
                            m_sigGenTrigger.SetTriggerOut(CRFSTriggerOutput.PulseMarkers0, CRFSTriggerSource.UserDefinedData);
                        }

                        m_source.BBG.FeldMark0Mask.ClearMask();

                        //
                        // Allow BBG register changes immediately since the last step in the list was triggered by the BBG advancing to the next step.
                        m_source.BBG.DelayedLoad = DelayedLoad.None;

                        m_source.Apply();
                    }

                    // wait for completion of the current step
                    if (waitForSequenceEnd)
                    {
                        // The SequenceEnded wait is recorded whenever a branch above asked for it,
                        // before the advanceToHold and deferred-pulse handling.
                        m_source.RegisterRecordingWaitForEvent((ModuleEvent)BBGEventE.SequenceEnded);
                    }

                    if (advanceToHold)
                    {
                        // force advanceToHold on
                        userRegister |= 1;
                        m_source.BBG.WriteUserRegister((UInt32)UserRegisters.Host, userRegister);
                        // Bit 0 is set after the end wait so the next step starts under software
                        // control; the next pass clears it after its trigger wait.
                        m_source.BBG.SendCommand((Int32)BbgDynamicCommands.ResetMarkers);
                    }

                    if (waitForArbPulse)
                    {
                        // need delay step to avoid BBG Seq or Pause advancing on first mark of data
                        m_source.BBG.Signal.User0 = SignalSources.Off;
                        // User-defined-data and Immediate next triggers both advance immediately;
                        // the external triggers map to their own inputs.
                        m_source.BBG.Signal.SeqAdvance = SignalSources.Off;

                        // advance the to the next signal type
                        switch (waitForPulseTriggerSource)
                        {
                            case CRFSTriggerSource.UserDefinedData:
                            {
                                m_source.BBG.Signal.SeqAdvance = SignalSources.Immediate;
                                break;
                            }
                            case CRFSTriggerSource.ExternalTrigger1:
                            {
                                m_source.BBG.Signal.SeqAdvance = SignalSources.External1;
                                break;
                            }
                            case CRFSTriggerSource.ExternalTrigger2:
                            {
                                m_source.BBG.Signal.SeqAdvance = SignalSources.External2;
                                break;
                            }
                            case CRFSTriggerSource.Immediate:
                            {
                                m_source.BBG.Signal.SeqAdvance = SignalSources.Immediate;
                                break;
                            }
                        }

                        // pause sequence after current data has played
                        m_source.BBG.Signal.User0 = SignalSources.Program;
                        m_source.Apply();

                        m_source.BBG.ClearEvent((UInt32)BbgStaticEvents.CommandBarrierHasPassed);

                        // wait for 2 marks before starting next step: this prevents BBG from advancing on the first mark it receives
                        if (waitForPulseTriggerSource == CRFSTriggerSource.UserDefinedData)
                        {
                            // For a user-defined-data next trigger, a SendSignal command is issued
                            // before the SequenceEnded wait; the other sources advance on the
                            // inputs set above.
                            m_source.BBG.SendCommand((int)BbgDynamicCommands.SendSignal);
                        }
                        m_source.RegisterRecordingWaitForEvent((ModuleEvent)BBGEventE.SequenceEnded);

                        m_source.BBG.Signal.SeqAdvance = SignalSources.Off; // ignore "advanced" pulse from trigger source
                        m_source.Apply();

                        waitForArbPulse = false;
                    }

                    // synchronize to BBG completion
                    if (endStep)
                    {
                        // The repeat case re-runs the step 0 setup for the next cycle. It waits
                        // for step 0's trigger, then applies the workaround check, mark period,
                        // marker routing and channels, and finally the RF settings. The loopback
                        // section index marks where playback restarts. currentConfig is not
                        // advanced, because the loop ends after this pass.
                        if (repeatCount != 0)
                        {
                            // loop back to the beginning of the control list
                            m_source.RecordingControl.SetLoopbackSectionIndex();
                            m_sigGenTrigger.WaitForTrigger(nextConfig.TriggerSource);

                            // Same workaround condition as at the top of the loop, evaluated here
                            // for step 0 because the loop will not run again.
                            enabledSampleRateBugFix = (m_source.BBG.Channels[0].MarkPeriod == 1 &&
                                                    nextConfig.SourceChannelConfig[0].MarkPeriod != 1 &&
                                                    nextConfig.SourceChannelConfig[0].SampleRate < 600000 &&
                                                    (nextConfig.PlaybackMode == CRFSPlaybackMode.StepAndRepeat ||
                                                    nextConfig.PlaybackMode == CRFSPlaybackMode.StepAndStop));
                            m_source.BBG.Channels[0].MarkPeriod = nextConfig.SourceChannelConfig[0].MarkPeriod;

                            SetupMarkerRoutingAndPolarity(nextConfig);

                            // setup the channels for the current step
                            for (int j = 0; j < nextConfig.SourceChannelConfig.Length; j++)
                            {
                                SetupFeldsparChannel(nextConfig.SourceChannelConfig[j], j);
                            }

                            m_source.Apply();

                            // Work around M9712A bug: If the sample rate and mark period is changed from a mark
                            // period of 1 to a higher mark period value, it is possible to create a timing-dependent glitch
                            // when starting the trigger.
                            if (enabledSampleRateBugFix)
                            {
                                // Start an arbitrarily short timer, whose time-out event will trigger the BBG: mark arrives before event filter
                                double numPulsesPerSec = Math.Max(100, nextConfig.SourceChannelConfig[0].SampleRate);
                                double timerPeriod = 200 / numPulsesPerSec;
                                m_source.StartTimer(timerPeriod);
                                m_source.BBG.ClearEvent((UInt32)BbgStaticEvents.TimerExpired);
                            }

                            // start the output
                            SetSourceRF(nextConfig);
                        }

                        // setup the section control recording point.
                        m_source.RecordingControl.SetEndSectionIndex();

                        // synchronize to the last step
                        userRegister |= 2;
                        // Bit 1 is added to whatever bit 0 holds after this pass, and markers are
                        // reset again.
                        m_source.BBG.WriteUserRegister((UInt32)UserRegisters.Host, userRegister);
                        m_source.BBG.SendCommand((Int32)BbgDynamicCommands.ResetMarkers);
                    }
                    else
                    {
                        // setup for the next step
                        currentConfig = nextConfig;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including one from an empty step array or a failed lookup,
                // becomes Fail, and its details are not kept.
                result = SigGenReturnCode.Fail;
            }
            finally
            {
                // Runs on both the normal and the exception path, so recording is switched off
                // before the result is returned.
                m_source.RecordingControl.Record = false;
            }

            return result;
        }

        /// <summary>
        /// Sets frequency, power and output state, then the RMS modulation by waveform type, and
        /// applies them. BreakingPoint and other types leave RmsModulation as it was.
        /// </summary>
        private void SetSourceRF(SigGenFeldsparSourceConfig config)
        {
            m_source.Frequency = config.Frequency;
            m_source.PowerLevel = config.PowerLevel;
            m_source.OutputEnabled = config.OutputEnabled;

            switch (config.WaveformType)
            {
                case CRFSWaveformType.Alc:
                {
                    // Idle output takes its modulation depth from the config passed in.
                    // RMS = 1/(1 + depth/100); for example, a depth of 50 gives about 0.667.
                    m_source.RmsModulation = 1/(1 + config.SourceChannelConfig[0].ModulationDepth / 100);
                    break;
                }
                case CRFSWaveformType.CustomWaveform:
                case CRFSWaveformType.SoftwareSequence:
                {
                    m_source.RmsModulation = config.RMS;

                    if (config.RMS > 1)
                    {
                        // PowerLevel is lowered by the RMS value in dB. An RMS of 2 lowers it by
                        // about 6.02 dB, while an RMS at or below 1 leaves it unchanged.
                        m_source.PowerLevel -= 20 * Math.Log10(config.RMS);
                    }
                    break;
                }
            }

            m_source.Apply();
        }

        /// <summary>
        /// Appends entries that play totalSamples for one step. An idle step gets zero-filled
        /// segments of at most UInt32.MaxValue samples. A custom waveform gets repeats of the
        /// waveform plus a truncated tail. A software sequence gets repeats of the full record
        /// cycle plus a partial cycle. Only the first entry of the step is built with
        /// call-primitive 1, and each entry gets the next seqIndex.
        /// </summary>
        private void SetupPlayDuration(CRFSWaveformType waveformType, SigGenArbWaveform arbWaveform, SigGenSequence seq,
                                    UInt64 totalSamples, SequenceList seqList, ref int seqIndex)
        {
            int maxRepeats;
            UInt64 remainder;
            UInt64 segmentSize;
            FieldList fieldList;

            switch (waveformType)
            {
                    // create a idle signal
                case CRFSWaveformType.Alc:
                {
                    // Example: a total of 10000000000 samples gives floor(10e9 / 4294967295) = 2
                    // repeats of a 4294967295-sample segment, with a remainder of 1410065410, when
                    // sm_MaximumSequenceRepeats is at least 2. Totals below UInt32.MaxValue give
                    // one repeat of a segment of exactly totalSamples and no remainder.
                    maxRepeats = (int)Math.Min(sm_MaximumSequenceRepeats, (Math.Max(1, Math.Floor((double)totalSamples / UInt32.MaxValue))));

                    remainder = (totalSamples < UInt32.MaxValue) ? 0 : (totalSamples - (UInt64)maxRepeats * UInt32.MaxValue);
                    segmentSize = (uint)Math.Min(totalSamples, UInt32.MaxValue);

                    fieldList = new FieldList();

                    fieldList.Add(new Field(true, ArbDataFormat.Int16, ArbDataSource.ZeroFill, (UInt32)segmentSize, 0, 0,
                                            m_BlockRamMemorySegment, 0));
                    seqList.Add(new Sequence(fieldList, 1, ++seqIndex, maxRepeats, false));

                    if (remainder > 0)
                    {
                        fieldList = new FieldList();
                        fieldList.Add(new Field(true, ArbDataFormat.Int16, ArbDataSource.ZeroFill, (UInt32)remainder, 0, 0,
                                                m_BlockRamMemorySegment, 0));
                        seqList.Add(new Sequence(fieldList, 0, ++seqIndex, 1, false));
                    }

                    break;
                }

                    // use the arb fields
                case CRFSWaveformType.CustomWaveform:
                {
                    // Example: a 1000-sample waveform with totalSamples 2500 gives 2 repeats in
                    // one entry plus a 500-sample tail entry. With totalSamples 500, the single
                    // entry plays only the first 500 samples and there is no tail.
                    UInt64 segmentSamples = arbWaveform.NumberOfSamples;
                    int repeats = (int)Math.Max(1, Math.Floor((double)totalSamples / segmentSamples));
                    // The entry count is repeats divided by 65536, rounded up; each entry then
                    // takes the smaller of the remaining repeats and sm_MaximumSequenceRepeats.
                    int numSeqEntries = (int)Math.Max(1, Math.Ceiling(repeats / 65536.0));
                    remainder = (totalSamples < segmentSamples) ? 0 : (totalSamples - (UInt64)repeats * segmentSamples);
                    segmentSize = Math.Min(totalSamples, segmentSamples);

                    for (int i = 0; i < numSeqEntries; i++)
                    {
                        int reps = Math.Min(repeats, sm_MaximumSequenceRepeats);
                        int callPrimitive = (i == 0) ? 1 : 0;

                        fieldList = new FieldList();
                        fieldList.Add(new Field(false, ArbDataFormat.Int16, ArbDataSource.ArbWaveform,
                            (UInt32)segmentSize, 0, 0, arbWaveform.MemorySegment, 15));

                        seqList.Add(new Sequence(fieldList, callPrimitive, ++seqIndex, reps, false));
                        repeats = repeats - reps;
                    }

                    // The tail entry reads the first remainder samples of the same waveform memory
                    // segment and plays once.
                    if (remainder > 0)
                    {
                        fieldList = new FieldList();
                        fieldList.Add(new Field(false, ArbDataFormat.Int16, ArbDataSource.ArbWaveform,
                                                (UInt32)remainder, 0, 0, arbWaveform.MemorySegment, 15));
                        seqList.Add(new Sequence(fieldList, 0, ++seqIndex, 1, false));
                    }

                    break;
                }

                    // use arbs in sequence
                case CRFSWaveformType.SoftwareSequence:
                {
                    // One cycle is the sum of each record's waveform length times its repetitions;
                    // records A (100 samples, 2 repetitions) and B (50 samples, 1 repetition) give
                    // 250.
                    UInt64 cycleSamples = 0;
                    for (int i = 0; i < seq.SequenceRecords.Count; i++)
                    {
                        SigGenArbWaveform waveform = m_sigGenFeldsparArbManager.FindArbWaveform(seq.SequenceRecords[i].ID);
                        int repetitions = (int)seq.SequenceRecords[i].Repetitions;
                        cycleSamples += waveform.NumberOfSamples * (UInt64)repetitions;
                    }

                    // Continuing the example with totalSamples 600: 2 cycles fit in one entry,
                    // with a remainder of 100.
                    int cycles = (int)Math.Max(1, Math.Floor((double)totalSamples / cycleSamples));
                    int numSeqEntries = (int)Math.Max(1, Math.Ceiling(cycles / 65536.0));
                    remainder = (totalSamples < cycleSamples) ? 0 : (totalSamples - (UInt64)cycles * cycleSamples);
                    UInt64 waveformSize = 0;
                    UInt64 totalWaveformSamples = 0;

                    for (int i = 0; i < numSeqEntries; i++)
                    {
                        int reps = Math.Min(cycles, sm_MaximumSequenceRepeats);
                        int callPrimitive = (i == 0) ? 1 : 0;
                        UInt64 entryStart = totalWaveformSamples;

                        fieldList = new FieldList();

                        for (int j = 0; j < seq.SequenceRecords.Count; j++)
                        {
                            SigGenArbWaveform waveform = m_sigGenFeldsparArbManager.FindArbWaveform(seq.SequenceRecords[j].ID);
                            int repetitions = (int)seq.SequenceRecords[j].Repetitions;
                            int waveformMask = m_sigGenFeldsparArbManager.GetDataMarkMask(seq.SequenceRecords[j]);

                            for (int k = 0; k < repetitions; k++)
                            {
                                // Each field is cut to the samples still owed against
                                // totalSamples, and empty fields are skipped. In the example the
                                // entry holds A 100, A 100 and B 50, so totalWaveformSamples
                                // reaches 250, then 500 after the second repeat is counted.
                                waveformSize = Math.Min(waveform.NumberOfSamples, totalSamples - totalWaveformSamples);
                                if (waveformSize > 0)
                                {
                                    fieldList.Add(new Field(false, ArbDataFormat.Int16, ArbDataSource.ArbWaveform, (UInt32)waveformSize, 0,
                                                            0, waveform.MemorySegment, waveformMask));
                                    totalWaveformSamples += waveformSize;
                                }
                            }
                        }

                        seqList.Add(new Sequence(fieldList, callPrimitive, ++seqIndex, reps, false));
                        // The count covers every repeat of this entry, so the next entry and the
                        // remainder pass below are truncated against the samples already played.
                        totalWaveformSamples += (totalWaveformSamples - entryStart) * (UInt64)(reps - 1);
                        cycles -= reps;
                    }

                    if (remainder > 0)
                    {
                        fieldList = new FieldList();

                        for (int i = 0; i < seq.SequenceRecords.Count; i++)
                        {
                            SigGenArbWaveform waveform = m_sigGenFeldsparArbManager.FindArbWaveform(seq.SequenceRecords[i].ID);
                            int repetitions = (int)seq.SequenceRecords[i].Repetitions;
                            int waveformMask = m_sigGenFeldsparArbManager.GetDataMarkMask(seq.SequenceRecords[i]);

                            for (int j = 0; j < repetitions; j++)
                            {
                                // In the example the tail pass adds one A field of min(100, 600 -
                                // 500) = 100; the second A and B get 0 and are skipped. With
                                // totalSamples 100 instead, cycles is 1, there is no remainder,
                                // and the single entry holds one 100-sample A field.
                                waveformSize = Math.Min(waveform.NumberOfSamples, totalSamples - totalWaveformSamples);

                                if (waveformSize > 0)
                                {
                                    fieldList.Add(new Field(false, ArbDataFormat.Int16, ArbDataSource.ArbWaveform, (UInt32)waveformSize,
                                                            0, 0, waveform.MemorySegment, waveformMask));

                                    totalWaveformSamples += waveformSize;
                                }
                            }
                        }

                        seqList.Add(new Sequence(fieldList, 0, ++seqIndex, 1, false));
                    }

                    break;
                }
            }
        }


        /// <summary>
        /// Appends exactly one entry per call, with call-primitive 1 and the boolean argument true
        /// where SetupPlayDuration passes false. Custom waveforms and software sequences also pass
        /// continuousAbort; the idle entry does not.
        /// </summary>
        private void SetupPlayContinuous(CRFSWaveformType waveformType, SigGenArbWaveform arbWaveform, SigGenSequence seq,
                                   SequenceList seqList, ref int seqIndex, bool continuousAbort)
        {
            uint segmentSize;
            FieldList fieldList;

            switch (waveformType)
            {
                case CRFSWaveformType.Alc:
                {
                    // idle segment
                    segmentSize = sm_MinimumTriggerAdvanceFieldLength;
                    // The idle entry is a zero-filled field of sm_MinimumTriggerAdvanceFieldLength
                    // samples from the block RAM segment, whatever the step's MarkPeriod.
                    fieldList = new FieldList();
                    fieldList.Add(new Field(true, ArbDataFormat.Int16, ArbDataSource.ZeroFill, segmentSize, 0, 0,
                                                m_BlockRamMemorySegment, 0));
                    seqList.Add(new Sequence(fieldList, 1, ++seqIndex, 1, true));

                    break;
                }

                    // use the arb waveform field
                case CRFSWaveformType.CustomWaveform:
                {
                    UInt64 segmentSamples = arbWaveform.NumberOfSamples;

                    fieldList = new FieldList();
                    // Plays the whole waveform, with the same mask value as the timed custom case.
                    fieldList.Add(new Field(false, ArbDataFormat.Int16, ArbDataSource.ArbWaveform,
                        (UInt32)segmentSamples, 0, 0, arbWaveform.MemorySegment, 15));

                    seqList.Add(new Sequence(fieldList, 1, ++seqIndex, 1, true, continuousAbort));
                    break;
                }

                    // use the arb waveforms in the sequence
                case CRFSWaveformType.SoftwareSequence:
                {
                    fieldList = new FieldList();

                    for (int i = 0; i < seq.SequenceRecords.Count; i++)
                    {
                        SigGenArbWaveform waveform = m_sigGenFeldsparArbManager.FindArbWaveform(seq.SequenceRecords[i].ID);
                        UInt64 waveformSamples = waveform.NumberOfSamples;
                        int repetitions = (int)seq.SequenceRecords[i].Repetitions;
                        int waveformMask = m_sigGenFeldsparArbManager.GetDataMarkMask(seq.SequenceRecords[i]);

                        // Each repetition is a separate field of the full waveform length; unlike
                        // the timed case, nothing is truncated.
                        for (int j = 0; j < repetitions; j++)
                            fieldList.Add(new Field(false, ArbDataFormat.Int16, ArbDataSource.ArbWaveform, (UInt32)waveformSamples,
                                                    0, 0, waveform.MemorySegment, waveformMask));
                    }

                    seqList.Add(new Sequence(fieldList, 1, ++seqIndex, 1, true, continuousAbort));

                    break;
                }
            }
        }

    }
}
