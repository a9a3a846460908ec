/*
 * Configures a two-channel digitizer receiver for a list-sequence acquisition and drives the
 * capture of each entry in turn. SetupReceiver first writes the board-wide and fixed per-channel
 * settings. It then walks the acquisition list, setting frequency, front end, filters, triggers,
 * holdoff, capture size and power timing for each entry. It runs the previous entry's handshake
 * (RunAcquisition) before applying the current one, so the setup of one acquisition overlaps the
 * capture of the one before it. The trigger helpers and the video level calculation are called
 * from that loop, and the FPGA state is carried in user registers 1 to 3.
 */
using HADS.SigAcq;
using System;
using System.Linq;
using System.Runtime;
using Agilent.ModularInstruments;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.M9214.MoonstoneAPI;
using Agilent.ModularInstruments.Receiver;
using Agilent.ModularInstruments.Trigger;
using Agilent.ObtPhysics.ModuleDriver.TRxModule;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;
using Agilent.Physics;
using Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter;
using Agilent.SAPhysics;
using Agilent.SAPhysics.PowerRanging;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using TriggerSource = Agilent.ModularInstruments.Trigger.TriggerSource;

namespace Agilent.ObtPhysics
{
    public partial class PimB2Receiver : PimObject, IPimReceiver,  IPimDiagAccess, IPimSharingResources, ICapability
    {
        #region Helper Functions
        
