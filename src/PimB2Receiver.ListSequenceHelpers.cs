/*
 * Sets up digitizer trigger delay and glitch mask, checks that a list sequence of acquisitions
 * leaves enough recovery time between neighbours, arms the recording, turns raw power-accumulation
 * words into dB results, and stops the hardware. A run goes through ArmTrigger, then FillAcqResult
 * for each acquisition in turn or AutoRetrieval for all the rest, then DoneWithHw. ArmTrigger
 * resets m_powerReadAcqIndex and m_nextResultAcqIndex, and the two result paths advance them so
 * that no acquisition's power is read twice. ReadPowerData must run on the same acquisition range
 * just before GetPowerAccResult, because it sizes and fills the m_rawPowerData buffer that
 * GetPowerAccResult walks.
 */
using Agilent.Physics;
using Agilent.Physics.Logging;
using Agilent.SAPhysics;
using HADS;
using HADS.SigAcq;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receivers;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Agilent.ModularInstruments.Core.Events;
using Agilent.ModularInstruments.M9214.MoonstoneAPI.Filter;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;

namespace Agilent.ObtPhysics
{
    /// <summary>
    /// Measurement object related to PimB2 Receiver
    /// Has Spectrum Analysis and capture capabilities
    /// </summary>
    public partial class PimB2Receiver : PimObject, IPimReceiver, IPimDiagAccess, IPimSharingResources, ICapability
    {
        #region Private Helper Methods

        /// <summary>
        /// Converts the trigger delay and glitch mask from seconds into whole-sample counts on the
        /// channel. It clamps the mask to the hardware range, reports any clamping, and stores the
        /// part of the delay lost to truncation in m_TriggerDelayRemainderInSecs[chanIdx].
        /// </summary>
        private void SetupTriggerDelayAndGlitchMask(DigitizerChannel rxChannel, int chanIdx, double triggerDelaySec, double glitchMaskHigh, double glitchMaskLow, bool triggerSlopeInvert)
        {
            // The array is created on first use with two entries and is indexed by chanIdx, so
            // chanIdx must be 0 or 1.
            if (m_TriggerDelayRemainderInSecs == null)
            {
                m_TriggerDelayRemainderInSecs = new double[2];
            }

            // The entry is zeroed before the hardware writes, so if one of them throws it holds
            // zero rather than a value from an earlier setup.
            m_TriggerDelayRemainderInSecs[chanIdx] = 0.0;

            // The cast truncates toward zero: 1.234 µs at 100 MHz gives 123.4, which is programmed
            // as 123 samples.
            rxChannel.TriggerDelay = (int)(triggerDelaySec * rxChannel.SampleRate);


            double glitchMaskMultiplyFactor;
            // Mask seconds are turned into counts at InputSampleRate for the four TrigIn sources
            // and at SampleRate for every other source.
            if (rxChannel.TriggerSource == TriggerSources.TrigIn1 ||
                    rxChannel.TriggerSource == TriggerSources.TrigIn2 ||
                    rxChannel.TriggerSource == TriggerSources.TrigIn3 ||
                    rxChannel.TriggerSource == TriggerSources.TrigIn4)
            {
                glitchMaskMultiplyFactor = rxChannel.InputSampleRate;
            }
            else
            {
                glitchMaskMultiplyFactor = rxChannel.SampleRate;
            }
            
            // The mask stays 0 when both glitchMaskHigh and glitchMaskLow are zero. When both are
            // non-zero, only glitchMaskHigh is used. The sign of the count carries the slope.
            int newGlitchMask = 0;

            // positive slope measurements
            if (glitchMaskHigh != 0.0)
            {
                // check if trigger slope is invert
                if (triggerSlopeInvert)
                {
                    // Example: glitchMaskHigh of 2 µs at a factor of 100 MHz gives 200 counts,
                    // stored as -200 when the slope is inverted and +200 otherwise.
                    newGlitchMask = -1 * (int)(glitchMaskHigh * glitchMaskMultiplyFactor);
                }
                else
                {
                    newGlitchMask = (int)(glitchMaskHigh * glitchMaskMultiplyFactor);
                }
            }
            // negative slope measurements
            else if (glitchMaskLow != 0.0)
            {
                // check if trigger slope is invert
                if (triggerSlopeInvert)
                {
                    // A low mask is the mirror of the high case: it is positive only when the
                    // slope is inverted.
                    newGlitchMask = (int)(glitchMaskLow * glitchMaskMultiplyFactor);
                }
                else
                {
                    newGlitchMask = -1 * (int)(glitchMaskLow * glitchMaskMultiplyFactor);
                }
            }

            /////  temporary solution for keysight trigger level max range limit ////// 
            rxChannel.TriggerLevelStable = LimitTriggerLevelStableValue(newGlitchMask, rxChannel.TriggerSource, m_receiver.Digitizer.SyncConnection);
            // The value is read back after clamping. A difference means the limit was hit: for
            // example 0.2 s at 100 MHz gives 20,000,000, which is cut to 16,777,215 and reported
            // as about 0.168 s.
            if (rxChannel.TriggerLevelStable != newGlitchMask)
            {
                // The reported figure is the clamped mask converted back to seconds, not the value
                // that was requested.
                double maskInSecs = rxChannel.TriggerLevelStable / glitchMaskMultiplyFactor;
                // The clamping is recorded both as a digitizer error report and as a critical
                // trace entry with the same text.
                HadsErrorBuilder.Instance.insertError(ReportEnumType.DigitizerReportCarrier, "input glitch mask value is too big and had to be limited - " + maskInSecs.ToString());
                PhysicsTrace.Trace(TraceEventType.Critical, string.Format("LogicalMeasHW.insertReport() - Orphaned error report in logical hardware object: {0} - {1}", ReportEnumType.DigitizerReportCarrier.ToString(), "input glitch mask value is too big and had to be limited - " + maskInSecs.ToString()));
            }

            // Stores the requested delay minus the programmed sample delay converted back to
            // seconds, so the sub-sample part can be applied elsewhere.
            m_TriggerDelayRemainderInSecs[chanIdx] = triggerDelaySec - rxChannel.TriggerDelay / rxChannel.SampleRate;
        }


