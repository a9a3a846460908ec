using System;
using System.Collections.Generic;
using System.Threading;
using HADS;
using HADS.SigAcq;
using Agilent.Physics;
using Agilent.ModularInstruments.M9214.MoonstoneAPI;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.M9214.MoonstoneAPI.Filter;
using Agilent.SAPhysics;
using Agilent.SAPhysics.PowerRanging;
using Agilent.SAPhysics.FixedTunedAcquisition;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;

namespace Agilent.ObtPhysics
{
    public partial class PimB2Receiver : PimObject, IPimReceiver, IPimDiagAccess, IPimSharingResources, ICapability
    {
        public SacqReturnCODE SetupIQPairs(FixedTunedAcquisitionParameters input, SacqResolvedSettings resolvedSettings, AbortHandler abortHandler)
        {

            // if optimal IF BW is not being used, then adjust the antialiasing filter settings.
            if (!input.ArbitrarySampleRate)
            {
                // This runs before the inputs are stored, because it writes the derived channel
                // filter values back into the same input object that later setup steps read.
                this.AdjustChannelFilterSettings(input, resolvedSettings);
            }

            // keep the resolved settings and inputs around in case they need to be used in subsequent methods
            this.m_resolvedSettings = resolvedSettings;
            // SetupIQAcquisition and RetrieveIQResults read these fields, so this method must run
            // before them.
            this.m_inputs = input;

            // check for abort
            if (abortHandler.abortRequested())
            {
                return SacqReturnCODE.SACQ_API_ABORT;
            }

            // switch off multi capture mode because it my have been left on by a previous measurement
            this.m_receiver.Digitizer.MultiCaptureMode = false;

            // check the center frequency.
            double frequency = this.m_inputs.CenterFrequency;
            // The frequency is checked before any hardware or correction change, so an
            // out-of-range request leaves the receiver untouched.
            if (!this.m_receiver.TransceiverModule.CheckFrequency(frequency))
            {
                HadsErrorBuilder.Instance.insertError(7, "Parameter", "Value Out Of Range", "CenterFrequency is outside of licensed bands");
                return SacqReturnCODE.SACQ_API_PARAM_RANGE;
            }

            // Did we get a gain setup
            ApplyAllExternalCorrections(input);

            // Calculate the total RF attenuation.
            double totalAttenuation = 0.0;
            // Attenuation is only summed for stages that are not bypassed; with both bypassed, the
            // total is 0 dB.
            totalAttenuation += (this.m_inputs.MechanicalAttenuatorBypass) ? 0.0 : this.m_inputs.MechAttenuation;
            totalAttenuation += (this.m_inputs.ElecAttBypass) ? 0.0 : this.m_inputs.ElecAttenuation;

            // save the MPA option setting in a temporary variable
            bool useExternalSwitchBox = m_inputs.UseExternalSwitchBox;

            // Each option is set from its own bit of SignalPathOptimization, so both can be on at
            // once, and neither is on when the flags are zero.
            m_receiver.EmhencePhoisNoise = (m_inputs.SignalPathOptimization & (SignalPathOptimization.NOISE)) != 0;
            m_receiver.ImageProtectionEnabled = (m_inputs.SignalPathOptimization & (SignalPathOptimization.MIXER_POWER)) != 0;

            // set up and apply the settings to the receiver module.
            this.SetupSignalPath(this.m_inputs.CenterFrequency, this.m_inputs.FrontEndSetup, totalAttenuation, this.m_inputs.SignalInput, resolvedSettings.IfBandwidth, 1.0 / resolvedSettings.SamplePeriod, useExternalSwitchBox);

            // apply the receiver settings
            this.m_receiver.Apply();

            // SetRxRange will call Apply() of the MPA, Don't do it again here.
            if (useExternalSwitchBox)
            {
                // The MPA is set up only after the receiver Apply, using the preamp level chosen
                // in ApplyAllExternalCorrections.
                int Rx = (int)m_inputs.ExternalRxInSwitch;
                Mpa.SetupRx(Rx, m_MpaPreampLevel);
            }

            // and return if this step was successful.
            return SacqReturnCODE.SACQ_API_SUCCESS;
        }