        /// <summary>
        /// Returns true once every acquisition has been configured and run; an out-of-range
        /// recovery time or too small a power accumulation delay is raised as an exception instead.
        /// listConfig.Acquisitions, listResult.Acquisitions and m_RxGainCompensation are all
        /// indexed by sequenceIndex, so each must hold at least NumAcquisitions entries.
        /// </summary>
        private bool SetupReceiver(SacqListSeqConfig listConfig, SacqListSeqResult listResult, AbortHandler abortHandler)
        {
            // The sample-select buffer is created once with 1024 entries and reused by later calls
            // on this object.
            if(m_sampleSelect == null)
            {
                m_sampleSelect = new int[1024];
            }

            // Channels[0] is used as the power (V) channel and Channels[1] as the IF (I) channel
            // throughout this file, and SetupInputTrigger uses the same indices.
            var digi = m_receiver.Digitizer;
            var vch = digi.Channels[0];
            var ich = digi.Channels[1];

            digi.MultiCaptureMode = true;
            digi.Options = 0;
            digi.SyncConnection = SyncConnections.Connect_TrigBus1;
            digi.SyncMode = SyncModes.LeadingBoard;
            digi.IfInputLevel = 0.0;

            // Dither is on at a fixed 20 MHz rate with the small level for every acquisition in
            // the list.
            digi.DitherEnable = true;
            digi.DitherLevelLarge = false;
            digi.DitherRate = 20000000;

            // these settings are the same for all measurements
            // board independent settings
            ich.InputSampleRate = 200000000;
            ich.SyncFreeRun = true;
            ich.TriggerMode = TriggerModes.None;
            ich.OutputDataType = DataTypes.ComplexFloat;
            ich.Accumulation.Mode = AccumulationModes.None;
            ich.AutoDataOutput = false;
            ich.BlocksPerCapture = 1;
            ich.ContinuousMode = false;
            ich.FifoMode = false;
            ich.InputDataSelect = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.DataSelection.CompleFloatOnly;
            ich.OutputDomain = OutputDomains.Frequency;
            ich.SyncFreeRun = false;
            ich.TriggerArmRequired = false;
            ich.TriggerPeriod = 0;
            ich.TriggerSource = TriggerSources.None;

            // VCh needs its capture size allocated before the regular channel arming.
            vch.InputSampleRate = 200000000;
            // The V channel gets a fixed 2048-sample high-bandwidth capture segment here; the loop
            // changes only its sample rate, filter, delay and holdoff.
            vch.TriggerArmRequired = false;
            vch.TriggerMode = TriggerModes.None;
            vch.TriggerHoldoff = 0;
            vch.AutoDataOutput = true;
            vch.BlockSize = 2048;
            vch.BlocksPerCapture = 1;
            vch.InputDataSelect = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.DataSelection.CompleFloatOnly;
            vch.OutputDataType = DataTypes.RealFloat;
            vch.DataSampleSize = DataSizes.Bits64;
            vch.Accumulation.Mode = AccumulationModes.None;
            vch.FifoMode = false;
            vch.CaptureSegment = digi.MemoryManager.Allocate(2048u, CaptureMemoryType.HighBandwidth);

            // Stop here to clear the capture size register.
            digi.Stop();
            // After the stop, the overwrite, I/O connection and FIFO overflow event bits are
            // cleared and user registers 1 to 3 are zeroed. This means the later handshake values
            // start from a known state: step codes in register 2, the block count in register 1
            // and the completion code in register 3.
            digi.CoreEvents.ClearEvent(DigitizerEventBits.BlockOverwrite | DigitizerEventBits.IOConnectionError | DigitizerEventBits.OutputFifoOverflow);
            for (int i = 1; i < 4; i++)
            {
                digi.WriteUserRegister(i, 0);
            }

            // One entry per acquisition, each filled right after that acquisition's Apply with the
            // RF input level the receiver reports.
            int numberOfOutputs = listConfig.NumAcquisitions;
            m_ActualRfInputLevelInDB = new double[numberOfOutputs];

            // prevConfig and prevAcqTime carry the previous iteration's settings forward, because
            // both the recovery holdoff and the deferred RunAcquisition need them.
            SacqListSeqAcqConfig prevConfig = null;
            double prevAcqTime = 0;

            bool useExternalSwitchBox = listConfig.UseExternalSwitchBox;

            // The recovery-time check runs for every acquisition in a separate pass before the
            // programming loop touches the hardware.
            for (int sequenceIndex = 0; sequenceIndex < numberOfOutputs; sequenceIndex++)
            {
                CheckRecoveryTime(sequenceIndex, listConfig.Acquisitions);
            }
            // Each iteration programs acquisition N, runs acquisition N-1 and only then applies N;
            // the last acquisition is run right after its own apply.
            for (int sequenceIndex = 0; sequenceIndex < numberOfOutputs; sequenceIndex++)
            {
                SacqListSeqAcqConfig currentConfig = listConfig.Acquisitions[sequenceIndex];
                // set emphasis
                m_receiver.EmhencePhoisNoise = currentConfig.SignalPathOptimization.HasFlag(SignalPathOptimizationMode.PowerPhaseNoiseLowNoisePath);

                // before the FE setup, set the center frequency, so that we know which frequency we need to use to set up the front end.
                m_receiver.Frequency = currentConfig.CenterFrequency;

                if (listConfig.SequencedInputEnabled)
                {
                    SetSignalInputPort(currentConfig.SignalInput);
                }

                // The IF bandwidth is the wider of the capture IFBW and the first power
                // accumulation's IFBW; with no power accumulations the power side counts as 0.
                // Example: IFBW 10 MHz and power IFBW 40 MHz give 40 MHz.
                double powerBandwidth = currentConfig.NumPowerAccumulations <= 0 ? 0 : currentConfig.PowerAccumulations[0].IFBW;
                m_receiver.IFBandwidth = Math.Max(currentConfig.IFBW, powerBandwidth);

                // set the external switch box index so that the correct calibration info can be applied.
                if (useExternalSwitchBox)
                {
                    m_receiver.SetupFixtureLossSequenceIndex(sequenceIndex);
                }

                // Then set the FE stuff. Currently we set RF Input Level in the sub-modules.
                if (currentConfig.FrontEndSetup == null)
                {

                    // Without a front-end setup, the gain stays in auto mode with a fixed power
                    // value of -10.
                    double inputLevelOffset = 0;
                    m_receiver.FEGainModeAuto = true;
                    m_receiver.Power = -10.0 + inputLevelOffset;    
                }
                else
                {
                    // With a front-end setup, the power, mixer offset and peak-to-average come
                    // from the config. The explicit FEGainState is applied only in DirectGainIndex
                    // ranging mode; otherwise the gain state chosen by the driver stands.
                    m_receiver.FEGainModeAuto = currentConfig.FEGainModeAuto;
                    m_receiver.Power = currentConfig.Power;
                    m_receiver.DownConverter.MixerLevelOffset = currentConfig.MixerLevelOffset;
                    m_receiver.DownConverter.PeakToAverage = currentConfig.PeakToAverage;
                    double inputPower = currentConfig.FrontEndSetup.InputPower;
                    if (currentConfig.FrontEndSetup.RangingMode == PowerRangingMode.DirectGainIndex)
                    {
                        m_receiver.FEGainState = currentConfig.FEGainState;
                    }
                }

                // Register values are updated before the settle time and ActualRfInputLevel are
                // read, so both reflect the frequency and front-end values just set.
                m_receiver.UpdateRegValues(false);
                
                double tempSettleTime = m_receiver.RFIO.GetSettleWaitTime();
                // Converts the achieved RF input level in dB to a peak voltage scale,
                // 10^((level-13.01)/20)*sqrt(2). Example: level 13.01 gives 1.414 and level -6.99
                // gives 0.1414. CalculateVideoTriggerLevel uses the same scale for the ADC range.
                m_RxGainCompensation[sequenceIndex] = Math.Pow(10.0, (m_receiver.ActualRfInputLevel - 13.01) / 20.0) * Math.Sqrt(2.0);

                SetupChannelFilter(ich, currentConfig.ChannelFilterShape, currentConfig.ChannelFilterTapCount, currentConfig.ChannelFilterAlpha, currentConfig.ChannelFilterBandwidth, currentConfig.ChannelFilterTaps, currentConfig.ChannelFilterDelay);

                // set the regular channel according to the power accumulation result part.
                SacqListSeqPowerAccConfig powerAccConfig = null;
                int numPowerAccumulations = currentConfig.NumPowerAccumulations;
                // With power accumulations, the V channel takes the first accumulation's sample
                // rate and filter. Without them, its input is deselected, its filter disabled and
                // its sample rate set to 0, so the delay conversion below gives 0 samples for it.
                if (numPowerAccumulations > 0)
                {
                    powerAccConfig = currentConfig.PowerAccumulations[0];
                    vch.TriggerHoldoff = 0;
                    vch.SampleRate = powerAccConfig.SampleRate;
                    SetupChannelFilter(vch, powerAccConfig.ChannelFilterShape, powerAccConfig.ChannelFilterTapCount, powerAccConfig.ChannelFilterAlpha, powerAccConfig.ChannelFilterBandwidth, powerAccConfig.ChannelFilterTaps, powerAccConfig.ChannelFilterDelay);
                }
                else
                {
                    vch.InputDataSelect = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.DataSelection.Nothing;
                    vch.ChannelFilter.Shape = Agilent.ModularInstruments.M9214.MoonstoneAPI.Filter.FilterShapes.Disabled;
                    vch.SampleRate = 0;
                }

                // set up the trigger related parameters
                vch.TriggerDelay = (int)(currentConfig.TriggerConfig.TriggerDelaySec * vch.SampleRate);
                // The int cast truncates the delay in samples toward zero. Example: 1.5 µs at 3
                // MHz is 4.5 samples, which becomes 4.
                ich.TriggerDelay = (int)(currentConfig.TriggerConfig.TriggerDelaySec * ich.SampleRate);
                // Slope inversion selects LOW_to_HIGH; otherwise the slope is HIGH_to_LOW.
                ich.TriggerSlope = currentConfig.TriggerConfig.TriggerSlopeInvert ? TriggerSlopes.LOW_to_HIGH : TriggerSlopes.HIGH_to_LOW;

                ICoreTrigger inputTrigger;
                // The input trigger is only configured here. It is applied after
                // m_receiver.Apply() further down, and stays null for trigger types that have no
                // trigger line.
                SetupInputTrigger(currentConfig, out inputTrigger, useExternalSwitchBox);
                SetupOutputTriggers(currentConfig);

                double actualRecoveryTime = 0;

                // The first acquisition has no predecessor, so its holdoff is 0; this also keeps
                // prevConfig from being read while it is still null.
                if (sequenceIndex == 0)
                {
                    actualRecoveryTime = 0;
                }
                else
                { 
                     // Recovery is the previous acquisition time minus prevAcqTime plus the
                     // previous recovery. prevAcqTime holds minus the hardware delay (plus a
                     // transit delay for video triggers), so that delay is added back. Example: 1
                     // ms time, 2 µs delay and 100 µs recovery give 1.102 ms, which at 200 MHz is
                     // 220400 samples.
                     actualRecoveryTime = prevConfig.AcquisitionTime - prevAcqTime + prevConfig.AcquisitionRecovery;
                }
                // convert the recovery time from sec to requested # of samples.
                actualRecoveryTime = actualRecoveryTime * ich.InputSampleRate;
                    
                // The holdoff is a uint, so uint.MaxValue samples or more (about 21.47 s at 200
                // MHz) is rejected. The message reports the largest recovery time that still fits,
                // worked back through the same formula.
                if (actualRecoveryTime >= uint.MaxValue)
                {
                    double maxActualRecovery = (uint.MaxValue - 1) / (double) ich.InputSampleRate - prevConfig.AcquisitionTime + prevAcqTime;
                        
                    string msg = string.Format("The recovery time at acquisition #{0} is larger than the maximum acquisition recovery time {1}", sequenceIndex, maxActualRecovery);
                    throw new Exception(msg);
                }

                // Both channels get the same holdoff, counted in 200 MHz input samples.
                ich.TriggerHoldoff = (uint) actualRecoveryTime;
                vch.TriggerHoldoff = ich.TriggerHoldoff;

                ich.CaptureSegment = (CaptureMemorySegment) currentConfig.CaptureSegment;
                // With 32-bit packing, the block size is made even by adding its low bit: 1001
                // points become 1002 and 1000 stays 1000. With 64-bit samples, the point count is
                // used as is.
                bool use32Bit = BitPacking32Bits(CaptureBitPackingEnum.RawSIQFloat, currentConfig.SampleRate, false);
                if (use32Bit)
                {
                    ich.BlockSize = currentConfig.AdjustedPoints + (currentConfig.AdjustedPoints & 1);
                    ich.DataSampleSize = DataSizes.Bits32;
                }
                else
                {
                    ich.BlockSize = currentConfig.AdjustedPoints;
                    ich.DataSampleSize = DataSizes.Bits64;
                }
                // The delay conversions below divide by this output sample rate.
                ich.SampleRate = currentConfig.SampleRate;

                // we need to take care of the scenario where the center frequency is modified by the spectral inversion applied by the driver.
                ich.OffsetFrequency = m_receiver.DownConverter.SpectralInversion ? -m_receiver.DownConverter.FrequencyError : m_receiver.DownConverter.FrequencyError;

                SacqTriggerConfig trigConfig = currentConfig.TriggerConfig;

                // The IF channel (index 1) uses the trigger delay as configured. The power channel
                // (index 0) uses a copy whose delay also includes the first power accumulation's
                // PwrAccDelay, which leaves the acquisition's own trigger config unchanged.
                SetupTriggerDelayAndGlitchMask(ich, 1, trigConfig.TriggerDelaySec, trigConfig.GlitchMaskHigh, trigConfig.GlitchMaskLow, trigConfig.TriggerSlopeInvert);

                // this trigger delay should be used for canceling off the power meas delay.
                SacqTriggerConfig pwrTrigConfig = new SacqTriggerConfig();
                pwrTrigConfig.copyFrom(currentConfig.TriggerConfig);
                if (currentConfig.PowerAccumulations.Length != 0)
                {
                    pwrTrigConfig.TriggerDelaySec += powerAccConfig.PwrAccDelay;
                }

                SetupTriggerDelayAndGlitchMask(vch, 0, pwrTrigConfig.TriggerDelaySec, pwrTrigConfig.GlitchMaskHigh, pwrTrigConfig.GlitchMaskLow, pwrTrigConfig.TriggerSlopeInvert);

                // set the ext trigger delay remainder to the meas results here to "Trigger Delay" in the result
                int sampleDelay = ich.TriggerDelay;
                if (use32Bit)       // even sample delay due to the bit packing.
                {
                    // Rounds the delay toward zero to an even sample count for 32-bit packing: 7
                    // becomes 6, -7 becomes -6 and 8 stays 8.
                    sampleDelay = (Math.Abs(sampleDelay) / 2) * 2 * Math.Sign(sampleDelay);     // keep delay value as is, the sign bit is not set for 2^31, which is -2^31 for 32bit integer.
                }
                double hardwareDelayInSecs = sampleDelay / (double) ich.SampleRate;
                // The remainder is the part of the requested delay that whole samples can't
                // express. Example: 1 µs requested, with 25 samples rounded to 24 at 25 MHz, gives
                // 0.96 µs in hardware and a 40 ns remainder.
                listResult.Acquisitions[sequenceIndex].TriggerDelayRemainderInSecs  = currentConfig.TriggerConfig.TriggerDelaySec - hardwareDelayInSecs;

                // if RF burst trigger, adjust the trigger delay
                if (trigConfig.TriggerType == Physics.TriggerSource.RFBurst || trigConfig.TriggerType == Physics.TriggerSource.RFBurstExt)
                {
                    // RF burst triggers add a fixed offset, chosen by slope, to both channels'
                    // delays in each channel's own samples. This happens after the remainder is
                    // stored, so the offset is not part of it.
                    double burstOffset = currentConfig.TriggerConfig.TriggerSlopeInvert ? RFBurstNegativeEdgeDelayOffset : RFBurstPositiveEdgeDelayOffset;
                    ich.TriggerDelay += (int) (burstOffset * ich.SampleRate);
                    vch.TriggerDelay += (int) (burstOffset * vch.SampleRate);
                }
                
                m_receiver.UpdateRegValues(false);

                // TransitDelay0 and TransitDelay1 are sample counts turned into seconds at each
                // channel's rate; for example, 100 samples at 50 MHz is 2 µs.
                double vChTransitDelay = currentConfig.TransitDelay0 / vch.SampleRate;
                double iChTransitDelay = currentConfig.TransitDelay1 / ich.SampleRate;
                // prevAcqTime is rebuilt here for SetPowerTimes in this iteration and for the
                // recovery formula in the next.
                prevAcqTime = -hardwareDelayInSecs;
                // if video trigger, add the PM delay
                if (currentConfig.TriggerConfig.TriggerType == Physics.TriggerSource.Video_A)
                {
                    prevAcqTime += iChTransitDelay;
                }
                else if (currentConfig.TriggerConfig.TriggerType == Physics.TriggerSource.Video_B)
                {
                    prevAcqTime += vChTransitDelay;
                }

                // Set power configurations
                if (numPowerAccumulations > 0)
                {
                    // The minimum delay is nonzero only for video triggers: the triggering
                    // channel's transit delay, minus (depth-1) power samples, minus the trigger
                    // delay. Example: 2 µs transit, depth 11 at 10 MHz (1 µs) and 0 delay give 1
                    // µs, so PwrAccDelay must be at least 1 µs. For other types PwrAccDelay need
                    // only be non-negative.
                    double measFramingDelay = 0.0;
                    var updatedPmtPeDepth = digi.MaxMeasDataDelay;

                    if (currentConfig.TriggerConfig.TriggerType == Physics.TriggerSource.Video_A)
                    {
                        measFramingDelay = iChTransitDelay - (double) (updatedPmtPeDepth - 1) / powerAccConfig.SampleRate - currentConfig.TriggerConfig.TriggerDelaySec;
                    }
                    else if (currentConfig.TriggerConfig.TriggerType == Physics.TriggerSource.Video_B)
                    {
                        measFramingDelay = vChTransitDelay - (double) (updatedPmtPeDepth - 1) / powerAccConfig.SampleRate - currentConfig.TriggerConfig.TriggerDelaySec;
                    }
                    if (powerAccConfig.PwrAccDelay < measFramingDelay)
                    {
                        string msg = string.Format("At Acquisition {0}, the Power accumulation delay time ({1:e}s) at #1 is less than the minimum delay time {2:e}s", sequenceIndex + 1, powerAccConfig.PwrAccDelay, measFramingDelay);
                        throw new Exception(msg);
                    }
                    // SetPowerTimes writes into this acquisition's result entry, using the V
                    // channel input rate and the prevAcqTime just computed.
                    SetPowerTimes(currentConfig, listResult.Acquisitions[sequenceIndex], vch.InputSampleRate, prevAcqTime);
                    SetPowerMeasRegisters(currentConfig, 0);
                }
                m_receiver.UpdateRegValues(false);

                #region Run the measurement of the previous acquisition setting.
                // don't run the previous task for the first task.
                if (sequenceIndex > 0)
                {
                    // PreApply is chosen by the current config but runs before the previous
                    // acquisition is run, which is ahead of the current Apply.
                    if (currentConfig.PreApplyNeeded)
                    {
                        m_receiver.PreApply();
                    }
                    RunAcquisition(prevConfig, sequenceIndex - 1);
                }
                #endregion // Run the measurement of the previous acquisition setting.

                #region Apply the setup for the current acquisition.

                // Apply follows RunAcquisition for the previous entry, so the previous handshake
                // is in place before this setup is applied; the input level is read only after
                // Apply.
                m_receiver.Apply();
                m_ActualRfInputLevelInDB[sequenceIndex] = m_receiver.ActualRfInputLevel;

                // The capture settings are stored after Apply, as the digitizer reports them for
                // this acquisition.
                listResult.Acquisitions[sequenceIndex].CaptureSettings = digi.GetCaptureSettings();

                if (inputTrigger != null) // e.g., inputTrigger is not cached for Video Triggers
                    inputTrigger.Apply(false);

                // Recording starts once, at the first acquisition, and is turned off after the
                // loop, so every RunAcquisition wait and register write falls between these two
                // points.
                if (sequenceIndex == 0)
                {
                    // clear and arm the Pmt Pe measurement
                    m_receiver.RecordingControl.Clear();
                    m_receiver.RecordingControl.Record = true;
                    m_receiver.RegisterRecordingWaitForEvent(ModuleEvent.User, 0);
                }

                // Register 2 steps through codes 1 and 2 around the synchronization arm and Start;
                // RunAcquisition continues with codes 4 to 7.
                digi.WriteUserRegister(2, 1);   // 1: setup the board
                digi.ArmFeldsparChannelSynchronization();
                digi.Start(true);
                digi.WriteUserRegister(2, 2);   // 2: start waiting for the trig
                // The last acquisition has no next iteration to run it, so it is run here, right
                // after its own apply.
                if (sequenceIndex == numberOfOutputs - 1)
                {
                    // run the measurement for the last configuration.
                    RunAcquisition(currentConfig, sequenceIndex);
                }

                #endregion // Apply the setup for the current acquisition.

                prevConfig = currentConfig;
            }

            // notify completion of the sweep acquisition to FPGA
            digi.WriteUserRegister(3, 0x1E);
            // The completion code in register 3 is followed by a user event.
            digi.SetUserEvent();

            bool success = true;

            // Recording ends here, and reaching this point always returns true.
            m_receiver.RecordingControl.Record = false;

            return success;
        }