        // Special version of SetupTriggerDelayAndGlitchMask used for multichannel RDP capture
        // Assumes both channels are using the same trigger and glitch mask
        private void SetupTriggerDelayAndGlitchMask(DigitizerChannel rxChannel0, int chanIdx, double triggerDelaySec, double glitchMaskHigh, double glitchMaskLow, bool triggerSlopeInvert, DigitizerChannel rxChnnel1)
        {
            // Uses the same lazy two-entry array as the single-channel overload, so chanIdx must
            // again be 0 or 1.
            if (m_TriggerDelayRemainderInSecs == null)
            {
                m_TriggerDelayRemainderInSecs = new double[2];
            }

            m_TriggerDelayRemainderInSecs[chanIdx] = 0.0;


            // Only rxChannel0 receives the trigger delay here. rxChnnel1 keeps whatever delay it
            // already had.
            rxChannel0.TriggerDelay = (int)(triggerDelaySec * rxChannel0.SampleRate);

            double glitchMaskMultiplyFactor;
            // The conversion factor comes only from rxChannel0's trigger source and rates, and the
            // result is then applied to both channels.
            if (rxChannel0.TriggerSource == TriggerSources.TrigIn1 ||
                rxChannel0.TriggerSource == TriggerSources.TrigIn2 ||
                rxChannel0.TriggerSource == TriggerSources.TrigIn3 ||
                rxChannel0.TriggerSource == TriggerSources.TrigIn4)
            {
                glitchMaskMultiplyFactor = rxChannel0.InputSampleRate;
            }
            else
            {
                glitchMaskMultiplyFactor = rxChannel0.SampleRate;
            }

            // The sign rules match the single-channel overload: the high mask is positive unless
            // inverted, and the low mask is negative unless inverted.
            int newGlitchMask = 0;

            // positive slope measurements
            if (glitchMaskHigh != 0.0)
            {
                // check if trigger slope is invert
                if (triggerSlopeInvert)
                {
                    newGlitchMask = -1 * (int)(glitchMaskHigh * glitchMaskMultiplyFactor);
                }
                else
                {
                    newGlitchMask = (int)(glitchMaskHigh * glitchMaskMultiplyFactor);
                }
            }
            // negative slope measurements
            else if (glitchMaskLow != 0.0)
            {
                // check if trigger slope is invert
                if (triggerSlopeInvert)
                {
                    newGlitchMask = (int)(glitchMaskLow * glitchMaskMultiplyFactor);
                }
                else
                {
                    newGlitchMask = -1 * (int)(glitchMaskLow * glitchMaskMultiplyFactor);
                }
            }

            /////  temporary solution for keysight trigger level max range limit ////// 
            rxChannel0.TriggerLevelStable = LimitTriggerLevelStableValue(newGlitchMask, rxChannel0.TriggerSource, m_receiver.Digitizer.SyncConnection);
            // Copies the clamped value, so both channels end up with an identical mask count.
            rxChnnel1.TriggerLevelStable = rxChannel0.TriggerLevelStable;
            // A single report covers both channels, since they share the same clamped value.
            if (rxChannel0.TriggerLevelStable != newGlitchMask)
            {
                double maskInSecs = rxChannel0.TriggerLevelStable / glitchMaskMultiplyFactor;
                HadsErrorBuilder.Instance.insertError(ReportEnumType.DigitizerReportCarrier, "input glitch mask value is too big and had to be limited - " + maskInSecs.ToString());
                PhysicsTrace.Trace(TraceEventType.Critical, string.Format("LogicalMeasHW.insertReport() - Orphaned error report in logical hardware object: {0} - {1}", ReportEnumType.DigitizerReportCarrier.ToString(), "input glitch mask value is too big and had to be limited - " + maskInSecs.ToString()));
            }

            // Only the remainder entry for chanIdx is updated, computed from rxChannel0's delay
            // and sample rate.
            m_TriggerDelayRemainderInSecs[chanIdx] = triggerDelaySec - rxChannel0.TriggerDelay / rxChannel0.SampleRate;
        }

        /// <summary>
        /// Temporary workaround for Keysight trigger level limitation issue
        /// </summary>
        private int LimitTriggerLevelStableValue(int triggerLevelStable, TriggerSources triggerSource, Agilent.ModularInstruments.M9214.MoonstoneAPI.SyncConnections scope)
        {
            // Clamps symmetrically to ±maxValue. With a measurement-block trigger, -70000 becomes
            // -65535 and 70000 becomes 65535. Values already inside the range pass through
            // unchanged.
            int value = triggerLevelStable;
            // This is 2^24 - 1, the limit for segment triggers. Measurement-block triggers lower
            // it to 2^16 - 1.
            int maxValue = 16777215;

            if (MeasBlockTrigger(scope, triggerSource))
            {
                maxValue = 65535;
            }
            
            if (value > maxValue)
            {
                value = maxValue;
            }
            if (value < -maxValue)
            {
                value = -maxValue;
            }

            return value;
        }