        private void AdjustChannelFilterSettings(FixedTunedAcquisitionParameters input, SacqResolvedSettings resolvedSettings)
        {
            // copy Autogenrated ChannelFilter settings
            if (input.FilterShape == RBWType.GAUSSIAN)
            {
                // Use M9000 default settings and insert HADS shape names
                input.ChannelFilterShape = ChannelFilterShapeEnum.CHP344ERMS2LRPFSCHAN;
                // Bandwidth is normalized to the sample rate, as a fraction of it.
                input.ChannelFilterBandwidth = resolvedSettings.IfBandwidth * resolvedSettings.SamplePeriod;
                input.ChannelFilterAlpha = 0.20;
            }
            else if (input.FilterShape == RBWType.FLATTOP)
            {
                // Alpha is fixed rather than taken from the input; with it, (1 + alpha) / (1 -
                // alpha) = (138/99) / (60/99) = 2.3 is the noise bandwidth expansion checked
                // below.
                double alpha = 39.0 / 99.0;    // fix alpha due to FW filter taps=64;
                double flatTopNiquistNoise = (1 + alpha) / (1 - alpha);
                // Check if the adjusted filter alpha input by the user
                // makes the bandwidth greater than 100%
                if ((flatTopNiquistNoise * resolvedSettings.IfBandwidth * resolvedSettings.SamplePeriod) <= 1)
                {
                    // set filter bandwidth to flatTopBandwidth/filterBWRatio
                    // in order to optimize system BW to flat top BW
                    double filterBW = resolvedSettings.IfBandwidth * resolvedSettings.SamplePeriod * sm_flatTopBwRatio;
                    input.ChannelFilterShape = ChannelFilterShapeEnum.CUSTOMERRMS;
                    input.ChannelFilterBandwidth = filterBW;
                    input.ChannelFilterAlpha = alpha;
                    input.ChannelFilterTapCount = FindShortNiquistTaps(input.ChannelFilterBandwidth, input.ChannelFilterAlpha);
                }
            }
        }

        private int FindShortNiquistTaps(double filterBW, double filterAlpha)
        {
            // Tap count grows as bandwidth times alpha shrinks, and is then clamped to the short
            // Nyquist limits, so the result is always within
            // sm_minimumShortNyquistTaps..sm_maximumShortNyquistTaps. A zero bandwidth or alpha
            // makes the division infinite, and the clamp then yields the maximum.
            int calculatedTaps = (int)(Math.Ceiling(sm_filterConstant / (filterBW * filterAlpha)));

            // check filter taps to be within limits
            if (calculatedTaps <= sm_minimumShortNyquistTaps)
            {
                calculatedTaps = sm_minimumShortNyquistTaps;
            }
            else if (calculatedTaps >= sm_maximumShortNyquistTaps)
            {
                calculatedTaps = sm_maximumShortNyquistTaps;
            }
            return calculatedTaps;
        }

        private const string MPA = "Mpa";

        private void ApplyAllExternalCorrections(FixedTunedAcquisitionParameters input)
        {
            ModularFrontEndSetup rangeSetup = null;
            rangeSetup = input.FrontEndSetup as ModularFrontEndSetup;

            // Delete Old External Corrections.
            m_receiver.SetupFixtureLoss(false, true, (int)ExternalFixtureLossMask.RANGE_DEPENDENT_CORRECTIONS);
            m_receiver.ExternalFixtureLoss.RemoveSafely(MPA);

            // Apply External Corrections
            if (!IsFixtureLossCurrent(rangeSetup))
            {
                // Tables are cleared even when rangeSetup is null, so a setup without a front end
                // clears any older corrections.
                m_receiver.ExternalFixtureLoss.Clear();
                // Vector Signal Setup File support
                if (rangeSetup != null)
                {
                    AddExtAmpCorrection(rangeSetup);
                    AddExternalAttenAmpCorrection(rangeSetup);
                }
                //update all flat response tables loaded
                ExternalAmpCorManager.Instance.SetRxLoadedTables();
            }

            // setup external amp correction and load Mpa rangeSetup
            if (input.UseExternalSwitchBox)
            {
                // mark MpaBsm for update if RefTemp changes.
                Mpa.UpdateRxTemperature();
                double fixtureCorrection = 0.0;
                // The fixture offset at the center frequency is subtracted from the requested
                // power so that the preamp range is chosen on the level that reaches the MPA. For
                // example, 0 dBm with a 2 dB offset looks up -2 dBm.
                m_receiver.ExternalFixtureLoss.GetOffset(input.CenterFrequency, out fixtureCorrection);
                double lookupLevel = 0.0;
                if (rangeSetup != null)
                {
                    // this formula has to adjust for the external fixture correction, since
                    // we don't want it to be too early or too late.  The external fixture correction is a nominal number
                    // like normal cable losses, and it is here to figure out which range we should use
                    lookupLevel = rangeSetup.InputPower - fixtureCorrection;
                }
                else
                {
                    // -10 dBm is an arbitary number that HADS has choosen for arbitary level non range specific measurements
                    lookupLevel = -10.0 - fixtureCorrection;
                }
                // This chooses the preamp level that is stored for Mpa.SetupRx in SetupIQPairs;
                // the flatness table below must use the same level.
                Mpa.GetRxPreampAutoRange(input.CenterFrequency, lookupLevel, out m_MpaPreampLevel);
                double[] freq;
                double[] gainOffset;
                Mpa.GetRxRfFlatnessTable(input.CenterFrequency, (int)input.ExternalRxInSwitch, m_MpaPreampLevel,
                    out freq, out gainOffset);
                // The MPA table goes in under its own name, so the RemoveSafely at the top of this
                // method can take it out again on the next setup.
                m_receiver.ExternalFixtureLoss.SetTable(MPA, freq, gainOffset);
                m_receiver.ExternalFixtureLoss.Enabled = true;
            }
        }