        /// <summary>
        /// Writes one acquisition's handshake: step codes 4 to 7 in register 2, separated by
        /// recorded waits on module events. It then writes the block count acqIndex+1 to register 1
        /// and raises a user event; acqIndex 2 writes 3. The waits before steps 4 and 5 are added
        /// only when the acquisition has power accumulations.
        /// </summary>
        private void RunAcquisition(SacqListSeqAcqConfig acquisition, int acqIndex)
        {
            var digi = m_receiver.Digitizer;
            if (acquisition.NumPowerAccumulations > 0)
            {
                // wait for the triggering IF channel to finish
                m_receiver.RegisterRecordingWaitForEvent(ModuleEvent.ReceiverOverRanged, 0);
            }
            digi.WriteUserRegister(2, 4);   // 4: start the idle stream of the V channel

            if (acquisition.NumPowerAccumulations > 0)
            {
                // this is added for the hw bug on the early age unit, if updated, will be fixed.
                m_receiver.RegisterRecordingWaitForEvent(ModuleEvent.ReceiverUnderRanged, 0);
            }
            digi.WriteUserRegister(2, 5);   // 5: trigger arm of the IF channel

            // triggered by acquisition trigger
            m_receiver.RegisterRecordingWaitForEvent(ModuleEvent.BlockDone, 0);
            digi.WriteUserRegister(2, 6);   // 6: trigger the data capturing of the IF channel

            // The trigger state is saved with index 1 before the wait on the time-stamp overflow
            // event and step 7.
            digi.SaveTriggerState(1);
            m_receiver.RegisterRecordingWaitForEvent(ModuleEvent.TstampOverflow, 0);
            digi.WriteUserRegister(2, 7);   // 7: setup the Vch block cnt

            // set the block count for the V channel;
            digi.WriteUserRegister(1, acqIndex + 1);
            digi.SetUserEvent();    // need to update the FPGA register at the end of ch synch
        }

