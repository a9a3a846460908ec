using Agilent.ModularInstruments.Core.Events;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Receiver;
using Agilent.ModularInstruments.M9214.MoonstoneAPI;
using Agilent.ModularInstruments.M9214.MoonstoneAPI.Filter;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Common;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Agilent.Physics;
using Agilent.SAPhysics.FixedTunedAcquisition;
using Agilent.SAPhysics.PowerRanging;
using HADS;
using HADS.SigAcq;
using System;
using System.ServiceModel;
using System.Threading;

namespace Agilent.ObtPhysics {
	public partial class PimB2Receiver : PimObject, IPimReceiver, IPimDiagAccess, IPimSharingResources, ICapability {

        /// <summary>
        /// This method calculates the resolved settings based on the input settings for Power Acquisition,
        /// also outputs a boolean value regarding the satisfying of decimation request
        /// </summary>
        /// <param name="parameters">input for Power Acquisition</param>
        /// <param name="resolvedSettings">resolvedSettings that derived from these inputs</param>
        /// <returns> true if decimation reuqest is satisfied</returns>
        public bool PreviewPowerAcquisition(PowerAcquisitionParameters parameters, bool previewOnly, out PowAcqResolvedSettings resolvedSettings)
        {
            // Starts true and is cleared only where the requested bandwidth or acquisition time
            // cannot be met; the Gaussian and flat-top branches below set it back to true
            // explicitly.
            bool decimationSatisfied = true;

            var requestedFilterShape = parameters.FilterShape;
            var acqFilterBW = parameters.AcquisitionBW;
            double acqBW = acqFilterBW;
            int acqPoints = parameters.AcquisitionPoints;
            // Points span acqPoints - 1 intervals, so the IF rate is derived from intervals, not
            // points; a request for 0 or 1 point is clamped to one interval so the rate below
            // never divides by zero.
            int minIFAcqPoints = (acqPoints > 1 ? (acqPoints - 1) : 1);
            double requestedAcqTime = parameters.AcquisitionTime;
            var maxSampleRate = m_receiver.Digitizer.MaxSampleRate;

            double clampedMaxIFFiltBW_Gauss = this.m_HWCapabilities.MaxIFBWGaussian;

            // Lowest sample rate that fits the interval count into the requested time, e.g. 1001
            // points over 1 ms gives 1000 / 0.001 = 1 MS/s.
            var IF_MaxSR = minIFAcqPoints / requestedAcqTime;
            // Whole number of times the minimum rate fits under the digitizer maximum, e.g. 100
            // MS/s / 1 MS/s gives 100; it is 0 when the requested time is too short for the point
            // count.
            var IF_Decimation = (int)System.Math.Floor((maxSampleRate / IF_MaxSR));
            // Snapping to an integer multiple keeps the acquisition time exact after decimation:
            // 100 * 1 MS/s = 100 MS/s.
            var IF_maxSampleRate = IF_Decimation * IF_MaxSR;
            // Widest bandwidth the short Nyquist filter can pass at this rate with the class
            // oversample ratio applied.
            var IF_shortNyquistSampleRate = IF_maxSampleRate / sm_OverSampleRatio;

            var selectedFilter = FilterShapeSelect.ShortNyquist;
            var actualIFSR = IF_maxSampleRate;
            var actualIFDecimation = IF_Decimation;
            double chanFilterAlpha = .5;

            // A bandwidth beyond the Gaussian hardware limit cannot be honoured; fall back to the
            // full digitizer rate, no decimation and the clamped limit.
            if (acqFilterBW > clampedMaxIFFiltBW_Gauss)
            {
                decimationSatisfied = false;
                actualIFSR = maxSampleRate;
                acqBW = clampedMaxIFFiltBW_Gauss;
                actualIFDecimation = 1;
            }
            else if (IF_Decimation <= 0)
            {
                decimationSatisfied = false;
                actualIFSR = maxSampleRate;
                acqBW = clampedMaxIFFiltBW_Gauss;
                actualIFDecimation = 1;
            }
            else
            {
                // Ratio of filter span to acquisition bandwidth; every case of the switch
                // currently replaces the 3.0 default with 4.
                double offsetTunedBWRatio = 3.0;            // header - PowerAcq.cpp

                switch (requestedFilterShape)
                {
                    case RBWType.Gaussian:
                    case RBWType.BlackmanHarris:
                        selectedFilter = FilterShapeSelect.Gaussian;
                        offsetTunedBWRatio = 4;
                        break;
                    case RBWType.FlatTop:
                        selectedFilter = FilterShapeSelect.Gaussian;
                        offsetTunedBWRatio = 4;
                        break;
                    case RBWType.Unspecified:
                    default:
                        selectedFilter = FilterShapeSelect.Gaussian;
                        offsetTunedBWRatio = 4;
                        break;
                }

                // Requested bandwidth wider than short Nyquist can carry at this rate: keep short
                // Nyquist and report the widest bandwidth it supports.
                if (acqFilterBW > IF_shortNyquistSampleRate)
                {
                    decimationSatisfied = false;
                     selectedFilter = FilterShapeSelect.ShortNyquist;
                    actualIFSR = IF_maxSampleRate; 
                    acqBW = IF_shortNyquistSampleRate;
                }
                else
                {
                    // Sample rate a Gaussian filter of the requested width would need, e.g. 10 MHz
                    // * 4 = 40 MS/s.
                    var filterBWActual = acqFilterBW * offsetTunedBWRatio;

                    //one special case worth taking out is where we could use shortnyquist filtering
                    //instead of gaussian/blackman/flattop since its not that narrow from nyquist
                    if (requestedFilterShape == RBWType.Gaussian
                        && (filterBWActual > IF_maxSampleRate)
                        && ((acqFilterBW / 0.387) < IF_maxSampleRate))   //This check is to be able to use IF FILT ON/Gauss for the case of RBW==0.387*SR
                    {
                        decimationSatisfied = true;
                        actualIFSR = IF_maxSampleRate;
                        acqBW = acqFilterBW;
                    }
                    else if (filterBWActual > IF_maxSampleRate)
                    {
                        decimationSatisfied = true;
                        selectedFilter = FilterShapeSelect.FlatTop;
                        actualIFSR = IF_maxSampleRate;

                        acqBW = acqFilterBW;
                        var ratio = acqFilterBW / IF_maxSampleRate;
                        // Example: 30 MHz of bandwidth at 100 MS/s gives ratio 0.3 and alpha 0.7.
                        chanFilterAlpha = 1 - ratio;
                    }
                    else
                    {
                        // Smallest decimation whose rate holds the 4x filter span, e.g. 10 MHz * 4
                        // / 1 MS/s = 40; the ceiling rounds up so the filter is never starved.
                        actualIFDecimation = (int)System.Math.Ceiling((acqBW * offsetTunedBWRatio / IF_MaxSR));
                        if (actualIFDecimation < 1)
                        {
                            actualIFDecimation = 1;
                        }

                        //recompute based on the selected decimation
                        actualIFSR = (actualIFDecimation * minIFAcqPoints) / requestedAcqTime;
                    }
                }
            }

            //and now we can compute the actual acquisition performance
            double actualAcquisitionTime = actualIFDecimation * minIFAcqPoints / actualIFSR;
            // Raw digitizer samples before decimation, one output point every actualIFDecimation
            // samples.
            int actualAcquisitionSamples = actualIFDecimation * acqPoints;

            resolvedSettings.AcquisitionBW = acqBW;
            resolvedSettings.AcquisitionTime = actualAcquisitionTime;
            resolvedSettings.AcquisitionPoints = acqPoints;
            resolvedSettings.SampleRate = actualIFSR;
            resolvedSettings.Samples = actualAcquisitionSamples;               //# samples
            resolvedSettings.Decimation = actualIFDecimation;
            resolvedSettings.ChanFilterShape = selectedFilter;
            resolvedSettings.ChanFilterBW = acqBW;
            resolvedSettings.ChanFilterAlpha = chanFilterAlpha;

            return decimationSatisfied;
        }
        