        /// <summary> Check if the current loaded external fixture loss tables are valid for the current measurement setup.</summary>
        /// <param name="rangeSetup">Capability setup description used by a capability.</param>       
        /// <returns>Return true if the current loaded external fixture loss tables are valid for the current measurement setup</returns>
        private bool IsFixtureLossCurrent(ModularFrontEndSetup rangeSetup)
        {
            string[] extAmpCorIDs = null;
            double externalAtten = 0.0;
            // The expected table count is the number of correction IDs, plus one when a nonzero
            // external attenuation is in use.
            int rangeSetupExtCorrectionCount = 0;

            if (rangeSetup != null)
            {
                if (rangeSetup.ExtAmpCorIDs != null)
                {
                    extAmpCorIDs = rangeSetup.ExtAmpCorIDs;
                    rangeSetupExtCorrectionCount = extAmpCorIDs.Length;
                }
                externalAtten = rangeSetup.ExternalAtten;
                if (externalAtten != 0.0)
                {
                    rangeSetupExtCorrectionCount++; // external atten
                    try
                    {
                        double extAtten = 0.0;
                        // Only the first point of the attenuator table is read;
                        // AddExternalAttenAmpCorrection writes a single point, so that point holds
                        // the whole value.
                        m_receiver.ExternalFixtureLoss.GetTableOffset(EXTERNAL_ATTEN_TABLE_NAME, 0, out extAtten);
                        if (extAtten != externalAtten)
                        {
                            return false;
                        }
                    }
                    catch
                    {    //EXTERNAL_ATTEN_TABLE_NAME is NOT IN SETUP
                        return false;
                    }
                }
            }

            List<string> enbTableNames = m_receiver.ExternalFixtureLoss.GetEnabledTables();
            {
                // number of correction tables enabled
                if (enbTableNames.Count != rangeSetupExtCorrectionCount)
                {
                    return false;
                }

                // no range setup corrections 
                if (rangeSetupExtCorrectionCount == 0)
                {
                    return true;
                }
            }

            ExternalAmpCorManager extAmpCorManager = ExternalAmpCorManager.Instance;

            if (extAmpCorIDs != null)
            {
                // A file referenced in the preset file may have changed since
                // last loaded the table.  Force MIN to reload all tables
                if (extAmpCorManager.RxModifedSinceLoad)
                {
                    return false;
                }

                foreach (string id in extAmpCorIDs)
                {
                    if (enbTableNames.Contains(id) == false)
                    {
                        return false;
                    }
                }
            }

            //matched IDs,hence don't destroy it.
            return true;
        }

        /// <summary> Sets the External Fixture Correction. 
        /// Takes into account any hardware correction that is done due to above deviation  
        ///</summary>
        /// <param name="rangeSetup">Frontend setup.</param>
        private void AddExtAmpCorrection(ModularFrontEndSetup rangeSetup)
        {
            string[] correctionNames = rangeSetup.ExtAmpCorIDs;
            if (correctionNames == null || correctionNames.Length == 0)
            {
                return;
            }

            ExternalAmpCorManager extAmpCorManager = ExternalAmpCorManager.Instance;

            // Disable Fixture Loss Direclty to prevent singal aquired API from throwing framework exception becasue a fixture loss is invalid
            m_receiver.ExternalFixtureLoss.Enabled = false;

            AmplitudeCorrectionData ampCorrectionData;
            foreach (string correctionName in correctionNames)
            {
                ampCorrectionData = extAmpCorManager.GetAmpCorDataByID(correctionName);
                if (ampCorrectionData != null)
                {
                    double[] frequencyCorrections = ampCorrectionData.GetAmpCorFrequency;
                    double[] amplitudeCorrections = ampCorrectionData.GetAmpCorAmplitude;

                    m_receiver.ExternalFixtureLoss.SetTable(correctionName, frequencyCorrections, amplitudeCorrections);
                    m_receiver.ExternalFixtureLoss.Enabled = true;
                }
                else
                {
                    // An unknown ID is reported and skipped, so the tables that follow still load.
                    string insertString = string.Format("Correction table name {0} cannot be found!", correctionName);
                    HadsErrorBuilder.Instance.insertError(7, "Parameter", "Invalid Value", insertString);
                }
            }
        }