        /// <summary>
        /// Turns a trigger level in dB into a fraction of the ADC range: amplitude
        /// 10^((level-10)/20) divided by the same range scale as the gain compensation. Example:
        /// level -10 with ActualRfInputLevel 13.01 gives 0.1/1.414 = 0.0707. Hysteresis is a fixed
        /// 0.000625.
        /// </summary>
        private void CalculateVideoTriggerLevel(double trigLevel, out double normalizedTrigLevel, out double triggerHysteresis)
        {
            double trigAmp = Math.Pow(10, (trigLevel - 10.0) / 20);
            double adcRangeVolt = Math.Pow(10, (m_receiver.ActualRfInputLevel - 13.01) / 20) * Math.Sqrt(2);
            normalizedTrigLevel = trigAmp / adcRangeVolt;

            triggerHysteresis = 0.000625;
        }

        /// <summary>
        /// Maps the list trigger mode to the digitizer's mode; any value not listed falls back to
        /// OneShot.
        /// </summary>
        private Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.TriggerModes GetTriggerMode(TriggerModeEnum triggerMode)
        {
            switch (triggerMode)
            {
                case TriggerModeEnum.OneShot:
                    return Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.TriggerModes.OneShot;
                case TriggerModeEnum.Level:
                    return Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.TriggerModes.Level;
                case TriggerModeEnum.Edge:
                    return Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.TriggerModes.Edge;
                default:
                    return Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.TriggerModes.OneShot;
            }
        }