        /// <summary>
        /// This method sets up the signal path for Power Acquistion
        /// </summary>
        /// <param name="inputs">inputs</param>
        /// <param name="resolvedSettings">resolvedSettings specified for setting up of Power Acquistion</param>
        /// <param name="abortHandler">abortHandler specifies whether the acquisition was aborted or not</param>
        /// <returns>an enum value that states if the acquisition is failed, aborted or successfull</returns>
		public SacqReturnCODE SetupSignalPathForPowerAcquistion(PowerAcquisitionParameters inputs, PowAcqResolvedSettings resolvedSettings, Physics.AbortHandler abortHandler) {
			// Stored for the later hardware setup, setup check and result retrieval, which read
			// these fields rather than taking parameters.
			m_PowAcqResolvedSettings = resolvedSettings;
			m_PowAcqInputs = inputs;

			if (abortHandler.abortRequested()) {
				return SacqReturnCODE.SACQ_ABORTED;
			}

            double centerFreqGHz = inputs.CenterFrequency;
			// Refuse unlicensed frequencies before any hardware is touched.
			if (!m_receiver.TransceiverModule.CheckFrequency(centerFreqGHz)) {
				HadsErrorBuilder.Instance.insertError(Ec.SIP_LICENSE_FAILED, "Parameter", "Value Out Of Range", "CenterFrequency is outside of licensed bands");
				return SacqReturnCODE.SACQ_FREQUENCY_NOT_LICENSED;
			}

			var useExternalMpa = m_inputs.UseExternalSwitchBox;
			// Attenuation is passed as 0 here, so with no front-end setup the power is the fixed
			// -10 level.
			SetupSignalPath(inputs.CenterFrequency, inputs.FrontEndSetup, 0, inputs.SignalInput, resolvedSettings.AcquisitionBW, resolvedSettings.SampleRate, useExternalMpa);

			if (useExternalMpa) {
				int rxInSwitch = (int)m_inputs.ExternalRxInSwitch;
				Mpa.SetupRx(rxInSwitch, m_MpaPreampLevel);
			}

			return SacqReturnCODE.SACQ_NO_ERROR;
		}