        /// <summary>Applies an external attenuator correction.</summary>
        private void AddExternalAttenAmpCorrection(ModularFrontEndSetup rangeSetup)
        {
            double extAtt = rangeSetup.ExternalAtten;
            if (extAtt != 0)
            {
                // This is a single-point table, so the attenuation applies as a flat offset.
                double[] freq = new double[] { 1e6 };
                double[] fltCorr = new double[] { extAtt };
                m_receiver.ExternalFixtureLoss.SetTable(EXTERNAL_ATTEN_TABLE_NAME, freq, fltCorr);
                m_receiver.ExternalFixtureLoss.Enabled = true;
            }
        }

        /// <summary>
        ///Clear the receiver's FeldSpar Mark1.
        ///</summary>
        public void ClearFeldsparMark1()
        {
            this.m_receiver.Digitizer.ClearFeldSparMark1();
        }

        public SacqReturnCODE SetupIQAcquisition(ref int acquisitionID, AbortHandler abortHandler)
        {
            // check for abort
            if (abortHandler.abortRequested())
            {
                acquisitionID = 0;
                return SacqReturnCODE.SACQ_API_ABORT;
            }

            // The only value ever returned is 66, from PIM A documentation
            acquisitionID = 66;

            // This puts the signal path into non-auto-level mode, need this to enable ADC dithering
            this.m_receiver.Digitizer.IfInputLevel = 0.0;
            this.m_receiver.Digitizer.DitherEnable = true;
            this.m_receiver.Digitizer.DitherLevelLarge = false;
            this.m_receiver.Digitizer.DitherRate = 20000000.0; // 20 MHz Max dithering rate

            //switch off multi capture mode to prevent accidentally leaving it ON from a previous measurement
            this.m_receiver.Digitizer.MultiCaptureMode = false;
            
            // First set up all the channel independent acquisition parameters.
            // Bypass the ADC automated range settings
            this.m_receiver.Digitizer.Options = (this.m_inputs.ADCDirect) ? ReceiverOptions.AdcDirect : ReceiverOptions.StandardInputPath;

            // configure the sync modes for the digitizer
            this.m_receiver.Digitizer.SyncMode = SyncModes.MasterModule;
            // With no sync route, FBulletin is used only when a trigger holdoff is set; otherwise
            // there is no sync connection.
            this.m_receiver.Digitizer.SyncConnection = (m_inputs.SyncRoute == SyncConfig.NONE)? 
                ((m_inputs.TriggerHoldoff == 0.0)? SyncConnections.SyncNone: SyncConnections.FBulletin ): SyncConnections.VXISync;

            // set the digitizer settings for channel 0
            //
            // Set up the channel specific settings
            this.m_receiver.Digitizer.Channels[0].BlockSize = this.m_resolvedSettings.NumberOfPoints;
            //adjust block size for nlms and nsum mode
            if (m_inputs.AccumulationMode == AccumulationModeEnum.NONE
                && m_inputs.AccumulationCount > 1
                )
            {
                // In the non-accumulating multi-block case, the requested points are split across
                // AccumulationCount blocks by integer division. For example, 1000 points over 3
                // blocks gives blocks of 333, and the remainder is dropped.
                this.m_receiver.Digitizer.Channels[0].BlockSize =
                    this.m_receiver.Digitizer.Channels[0].BlockSize / m_inputs.AccumulationCount;
            }
            this.m_receiver.Digitizer.Channels[0].OutputDataType = DataTypes.IQFloat;
            this.m_receiver.Digitizer.Channels[0].Accumulation.Mode = AccumulationModes.None;

            // With deep capture, DMA stays on only when fetch-int is enabled; without deep
            // capture, DMA is always on.
            if (this.m_inputs.DeepCapture && this.m_receiver.FetchIntEnabled)
            {
                m_receiver.Digitizer.Channels[0].AutoDataOutput = true; // Enable DMA
            }
            else
            {
                m_receiver.Digitizer.Channels[0].AutoDataOutput = !this.m_inputs.DeepCapture; // Setting this to 'true' enables channel data the immediately transfer (DMA).
            }
            this.m_receiver.Digitizer.Channels[0].BlocksPerCapture = 1;
            this.m_receiver.Digitizer.Channels[0].ContinuousMode = false;
            // setup digitizer bit packing
            this.m_receiver.Digitizer.Channels[0].DataSampleSize = (m_inputs.CaptureBitPacking == CaptureBitPackingEnum.I14ENABLED)?
                DataSizes.SixteenBit: DataSizes.ThirtyTwoBit;


            this.m_receiver.Digitizer.Channels[0].FifoMode = false;
            // The frequency error is corrected with its sign flipped when the downconverter
            // inverts the spectrum.
            this.m_receiver.Digitizer.Channels[0].OffsetFrequency = m_receiver.DownConverter.SpectralInversion ? -m_receiver.DownConverter.FrequencyError : m_receiver.DownConverter.FrequencyError;
            this.m_receiver.Digitizer.Channels[0].InputDataSelect = DataSelection.IFLogCorrectedPostLogCorrection;
            this.m_receiver.Digitizer.Channels[0].OutputDomain = OutputDomains.Time;
            this.m_receiver.Digitizer.Channels[0].SampleRate = 1.0 / m_resolvedSettings.SamplePeriod;
            this.m_receiver.Digitizer.Channels[0].SyncFreeRun = false;
            this.m_receiver.Digitizer.Channels[0].TriggerArmRequired = false;
            this.m_receiver.Digitizer.Channels[0].SampleSelectEnable = false;
            
            //Setup preselector IF channel filter type
            if (m_inputs.ChannelFilterShape != ChannelFilterShapeEnum.NONE)
            {
                if (m_inputs.ChannelFilterShape == ChannelFilterShapeEnum.CUSTOM)
                {
                    // The custom shape code, which TranslateChannelFilterShape does not map.
                    m_receiver.Digitizer.Channels[0].ChannelFilter.Shape = FilterShapes.Custom;
                    m_receiver.Digitizer.Channels[0].ChannelFilter.Delay = m_inputs.ChannelFilterDelay;
                    m_receiver.Digitizer.Channels[0].ChannelFilter.TapCount = m_inputs.ChannelFilterTapCount;
                    m_receiver.Digitizer.Channels[0].ChannelFilter.SetCustomFilterTaps(m_inputs.ChannelFilterTaps);
                }
                else
                {
                    m_receiver.Digitizer.Channels[0].ChannelFilter.Alpha = m_inputs.ChannelFilterAlpha;
                    m_receiver.Digitizer.Channels[0].ChannelFilter.Bandwidth = m_inputs.ChannelFilterBandwidth;
                    // The filter delay is half the tap count, using integer division, so 63 taps
                    // gives 31.
                    m_receiver.Digitizer.Channels[0].ChannelFilter.Delay = m_inputs.ChannelFilterTapCount / 2;
                    m_receiver.Digitizer.Channels[0].ChannelFilter.Shape = TranslateChannelFilterShape(m_inputs.ChannelFilterShape);
                    m_receiver.Digitizer.Channels[0].ChannelFilter.TapCount = m_inputs.ChannelFilterTapCount;
                }
            }
        
            if (m_inputs.AccumulationMode != AccumulationModeEnum.NONE)
            {
                this.m_receiver.Digitizer.Channels[0].BlocksPerCapture = m_inputs.AccumulationCount;
                this.m_receiver.Digitizer.Channels[0].Accumulation.Mode = TranslateAccumulationMode(m_inputs.AccumulationMode);
                this.m_receiver.Digitizer.Channels[0].TriggerPeriod = m_inputs.AccumulationPeriod;
            }
            else
            {
                // The trigger period is forced to 0 so that a value left from an earlier
                // accumulating measurement does not apply.
                if ( m_inputs.AccumulationCount > 1)
                    this.m_receiver.Digitizer.Channels[0].BlocksPerCapture = m_inputs.AccumulationCount;
                m_receiver.Digitizer.Channels[0].TriggerPeriod = 0;                    
            }

            IQTriggerConfigureSpecs triggerSetup = new IQTriggerConfigureSpecs();
            triggerSetup.SyncRoute = m_inputs.SyncRoute;
            triggerSetup.TriggerDelayPoints = m_inputs.TriggerDelayPoints;
            triggerSetup.TriggerTimeout = m_inputs.TriggerTimeout;
            triggerSetup.EnableAuxTriggerDelay = m_inputs.EnableAuxTriggerDelay;
            triggerSetup.RelativeWBBurstTrigger = m_inputs.RelativeWBBurstTrigger;
            triggerSetup.RelativeWBBurstTriggerPeakHoldTime = m_inputs.RelativeWBBurstTriggerPeakHoldTime;

            triggerSetup.TriggerSource = m_inputs.TriggerSource;
            triggerSetup.TriggerLevel = m_inputs.TriggerLevel;
            triggerSetup.TriggerDelay = m_inputs.TriggerDelay;
            triggerSetup.TriggerSlope = m_inputs.TriggerSlope;
            triggerSetup.TriggerGlitchMaskHigh = m_inputs.TriggerGlitchMaskHigh;
            triggerSetup.TriggerGlitchMaskLow = m_inputs.TriggerGlitchMaskLow;
            triggerSetup.TriggerHoldoff = m_inputs.TriggerHoldoff;

            triggerSetup.FrameTrigOffsetOnce = m_inputs.FrameTrigOffsetOnce;
            triggerSetup.FrameTrigPeriod = m_inputs.FrameTriggerPeriod;
            triggerSetup.FrameTrigSync = m_inputs.FrameTriggerSync;
            triggerSetup.ForceFrameTrigSync = m_inputs.ForceFrameTrigSync;
            triggerSetup.FrameTrigSyncGlitchMaskHigh = m_inputs.FrameTrigSyncGlitchMaskHigh;
            triggerSetup.FrameTrigSyncGlitchMaskLow = m_inputs.FrameTrigSyncGlitchMaskLow;

            triggerSetup.Trigger1Output = m_inputs.Trigger1Output;
            triggerSetup.Trigger1OutputPolarity = m_inputs.Trigger1OutputPolarity;
            triggerSetup.Trigger2Output = m_inputs.Trigger2Output;
            triggerSetup.Trigger2OutputPolarity = m_inputs.Trigger2OutputPolarity;

            // The trigger is set up and applied first, because the latency compensations below
            // adjust the trigger delay it wrote.
            SetupTrigger(triggerSetup, m_inputs.CenterFrequency);
            this.m_receiver.Apply();

            // VTB + GSM trigger setup performance
            // if VTB trigger is chosen than we need to the compensate the latency
            // Alleviate 80usec video trigger latency
            if (triggerSetup.TriggerSource == TriggerSource.VIDEO)
            {
                // Video latency is compensated only on the B1 route, or on A2 within group 2.
                if ( (m_inputs.SyncRoute == SyncConfig.B1)||
                    ((m_inputs.SyncRoute == SyncConfig.A2)&&(m_inputs.SyncRouteGroup == SyncRouteGroup.GROUP_2) ))
                {
                    CompensateVideoTriggerLatency();
                }
            }

            // Alleviate 500 nsec RF trigger latency in both +edge and -edge
            if (m_inputs.TriggerSource == TriggerSource.RF || m_inputs.TriggerSource == TriggerSource.RFBURST)
            {
                CompensateRFBurstTriggerLatency(m_inputs.TriggerSlope);
            }

            // This runs after the latency corrections, because group 3 subtracts its own chassis
            // latency from the same trigger delay.
            SetupMultipleChassisMIMOSync();

            //Re-apply trigger delay and route changes
            this.m_receiver.Apply();

            // and return if this step was successful.
            return SacqReturnCODE.SACQ_API_SUCCESS;
        }