        /// <summary>
        /// Returns true for any trigger source that comes after Rf1Segment in the TriggerSources
        /// enum, and for Rf1Segment itself only when the sync connection is Default. The result
        /// therefore depends on the declaration order of that enum.
        /// </summary>
        internal bool MeasBlockTrigger(Agilent.ModularInstruments.M9214.MoonstoneAPI.SyncConnections scope, TriggerSources trigSource)
        {
            //Info: if trigger source = some measurement block then TriggerLevelStable is smaller than previous values,
            //i.e. trigger level moment value -   16 bits integer     range(-65536 to 65536)
            //else
            //      Segment trigger - level is higher -   24 bits integer value range(-16777216 to16777216)
            
            // Check if trigger source is a measurement block trigger source
            
            return ((trigSource > TriggerSources.Rf1Segment) 
                || ( (trigSource == TriggerSources.Rf1Segment) && (scope == Agilent.ModularInstruments.M9214.MoonstoneAPI.SyncConnections.Default) ));

        }

        /// <summary>
        /// Stores the channel transit delays on acquisition acqIndex, then checks that the previous
        /// acquisition's AcquisitionRecovery covers the time needed to switch to this one. If it
        /// does not, the method first tries to pre-apply the mute, then tries to merge the two
        /// acquisitions, and throws if neither is enough. Calls must go in ascending index order,
        /// because the check reads the TransitDelay0 and TransitDelay1 values stored when the
        /// previous index was processed.
        /// </summary>
        private void CheckRecoveryTime(int acqIndex, SacqListSeqAcqConfig[] acqConfig)
        {
            var curAcqConfig = acqConfig[acqIndex];
            int transitDelay0Samples = 0;
            // The power channel (0) delay is only estimated when the acquisition has power
            // accumulations. Otherwise it stays at 0 samples.
            if (curAcqConfig.NumPowerAccumulations > 0)
            {
                // This uses the first power accumulation. It sets the
                // power channel (0) transit delay in samples.
                SacqListSeqPowerAccConfig firstPowerAccum = curAcqConfig.PowerAccumulations[0];
                FilterShapes powerChanFilShape = TranslateChannelFilterShape(firstPowerAccum.ChannelFilterShape);
                // The power channel counts as burst-triggered for RfBurstInternal, while the IQ
                // channel (1) counts as burst-triggered for RfBurst.
                bool powerBurstTrigger = (curAcqConfig.TriggerConfig.TriggerType == TriggerSource.RfBurstInternal);
                transitDelay0Samples = DigitizerSubModule.EstimateTransitDelay(0, firstPowerAccum.SampleRate, powerChanFilShape,
                    firstPowerAccum.ChannelFilterTapCount, curAcqConfig.SampleRate, powerBurstTrigger);
            }

            FilterShapes channelFilShape = TranslateChannelFilterShape(curAcqConfig.ChannelFilterShape);
            bool iqBurstTrigger = (curAcqConfig.TriggerConfig.TriggerType == TriggerSource.RfBurst);
            int transitDelay1Samples = DigitizerSubModule.EstimateTransitDelay(1, curAcqConfig.SampleRate, channelFilShape,
                curAcqConfig.ChannelFilterTapCount, curAcqConfig.SampleRate, iqBurstTrigger);

            curAcqConfig.TransitDelay0 = transitDelay0Samples;
            curAcqConfig.TransitDelay1 = transitDelay1Samples;

            // Index 0 still gets its transit delays stored before returning, because the next
            // index relies on them.
            if (acqIndex == 0) // no previous acquisition to check recovery time against
            {
                return;
            }

            var prevAcqConfig = acqConfig[acqIndex - 1];

            // The data transit time for the previous acquisition and IQ channel
            double prevIqPowerTransitDelay = prevAcqConfig.TransitDelay1 / prevAcqConfig.SampleRate;

            // The data transit time for this acquisition and IQ channel
            double curIqPowerTransitDelay = transitDelay1Samples / curAcqConfig.SampleRate;

            // The data transit time for previous acquisition trigger and power channel
            double prevIqTriggerPowerTransitDelay = prevIqPowerTransitDelay;

            // The data transit time for the previous acquisition and power channel
            double prevPowerTransitDelay = 0.0;
            // MaxRecoveryTime is the slack between the end of the last power accumulation and the
            // end of the previous acquisition. Power data still in flight beyond that slack delays
            // the switch. Example: a 100 µs power delay, a 1 ms acquisition and a last
            // accumulation ending at 0.95 ms leave 50 µs, which is compared with the IQ delay.
            if (prevAcqConfig.NumPowerAccumulations > 0)
            {
                prevPowerTransitDelay = prevAcqConfig.TransitDelay0 / prevAcqConfig.PowerAccumulations[0].SampleRate;
                SacqListSeqPowerAccConfig lastPowerAccum = prevAcqConfig.PowerAccumulations[prevAcqConfig.NumPowerAccumulations - 1];
                double acqTime = lastPowerAccum.PwrAccDelay + lastPowerAccum.PwrAccTime;
                double MaxRecoveryTime = prevAcqConfig.AcquisitionTime - acqTime;
                prevIqTriggerPowerTransitDelay = Math.Max(prevIqTriggerPowerTransitDelay, (prevPowerTransitDelay - MaxRecoveryTime));
            }
            // A burst trigger waits on the channel that produces it, so that channel's transit
            // delay is added a second time.
            if (prevAcqConfig.TriggerConfig.TriggerType == TriggerSource.RfBurst)
            {
                prevIqTriggerPowerTransitDelay += prevIqPowerTransitDelay;
            }
            else if (prevAcqConfig.TriggerConfig.TriggerType == TriggerSource.RfBurstInternal)
            {
                prevIqTriggerPowerTransitDelay += prevPowerTransitDelay;
            }
            // Two samples at the previous rate are added as a margin, as is done for the current
            // acquisition.
            prevIqTriggerPowerTransitDelay += 2.0 / prevAcqConfig.SampleRate;


            double curTransitDelay = curIqPowerTransitDelay;

            if (curAcqConfig.NumPowerAccumulations > 0)
            {
                double PowerTransitDelay = transitDelay0Samples / curAcqConfig.PowerAccumulations[0].SampleRate;
                curTransitDelay = Math.Max(curIqPowerTransitDelay, PowerTransitDelay);
            }

            curTransitDelay += 2.0 / curAcqConfig.SampleRate;

            double recoveryMarginTime = 0.0;

            bool setupIqPower0 = (prevAcqConfig.NumPowerAccumulations == 0 &&
                                  curAcqConfig.NumPowerAccumulations > 0);

            // A power pre-setting, which includes the mute, is needed when the front end changes
            // or when power accumulations start after an acquisition that had none.
            bool pwrPreSettingNeeded = !curAcqConfig.SameAsPrevFrontEnd || setupIqPower0;

            if (pwrPreSettingNeeded)
            {
                // Mute time
                recoveryMarginTime += 8.192E-5;

                // A front-end change adds a fixed amount plus a further term, which is larger when
                // the centre frequency also changes.
                if (!curAcqConfig.SameAsPrevFrontEnd)
                {
                    recoveryMarginTime += 5E-5;

                    if (curAcqConfig.CenterFrequency != prevAcqConfig.CenterFrequency)
                    {
                        recoveryMarginTime += 2.1476E-5;
                    }
                    else
                    {
                        recoveryMarginTime += 6.608E-6;
                    }
                }
            }

            // The previous acquisition's last power accumulation is compared with the current
            // acquisition's first, because those are the ones adjacent in time.
            SacqListSeqPowerAccConfig prevPower = null;
            SacqListSeqPowerAccConfig curPower = null;

            if (prevAcqConfig.NumPowerAccumulations > 0)
            {
                prevPower = prevAcqConfig.PowerAccumulations[prevAcqConfig.NumPowerAccumulations - 1];
            }

            if (curAcqConfig.NumPowerAccumulations > 0)
            {
                curPower = curAcqConfig.PowerAccumulations[0];
            }

            // Filter reload time scales with tap count at 1.536e-5 s per 256 taps, so 512 taps add
            // 30.72 µs. The IQ filter is charged only when the power-filter branch does not apply.
            if ((curPower != null && curPower.ChannelFilterShape != ChannelFilterShapeEnum.NONE)
                && (prevPower == null || !PowerChannelFilterEquals(prevPower, curPower)))
            {
                recoveryMarginTime += 1.536E-5 * curPower.ChannelFilterTapCount / 256d;
            }
            else if (curAcqConfig.ChannelFilterShape != ChannelFilterShapeEnum.NONE)
            {
                if (!IQChannelFilterEquals(prevAcqConfig, curAcqConfig))
                {
                    recoveryMarginTime += 1.536E-5 * curAcqConfig.ChannelFilterTapCount / 256d;
                }

            }

            // This fixed term is added to every margin, whatever changed.
            recoveryMarginTime += 2.16E-5;

            double synthRecover = 0.0;

            // Synthesizer recovery is only needed on a frequency change. Because it overlaps the
            // other recovery steps, only the larger of the two is used below.
            if (curAcqConfig.CenterFrequency != prevAcqConfig.CenterFrequency)
            {
                synthRecover += 2E-4;
            }

            // Example: 80 µs previous trigger transit, a 130 µs margin against 200 µs of synth
            // recovery, and 20 µs current transit give 300 µs.
            double minRecoveryTime = prevIqTriggerPowerTransitDelay +
                                     Math.Max(recoveryMarginTime, synthRecover) +
                                     curTransitDelay;

            // The checks below run only when the previous acquisition's recovery is shorter than
            // the computed minimum.
            if (prevAcqConfig.AcquisitionRecovery < minRecoveryTime)
            {
                // See if mute recovery be reduced by having the prev recovery wait for the digitizer is actually stopped in hw
                if (pwrPreSettingNeeded)
                {
                    // The mute will be pre-applied not by the calibrator handling RDP acquisition recovery
                    curAcqConfig.PreApplyNeeded = true;
                    // A pre-applied mute no longer counts against the recovery gap, so its share
                    // is removed and the minimum is recomputed.
                    recoveryMarginTime -= 8.192E-5;
                    
                    // Check to see that enough recovery time is now available
                    minRecoveryTime = prevIqTriggerPowerTransitDelay +
                                      Math.Max(recoveryMarginTime, synthRecover) +
                                      curTransitDelay;
                    if (prevAcqConfig.AcquisitionRecovery >= minRecoveryTime)
                    {
                        return;
                    }
                }

                // When the acquisitions can be merged, both flags are set before the recovery
                // check. If the check then fails, the method throws with the flags left set.
                if (CanCombine(prevAcqConfig, curAcqConfig))
                {
                    // Can be combined into a single acquisition by the receiver resource sharing code
                    prevAcqConfig.CombinedWithNext = true;
                    acqConfig[acqIndex].CombinedWithPrevious = true;

                    //transitting back to the power channel is not required
                    minRecoveryTime = Math.Max(recoveryMarginTime, synthRecover);
                    if (prevAcqConfig.AcquisitionRecovery >= minRecoveryTime)
                    {
                        return;
                    }
                }

                // Discount the delay adjustment if we exited with an error
                minRecoveryTime -= prevAcqConfig.RecoveryAdjustment;

                // The message reports the acquisition index and the last computed minimum, reduced
                // by the previous acquisition's RecoveryAdjustment.
                throw new Exception(string.Format("The recovery time at acquisition #{0} is less " +
                                                  "than the minimum acquisition recovery time {1}",
                                                  acqIndex, minRecoveryTime));
            }
        }