        /// <summary>
        /// This method sets up the Acquisition Hardware for Power Acquistion
        /// </summary>
        /// <param name="acquisitionID">The Identifier of the acquisition</param>
        /// <param name="abortHandler">abortHandler specifies whether the acquisition was aborted or not</param>
        /// <returns>an enum value that states if the acquisition is failed, aborted or successfull</returns>
		public SacqReturnCODE SetupAcquisitionHWForPowerAcquisition(int acquisitionID, Physics.AbortHandler abortHandler) {

			if (abortHandler.abortRequested()) {
				acquisitionID = 0;
				return SacqReturnCODE.SACQ_ABORTED;
			}

			m_receiver.Digitizer.IfInputLevel = 0.0;
			m_receiver.Digitizer.MultiCaptureMode = false;
			m_receiver.Digitizer.DitherEnable = true;
			m_receiver.Digitizer.DitherLevelLarge = false;
			m_receiver.Digitizer.DitherRate = 20E6;
			m_receiver.Digitizer.SyncConnection = SyncConnections.None;
			m_receiver.Digitizer.SyncMode = SyncModes.Sync;
            m_receiver.Digitizer.Channels[0].OutputDataType = DataTypes.IQFloat;
			m_receiver.Digitizer.Channels[0].Accumulation.Mode = AccumulationModes.None;
			m_receiver.Digitizer.Channels[0].BlocksPerCapture = 1;
			m_receiver.Digitizer.Channels[0].ContinuousMode = false;
			m_receiver.Digitizer.Channels[0].FifoMode = false;
			// Cancels the down-converter frequency error, with the sign flipped when the
			// conversion inverts the spectrum.
			m_receiver.Digitizer.Channels[0].OffsetFrequency = m_receiver.DownConverter.SpectralInversion
				? -m_receiver.DownConverter.FrequencyError : m_receiver.DownConverter.FrequencyError;
			m_receiver.Digitizer.Channels[0].InputDataSelect = DataSelection.AC;
			m_receiver.Digitizer.Channels[0].OutputDomain = OutputDomains.Time;
			m_receiver.Digitizer.Channels[0].SyncFreeRun = false;
			m_receiver.Digitizer.Channels[0].TriggerArmRequired = false;
			m_receiver.Digitizer.Channels[0].SampleSelectEnable = false;
			m_receiver.Digitizer.Channels[0].AutoDataOutput = true;
			m_receiver.Digitizer.Options = ReceiverOptions.None;
			m_receiver.Digitizer.Channels[0].DataSampleSize = DataSizes.INT16;

            m_receiver.Digitizer.Channels[0].SampleRate = m_PowAcqResolvedSettings.SampleRate;
            m_receiver.Digitizer.Channels[0].BlockSize = m_PowAcqResolvedSettings.Samples;

            m_receiver.Digitizer.Channels[0].ChannelFilter.Alpha = m_PowAcqResolvedSettings.ChanFilterAlpha;
            m_receiver.Digitizer.Channels[0].ChannelFilter.Bandwidth = m_PowAcqResolvedSettings.ChanFilterBW;

			// Filter delay and tap count are fixed; only shape, bandwidth and alpha come from the
			// resolved settings.
			m_receiver.Digitizer.Channels[0].ChannelFilter.Delay = 128;
			m_receiver.Digitizer.Channels[0].ChannelFilter.Shape = ConvertToChannelFilterShape(m_PowAcqResolvedSettings.ChanFilterShape);
			m_receiver.Digitizer.Channels[0].ChannelFilter.TapCount = sm_maximumShortNyquistTaps;
			m_receiver.Digitizer.Channels[0].TriggerPeriod = 0; //auto

			PowAcqTriggerConfigureSpecs triggerSettings = new PowAcqTriggerConfigureSpecs();

			triggerSettings.AutoTriggerTime = m_PowAcqInputs.AutoTriggerTime;
			triggerSettings.TriggerSource = m_PowAcqInputs.TriggerSource;
			triggerSettings.TriggerLevel = m_PowAcqInputs.TriggerLevel;
			triggerSettings.TriggerDelay = m_PowAcqInputs.TriggerDelay;
			triggerSettings.TriggerSlope = m_PowAcqInputs.TriggerSlope;
			triggerSettings.TriggerGlitchMaskHigh = m_PowAcqInputs.TriggerGlitchMaskHigh;
			triggerSettings.TriggerGlitchMaskLow = m_PowAcqInputs.TriggerGlitchMaskLow;
			triggerSettings.TriggerHoldoff = m_PowAcqInputs.TriggerHoldoff;
			triggerSettings.FrameTrigOffsetOnce = m_PowAcqInputs.FrameTrigOffsetOnce;
			triggerSettings.FrameTrigPeriod = m_PowAcqInputs.FrameTrigPeriod;
			triggerSettings.FrameTrigSync = m_PowAcqInputs.FrameTrigSync;
			triggerSettings.ForceFrameTrigSync = m_PowAcqInputs.FrameTrigSyncForce;
			triggerSettings.FrameTrigSyncGlitchMaskHigh = m_PowAcqInputs.FrameTrigSyncGlitchMaskHigh;
			triggerSettings.FrameTrigSyncGlitchMaskLow = m_PowAcqInputs.FrameTrigSyncGlitchMaskLow;
			triggerSettings.Trigger1Output = m_PowAcqInputs.Trigger1Output;
			triggerSettings.Trigger1OutputPolarity = m_PowAcqInputs.Trigger1OutputPolarity;
			triggerSettings.Trigger2Output = m_PowAcqInputs.Trigger2Output;
			triggerSettings.Trigger2OutputPolarity = m_PowAcqInputs.Trigger2OutputPolarity;

			SetupTrigger(triggerSettings, m_PowAcqInputs.CenterFrequency);

			return SacqReturnCODE.SACQ_NO_ERROR;
		}