        private void SetupMultipleChassisMIMOSync()
        {
            // Group 0, or having no sync route, leaves the chassis triggers unchanged.
            if (m_inputs.SyncRouteGroup != SyncRouteGroup.GROUP_0 
                && m_inputs.SyncRoute != SyncConfig.NONE
                )
            {
                if (m_inputs.SyncRouteGroup == SyncRouteGroup.GROUP_1)
                {
                    // Gen -> Receiver
                    this.m_receiver.Triggers[0].Mode = Agilent.ModularInstruments.Trigger.TriggerMode.Output;
                    this.m_receiver.Triggers[0].Direction = Agilent.ModularInstruments.Trigger.TriggerDirection.Out;
                    this.m_receiver.Triggers[0].Polarity = Agilent.ModularInstruments.Trigger.TriggerPolarity.Reverse;
                    this.m_receiver.Triggers[0].OutputPortSource = Agilent.ModularInstruments.Trigger.TriggerSource.RouteReceiveSquare100Hz;
                    this.m_receiver.Triggers[0].Enabled = true;
                    this.m_receiver.Triggers[0].Apply();
                }
                else
                {  
                    // GROUP_3: Receiver -> Gen
                    // Adjust trigger delay
                    this.m_receiver.Digitizer.Channels[0].TriggerDelay -= (int)(SyncMultipleChassisLatency * m_receiver.Digitizer.Channels[0].SampleRate);
                    
                    //PET Route on T2
                    this.m_receiver.Triggers[1].Mode = Agilent.ModularInstruments.Trigger.TriggerMode.Input;
                    this.m_receiver.Triggers[1].Direction = Agilent.ModularInstruments.Trigger.TriggerDirection.In;
                    this.m_receiver.Triggers[1].Polarity = Agilent.ModularInstruments.Trigger.TriggerPolarity.Forward;
                    this.m_receiver.Triggers[1].Enabled = true;
                    this.m_receiver.Triggers[1].Apply();

                    // Route receiver to use T2
                    this.m_receiver.Digitizer.Channels[0].TriggerSource = TriggerSources.Digstart;
                    if (m_inputs.AccumulationMode == AccumulationModeEnum.NONE
                        && m_inputs.AccumulationCount > 1
                        )
                    {
                        this.m_receiver.Digitizer.Channels[0].TriggerMode = TriggerModes.BlockMode;
                    }
                    else this.m_receiver.Digitizer.Channels[0].TriggerMode = TriggerModes.ChannelMode;
                    this.m_receiver.Digitizer.Channels[0].TriggerLevelStable = 0;
                }
            }
        }