        /// <summary>
        /// Acquisitions can be merged only when the current one is untriggered and both share
        /// centre frequency, capture type, sample rate and IQ filter. For power accumulations,
        /// either both have none, or both have some whose first entries match in sample rate and
        /// power filter. Later accumulations are not compared.
        /// </summary>
        private bool CanCombine(SacqListSeqAcqConfig prevAcqConfig, SacqListSeqAcqConfig acqConfig)
        {
            if (acqConfig.TriggerConfig.TriggerType != TriggerSource.NoTrigger ||
                prevAcqConfig.CenterFrequency != acqConfig.CenterFrequency ||
                prevAcqConfig.CaptureType != acqConfig.CaptureType ||
                prevAcqConfig.SampleRate != acqConfig.SampleRate ||
                !IQChannelFilterEquals(prevAcqConfig, acqConfig))
            {
                return false;
            }

            if (prevAcqConfig.NumPowerAccumulations == 0)
            {
                return acqConfig.NumPowerAccumulations == 0;
            }
            else if (acqConfig.NumPowerAccumulations == 0)
            {
                return false;
            }


            // Sample rates must match. Windowing is ignored.
            SacqListSeqPowerAccConfig prevPowerAccum = prevAcqConfig.PowerAccumulations[0];
            SacqListSeqPowerAccConfig curPowerAccum = acqConfig.PowerAccumulations[0];
            return prevPowerAccum.SampleRate == curPowerAccum.SampleRate && PowerChannelFilterEquals(prevPowerAccum, curPowerAccum);
        }

