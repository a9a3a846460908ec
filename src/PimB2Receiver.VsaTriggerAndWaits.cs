/*
 * Configures a modular receiver held in m_receiver for IQ, power or spectrum acquisition, sets
 * channel filters and test frequency, builds the digitizer trigger and its routing to PXI trigger
 * lines, and runs the arm, trigger and done waits for one capture. The three waits share the event
 * handles m_Armed, m_Triggered and m_Done, which WaitArm creates on its first call and resets on
 * later ones, so WaitArm must run before WaitTrigger and WaitDone in each capture. The data
 * readers take channel 0 results after the capture completes. SaveAcquisitionStates stores the
 * tuning that RecallAcquisitionStates later restores through SetTestFreq. The private
 * filter-weight helpers compute root raised cosine and Gaussian frequency responses.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

using Agilent.Physics;
using Agilent.Physics.Logging;
using Agilent.SAPhysics.PowerServo;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Peer2Peer;
using Agilent.ModularInstruments.Receiver;
using Agilent.ModularInstruments.Trigger;

using AcquisitionMode = Agilent.SAPhysics.PowerServo.AcquisitionMode;
using TriggerSource = Agilent.ModularInstruments.Trigger.TriggerSource;
using TriggerMode = Agilent.ModularInstruments.Trigger.TriggerMode;
using TriggerTermination = Agilent.ModularInstruments.Trigger.TriggerTermination;
using TriggerTimeoutMode = Agilent.SAPhysics.PowerServo.TriggerTimeoutMode;

namespace Agilent.ObtPhysics
{
    public partial class PimB2Receiver : PimObject
            , IPimReceiver
            , IPimDiagAccess
            , IPimSharingResources
            , ICapability
    {
        /// <summary>
        /// Only the iq and power modes change the receiver mode, and each is written only when it
        /// differs from the current one; any other mode keeps the receiver's mode. Filter shape,
        /// alpha and bandwidth are always set on channel 0, whatever the mode.
        /// </summary>
        public void ConfigureChanFilter(AcquisitionMode mode, HADS.SigAcq.RxChannleFilterSetting filtSettings)
        {
            switch (mode)
            {
                case AcquisitionMode.iq:
                    if (m_receiver.AcquisitionMode != Agilent.ModularInstruments.Receiver.AcquisitionMode.Iq)
                    {
                        m_receiver.AcquisitionMode = Agilent.ModularInstruments.Receiver.AcquisitionMode.Iq;
                    }
                    break;
                case AcquisitionMode.power:
                    if (m_receiver.AcquisitionMode != ModularInstruments.Receiver.AcquisitionMode.Power)
                    {
                        m_receiver.AcquisitionMode = ModularInstruments.Receiver.AcquisitionMode.Power;
                    }
                    break;
            }
            m_receiver.Digitizer.Channels[0].ChannelFilter.Shape = TranslateChannelFilterShape(filtSettings.FilteType);
            m_receiver.Digitizer.Channels[0].ChannelFilter.Alpha = filtSettings.FilterAlpha;
            m_receiver.Digitizer.Channels[0].ChannelFilter.Bandwidth = filtSettings.FilterBW;


            // Mode and filter changes are committed together by this single Apply call.
            m_receiver.Apply();
        }

        /// <summary>
        /// The public form always applies immediately: it selects power mode, sets the duration,
        /// validates and applies, through the private overload with foreApply set to true.
        /// </summary>
        public void ConfigurePowerDuration(double PwrDuration)
        {
            ConfigurePowerDuration(PwrDuration, true);
        }

        /// <summary>
        /// Reads the channel 0 power spectrum in linear units; the receiver fills all four ref
        /// arguments.
        /// </summary>
        public void ReadPowerSpectrum(ref double[] spectrumData, 
                                        ref bool overload,
                                        ref double fStart,
                                        ref double fDelta)
        {
            m_receiver.GetPowerSpectrum(0, 
                                        PowerUnits.Linear, 
                                        ref spectrumData, 
                                        ref overload, 
                                        ref fStart, 
                                        ref fDelta);
            RemoveEventSignal();
        }

        /// <summary>
        /// IQUnitsEnum.Time maps to time units and every other value maps to volts; numSamples
        /// samples are read from channel 0.
        /// </summary>
        public void GetIqData(int numSamples,
                              IQUnitsEnum iqUnits,
                              ref double[] iqDataOut,
                              ref bool overload)
        {
            Agilent.ModularInstruments.Receiver.IQUnits units =
                (iqUnits == IQUnitsEnum.Time) ? IQUnits.Time : IQUnits.Volts;
            m_receiver.GetIQData(0, units, 0, numSamples, ref iqDataOut, ref overload);
            RemoveEventSignal();
        }
        /// <summary>
        /// Stores the center frequency and baseband offset so that RecallAcquisitionStates can
        /// restore them later.
        /// </summary>
        public void SaveAcquisitionStates()
        {
            CurrentFrequency = m_receiver.Frequency;
            CurrentOffsetFreuency = m_receiver.BasebandFrequencyOffset;
        }
        public void RecallAcquisitionStates()
        {
            // useOffset is true, so a saved offset under 80 MHz is restored as a baseband offset
            // and a larger one is folded into the center frequency, as SetTestFreq decides.
            SetTestFreq(CurrentFrequency, CurrentOffsetFreuency, true);
        }

        /// <summary>
        /// Squared root raised cosine response: 1 for |f| up to (1-alpha)*symbolRate/2, a squared
        /// cosine taper up to (1+alpha)*symbolRate/2, and 0 beyond. For example, with symbolRate
        /// 1e6 and alpha 0.5, fl is 250 kHz and fh is 750 kHz; at 500 kHz the cosine argument is
        /// pi/1e6 * 250e3 = pi/4, so the weight is 0.7071 squared, which is 0.5. At 750 kHz the
        /// argument is pi/2, so the weight is 0.
        /// </summary>
        private double getRrcFilterWeightSquared(double freq, double symbolRate, double alpha)
        {
            //Root Raised Cosine Filter
            double fl = (1.0 - alpha) * symbolRate / 2.0;
            double fh = (1.0 + alpha) * symbolRate / 2.0;
            // f1 has the same value as fl, so the taper starts at cos(0) = 1 and joins the
            // passband without a step.
            double f1 = symbolRate * (1.0 - alpha) / 2.0;
            double weight;
            double rrcWeight;
            double fAbs = Math.Abs(freq);

            if (fAbs <= fl)
            {
                weight = 1.0;
            }
            else if (fAbs <= fh)
            {
                // With alpha 0, fl equals fh, so every |f| up to fh is caught by the first branch,
                // and this division by zero is never reached.
                double filterFactor = Math.PI / (2.0 * symbolRate * alpha);
                rrcWeight =
                    Math.Cos(filterFactor * (fAbs - f1));
                weight = rrcWeight * rrcWeight;
            }
            else
            {
                weight = 0.0;
            }

            return weight;
        }

        /// <summary>
        /// Same piecewise shape as getRrcFilterWeightSquared, but returns the unsquared cosine;
        /// with symbolRate 1e6, alpha 0.5 and f = 500 kHz, the weight is 0.7071 rather than 0.5.
        /// </summary>
        private double getRrcFilterWeight(double freq, double symbolRate, double alpha)
        {
            //Root Raised Cosine Filter
            double fl = (1.0 - alpha) * symbolRate / 2.0;
            double fh = (1.0 + alpha) * symbolRate / 2.0;
            double f1 = symbolRate * (1.0 - alpha) / 2.0;
            double weight;
            double dfreq = Math.Abs(freq);

            if (dfreq <= fl)
            {
                weight = 1.0;
            }
            else if (dfreq <= fh)
            {
                double filterFactor = Math.PI / (2.0 * symbolRate * alpha);
                weight =
                    Math.Cos(filterFactor * (dfreq - f1));
            }
            else
            {
                weight = 0.0;
            }

            return weight;
        }

        /// <summary>
        /// Gaussian response scaled so that the weight at half the bandwidth is 1/sqrt(2). At f =
        /// bandwidth/2, (f/alpha)^2 equals ln2/(2*pi), so the exponent is -ln2/2 and the weight is
        /// about 0.7071. A bandwidth of 0 makes alpha 0, which gives 0 for any nonzero f and NaN at
        /// f = 0.
        /// </summary>
        private double getGausFilterWeight(double freq, double bandwidth)
        {
            double alpha = 0.5 * bandwidth / Math.Sqrt(Math.Log(2.0) / (2.0 * Math.PI));
            double fAbs = Math.Abs(freq);
            return Math.Exp(-Math.PI * (fAbs / alpha) * (fAbs / alpha));
        }
        #region Setup Trigger
        /// <summary>
        /// Sets the channel trigger source, delay, holdoff and slope, and configures core triggers
        /// 1 and 2 by trigIn.VsaTriggerSelection. The trigger chosen as routeOutTrigger then
        /// receives termination, mode, threshold, polarity and enable in the block at the end. The
        /// Immediate case returns early and skips that block along with holdoff and slope.
        /// </summary>
        void SetupTriggerForPaTest(DigitizerChannel rxChannel, HADS.SigAcq.ReceiverTriggerInSetting trigIn, double centerFrequency)
        {
            // Stays 0 dB unless the RF burst case finds external RF correction enabled.
            double externalFixtureLossOffsetdB = 0.0;


            // A negative slope is passed to the glitch-mask setup as an inverted slope; the
            // positive and other slopes are not inverted.
            bool invertSlope = (trigIn.VsaTrigSlope == Agilent.Physics.TriggerSlope.Negative);
            SetupTriggerDelayAndGlitchMask(rxChannel, 0, trigIn.VsaTriggerDelay,
                                            trigIn.TriggerGlitchMaskHigh,
                                             trigIn.TriggerGlitchMaskLow, invertSlope);

            // Stays null unless a case assigns it; the common block at the end runs only for a
            // non-null trigger.
            ICoreTrigger routeOutTrigger = null;

            //Trigger Delay
            rxChannel.TriggerDelay = (int)(trigIn.VsaTriggerDelay * rxChannel.SampleRate);
            // The delay set just above is truncated to whole samples at the channel sample rate:
            // for example, 1.5e-6 s at 100e6 samples/s gives 150.
            switch (trigIn.VsaTriggerSelection)
            {
                // An immediate capture still sets up route-out trigger 2, but only when the
                // route-in source is ChannelA and trigger 1 is MeasTrigIn or Trigger0.
                case Agilent.Physics.TriggerSource.Immediate:
                    rxChannel.TriggerSource = TriggerSources.Immediate;
                    switch (trigIn.VsaTrigRouteOutDestination)
                    {
                        case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.None:
                            // With no destination, trigger 2 is left with no output source and is
                            // disabled.
                            ICoreTrigger unusedRouteOutTrigger = m_receiver.GetTrigger(2);
                            unusedRouteOutTrigger.OutputPortSource = TriggerSource.None;
                            unusedRouteOutTrigger.Enabled = false;
                            unusedRouteOutTrigger.Apply();
                            break;
                        case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port1:
                        case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port2:
                        case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port3:
                        case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port4:
                        case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port5:
                        case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port6:
                        case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port7:
                        case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port8:
                            if (trigIn.VsaTrigRouteInSource == Agilent.Physics.TriggerSource.ChannelA)
                            {
                                routeOutTrigger = m_receiver.GetTrigger(1);
                                if (routeOutTrigger != null &&
                                    (routeOutTrigger.TriggerId == LogicalTrigger.MeasTrigIn ||
                                     routeOutTrigger.TriggerId == LogicalTrigger.Trigger0))
                                {
                                    routeOutTrigger.Direction = TriggerDirection.In;

                                    ICoreTrigger pxiRouteOutTrigger = m_receiver.GetTrigger(2);
                                    pxiRouteOutTrigger.Direction = TriggerDirection.Out;
                                    pxiRouteOutTrigger.OutputPortSource = TriggerSource.RouteIn;
                                    pxiRouteOutTrigger.PxiTriggerSelect =
                                        (Agilent.ModularInstruments.Trigger.PxiTrigger)
                                            (trigIn.VsaTrigRouteOutDestination -
                                             Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port1);
                                    pxiRouteOutTrigger.OutputDriveEnabled = true;
                                    pxiRouteOutTrigger.Polarity = TriggerPolarity.Positive;
                                    pxiRouteOutTrigger.Mode = TriggerMode.States;
                                    // The routed-in trigger is sent out as a 1 microsecond
                                    // positive state pulse.
                                    pxiRouteOutTrigger.Duration = 1e-6;
                                    pxiRouteOutTrigger.Enabled = true;
                                    pxiRouteOutTrigger.Apply();
                                }
                            }
                            break;
                    }
                    // Returning here skips holdoff, slope and the routeOutTrigger block below, so
                    // trigger 1 keeps only the direction set above.
                    return;
                // The RF trigger threshold is the requested level minus the fixture loss at the
                // center frequency; for example, a -20 dBm level with a 2 dB offset gives -22 dBm.
                case Agilent.Physics.TriggerSource.RfBurst:
                    if (m_receiver.DownConverter.UseExtRfCorrection)
                    {
                        m_receiver.ExternalFixtureLoss.GetOffset(centerFrequency, out externalFixtureLossOffsetdB);
                    }

                    if (trigIn.VsaTriggerSelection != Agilent.Physics.TriggerSource.External1 &&
                        trigIn.VsaTriggerSelection != Agilent.Physics.TriggerSource.External2)
                    {
                        // The channel takes its trigger from the internal source, which here is
                        // the RF trigger.
                        rxChannel.TriggerSource = TriggerSources.Internal;
                    }
                    m_receiver.DownConverter.UseRfTrigger = true;
                    m_receiver.DownConverter.RfTriggerEnable = true;
                    m_receiver.DownConverter.RfTriggerPower = trigIn.VsaTrigLevel - externalFixtureLossOffsetdB;

                    // Trigger 2 outputs the internal RF trigger as an edge; the common block below
                    // keeps this edge mode because it skips the mode write for RfBurst.
                    routeOutTrigger = m_receiver.GetTrigger(2);
                    routeOutTrigger.Direction = TriggerDirection.Out;
                    routeOutTrigger.OutputPortSource = TriggerSource.InternalRfTrigger;
                    routeOutTrigger.Mode = TriggerMode.Edge;
                    break;
                // The channel trigger is used only when triggering is enabled; otherwise the
                // channel runs immediately but still configures the route-out path.
                case Agilent.Physics.TriggerSource.ChannelA:
                    if (trigIn.VsaTrigEnable)
                    {
                        rxChannel.TriggerSource = TriggerSources.Channel;
                    }
                    else
                    {
                        rxChannel.TriggerSource = TriggerSources.Immediate;
                    }

                    // the MeasTrig In is driven as an input from PIM (routeInTrigger is Trigger0
                    // and routeOutTrigger is Trigger1). This allows
                    // this implementation of TriggerRouteIn to work without having to 
                    // route PXI trigger lines at the io panel. The meastrigIn->PxiTriggerLineN connection 
                    // is only made internally. If the ability to route the input meas trigger from an 
                    // a third party device needs to be implement, then the io panel will need to be 
                    // re routed accordingly (PXIe-L full height template slot). Once routed, the code will 
                    // need to reverted to the implementation used for Pia
                    routeOutTrigger = m_receiver.GetTrigger(1);
                    // If trigger 1 is null, it receives no further setup. If it has another id, it
                    // keeps its direction but still goes through the common block below because it
                    // is non-null.
                    if (routeOutTrigger != null)
                    {
                        if (routeOutTrigger.TriggerId == LogicalTrigger.MeasTrigIn ||
                            routeOutTrigger.TriggerId == LogicalTrigger.Trigger0)
                        {
                            routeOutTrigger.Direction = TriggerDirection.In;


                            // Route-out handling matches the Immediate case: None disables trigger
                            // 2, and Port1 to Port8 drive the matching PXI line from the routed-in
                            // trigger.
                            switch (trigIn.VsaTrigRouteOutDestination)
                            {
                                case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.None:
                                    ICoreTrigger unusedRouteOutTrigger = m_receiver.GetTrigger(2);
                                    unusedRouteOutTrigger.OutputPortSource = TriggerSource.None;
                                    unusedRouteOutTrigger.Enabled = false;
                                    unusedRouteOutTrigger.Apply();
                                    break;
                                case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port1:
                                case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port2:
                                case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port3:
                                case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port4:
                                case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port5:
                                case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port6:
                                case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port7:
                                case Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port8:
                                    ICoreTrigger pxiRouteOutTrigger =
                                        m_receiver.GetTrigger(2);
                                    pxiRouteOutTrigger.Direction = TriggerDirection.Out;
                                    pxiRouteOutTrigger.OutputPortSource = TriggerSource.RouteIn;

                                    pxiRouteOutTrigger.PxiTriggerSelect =
                                        (Agilent.ModularInstruments.Trigger.PxiTrigger)
                                            (trigIn.VsaTrigRouteOutDestination -
                                             Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port1);
                                    pxiRouteOutTrigger.OutputDriveEnabled = true;
                                    pxiRouteOutTrigger.Polarity = TriggerPolarity.Positive;
                                    pxiRouteOutTrigger.Mode = TriggerMode.States;
                                    pxiRouteOutTrigger.Duration = 1e-6;
                                    pxiRouteOutTrigger.Enabled = true;
                                    pxiRouteOutTrigger.Apply();
                                    break;
                            }
                        }
                    }

                    break;
                // Trigger 2 outputs the internal capture-start signal only when its id is
                // Trigger2. If it has another id but is not null, it skips this setup but still
                // receives the common settings below.
                case Agilent.Physics.TriggerSource.CaptureStart:
                    rxChannel.TriggerSource = TriggerSources.Internal;
                    routeOutTrigger = m_receiver.GetTrigger(2);
                    if (routeOutTrigger != null && routeOutTrigger.TriggerId == LogicalTrigger.Trigger2)
                    {
                        routeOutTrigger.Direction = TriggerDirection.Out;
                        routeOutTrigger.OutputPortSource = TriggerSource.InternalCaptureStart;
                    }

                    break;

                case Agilent.Physics.TriggerSource.Port1:
                case Agilent.Physics.TriggerSource.Port2:
                case Agilent.Physics.TriggerSource.Port3:
                case Agilent.Physics.TriggerSource.Port4:
                case Agilent.Physics.TriggerSource.Port5:
                case Agilent.Physics.TriggerSource.Port6:
                case Agilent.Physics.TriggerSource.Port7:
                case Agilent.Physics.TriggerSource.Port8:
                    rxChannel.TriggerSource = TriggerSources.Internal;
                    routeOutTrigger = m_receiver.GetTrigger(2);
                    if (routeOutTrigger != null && routeOutTrigger.TriggerId == LogicalTrigger.Trigger2)
                    {
                        routeOutTrigger.Direction = TriggerDirection.In;
                        routeOutTrigger.PxiTriggerSelect = (PxiTrigger)(trigIn.VsaTriggerSelection - Agilent.Physics.TriggerSource.Port1);
                        routeOutTrigger.OutputDriveEnabled = true;
                    }
                    break;
            }

            // Holdoff is always forced to 10 microseconds, and the caller's trigIn object is
            // changed too. It is converted at the input sample rate, not the channel sample rate
            // used for the delay: for example, 10e-6 s at 200e6 samples/s gives 2000 samples.
            trigIn.VsaTrigHoldOff = 10E-6;//current PSA settings are 10us
            rxChannel.TriggerHoldoff = (uint)(trigIn.VsaTrigHoldOff * rxChannel.InputSampleRate);
            rxChannel.TriggerSlope = TranslateTriggerSlope(trigIn.VsaTrigSlope);

            if (routeOutTrigger != null)
            {
                // A 50 ohm request selects the low 50 ohm termination; any other value selects
                // high impedance.
                routeOutTrigger.InputTermination = (trigIn.VsaTrigTermination == Agilent.SAPhysics.PowerServo.TriggerTermination.Fifty50Ohm)
                                            ? TriggerTermination.PechlLo50Ohm : TriggerTermination.Hiz;
                // A Level trigger type becomes Edge mode and any other type becomes States;
                // RfBurst keeps the Edge mode set in its case.
                if (trigIn.VsaTriggerSelection != Agilent.Physics.TriggerSource.RfBurst)
                {
                    routeOutTrigger.Mode = (trigIn.VsaTrigType == Agilent.SAPhysics.PowerServo.TriggerMode.Level)
                                            ? TriggerMode.Edge : TriggerMode.States;
                }
                routeOutTrigger.Duration = trigIn.VsaTrigDuration;

                routeOutTrigger.Threshold = trigIn.VsaTrigLevel;
                routeOutTrigger.Invert = false;
                // Polarity follows the mode chosen above: Edge uses ActiveHigh or ActiveLow, and
                // States uses Positive or Negative. In both cases only a positive slope selects
                // the high or positive value.
                if (routeOutTrigger.Mode == TriggerMode.Edge)
                {
                    routeOutTrigger.Polarity = (trigIn.VsaTrigSlope == Agilent.Physics.TriggerSlope.Positive)
                                                ? TriggerPolarity.ActiveHigh : TriggerPolarity.ActiveLow;
                }
                else
                {
                    routeOutTrigger.Polarity = (trigIn.VsaTrigSlope == Agilent.Physics.TriggerSlope.Positive)
                                                ? TriggerPolarity.Positive : TriggerPolarity.Negative;
                }
                routeOutTrigger.Enabled = trigIn.VsaTrigEnable;
                // For ChannelA with a route-out port other than None or Port0, the trigger is
                // enabled even when triggering is off, so the measurement trigger still reaches
                // the PXI line while the channel runs immediately.
                if (!(trigIn.VsaTrigEnable) &&
                     trigIn.VsaTriggerSelection == Agilent.Physics.TriggerSource.ChannelA &&
                     trigIn.VsaTrigRouteOutDestination != Agilent.SAPhysics.PowerServo.TriggerRouteDestination.None &&
                     trigIn.VsaTrigRouteOutDestination != Agilent.SAPhysics.PowerServo.TriggerRouteDestination.Port0) // PXI_TRIG0 can not be used for enabling measurement trigger routeoute
                {
                    routeOutTrigger.Enabled = true;
                }
                // All settings of the route-out trigger take effect through this single Apply
                // call.
                routeOutTrigger.Apply();
            }
        }
        #endregion

        /// <summary>
        /// Copies averaging time, count and overlap, maps the averaging type with unknown types
        /// falling to off, and maps the FFT window, with unmatched window values keeping
        /// Blackman-Harris. Span and RBW go to ConfigureSpectrumAcquisition, which receives
        /// foreApply unchanged.
        /// </summary>
        private void ConfigSpectrumAcquisition(HADS.SigAcq.SpecAcqSettings specAcqSettings, bool foreApply)
        {
            m_receiver.SpectrumAcquisition.Averaging.Duration = specAcqSettings.Average.AvgTime;
            m_receiver.SpectrumAcquisition.Averaging.Count = specAcqSettings.Average.AvgNum;
            m_receiver.SpectrumAcquisition.Averaging.Overlap = specAcqSettings.Average.Overlap;

            switch (specAcqSettings.Average.AvgType)
            {
                case SpectrumAveragesType.Linear:
                    m_receiver.SpectrumAcquisition.Averaging.AveragingType = SpectrumAveragingTypes.Linear;
                    break;
                case SpectrumAveragesType.Exponential:
                    m_receiver.SpectrumAcquisition.Averaging.AveragingType = SpectrumAveragingTypes.Exponential;
                    break;
                case SpectrumAveragesType.Maximum:
                    m_receiver.SpectrumAcquisition.Averaging.AveragingType = SpectrumAveragingTypes.Maximum;
                    break;
                case SpectrumAveragesType.Minimum:
                    m_receiver.SpectrumAcquisition.Averaging.AveragingType = SpectrumAveragingTypes.Minimum;
                    break;
                default:
                    m_receiver.SpectrumAcquisition.Averaging.AveragingType = SpectrumAveragingTypes.off;
                    break;
            }

            FftWindowShapes shape = FftWindowShapes.blackmanHarris;
            switch (specAcqSettings.FFTWindowShape)
            {
                case FFTWindowShapeEnum.Blackman_Harris:
                    shape = FftWindowShapes.blackmanHarris;
                    break;
                case FFTWindowShapeEnum.Flat_Top:
                    shape = FftWindowShapes.flatTop;
                    break;
                case FFTWindowShapeEnum.Gaussian:
                    shape = FftWindowShapes.gaussian;
                    break;
                case FFTWindowShapeEnum.Hamming:
                    shape = FftWindowShapes.hamming;
                    break;
                case FFTWindowShapeEnum.Uniform:
                    shape = FftWindowShapes.uniform;
                    break;
            }
            m_receiver.SpectrumAcquisition.FftWindowShape = shape;
            m_receiver.ConfigureSpectrumAcquisition(specAcqSettings.Span, specAcqSettings.RBW, foreApply);
        }

        /// <summary>
        /// Always switches to power mode. Validation and Apply run only when foreApply is true;
        /// otherwise the mode and duration are only set on the receiver object.
        /// </summary>
        private void ConfigurePowerDuration(double PwrDuration, bool foreApply)
        {
            m_receiver.AcquisitionMode = ModularInstruments.Receiver.AcquisitionMode.Power;
            m_receiver.PowerAcquisition.Duration = PwrDuration;

            if(foreApply)
            {
                m_receiver.PowerAcquisition.Validate();
                m_receiver.Apply();
            }
        }

        /// <summary>
        /// An offset is kept as a baseband offset only when useOffset is true and |offset| is under
        /// 80 MHz; otherwise it is added to the center frequency. For example, with center 2 GHz
        /// and offset 10 MHz, the offset is 10 MHz and the frequency is 2 GHz. With offset 100 MHz,
        /// or exactly 80 MHz, the offset is 0 and the frequency is 2.1 GHz or 2.08 GHz.
        /// </summary>
        private void SetTestFreq(double centerFreq, double offset, bool useOffset, bool foreapply = true)
        {
            if ((useOffset) &&
                (Math.Abs(offset) < 80000000))
            {
                m_receiver.BasebandFrequencyOffset = offset;
                m_receiver.Frequency = centerFreq;
            }
            else
            {
                m_receiver.BasebandFrequencyOffset = 0;
                m_receiver.Frequency = centerFreq + offset;
            }
            if (foreapply)
            {
                m_receiver.Apply();
            }
        }

        /// <summary>
        /// Maps the receiver mode back to the PowerServo enum. Iq becomes iq for a time-domain
        /// channel 0 output and iqfrequency otherwise, and any unknown mode is reported as power.
        /// </summary>
        private AcquisitionMode CurrentReceiverAcqMode()
        {
            AcquisitionMode mode;

            switch (m_receiver.AcquisitionMode)
            {
                case ModularInstruments.Receiver.AcquisitionMode.Iq:
                    mode = ((m_receiver.Digitizer.Channels[0].OutputDomain ==
                                Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.OutputDomains.Time) ?
                            AcquisitionMode.iq :
                            AcquisitionMode.iqfrequency);
                    break;
                case ModularInstruments.Receiver.AcquisitionMode.Spectrum:
                    mode = AcquisitionMode.spectrum;
                    break;
                case ModularInstruments.Receiver.AcquisitionMode.Power:
                    mode = AcquisitionMode.power;
                    break;
                default:
                    mode = AcquisitionMode.power;
                    break;
            }
            return mode;
        }


        private void RemoveEventSignal()
        {
        }
        
        /// <summary>
        /// Stops the digitizer, prepares the three event waits, restarts, arms when the trigger
        /// source needs it, and blocks until the armed event. Any failure is traced and returned as
        /// HardwareError instead of being thrown.
        /// </summary>
        public HADS.SacqReturnCODE WaitArm(bool signalWaitingArmState, 
                                       TriggerTimeoutMode timeOutmMde, 
                                       double timeOut)
        {
            try
            {
                m_receiver.Digitizer.Stop();
                // Event waits are registered only once; later captures reuse the same handles.
                if (m_Armed == null)
                {
                    m_Armed = m_receiver.CoreEvents.RegisterWaitForEvent(
                        DigitizerEventBits.Armed,
                        false);

                    m_Triggered = m_receiver.CoreEvents.RegisterWaitForEvent(
                        DigitizerEventBits.Triggered,
                        false);

                    m_Done = m_receiver.CoreEvents.RegisterWaitForEvent(
                        DigitizerEventBits.Done,
                        false);
                }
                else
                {
                    // Resetting before Start keeps events from the previous capture from
                    // satisfying this capture's waits.
                    m_Armed.Reset();
                    m_Triggered.Reset();
                    m_Done.Reset();
                }

                m_receiver.Digitizer.Start(false);
                // Arming is requested only for a non-immediate trigger source whose channel
                // reports that arming is required.
                if (m_receiver.Digitizer.Channels[0].TriggerSource != TriggerSources.Immediate &&
                    m_receiver.Digitizer.Channels[0].TriggerArmRequired)
                {
                    m_receiver.Digitizer.TriggerArm(1);
                }

                if (signalWaitingArmState)
                {
                    SignalWaitingToArmTriggerState(true);
                }

                // A timeout of -1 means this wait has no time limit.
                m_receiver.CoreEvents.WaitForEvent(m_Armed, -1);

                if (signalWaitingArmState)
                {
                    SignalWaitingToArmTriggerState(false);
                }

            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("Arm Trigger: waiting for armed event: ", ex);
                // The waiting-to-arm signal is cleared on failure as well, so the signal is not
                // left set after an error.
                if (signalWaitingArmState)
                {
                    SignalWaitingToArmTriggerState(false);
                }
                return HADS.SacqReturnCODE.HardwareError;
            }
            return HADS.SacqReturnCODE.OK;
        }

        /// <summary>
        /// Waits for the triggered event under one of three timeout modes and returns OK on
        /// success. A timeout in Error mode, or an abort, stops the receiver and throws; other
        /// exceptions are traced and rethrown. The waiting state is cleared and the abort event is
        /// released in every case.
        /// </summary>
        public HADS.SacqReturnCODE WaitTrigger(bool signalWaitingArmState, 
            TriggerTimeoutMode timeOutmMde, double timeOut, AbortHandler abortHandler)
        {
            bool waitState = true;
            bool abortedOccurred = false;
            try
            {
                bool abortRequestedPriorToHardwareDone = false;
                SignalWaitForTriggerState(true);
                // The timeout in seconds is truncated to milliseconds: for example, 0.5 s gives
                // 500 ms.
                int timeOutms = (int)(timeOut * 1000);

                // The abort event lets an abort interrupt the waits below; it is released in the
                // finally block.
                System.Threading.AutoResetEvent abortEvent = abortHandler.getAbortEvent(ref abortRequestedPriorToHardwareDone);
                switch (timeOutmMde)
                {
                    case TriggerTimeoutMode.forceTriggerAndWait:
                        waitState = m_receiver.CoreEvents.WaitForEvent(m_Triggered, timeOutms, abortEvent);
                        if (!waitState)
                        {
                            // On a timeout the trigger is forced and the call still returns OK,
                            // because this mode is excluded from the timeout check below.
                            m_receiver.Digitizer.ForceTrigger(0);
                        }
                        break;
                    case TriggerTimeoutMode.Error:
                        waitState = m_receiver.CoreEvents.WaitForEvent(m_Triggered, timeOutms, abortEvent);
                        break;
                    case TriggerTimeoutMode.Wait:
                        // The result is ignored and the wait has no limit, so waitState stays true
                        // and only an abort can end this path early.
                        m_receiver.CoreEvents.WaitForEvent(m_Triggered, -1, abortEvent);
                        break;
                }
            }
            catch (Agilent.ModularInstruments.Core.Utility.WaitForEventAbortException)
            {
                abortedOccurred = true;
                // It's ok not to display this error message
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("Arm Trigger: waiting for triggerred event: ", ex);
                throw;
            }
            finally
            {
                SignalWaitForTriggerState(false);
                abortHandler.releaseAbortEvent();
            }
            // For example, Error mode with a 1 s timeout and no trigger leaves waitState false, so
            // the receiver is aborted and the timeout exception is thrown. An abort in any mode
            // takes the same abort path but throws the abort message instead.
            if ((!waitState && TriggerTimeoutMode.forceTriggerAndWait != timeOutmMde) ||
                 abortedOccurred)
            {
                m_receiver.Abort();

                if (abortedOccurred)
                {
                    throw new Exception("Abort on waiting for trigger!");
                }
                    else
                    {
                    throw new Exception("Time out on waiting for trigger!");
                }
            }
            return HADS.SacqReturnCODE.OK;
        }

        /// <summary>
        /// Waits without a time limit for the done event while the triggered state is signaled. An
        /// abort returns WasAbort, and any other failure returns HardwareError rather than
        /// throwing. The abort event is released before the triggered state is cleared.
        /// </summary>
        public HADS.SacqReturnCODE WaitDone(bool signalWaitingArmState, 
            TriggerTimeoutMode timeOutmMde, double timeOut, AbortHandler abortHandler)
        {
            Boolean abortRequestedPriorToHardwareDone = false;
            HADS.SacqReturnCODE ret = HADS.SacqReturnCODE.OK;
            SignalTriggeredState(true);

            System.Threading.AutoResetEvent abortEvent = abortHandler.getAbortEvent(ref abortRequestedPriorToHardwareDone);
            try
            {
                m_receiver.CoreEvents.WaitForEvent(m_Done, -1, abortEvent);
            }
            catch (Agilent.ModularInstruments.Core.Utility.WaitForEventAbortException ex)
            {
                PhysicsTrace.TraceException("Arm Trigger: waiting for done abort: ", ex);
                ret = HADS.SacqReturnCODE.WasAbort;
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("Arm Trigger: waiting for done event: ", ex);
                ret = HADS.SacqReturnCODE.HardwareError;
            }
            finally
            {
                abortHandler.releaseAbortEvent();
            }
            SignalTriggeredState(false);
            return ret;
        }

        public void MapMeasStatusToTriggerOutput(bool enable)
        {
            // The trigger 4 is physically a trigger line routed to MeasStatus.
            // When writing MEAS_STATUS register, the value determines the rise
            // and fall of the trigger,at least, instrument events can still be
            // mapped to the trigger 3.
            ICoreTrigger routeOutTrigger = m_receiver.GetTrigger(3);

            // Trigger 3 outputs the measurement status as a 1 microsecond state signal; enable
            // only switches the output on or off.
            routeOutTrigger.Direction = TriggerDirection.Out;
            routeOutTrigger.OutputPortSource = TriggerSource.MeasurementStatus;
            routeOutTrigger.Enabled = enable;
            routeOutTrigger.Duration = 1e-6;
            routeOutTrigger.Mode = TriggerMode.States;
            routeOutTrigger.Apply();
        }

        /// <summary>
        /// Reports false when the channel's trigger source is Immediate or None, and true for every
        /// other source.
        /// </summary>
        public Boolean IsInTriggerMode(Int32 chanIndex)
        {
            if ((m_receiver.Digitizer.Channels[chanIndex].TriggerSource == TriggerSources.Immediate) ||
                (m_receiver.Digitizer.Channels[chanIndex].TriggerSource == TriggerSources.None))
            {
                return false;
            }

            return true;
        }

        public Boolean IsExtRefMissing
        {
            get
            {
                return m_receiver.TransceiverModule.ExtRefMissingFlag;
            }
        }

        public bool NoiseFigure
        {
            get { return m_receiver.DownConverter.NoiseFigure; }
            set { m_receiver.DownConverter.NoiseFigure = value;   }
        }

        /// <summary>
        /// Each read creates a new adapter through the factory and also stores it in m_DataAdapter,
        /// so two reads return two different adapters.
        /// </summary>
        public ISteppedSpectrumAdapter DataAdapter 
        {
            get
            {
                return m_DataAdapter = Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter.AdaptorFactory.Create(m_receiver, false);
            }
        }

        /// <summary>
        /// Copies each available peer-to-peer port's id, role, FIFO flag and VISA session into a
        /// new PowerServo port object, keeping the receiver's order. With no available ports it
        /// returns an empty array.
        /// </summary>
        public Agilent.SAPhysics.PowerServo.PeerToPeerPort[] getVsaAvailablePeerToPeerPorts()
        {

            List<Agilent.SAPhysics.PowerServo.PeerToPeerPort> ports
                = new List<Agilent.SAPhysics.PowerServo.PeerToPeerPort>();
            foreach (IPeerToPeerPort port in m_receiver.AvailablePeerToPeerPorts)
            {
                Agilent.SAPhysics.PowerServo.PeerToPeerPort peerPort = new Agilent.SAPhysics.PowerServo.PeerToPeerPort();
                peerPort.PortID = port.PortID;
                peerPort.Role = port.Role;
                peerPort.IsFifo = port.IsFifo;
                peerPort.VisaSessionID = port.VisaSessionID;
                ports.Add(peerPort);
            }
            return ports.ToArray<Agilent.SAPhysics.PowerServo.PeerToPeerPort>();

        }

    }
}