        private void CompensateVideoTriggerLatency()
        {
            //Reduce ADC trigger delay by video trigger latency (avg ~20 usec)
            // Measured 83.8 usec
            int digitizerTransitDelay = this.m_receiver.Digitizer.EstimateTransitDelay(0 /*channel*/);
            this.m_receiver.Digitizer.Channels[0].TriggerDelay -= digitizerTransitDelay;

            //if the video trigger comes in via FBulletin then there is another 15 usec to factor in
            if (m_inputs.SyncRoute == SyncConfig.B1)
            {
                // This extra fixed 15 is used only for the B1 (FBulletin) route.
                this.m_receiver.Digitizer.Channels[0].TriggerDelay -= 15;
            }
        }

        private void CompensateRFBurstTriggerLatency(TriggerSlope slope)
        {
            if (slope == TriggerSlope.POS)
            {
                // The offset in seconds is converted to samples, and the int cast truncates it.
                this.m_receiver.Digitizer.Channels[0].TriggerDelay += (int)(PimB2Receiver.RFBurstPositiveEdgeDelayOffset
                    * this.m_receiver.Digitizer.Channels[0].SampleRate);
            }
            else
            {
                this.m_receiver.Digitizer.Channels[0].TriggerDelay += (int)(PimB2Receiver.RFBurstNegativeEdgeDelayOffset
                    * this.m_receiver.Digitizer.Channels[0].SampleRate);
            }
        }