        /// <summary>
        /// Two IQ filters count as equal when their shapes match, and then: NONE needs nothing
        /// more, MANUAL needs the same tap count, delay and every tap value, and any other shape
        /// needs the same tap count, alpha and bandwidth.
        /// </summary>
        private bool IQChannelFilterEquals(SacqListSeqAcqConfig iqConfig1, SacqListSeqAcqConfig iqConfig2)
        {
            if (iqConfig1.ChannelFilterShape != iqConfig2.ChannelFilterShape)
            {
                return false;
            }

            if (iqConfig1.ChannelFilterShape == ChannelFilterShapeEnum.NONE)
            {
                return true;
            }

            if (iqConfig1.ChannelFilterTapCount != iqConfig2.ChannelFilterTapCount)
            {
                return false;
            }

            if (iqConfig1.ChannelFilterShape == ChannelFilterShapeEnum.MANUAL)
            {
                if (iqConfig1.ChannelFilterDelay != iqConfig2.ChannelFilterDelay)
                {
                    return false;
                }

                // The tap loop is only reached after the tap counts were found equal, so both tap
                // arrays are read over the same range.
                for (int tapIdx = 0; tapIdx < iqConfig1.ChannelFilterTapCount; tapIdx++)
                {
                    if (iqConfig1.ChannelFilterTaps[tapIdx] != iqConfig2.ChannelFilterTaps[tapIdx])
                    {
                        return false;
                    }
                }

                return true;
            }

            return iqConfig1.ChannelFilterAlpha == iqConfig2.ChannelFilterAlpha &&
                   iqConfig1.ChannelFilterBandwidth == iqConfig2.ChannelFilterBandwidth;
        }

        /// <summary>
        /// ADC-direct capture always returns false and FullBit returns true. Auto returns true when
        /// 14 + log4(200e6 / (2 × sampleRate)) is at most 16, which means sampleRate ≥ 6.25 MHz: 10
        /// MHz gives 15.66 (true) and 1 MHz gives 17.32 (false). Any other packing value returns
        /// false.
        /// </summary>
        private bool BitPacking32Bits(CaptureBitPackingEnum requestedPacking, double sampleRate, bool adcDirect)
        {
            bool buffer32Bits = false;

            if (adcDirect)
            {
                buffer32Bits = false;
            }
            else if (requestedPacking == CaptureBitPackingEnum.FullBit)
            {
                buffer32Bits = true;
            }
            else if (requestedPacking == CaptureBitPackingEnum.Auto)
            {
                const double IfBw1sample = 200E6;
                buffer32Bits = 14 + Math.Log(IfBw1sample / (2 * sampleRate)) /
                               Math.Log(4) <= 16;
            }

            return buffer32Bits;
        }

        /// <summary>
        /// Sizes m_rawPowerData for every power output sample from startAcqIndex through
        /// endAcqIndex inclusive, then reads digitizer channel 0 into it. Each sample takes two
        /// Int32 words, the low and high halves of a 64-bit sum.
        /// </summary>
        private void ReadPowerData(Int32 startAcqIndex, Int32 endAcqIndex, AbortHandler abortHandler)
        {
            Int32 dataIndex = 0;
            for (Int32 aindex = startAcqIndex; aindex <= endAcqIndex; aindex++)
            {
                SacqListSeqAcqConfig acqConfig = m_Config.Acquisitions[aindex];
                for (Int32 pwrindex = 0; pwrindex < acqConfig.NumPowerAccumulations; pwrindex++)
                {
                    dataIndex += acqConfig.PowerAccumulations[pwrindex].OutSampleCount;
                }
            }

            // Acquisitions in the range that have no power accumulations add nothing to the size,
            // so the buffer holds only power samples.
            m_rawPowerData = new Int32[dataIndex * 2];
            var dataBuffer = new ArraySegment<Int32>(m_rawPowerData, 0, m_rawPowerData.Length);
            m_receiver.Digitizer.GetRawData(0, dataBuffer);
        }