        /// <summary>
        /// The Arm call asks the receiver to start processing and acquiring data
        /// This is a non-blocking call, and shall return quickly
        /// </summary>
        /// <param name="acquisitionID">The Identifier of the acquisition</param>
        /// <param name="abortHandler">abortHandler specifies whether the acquisition was aborted or not</param>
        /// <returns>an enum value that states if the acquisition is failed, aborted or successfull</returns>
		public SacqReturnCODE ArmPowerAcquisition(int acquisitionID, Physics.AbortHandler abortHandler) {
			// The result of this check is discarded, so arming proceeds even if the configuration
			// does not match.
			CheckSetupIssue();
			return ArmAcquisition(acquisitionID, abortHandler, false);
		}

        /// <summary>
        /// This method results the results of the Power Acquisition based on the arguments given
        /// </summary>
        /// <param name="acquisitionID">the identifier of the acquisition</param>
        /// <param name="result">the result of the acquisition</param>
        /// <param name="abortHandler">specifies whether the operation was aborted or not</param>
        /// <returns>an enum value that states if the acquisition is failed, aborted or successfull</returns>
		public SacqReturnCODE RetrievePowerAcquisitionResults(int acquisitionID, SacqBucketResult result, Physics.AbortHandler abortHandler) {

			bool finalAbortWasAmbiguous = false;
            
			// An abort that cannot be resolved cleanly ends the retrieval before waiting on the
			// hardware.
			EventWaitHandle abortEvent = abortHandler.getAbortEvent(ref finalAbortWasAmbiguous);
			if (finalAbortWasAmbiguous) {
				acquisitionID = 0;
				SignalTriggeredState(false);
				return SacqReturnCODE.SACQ_ABORTED;
			}

			try {
				// Blocks with no timeout; only the done event or the abort event ends the wait.
				m_receiver.CoreEvents.WaitForEvent(m_doneEvent, Timeout.Infinite, abortEvent);
			}
			catch (WaitForEventAbortException) {
				// On abort the pending done signal is removed and the capture stopped so a later
				// acquisition does not see a stale completion.
				m_receiver.CoreEvents.RemoveSignal(m_doneEvent);
				m_receiver.Digitizer.Stop();
				return SacqReturnCODE.SACQ_ABORTED;
			}
			finally {
				// Runs on both completion and abort so the triggered state and the abort event are
				// always released.
				SignalTriggeredState(false);
				abortHandler.releaseAbortEvent();
			}

            double scale = m_scaleFactor;
			bool adcOverRanged = false;

			// Two values per sample, so the result buffer must hold at least Samples * 2 doubles
			// from its offset.
			int dataSize = m_PowAcqResolvedSettings.Samples * 2;
            double[] buffer = (double[])result.Signal.Data.Buffer;
			ArraySegment<double> dataBuffer = new ArraySegment<double>(buffer, result.Signal.Data.Offset, dataSize);
			m_receiver.Digitizer.GetData<double>(0, dataBuffer, scale, m_captureSettings, out adcOverRanged);
            m_receiver.Digitizer.Stop();
            
            int digitizerBlockSize = m_receiver.Digitizer.Channels[0].BlockSize;       // # samples
            double digitizerSampleRate = m_receiver.Digitizer.Channels[0].SampleRate;                // S/s
            // Output points minus one over the decimated rate gives the span between first and
            // last point; integer division truncates the block size to whole points.
            double actualTime = (digitizerBlockSize / m_PowAcqResolvedSettings.Decimation - 1) / (digitizerSampleRate / m_PowAcqResolvedSettings.Decimation);

            result.ActualAcquisitionTime = actualTime;
            result.ActualIFBW = m_PowAcqResolvedSettings.AcquisitionBW;
            // Guards the reciprocal against a zero rate reported by the digitizer.
            result.ActualSamplePeriod = (digitizerSampleRate == 0) ? 0 : (1 / digitizerSampleRate);       // S
            result.ADCOverRange = adcOverRanged;

			return SacqReturnCODE.SACQ_NO_ERROR;
		}