        public SacqReturnCODE ArmIQAcquisition(int acquisitionID, AbortHandler abortHandler)
        {
            // and return the result of ArmAcquisition
            return this.ArmAcquisition(acquisitionID, abortHandler, true);
        }

        public SacqReturnCODE RetrieveIQResults(int acquisitionID, SacqIQResult result, bool preliminary, AbortHandler abortHandler)
        {
            bool abort = false;
            System.Threading.AutoResetEvent abortEvent = abortHandler.getAbortEvent(ref abort);
            if (abort)
            {
                acquisitionID = 0;
                SignalTriggeredState(false);
                return SacqReturnCODE.SACQ_API_ABORT;
            }

            // Wait for complete
            try
            {
                // This waits with no timeout; only the abort event ends the wait early.
                m_receiver.CoreEvents.WaitForEvent(m_doneEvent, -1, abortEvent);
            }
            catch (WaitForEventAbortException)
            {
                // On abort, the pending done signal is removed so that a stale signal does not
                // complete the next wait.
                m_receiver.CoreEvents.RemoveSignal(m_doneEvent);
                m_receiver.Digitizer.Stop();
                return SacqReturnCODE.SACQ_API_ABORT;
            }
            finally
            {
                // This runs on every path, so the triggered state is cleared and the abort event
                // is released even on abort.
                SignalTriggeredState(false);
                abortHandler.releaseAbortEvent();
            }

            // retrieve I/Q Data
            bool overRange = false;

            // get IQ values from the digitizer
            int iqValueCount = m_resolvedSettings.NumberOfPoints * 2;  // I + Q for each point

            if (result.Signal.Data.DataType == DataType.Double)
            {
                // Any buffer that is not double is cast to float[], which throws for other element
                // types.
                var resultReferences = (double[])result.Signal.Data.Buffer;
                var resultDataBuffer = new ArraySegment<double>(resultReferences, result.Signal.Data.Offset, iqValueCount);
                m_receiver.Digitizer.GetData(0, resultDataBuffer, m_scaleFactor, m_captureSettings, out overRange);
            }
            else
            {
                var resultReferences = (float[])result.Signal.Data.Buffer;
                var resultDataBuffer = new ArraySegment<float>(resultReferences, result.Signal.Data.Offset, iqValueCount);
                m_receiver.Digitizer.GetData(0, resultDataBuffer, m_scaleFactor, m_captureSettings, out overRange);
            }

            //Trigger conditions inflence digitizer states.  It has a minimum time needed to settle before the 
            //next acquisition is started.  Null read to make sure the digitizer is ready
            this.m_receiver.Digitizer.Stop();


            // fill out the result properties
            result.AcquiredPoints = this.m_resolvedSettings.NumberOfPoints;
            result.ActualIFBW = this.m_resolvedSettings.IfBandwidth;
            result.ActualSamplePeriod = this.m_resolvedSettings.SamplePeriod;
            result.ADCOverRange = overRange;
            result.TriggerDelayRemainderInSecs = this.m_TriggerDelayRemainderInSecs[0];
            result.TriggerInterpTimeInSecs = 0;

            double adjustmentNeeded;
            double carryOver;
            m_receiver.Digitizer.GetTriggerAdjustments(out adjustmentNeeded, out carryOver);

            // The adjustment is counted in samples and is converted to seconds using the sample
            // period.
            double syncTriggerDelayInSecs = adjustmentNeeded * result.ActualSamplePeriod;

            // Both branches currently set the same values, but the order differs.
            if (m_inputs.TriggerSource == TriggerSource.VIDEO
                && m_inputs.SyncRoute != SyncConfig.NONE)
            {
                result.SyncTriggerDelayInSecs = syncTriggerDelayInSecs;
                result.TriggerInterpTimeInSecs -= syncTriggerDelayInSecs;
            }
            else
            {
                //reduce remainder but don't show the over adjustment component
                result.TriggerInterpTimeInSecs -= syncTriggerDelayInSecs;
                result.SyncTriggerDelayInSecs = syncTriggerDelayInSecs;
            }


            // and return if this step was successful.
            return SacqReturnCODE.SACQ_API_SUCCESS;
        }