        /// <summary>
        /// Starts recording, runs the sequence-prepared callback, and when acquisition 0 is
        /// triggered blocks until the RF burst stop event or an abort. Returns BLD_MEAS_ABORTED if
        /// an abort is seen before or after the start, or during the wait.
        /// </summary>
        private SacqReturnCODE ArmTrigger(AbortHandler abortHandler)
        {
            if (abortHandler.abortRequested())
            {
                return SacqReturnCODE.BLD_MEAS_ABORTED;
            }

            // The flag is set before the recording starts, so it is already true if the following
            // abort check returns early.
            m_recordingStarted = true;

            m_receiver.RecordingControl.Start(Int32.MaxValue, false);
            // Cal functions can operate after receiver records, such as cal compare.
            // They need the receiver settings to remain writable
            m_SequencePreparedDelegate(null, null);

            if (abortHandler.abortRequested())
            {
                return SacqReturnCODE.BLD_MEAS_ABORTED;
            }

            // A SequenceDone wait left over from a previous run is removed before a new one can be
            // registered.
            if (m_waitEventRunState1 != null)
            {
                m_receiver.CoreEvents.RemoveSignal(m_waitEventRunState1);
                m_waitEventRunState1 = null;
            }
            ICoreWaitObject waitEvent = null;
            // Only the first acquisition's trigger type decides whether to wait. The SequenceDone
            // wait registered here stays active until DoneWithHw or the next ArmTrigger removes
            // it.
            bool trigger = (m_Config.Acquisitions[0].TriggerConfig.TriggerType != TriggerSource.NoTrigger);

            // If the trigger type is RF Burst then we have to wait for trigger before 
            // using the digitizer events
            if (trigger)
            {
                // Both waits are registered before SetUserEvent2 is raised.
                waitEvent = m_receiver.CoreEvents.RegisterWaitForEvent(DigitizerEventBits.RfBurstStop);
                m_waitEventRunState1 = m_receiver.CoreEvents.RegisterWaitForEvent(DigitizerEventBits.SequenceDone);
            }

            m_receiver.Digitizer.SetUserEvent2();

            if (trigger)
            {
                // Wait for trigger event
                try
                {
                    Boolean alreadyAborted = false;

                    // The wait has no timeout. Only the event or the abort event handed over by
                    // the abort handler can end it.
                    AutoResetEvent abortEvent = abortHandler.getAbortEvent(ref alreadyAborted);

                    m_receiver.CoreEvents.WaitForEvent(waitEvent, Timeout.Infinite, abortEvent);
                }
                catch (Agilent.ModularInstruments.Core.Utility.WaitForEventAbortException)
                {
                    // An abort during the wait also aborts the recording before returning.
                    m_receiver.RecordingControl.Abort();
                    return SacqReturnCODE.BLD_MEAS_ABORTED;
                }
                finally
                {
                    // The finally block runs on success and on abort alike, so the abort event is
                    // always handed back and the burst-stop wait is always removed.
                    abortHandler.releaseAbortEvent();
                    m_receiver.CoreEvents.RemoveSignal(waitEvent);
                }
                // Resources need to be available again in waiting
                SignalWaitForTriggerState(true);
            }

            // -1 means no acquisition's power data has been read yet, so AutoRetrieval scans from
            // index 0.
            m_powerReadAcqIndex = -1;

            // In the 1 pass cal, if the first acq is power only
            // and it has no recovery time, results were lost.
            m_nextResultAcqIndex = 0;

            ((SacqBaseResult)m_Result).ADCOverRange = false;

            // The whole-result ADCOverRange flag is cleared here because GetPowerAccResult only
            // ORs clipping into it.
            return SacqReturnCODE.NO_ERROR;
        }

        /// <summary>
        /// Fills result metadata for every acquisition from m_nextResultAcqIndex on and reads all
        /// power data not yet read. It then waits on UserEvent2 until an abort or until user
        /// register 3 holds the Abort command. Returns false if power conversion or a wait fails.
        /// </summary>
        private bool AutoRetrieval(AbortHandler abortHandler)
        {
            ((SacqBaseResult)m_Result).ActualIFType = IFTypes.IF_TYPE_IQ;
            for (Int32 index = m_nextResultAcqIndex; index < m_Config.NumAcquisitions; index++)
            {
                ((SacqBaseResult)m_Result.Acquisitions[index]).PreviewOnly = false;
                ((SacqBaseResult)m_Result.Acquisitions[index]).AcquiredPoints = m_Config.Acquisitions[index].AcquisitionPoints;
                ((SacqBaseResult)m_Result.Acquisitions[index]).ActualIFBW = m_Config.Acquisitions[index].IFBW;
                ((SacqBaseResult)m_Result.Acquisitions[index]).ActualSamplePeriod = m_Config.Acquisitions[index].SampleTime;

                // m_RxGainCompensation must have an entry for every acquisition index in the
                // configuration.
                m_Result.Acquisitions[index].ActualGainCompensation = m_RxGainCompensation[index];

                for (Int32 pwrIndex = 0; pwrIndex < m_Config.Acquisitions[index].NumPowerAccumulations; pwrIndex++)
                {
                    m_Result.Acquisitions[index].PwrAccResults[pwrIndex].ActualIFBW = m_Config.Acquisitions[index].PowerAccumulations[pwrIndex].IFBW;
                    m_Result.Acquisitions[index].PwrAccResults[pwrIndex].ActualSamplePeriod = m_Config.Acquisitions[index].PowerAccumulations[pwrIndex].SampleTime;
                }
            }

            // Example: with four acquisitions and power for acquisition 1 already read, the scan
            // starts at 2. If acquisition 2 has no power, acquisitions 3 to 3 are read. If it
            // does, 2 to 3 are read as one block.
            if (m_powerReadAcqIndex < (m_Config.NumAcquisitions - 1))
            {
                for (Int32 acqIndex = m_powerReadAcqIndex + 1; acqIndex < m_Config.NumAcquisitions; acqIndex++)
                {
                    if (m_Config.Acquisitions[acqIndex].NumPowerAccumulations > 0)
                    {
                        // The read always runs to the last acquisition, so one block and one
                        // conversion cover all remaining power data. The loop stops after its
                        // first read.
                        Int32 endAcqIndex = m_Config.NumAcquisitions - 1;
                        ReadPowerData(acqIndex, endAcqIndex, abortHandler);
                        if (this.GetPowerAccResult(acqIndex, endAcqIndex, abortHandler))
                        {
                            break;
                        }

                        return false;
                    }
                }
            }

            // The previous UserEvent2 wait is removed before a new one is registered for this wait
            // loop.
            m_receiver.CoreEvents.RemoveSignal(m_waitEventUser);

            m_waitEventUser = m_receiver.CoreEvents.RegisterWaitForEvent(DigitizerEventBits.UserEvent2);
            Int32 timeout = Timeout.Infinite;
            bool alreadyAborted = false;

            // The loop exits on an abort request or when user register 3 holds the Abort command.
            // Each pass takes the abort event and releases it. An abort ends the wait and the loop
            // rechecks; any other wait error fails the retrieval.
            while (!abortHandler.abortRequested() && m_receiver.Digitizer.ReadUserRegister(3) != ((int)DigitizerCommand.Abort))
                try
                {
                    // Each pass takes the abort event and hands it back in finally, even when the
                    // wait throws.
                    AutoResetEvent waitAbortEvent = abortHandler.getAbortEvent(ref alreadyAborted);
                    m_receiver.CoreEvents.WaitForEvent(m_waitEventUser, timeout, waitAbortEvent);
                }
                catch (Agilent.ModularInstruments.Core.Utility.WaitForEventAbortException) { }
                catch (Exception) { return false; }
                finally
                {
                    abortHandler.releaseAbortEvent();
                }

            return true;
        }