        /// <summary>
        /// This method is used to check if the acquisition is correctly setup, ie checking whether the acquisition time and sample rate are correct or not
        /// </summary>
        /// <returns>an enum value that states if the acquisition is failed, aborted or successfull</returns>
		private SacqReturnCODE CheckSetupIssue() {
			var digitizerBlockSize = m_receiver.Digitizer.Channels[0].BlockSize;        // # samples
			var digitizerSampleRate = m_receiver.Digitizer.Channels[0].SampleRate;                 // S/s
			var actualTime = (digitizerBlockSize / m_PowAcqResolvedSettings.Decimation - 1) / (digitizerSampleRate / m_PowAcqResolvedSettings.Decimation);

			// Exact floating-point comparison, so any rounding in the digitizer rate or block size
			// counts as a mismatch.
			if (m_PowAcqInputs.AcquisitionTime != actualTime || (m_PowAcqResolvedSettings.SampleRate != digitizerSampleRate)) {
				return SacqReturnCODE.SACQ_INVALID_CONFIGURE;
			}
			if (digitizerBlockSize < m_PowAcqResolvedSettings.Samples) {
				return SacqReturnCODE.SACQ_INVALID_CONFIGURE;
			}

			return SacqReturnCODE.SACQ_NO_ERROR;
		}