        public SacqReturnCODE RetrieveADCResults(int acquisitionID, SacqADCResult result, bool preliminary, AbortHandler abortHandler)
        {
            // no ADC support
            // check for abort
            if (abortHandler.abortRequested())
            {
                acquisitionID = 0;
                return SacqReturnCODE.SACQ_API_ABORT;
            }

            result.AcquiredPoints = this.m_resolvedSettings.NumberOfPoints;
            result.ActualIFBW = this.m_resolvedSettings.IfBandwidth;
            result.ActualSamplePeriod = this.m_resolvedSettings.SamplePeriod;
            // and return if this step was successful.
            return SacqReturnCODE.SACQ_API_SUCCESS;
        }

        public bool WaitForData(int Timeout)
        {
            // wait for the acquisition to complete
            return m_receiver.WaitForData(Timeout);
        }

        public bool WaitForCaptureComplete(AbortHandler abortHandler)
        {
            bool abort = false;
            AutoResetEvent abortEvent = abortHandler.getAbortEvent(ref abort);
            // perform the waiting for us
            try
            {
                m_receiver.CoreEvents.WaitForEvent(m_doneEvent, -1, abortEvent);
            }
            catch (WaitForEventAbortException)
            {
                // Unlike RetrieveIQResults, this does not stop the digitizer on abort.
                m_receiver.CoreEvents.RemoveSignal(m_doneEvent);
                return false;
            }
            finally
            {
                SignalTriggeredState(false);
                abortHandler.releaseAbortEvent();
            }

            return true;
        }

        public ulong MaxCaptureSamples()
        {
            return (ulong)m_receiver.Digitizer.Max64BitSamplesPerCapture;
        }

        /// <summary>
        /// RBW types not listed here return 0.
        /// </summary>
        public double MaxIFBw(RBWType type)
        {
            // determine the maximum bandwidth that this module supports in the specified RBW mode.
            double maxBW = 0.0;
            switch (type)
            {
                // AUTO takes the Gaussian limit.
                case RBWType.AUTO:
                case RBWType.GAUSSIAN:
                    maxBW = 50e6;
                    break;

                case RBWType.FLATTOP:
                    maxBW = 160e6;
                    break;
            }

            return maxBW;
        }


        /// <summary> Gets the maximum sample rate that is supported. </summary>
        public double MaxSampleRate
        {
            get
            {
                return this.m_receiver.Digitizer.MaxSampleRate;
            }
        }

        /// <summary> Gets whether the current receiver is simulated. </summary>
        public bool IsSimulation
        {
            get
            {
                return false;
            }
        }

        /// <summary> Gets a list of the signal inputs available on this device. </summary>
        public SignalInput[] SignalInputs
        {
            get
            {
                return m_SignalInputs;
            }
        }

        public int MaxMeasDataDelay
        {
            get
            {
                return m_receiver.Digitizer.MaxMeasDataDelay;
            }
        }

        public object CaptureSettings
        {
            get
            {
                return m_captureSettings;
            }
        }

        public double ScaleFactor
        {
            get
            {
                return m_scaleFactor;
            }
        }

        public int DeepCapCnt
        {
            get
            {
                return m_receiver.FetchIntCount;
            }
        }

        public bool DeepCapEnable
        {
            get
            {
                return m_receiver.FetchIntEnabled;
            }
        }

        public FireWaitForTriggerDelegate FireWaitForTriggerMethod
        {
            get { return m_FireWaitForTriggerMethod; }
            set { m_FireWaitForTriggerMethod = value; }
        }

        public FireTriggerDelegate FireTriggerMethod
        {
            get { return m_FireTriggerMethod; }
            set { m_FireTriggerMethod = value; }
        }

        public FireWaitingToArmTriggerDelegate FireWaitingToArmTriggerMethod
        {
            get { return m_FireWaitingToArmTriggerMethod; }
            set { m_FireWaitingToArmTriggerMethod = value; }
        }

        public InsertErrorDelegate InsertError
        {
            get { return m_InsertError; }
            set { m_InsertError = value; }
        }
    }
}