        /// <summary>
        /// Copies one acquisition's configuration into its result and stores its IQ trigger offset.
        /// If the acquisition has power accumulations, reads and converts its power data. Advances
        /// m_nextResultAcqIndex so that AutoRetrieval skips acquisitions already filled.
        /// </summary>
        private SacqReturnCODE FillAcqResult(int acqIndex, AbortHandler abortHandler)
        {
            SacqListSeqAcqResult acqResult = m_Result.Acquisitions[acqIndex];
            SacqListSeqAcqConfig acqConfig = m_Config.Acquisitions[acqIndex];

            // Fill in the acq result info
            ((SacqBaseResult)m_Result).ActualIFType = IFTypes.IF_TYPE_IQ;
            ((SacqBaseResult)acqResult).PreviewOnly = false;
            ((SacqBaseResult)acqResult).AcquiredPoints = acqConfig.AcquisitionPoints;
            ((SacqBaseResult)acqResult).ActualIFBW = acqConfig.IFBW;
            ((SacqBaseResult)acqResult).ActualSamplePeriod = acqConfig.SampleTime;

            acqResult.ActualGainCompensation = m_RxGainCompensation[acqIndex];

            double unused1Sec;
            double acqTimeOffsetSec;
            // Only the second out value, the acquisition time offset, is kept and used as the
            // trigger offset.
            GetTriggerAdjustments((Int32)DigitizerChannelIndex.IQ,
                                  acqConfig.CaptureSegment,
                                  acqResult.CaptureSettings,
                                  out unused1Sec, out acqTimeOffsetSec);

            acqResult.TriggerOffset = acqTimeOffsetSec;
            
            if (acqConfig.NumPowerAccumulations > 0)
            {
                for (Int32 pwrIndex = 0; pwrIndex < m_Config.Acquisitions[acqIndex].NumPowerAccumulations; pwrIndex++)
                {
                    m_Result.Acquisitions[acqIndex].PwrAccResults[pwrIndex].ActualIFBW = m_Config.Acquisitions[acqIndex].PowerAccumulations[pwrIndex].IFBW;
                    m_Result.Acquisitions[acqIndex].PwrAccResults[pwrIndex].ActualSamplePeriod = m_Config.Acquisitions[acqIndex].PowerAccumulations[pwrIndex].SampleTime;
                }

                // The index is recorded before the read, so AutoRetrieval skips this acquisition
                // even if the conversion below fails.
                m_powerReadAcqIndex = acqIndex;
                ReadPowerData(m_powerReadAcqIndex, m_powerReadAcqIndex, abortHandler);
                // A failed conversion is reported as BLD_MEAS_ABORTED, and m_nextResultAcqIndex is
                // not advanced.
                if (!GetPowerAccResult(m_powerReadAcqIndex, m_powerReadAcqIndex, abortHandler))
                {
                    return SacqReturnCODE.BLD_MEAS_ABORTED;
                }
            }

            m_nextResultAcqIndex = acqIndex + 1;
            return SacqReturnCODE.NO_ERROR;
        }