        /// <summary>
        /// This method converts the input to ChannelFilterShape
        /// </summary>
        /// <param name="arg">ChannelFilterShape to be converted to</param>
        /// <returns>converted FilterShapes</returns>
		private FilterShapes ConvertToChannelFilterShape(FilterShapeSelect arg) {
			switch (arg) {
				case FilterShapeSelect.Gaussian: return FilterShapes.Gaussian;
				case FilterShapeSelect.FlatTop: return FilterShapes.FlatTop;
				case FilterShapeSelect.LongNyquist: return FilterShapes.NyquistLong;
				case FilterShapeSelect.MIL469: return FilterShapes.MILSTD461;
				case FilterShapeSelect.EMIBroadcast: return FilterShapes.EMI_Broadcast;
				case FilterShapeSelect.GSM: return FilterShapes.GSM_Offset;
				case FilterShapeSelect.CDMA: return FilterShapes.CDMA_OFFSET;
				case FilterShapeSelect.ShortNyquistVNA: return FilterShapes.ShortNyquistVNA;
				case FilterShapeSelect.HamonicImageRejection: return FilterShapes.HarmonicImageRejection;
				case FilterShapeSelect.EMIBroadcastPhoneEquivalent: return FilterShapes.EMIBroadcastPhoneEquivalent;
				case FilterShapeSelect.ShortNyquist:
				// Any filter shape not listed maps to short Nyquist.
				default:
					return FilterShapes.NyquistShort;
			}
		}

        /// <summary>
        /// This method sets up the signal path based on the arugments passed into it
        /// </summary>
        /// <param name="centerFrequency">the center frequency</param>
        /// <param name="frontEndSetup">the frontend setup based on the input levels</param>
        /// <param name="attenuation">the attenuation value in case of external MPA</param>
        /// <param name="signalInput">signal input</param>
        /// <param name="IFBW">the IF bandwidth offset that is applied</param>
        /// <param name="sampleRate">sample rate of the incoming signal</param>
        /// <param name="externalMpa">this is to know if external MPA is being used or not</param>
		private void SetupSignalPath(double centerFrequency, IFrontEndSetup frontEndSetup, double attenuation, SignalInput signalInput, double IFBW, double sampleRate, bool externalMpa) {

			m_receiver.Frequency = centerFrequency;

			if (frontEndSetup == null) {
				m_receiver.FEGainModeAuto = true;
				m_receiver.Power = -10 + attenuation;
			}
			else {
				switch (frontEndSetup.RangingMode) {
					case PowerRangingMode.EnhancedAverage: {
						// A cast that yields null for another setup type would fail on the next
						// member access, so the ranging mode must match the setup class.
						ModularFrontEndSetup frontEnd = frontEndSetup as ModularFrontEndSetup;
						m_receiver.FEGainModeAuto = true;
						var power = frontEnd.NominalPower;
						var mixerLevelOffset = frontEnd.MixerLevelOffset;
						var peakToAveragePowerRatio = frontEnd.PeakToAveragePowerRatio;
						m_receiver.Power = power;
						m_receiver.DownConverter.MixerLevelOffset = mixerLevelOffset;
						m_receiver.DownConverter.PeakToAverage = peakToAveragePowerRatio;
					}
						break;
					case PowerRangingMode.User: {
						ManualFrontEndSetup frontEnd = frontEndSetup as ManualFrontEndSetup;
						m_receiver.FEGainModeAuto = false;
						m_receiver.Power = frontEnd.InputPower;
						m_receiver.DownConverter.MixerLevelOffset = frontEnd.MixerLevelOffset;
						m_receiver.FEGainState = frontEnd.FrontEndGain;
						m_receiver.DownConverter.PeakToAverage = 0;
					}
						break;
					default:
						// Only enhanced-average and user ranging modes are supported.
						throw new System.Exception("SetupSignalPath: Invalid RangingMode");
				}
			}

			SetSignalInputPort(signalInput);

			m_receiver.IFBandwidth = IFBW;
			// Only channel 0 is used for power acquisition; channel 1 is switched off and channel
			// 0 reset before the digitizer is configured.
			m_receiver.Digitizer.Channels[1].InputDataSelect = DataSelection.Off;
			m_receiver.Digitizer.Channels[0].Reset();
		}
    }
}