        /// <summary>
        /// Sets both channels' trigger sources from the acquisition's trigger type. For Line,
        /// External, RF burst and IOTest it fetches and sets up a trigger line returned through
        /// inputTrigger; None, Immediate and video types leave it null. Unsupported types throw.
        /// useMpa receives the external switch box flag from SetupReceiver.
        /// </summary>
        private void SetupInputTrigger(SacqListSeqAcqConfig acquisition, out ICoreTrigger inputTrigger, bool useMpa)
        {
            var ich = m_receiver.Digitizer.Channels[1];
            var vch = m_receiver.Digitizer.Channels[0];

            inputTrigger = null;

            double normalizedTrigLevel = 0;
            double triggerHysteresis = 0;
            
            switch(acquisition.TriggerConfig.TriggerType)
            {
                // Line trigger uses the ExtA input as a terminated level trigger; slope inversion
                // flips both Invert and the polarity.
                case Physics.TriggerSource.Line:
                    ich.TriggerSource = TriggerSources.Line;
                    vch.TriggerSource = TriggerSources.Line;

                    inputTrigger = m_receiver.GetTrigger((int)SacqTriggers.ExtA);
                    inputTrigger.Direction = TriggerDirection.Input;
                    inputTrigger.Threshold = acquisition.TriggerConfig.TriggerLevel;
                    inputTrigger.InputTermination = TriggerTermination.Terminated;
                    inputTrigger.Mode = TriggerMode.Level;
                    inputTrigger.Invert = acquisition.TriggerConfig.TriggerSlopeInvert;
                    inputTrigger.Duration = 1e-6;
                    inputTrigger.Polarity = acquisition.TriggerConfig.TriggerSlopeInvert ? TriggerPolarity.ActiveLow : TriggerPolarity.ActiveHigh;

                    break;
                // External trigger drives ExtB as an active-high edge output sourced from the
                // output trigger.
                case Physics.TriggerSource.External:
                    ich.TriggerSource = TriggerSources.Source_EXT;
                    vch.TriggerSource = TriggerSources.Source_EXT;

                    inputTrigger = m_receiver.GetTrigger((int)SacqTriggers.ExtB);
                    inputTrigger.Direction = TriggerDirection.Output;
                    inputTrigger.OutputPortSource = TriggerSource.Output_Trigger;
                    inputTrigger.Enabled = true;
                    inputTrigger.Mode = TriggerMode.Edge;
                    inputTrigger.Invert = false;
                    inputTrigger.Duration = 1e-6;
                    inputTrigger.Polarity = TriggerPolarity.ActiveHigh;

                    break;
                case Physics.TriggerSource.None:
                case Physics.TriggerSource.Immediate:
                    // None and Immediate both make the channels fire when the timeout elapses,
                    // with no trigger line.
                    ich.TriggerSource = TriggerSources.TimeoutElapsed;
                    vch.TriggerSource = TriggerSources.TimeoutElapsed;
                    break;

                case Physics.TriggerSource.Video_A:
                    // Video_A triggers on the IF channel's magnitude and leaves the power channel
                    // untriggered; Video_B is the mirror. The level uses ActualRfInputLevel, which
                    // SetupReceiver refreshes with UpdateRegValues before calling here.
                    CalculateVideoTriggerLevel(acquisition.TriggerConfig.TriggerLevel, out normalizedTrigLevel, out triggerHysteresis);
                    ich.TriggerSource = TriggerSources.IFMagnitude;
                    ich.TriggerLevel = normalizedTrigLevel;
                    ich.TriggerHysteresis = triggerHysteresis;
                    vch.TriggerSource = TriggerSources.None;
                    break;
                case Physics.TriggerSource.Video_B:
                    CalculateVideoTriggerLevel(acquisition.TriggerConfig.TriggerLevel, out normalizedTrigLevel, out triggerHysteresis);
                    vch.TriggerSource = TriggerSources.IFMagnitude;
                    vch.TriggerLevel = normalizedTrigLevel;
                    vch.TriggerHysteresis = triggerHysteresis;
                    ich.TriggerSource = TriggerSources.None;
                    break;

                case Physics.TriggerSource.RFBurst:
                case Physics.TriggerSource.RFBurstExt:
                    ich.TriggerSource = TriggerSources.Source_EXT;
                    vch.TriggerSource = TriggerSources.Source_EXT;

                    m_receiver.DownConverter.UseRfTrigger = true;
                    m_receiver.DownConverter.RfTriggerEnable = true;
                    // The trigger power is calibrated (internal LC if no mpa installed).
                    // However, the trigger power has to be consistent with the captured power in the fixed-level mode.
                    // Thus, the yig timing for the trigger power setting needs to be adjusted by extRfCorrection at that frequency.
                    // The trigger level will be applied after yig is set to the trigger acquisition channel.
                    if (useMpa && m_receiver.DownConverter.UseExtRfCorrection)
                    {
                        // With a switch box and external RF correction on, the fixture loss at the
                        // center frequency is subtracted: a level of -20 with a 3 dB offset sets
                        // -23.
                        double ExtRfCorrectionForRfTriggerPower = 0;
                        m_receiver.ExternalFixtureLoss.GetOffset(acquisition.CenterFrequency, out ExtRfCorrectionForRfTriggerPower);
                        m_receiver.DownConverter.RfTriggerPower = acquisition.TriggerConfig.TriggerLevel - ExtRfCorrectionForRfTriggerPower;
                    }
                    else // straight back to board
                    {
                        m_receiver.DownConverter.RfTriggerPower = acquisition.TriggerConfig.TriggerLevel;
                    }

                    inputTrigger = m_receiver.GetTrigger((int)SacqTriggers.ExtB);
                    inputTrigger.Direction = TriggerDirection.Output;
                    inputTrigger.OutputPortSource = TriggerSource.trigger4;
                    inputTrigger.Mode = TriggerMode.Edge;
                    inputTrigger.Invert = acquisition.TriggerConfig.TriggerSlopeInvert;
                    inputTrigger.Duration = 1e-6;
                    inputTrigger.Polarity = acquisition.TriggerConfig.TriggerSlopeInvert ? TriggerPolarity.ActiveLow : TriggerPolarity.ActiveHigh; // default, then have the user have option to invert

                    break;
                // IOTest routes the arm signal to ExtB and sets no duration.
                case Physics.TriggerSource.IOTest:
                    ich.TriggerSource = TriggerSources.Source_EXT;
                    vch.TriggerSource = TriggerSources.Source_EXT;

                    inputTrigger = m_receiver.GetTrigger((int)SacqTriggers.ExtB);
                    inputTrigger.Direction = TriggerDirection.Output;
                    inputTrigger.OutputPortSource = TriggerSource.Arm;
                    inputTrigger.Mode = TriggerMode.Edge;
                    inputTrigger.Invert = false;
                    inputTrigger.Polarity = TriggerPolarity.ActiveHigh;

                    break;
                default:
                    throw new Exception("This trigger mode " + acquisition.TriggerConfig.TriggerType.ToString() + " is not supported");
            }

            // Any fetched trigger line is set to no timeout and enabled here, whatever its type.
            if (inputTrigger != null)
            {
                inputTrigger.TimeoutMode = TriggerTimeoutMode.None;
                inputTrigger.Enabled = true;
            }
        }