        /// <summary>
        /// Converts the 64-bit power sums in m_rawPowerData into one dB value per power
        /// accumulation and writes each into DefaultData. It also ORs the clipping bits into the
        /// accumulation, acquisition and whole-result ADCOverRange flags. It must follow
        /// ReadPowerData for the same range, and any exception, such as an index beyond the buffer,
        /// returns false.
        /// </summary>
        private bool GetPowerAccResult(Int32 startAcqIndex, Int32 endAcqIndex, AbortHandler abortHandler)
        {
            try
            {
                // DefaultData holds accumulations from all acquisitions in order, so the start
                // position is the number of accumulations in acquisitions before startAcqIndex.
                Int32 powerAccIndex = 0;
                Int32 tmpAcqIndex;

                for (tmpAcqIndex = 0; tmpAcqIndex < startAcqIndex; tmpAcqIndex++)
                {
                    powerAccIndex += m_Config.Acquisitions[tmpAcqIndex].NumPowerAccumulations;
                }

                const Int32 FrontEndGain = 65536; // m_IFgain = IFAnaloggain(32768) * IFDigitalgain(2) = 65536
                // 2^(-62)
                const Double pwrSampleGaineVal = 2.168404344971009E-19;
                // 65536 × 2^-62 equals 2^-46 and is the factor that turns a raw 64-bit sum into
                // linear power.
                const Double IPAdcScaling = FrontEndGain * pwrSampleGaineVal;
                // The raw buffer covers only the read range, so its index starts at 0, unlike
                // powerAccIndex.
                Int32 dataIndex = 0;

                for (Int32 highLevelAcqIndex = startAcqIndex; highLevelAcqIndex <= endAcqIndex; highLevelAcqIndex++)
                {
                    SacqListSeqAcqConfig acqConfig = m_Config.Acquisitions[highLevelAcqIndex];
                    for (Int32 pwrIndex = 0; pwrIndex < acqConfig.NumPowerAccumulations; pwrIndex++)
                    {
                        SacqListSeqPowerAccConfig pwrAccConfig = acqConfig.PowerAccumulations[pwrIndex];

                        // Assuming that sum variable is only one 8Byte 
                        // Also, assuming that sum is the summation of power itself so not log scaled.
                        Double sumV = 0;

                        // Size of the summation variable is 8bytes, data is used in 2 Dwords.
                        Boolean clippingFlag = false;
                        // The input level is applied as 10^((L - 10) / 10), and the same 10 dB is
                        // added back at the end. The result is therefore 10·log10(mean(raw ×
                        // 2^-46)) + L dB.
                        Double feVal_dB = 10.0;

                        // m_ActualRfInputLevelInDB must have an entry for every acquisition in the
                        // range.
                        Double rfInputLevel = Math.Pow(10, (m_ActualRfInputLevelInDB[highLevelAcqIndex] - 10.0) / 10.0);
                        for (int sampleIndex = 0; sampleIndex < pwrAccConfig.OutSampleCount; sampleIndex++)
                        {
                            // The low word goes through UInt32 so that its sign bit does not spill
                            // into the upper half. Any sign extension of the high word is shifted
                            // out past bit 63.
                            UInt64 data = (UInt32)m_rawPowerData[dataIndex] |
                                          (((UInt64)m_rawPowerData[dataIndex + 1]) << 32);
                            dataIndex += 2;
                            sumV += data * IPAdcScaling * rfInputLevel;
                            // Bit 0 of each raw sum flags clipping. One flagged sample marks the
                            // accumulation, its acquisition and the whole result as over range.
                            clippingFlag |= ((data & 0x0000000000000001) != 0x0);
                        }

                        // final summation is devided by number of power samples
                        sumV = sumV / pwrAccConfig.PwrAccSamples;

                        // mesuring result pwr calculate
                        Double retVal = (10.0 * Math.Log10(sumV)) + feVal_dB;
                        ((DSPSignal)m_Result.Signal).DefaultData[powerAccIndex] = retVal;
                        // If every sum is zero, Math.Log10 returns negative infinity, and that
                        // value is stored without raising an error.
                        powerAccIndex++;

                        // Acquisition and whole-result flags are only ever ORed here and are
                        // cleared elsewhere, in ArmTrigger for the whole result.
                        m_Result.Acquisitions[highLevelAcqIndex].PwrAccResults[pwrIndex].ADCOverRange = clippingFlag;
                        SacqListSeqAcqResult acqResult = m_Result.Acquisitions[highLevelAcqIndex];
                        ((SacqBaseResult)acqResult).ADCOverRange = ((SacqBaseResult)acqResult).ADCOverRange | clippingFlag;
                        ((SacqBaseResult)m_Result).ADCOverRange = ((SacqBaseResult)m_Result).ADCOverRange | clippingFlag;
                    }
                }
            }
            catch (Exception) { return false; }

            // Returns true once every accumulation in the range has been written without an
            // exception.
            return true;
        }

        /// <summary>
        /// Stops the digitizer and recording, makes sure user register 3 holds Abort, and blocks
        /// until recording finishes. It then clears the waiting-for-trigger status and releases
        /// resources. The same register value also ends AutoRetrieval's wait loop. Returns true on
        /// every path that completes.
        /// </summary>
        private bool DoneWithHw()
        {
            bool success = true;

            // Removes the SequenceDone wait that ArmTrigger left registered for triggered
            // sequences.
            if (m_waitEventRunState1 != null)
            {
                m_receiver.CoreEvents.RemoveSignal(m_waitEventRunState1);
                m_waitEventRunState1 = null;
            }

            if (m_receiver != null)
            {
                m_receiver.Digitizer.Stop();
                m_receiver.RecordingControl.Record = false;
                // The Abort command is written and applied only when the register does not already
                // hold it.
                if (m_receiver.Digitizer.ReadUserRegister(3) != ((int)DigitizerCommand.Abort))
                {
                    m_receiver.Digitizer.WriteUserRegister(3, ((int)DigitizerCommand.Abort));
                    m_receiver.Apply(true);
                }


                int errorCode;
                int severityLevel;
                // The wait has no timeout, and the error code and severity it returns are not
                // acted on here.
                m_receiver.RecordingControl.WaitUntilFinished(Timeout.Infinite, out errorCode, out severityLevel);

            }
            // The status is cleared and resources released even when there is no receiver.
            base.StatusReporter.SetWaitingForTrigger(false);

            ReleaseResources();

            return success;
        }

        #endregion
    }
}