        /// <summary>
        /// Trigger 1 is left untouched only when it is NotConnected and its User is "Source";
        /// otherwise each output type selects one trigger source, and TstampOverFlow also switches
        /// to level mode. Trigger 2 gives a 200 ns level pulse on time-stamp overflow when
        /// InternalTriggerOutput is set, and is disabled otherwise.
        /// </summary>
        private void SetupOutputTriggers(SacqListSeqAcqConfig acquisition)
        {
            // Trigger Out 1
            ICoreTrigger trig = m_receiver.GetTrigger((int)SacqTriggers.Trig1Output);
            if(acquisition.Trigger1Output != TriggerOutType.NotConnected || trig.User != "Source")
            {
                trig.Direction = TriggerDirection.Output;
                trig.Mode = TriggerMode.Edge;
                trig.Polarity = acquisition.Trigger1OutputPolarity == TriggerOutPolarity.Positive ? TriggerPolarity.RisingEdge : TriggerPolarity.FallingEdge;
                trig.Enabled = true;
                trig.Duration = 1e-6;
                switch (acquisition.Trigger1Output)
                {
                    case TriggerOutType.NotConnected:
                        trig.OutputPortSource = TriggerSource.None;
                        break;
                    case TriggerOutType.VChCapOut:
                        trig.OutputPortSource = TriggerSource.trigger1;
                        break;
                    case TriggerOutType.IChIdleCapOut:
                        trig.OutputPortSource = TriggerSource.trigger3;
                        break;
                    case TriggerOutType.VChIdleCapOut:
                        trig.OutputPortSource = TriggerSource.trigger2;
                        break;
                    case TriggerOutType.VChCapIn:
                        trig.OutputPortSource = TriggerSource.trigger5;
                        break;
                    case TriggerOutType.IChCapIn:
                        trig.OutputPortSource = TriggerSource.trigger7;
                        break;
                    case TriggerOutType.VChIdleCapIn:
                        trig.OutputPortSource = TriggerSource.trigger6;
                        break;
                    case TriggerOutType.TstampOverFlow:
                        trig.OutputPortSource = TriggerSource.TstampOverflow;
                        trig.Mode = TriggerMode.Level;
                        break;
                    // IChCapIn and EssTrigger both select trigger7.
                    case TriggerOutType.EssTrigger: // mainframe trigger
                        trig.OutputPortSource = TriggerSource.trigger7;
                        break;
                    default:
                        throw new NotImplementedException("The selected trigger " + acquisition.Trigger1Output.ToString() + " is not supported");
                }
            }

            // Trigger Out 2
            trig = m_receiver.GetTrigger((int)SacqTriggers.Trig2Output);
            trig.Direction = TriggerDirection.Output;
            if (acquisition.InternalTriggerOutput)
            {
                trig.Polarity = TriggerPolarity.RisingEdge;
                trig.Mode = TriggerMode.Level;
                trig.Duration = 2e-7;
                trig.Enabled = true;
                trig.OutputPortSource = TriggerSource.TstampOverflow;
            }
            else
            {
                trig.Enabled = false;
                trig.OutputPortSource = TriggerSource.None;
            }
        }

        #endregion // Helper functions
    }
}
