/*
 * Checks a simulated receiver module that is created alongside a simulated source module. xUnit
 * builds a new instance for each test, so the constructor rebuilds both modules and Dispose clears
 * them, and each test starts from fresh module state. Most tests play a tone through the
 * transceiver's source module and set up the receiver with SetupVsa or one of the FFT, spectrum or
 * IQ configuration calls. They then read power or traces and compare them with the tone's level
 * and frequency. Other tests cover trigger routing, the arm/trigger/done waits with timeouts and
 * aborts, fixed-tuned IQ acquisition, noise floor and peak limits, and the messages thrown for
 * unsupported choices.
 */
using System;
using System.Linq;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Trigger;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.ModuleDriver.TRxModule;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Agilent.Physics;
using Agilent.SAPhysics.FixedTunedAcquisition;
using HADS;
using HADS.SigAcq;
using Xunit;
using TimeoutMode = Agilent.SAPhysics.PowerServo.TriggerTimeoutMode;
using PortTriggerSource = Agilent.ModularInstruments.Trigger.TriggerSource;
using TriggerSource = Agilent.Physics.TriggerSource;

namespace ObtPhysics.Tests
{
    /// <summary>
    /// The receiver's VSA / PA-test measurements and its triggers, with the simulated source
    /// playing a tone 100 kHz above the receiver's centre frequency.
    /// </summary>
    public class ReceiverVsaTests : IDisposable
    {
        /// <summary>
        /// The receiver is tuned to 1 GHz and the tone is played 100 kHz above it, at 1.0001 GHz,
        /// so every measured peak or channel power is looked for at that offset.
        /// </summary>
        private const double Centre = 1e9;
        private const double ToneOffset = 100e3;
        /// <summary>
        /// Both fields are filled through the out parameters of CreatePimB2Modules in the
        /// constructor. Module state is also read back through the Rx property, which goes to the
        /// shared transceiver object.
        /// </summary>
        private PimB2Receiver m_receiver;
        private PimB2Source m_source;

        public ReceiverVsaTests()
        {
            // Clears any registered modules first, so creation starts from an empty registry even
            // if an earlier test's Dispose did not run.
            PimB2ModuleUtility.ClearPimB2Modules();
            // Uses two PXI resource strings and the Simulate=true option string. No hardware is
            // needed, and the tone the source plays reaches the receiver's reads.
            PimB2ModuleUtility.CreatePimB2Modules("PXI0::10-0.0::INSTR", "PXI0::11-0.0::INSTR", "Simulate=true", true, out m_receiver, out m_source);
        }

        public void Dispose()
        {
            PimB2ModuleUtility.ClearPimB2Modules();
        }

        /// <summary>
        /// Looked up on every access instead of being cached, so it always returns the receiver
        /// module of the transceiver built by the current constructor.
        /// </summary>
        private static ReceiverModule Rx
        {
            get { return PimB2ModuleUtility.TransceiverObject.ReceiverModule; }
        }

        /// <summary>
        /// Sets frequency and level before turning RF on and starting playback. Tests call this
        /// again with a new level and expect the next receiver read to follow it. The level is
        /// compared directly with ReadPower results, so both use the same units.
        /// </summary>
        private static void PlayTone(double level)
        {
            var source = PimB2ModuleUtility.TransceiverObject.SourceModule;
            source.Frequency = Centre + ToneOffset;
            source.PowerLevel = level;
            source.RFStateOn = true;
            source.BBG.StartSourcePlay();
        }

        // 0 dBm expected with 3 dB peak-to-average: full scale is 0.447 V peak (+3 dBm).
        private void SetupVsa(TriggerSource trigger = TriggerSource.Immediate, WorkOptimization mode = WorkOptimization.Speed)
        {
            // The trigger is enabled, and it is immediate unless a caller picks a port. IF
            // bandwidth is automatic. Measurement and trigger are set up in one call, which is why
            // a bad mode fails before any tuning.
            m_receiver.SetupVsa(new VsaSetup { CenterFreq = Centre, SignalInput = SignalInput.SIGNAL_PATH_RF, InputPower = 0, PeakToAverage = 3,
                IFBandWidthAutoMdoe = true, OptimizationMode = mode }, new ReceiverTriggerInSetting { VsaTriggerSelection = trigger, VsaTrigEnable = true });
        }

        /// <summary>
        /// Converts milliwatts to dB, e.g. 0.1 mW gives 10 * log10(0.1) = -10. Used for spectrum
        /// bins and IQ sample power.
        /// </summary>
        private static double Db(double milliwatts)
        {
            return 10 * Math.Log10(milliwatts);
        }

        [Fact]
        public void VsaPowerFollowsTheToneAndFlagsOverload()
        {
            // Starts as true, so the Assert.False below shows that ReadPower cleared the flag
            // instead of leaving it unchanged.
            bool overload = true;
            PlayTone(-20);
            SetupVsa();
            double low = m_receiver.ReadPower(ref overload);
            Assert.False(overload);
            PlayTone(-10);
            // Raising the tone from -20 to -10 must raise the reading by exactly 10 dB (to six
            // decimals), and the absolute reading must then be -10.
            Assert.Equal(10.0, m_receiver.ReadPower(ref overload) - low, 6);
            Assert.Equal(-10.0, m_receiver.ReadPower(ref overload), 6);

            // A +10 tone is well above the +3 dBm full scale set by SetupVsa (0 dBm input plus 3
            // dB peak-to-average), so the overload flag must be set.
            PlayTone(10);
            m_receiver.ReadPower(ref overload);
            Assert.True(overload);
            // The VSA setup must also have tuned to the centre, selected RF port 0 and set 128
            // digitizer filter taps.
            Assert.Equal(Centre, Rx.Frequency);
            Assert.Equal(RFIOPort.RFIOPort0, Rx.PortIn);
            Assert.Equal(128, Rx.Digitizer.FilterTapsNum);
        }

        [Fact]
        public void FftChannelPowerHoldsTheToneInItsSpanForEveryWindowAndFilter()
        {
            PlayTone(-10);
            SetupVsa();
            bool overload = true;
            // Each window shape reconfigures the FFT acquisition and takes a new trace before the
            // peak bin and channel powers are checked.
            foreach (FFTWindowShapeEnum window in new[] { FFTWindowShapeEnum.Uniform, FFTWindowShapeEnum.Hanning, FFTWindowShapeEnum.Flattop, FFTWindowShapeEnum.BlackmanHarris })
            {
                m_receiver.ConfigureFFTAcquisition(new FFTAcqSetting { AcqTime = 1e-3, IFBW = 1e6, FFTSize = 512, FFTWindowShape = window });
                // Captures the trace that GetRawFftData and CalcPowerFromFftData work from. Before
                // any capture, CalcPowerFromFftData returns 0, as the last test shows.
                m_receiver.ReadMagnitudeData(ref overload, 512);
                double[] trace = new double[512];
                // The caller allocates the 512-point array and passes it by ref for the raw FFT
                // magnitudes.
                m_receiver.GetRawFftData(ref trace);
                // 2441 Hz bins, centre at bin 256: the tone is at bin 297.
                Assert.Equal(297, Array.IndexOf(trace, trace.Max()));
                foreach (ChannelFilterShapeEnum shape in new[] { ChannelFilterShapeEnum.Gaussian, ChannelFilterShapeEnum.RootRaisedCosineSquared, ChannelFilterShapeEnum.Flat })
                {
                    // A 50 kHz channel filter with alpha 0.22, used for all three filter shapes.
                    RxChannleFilterSetting filter = new RxChannleFilterSetting { FilteType = shape, FilterBW = 50e3, FilterAlpha = 0.22 };
                    // The channel centred at +100 kHz contains the tone, so its power must be
                    // within 0.5 dB of the -10 tone.
                    Assert.InRange(m_receiver.CalcPowerFromFftData(ToneOffset, 1e6, filter), -10.5, -9.5);
                    // At -200 kHz there is no signal, so the power must be below -60. The message
                    // names the window and filter of any combination that fails.
                    Assert.True(m_receiver.CalcPowerFromFftData(-200e3, 1e6, filter) < -60, window + " " + shape);
                }
            }
            // The overload flag is shared by all twelve window/filter captures and must stay false
            // at -10.
            Assert.False(overload);

            // Gaussian exists as an FFT window value but is rejected. The exception message
            // carries the window's name.
            Exception ex = Assert.Throws<Exception>(() => m_receiver.ConfigureFFTAcquisition(new FFTAcqSetting { IFBW = 1e6, FFTSize = 512, FFTWindowShape = FFTWindowShapeEnum.Gaussian }));
            Assert.Equal("Window Mode Not Supported:Gaussian", ex.Message);
        }

        [Fact]
        public void SpectrumAndIqReadTheToneAndSavedStatesComeBack()
        {
            PlayTone(-10);
            SetupVsa();
            bool overload = true;
            int bins = 0;
            // The configuration returns the bin count through bins. The trace read next must have
            // exactly that length.
            m_receiver.ConfigSpectrumAcquisition(new SpecAcqSettings { Span = 1e6, RBW = 10e3, FFTWindowShape = FFTWindowShapeEnum.Flat_Top }, ref bins);
            double[] spectrum = null;
            double start = 0, step = 0;
            // Allocates the spectrum array and returns the first bin's frequency and the bin
            // spacing. The peak frequency is worked out from these.
            m_receiver.ReadPowerSpectrum(ref spectrum, ref overload, ref start, ref step);
            Assert.Equal(bins, spectrum.Length);
            int peak = Array.IndexOf(spectrum, spectrum.Max());
            // The peak bin's frequency, start + peak * step, must lie within one bin of the 1.0001
            // GHz tone.
            Assert.InRange(start + peak * step - (Centre + ToneOffset), -step, step);
            // Spectrum values are in milliwatts, so Db turns the peak into -10 for comparison to
            // one decimal.
            Assert.Equal(-10.0, Db(spectrum[peak]), 1);

            int samples = 0;
            // Asks for 256 samples through a 500 kHz Gaussian channel filter. The granted sample
            // count comes back through samples.
            m_receiver.ConfigIqAcquisition(new IQAcqSetting { FilterSetting = new RxChannleFilterSetting { FilteType = ChannelFilterShapeEnum.Gaussian, FilterBW = 500e3 }, IFBW = 1e6, Samples = 256 }, ref samples);
            Assert.Equal(256, samples);
            Assert.Equal(0.4, Rx.Digitizer.Channels[0].ChannelFilter.Bandwidth, 9);
            double[] iq = null;
            m_receiver.GetIqData(samples, IQUnitsEnum.Time, ref iq, ref overload);
            Assert.Equal(2 * samples, iq.Length);
            // For the pair at indices 10 and 11, the squared magnitude scaled by 20 and converted
            // with Db must give the -10 tone level to six decimals.
            Assert.Equal(-10.0, Db(20 * (iq[10] * iq[10] + iq[11] * iq[11])), 6);
            Assert.False(overload);

            // Saves the state for 2 GHz with a 1 MHz baseband offset, retunes to 3 GHz, then
            // recalls. Both the frequency and the offset must come back.
            m_receiver.SetTestFreq(2e9, 1e6, true);
            m_receiver.SaveAcquisitionStates();
            m_receiver.SetTestFreq(3e9, 0, true);
            m_receiver.RecallAcquisitionStates();
            Assert.Equal(2e9, Rx.Frequency);
            Assert.Equal(1e6, Rx.BasebandFrequencyOffset);
        }

        [Fact]
        public void TriggerOutputsRouteToFrontPanelAndPxiLines()
        {
            SetupVsa();
            // Marker2 with negative polarity on Trigger1 must claim front-panel trigger 0 for the
            // receiver as an active-low, enabled HardwareDone output.
            m_receiver.SetupReceiverTrigOutput(new SacqTriggerConfig { Trigger1Output = TriggerOutType.Marker2, Trigger1OutputPolarity = TriggerOutPolarity.Negative });
            ICoreTrigger frontPanel = Rx.GetTrigger(0);
            Assert.Equal(new object[] { "Receiver", PortTriggerSource.HardwareDone, TriggerPolarity.ActiveLow, true },
                new object[] { frontPanel.User, frontPanel.OutputPortSource, frontPanel.Polarity, frontPanel.Enabled });

            // A Port3 input selection lands on trigger 2 as an input on PXI_TRIG2. The digitizer
            // channel is switched to its internal trigger source.
            m_receiver.SetupVSATrigger(new ReceiverTriggerInSetting { VsaTriggerSelection = TriggerSource.Port3, VsaTrigEnable = true });
            ICoreTrigger pxi = Rx.GetTrigger(2);
            Assert.Equal(new object[] { TriggerDirection.In, PxiTrigger.PXI_TRIG2, TriggerSources.Internal },
                new object[] { pxi.Direction, pxi.PxiTriggerSelect, Rx.Digitizer.Channels[0].TriggerSource });
            // A port-selected trigger puts the receiver in trigger mode, unlike the Immediate
            // setup in the next test.
            Assert.True(m_receiver.IsInTriggerMode(0));

            m_receiver.MapMeasStatusToTriggerOutput(true);
            Assert.Equal(PortTriggerSource.MeasurementStatus, Rx.GetTrigger(3).OutputPortSource);

            // Trigger 0 is shared. Once its User is "Source", the receiver must refuse it with the
            // message below.
            frontPanel.User = "Source";
            Exception ex = Assert.Throws<Exception>(() => m_receiver.SetupReceiverTrigOutput(new SacqTriggerConfig { Trigger1Output = TriggerOutType.Marker1 }));
            Assert.Equal("Sharing WDIF-Trigger1 port is used by source, not available for receiver", ex.Message);
        }

        [Fact]
        public void ImmediateTriggerArmsTriggersAndCompletes()
        {
            PlayTone(-10);
            SetupVsa();
            AbortHandler abort = new AbortHandler();
            Assert.False(m_receiver.IsInTriggerMode(0));
            // With an Immediate trigger, each of the three waits completes within 0.1 s. The
            // following read still sees the -10 tone.
            Assert.Equal(SacqReturnCODE.OK, m_receiver.WaitArm(true, TimeoutMode.Error, 0.1));
            Assert.Equal(SacqReturnCODE.OK, m_receiver.WaitTrigger(true, TimeoutMode.Error, 0.1, abort));
            Assert.Equal(SacqReturnCODE.OK, m_receiver.WaitDone(true, TimeoutMode.Error, 0.1, abort));
            bool overload = true;
            Assert.Equal(-10.0, m_receiver.ReadPower(ref overload), 6);
        }

        [Fact]
        public void WaitForATriggerThatNeverComesTimesOutAbortsOrForces()
        {
            // Port1 is selected, and nothing in this test drives that trigger, so waits for it
            // cannot complete on their own.
            SetupVsa(TriggerSource.Port1);
            AbortHandler abort = new AbortHandler();
            m_receiver.WaitArm(false, TimeoutMode.Error, 0.05);
            // In Error mode the 0.05 s timeout makes the wait throw with a timeout message instead
            // of returning a code.
            Exception ex = Assert.Throws<Exception>(() => m_receiver.WaitTrigger(false, TimeoutMode.Error, 0.05, abort));
            Assert.Equal("Time out on waiting for trigger!", ex.Message);

            m_receiver.WaitArm(false, TimeoutMode.Error, 0.05);
            // The abort is requested before the wait starts. In Wait mode with a zero timeout, the
            // wait ends through the abort and throws its message.
            abort.requestAbort();
            ex = Assert.Throws<Exception>(() => m_receiver.WaitTrigger(false, TimeoutMode.Wait, 0, abort));
            Assert.Equal("Abort on waiting for trigger!", ex.Message);

            PlayTone(-10);
            m_receiver.WaitArm(false, TimeoutMode.Error, 0.05);
            // forceTriggerAndWait forces the trigger once 0.05 s pass. A new AbortHandler is used
            // because the previous one already has an abort requested.
            Assert.Equal(SacqReturnCODE.OK, m_receiver.WaitTrigger(false, TimeoutMode.forceTriggerAndWait, 0.05, new AbortHandler()));
            bool overload = true;
            Assert.Equal(-10.0, m_receiver.ReadPower(ref overload), 6);
        }

        [Fact]
        public void WaitsReportAnAbortOrAnErrorAndClearTheirStates()
        {
            SetupVsa(TriggerSource.Port1);
            var waitForTrigger = new System.Collections.Generic.List<bool>();
            // Records the State value of each wait-for-trigger event, so the test can check the
            // order in which the state is set and cleared.
            m_receiver.FireWaitForTriggerMethod = (sender, e) => waitForTrigger.Add(e.State);

            // No arm yet: the trigger wait fails, and the wait-for-trigger state is taken back.
            Assert.Throws<ArgumentException>(() => m_receiver.WaitTrigger(false, TimeoutMode.Error, 0.05, new AbortHandler()));
            // Even though the wait threw, the state was raised (true) and then cleared (false).
            Assert.Equal(new[] { true, false }, waitForTrigger);
            // With no arm and a failed trigger wait, WaitDone reports HardwareError instead of
            // throwing.
            Assert.Equal(SacqReturnCODE.HardwareError, m_receiver.WaitDone(false, TimeoutMode.Error, 0.05, new AbortHandler()));

            m_receiver.WaitArm(false, TimeoutMode.Error, 0.05);
            AbortHandler abort = new AbortHandler();
            abort.requestAbort();
            Assert.Throws<Exception>(() => m_receiver.WaitTrigger(false, TimeoutMode.Wait, 0, abort));
            // The aborted wait adds a second true/false pair, so the state is cleared on abort as
            // well.
            Assert.Equal(new[] { true, false, true, false }, waitForTrigger);
            // Reusing the aborted handler makes WaitDone report WasAbort.
            Assert.Equal(SacqReturnCODE.WasAbort, m_receiver.WaitDone(false, TimeoutMode.Error, 0.05, abort));

            m_receiver.Shutdown();
            // After Shutdown, arming reports HardwareError instead of throwing.
            Assert.Equal(SacqReturnCODE.HardwareError, m_receiver.WaitArm(true, TimeoutMode.Error, 0.05));
        }

        [Fact]
        public void ArmedAcquisitionVerifiesItsTriggerOrForcesItOnTimeout()
        {
            AbortHandler abort = new AbortHandler();
            FixedTunedAcquisitionParameters input = new FixedTunedAcquisitionParameters { CenterFrequency = Centre, SignalInput = SignalInput.SIGNAL_PATH_RF,
                IFBW = 1e6, AcquisitionPoints = 100, ArbitrarySampleRate = true, TriggerSource = TriggerSource.Immediate };
            // The resolved settings (1 MHz IF bandwidth, 0.8 us sample period, 100 points) go with
            // the input to SetupIQPairs. SetupIQAcquisition then fills the id that arming and
            // verification use.
            SacqResolvedSettings resolved = new SacqResolvedSettings { IfBandwidth = 1e6, SamplePeriod = 0.8e-6, NumberOfPoints = 100 };
            int id = 0;
            m_receiver.SetupIQPairs(input, resolved, abort);
            m_receiver.SetupIQAcquisition(ref id, abort);
            // Arming and verification report success with different enum members, Success and
            // SACQ_OK.
            Assert.Equal(SacqReturnCODE.Success, m_receiver.ArmAcquisition(id, abort, true));
            Assert.Equal(SacqReturnCODE.SACQ_OK, m_receiver.VerifyTrigger(id, abort));

            // An external trigger with a 0.05 s timeout gets no trigger. VerifyTrigger reports the
            // wait timeout as a code instead of throwing.
            input.TriggerSource = TriggerSource.External;
            input.TriggerTimeout = 0.05;
            m_receiver.SetupIQPairs(input, resolved, abort);
            m_receiver.SetupIQAcquisition(ref id, abort);
            m_receiver.ArmAcquisition(id, abort, true);
            Assert.Equal(SacqReturnCODE.ACQ_EWAITTIMDEOUT, m_receiver.VerifyTrigger(id, abort));

            abort.requestAbort();
            // With an abort already requested, arming returns WasAbort.
            Assert.Equal(SacqReturnCODE.WasAbort, m_receiver.ArmAcquisition(id, abort, true));
        }

        [Fact]
        public void NoiseFloorAndPeakLimitsFollowTheSignalInput()
        {
            // The receiver maps the low-band input to the module's Low path with the flag false,
            // and the limiting loopback to the ConverterLoop path with the flag true.
            Assert.Equal(Rx.GetDanlValue(Centre, 5, RFIOPath.Low, false), m_receiver.GetDanlValue(Centre, 5, SignalInput.SIGNAL_PATH_RF_LOW_BAND));
            Assert.Equal(Rx.GetDanlValue(Centre, 5, RFIOPath.ConverterLoop, true), m_receiver.GetDanlValue(Centre, 5, SignalInput.SIGNAL_PATH_INTERNAL_LOOPBACK_LIMITING));
            Assert.True(m_receiver.GetDanlValue(Centre, 5, SignalInput.SIGNAL_PATH_INTERNAL_LOOPBACK_LIMITING) > m_receiver.GetDanlValue(Centre, 5, SignalInput.SIGNAL_PATH_RF_LOW_BAND));
            // Preamp has no mapping and throws.
            Assert.Equal("Not supported SignalInput choice", Assert.Throws<Exception>(() => m_receiver.GetDanlValue(Centre, 5, SignalInput.Preamp)).Message);

            double min, max;
            // Peak limits depend on the input: -50..48 on low band, -50..40 on RF, and a max of 45
            // on RF when the second argument is true.
            m_receiver.GetPeakPowerLimits(SignalInput.SIGNAL_PATH_RF_LOW_BAND, false, out min, out max);
            Assert.Equal(new[] { -50.0, 48.0 }, new[] { min, max });
            m_receiver.GetPeakPowerLimits(SignalInput.SIGNAL_PATH_RF, false, out min, out max);
            Assert.Equal(new[] { -50.0, 40.0 }, new[] { min, max });
            m_receiver.GetPeakPowerLimits(SignalInput.SIGNAL_PATH_RF, true, out min, out max);
            Assert.Equal(45.0, max);
        }

        [Fact]
        public void SetupVsaRejectsAnUnsupportedModeOrInputBeforeTuning()
        {
            Assert.Equal("Unsupported Optimization Mode", Assert.Throws<Exception>(() => SetupVsa(mode: WorkOptimization.General)).Message);
            // A frequency still at 0 shows the optimization mode is checked before the receiver is
            // tuned.
            Assert.Equal(0.0, Rx.Frequency);

            // With the RFIO reporting this hardware ID, SIGNAL_PATH_BASE_RF is rejected, again
            // before any tuning.
            Rx.RFIO.HardwareID = (int)RFIO.M9117HardwareIDEnum.M9117Serial;
            Exception ex = Assert.Throws<Exception>(() => m_receiver.SetupVsa(new VsaSetup { CenterFreq = Centre, SignalInput = SignalInput.SIGNAL_PATH_BASE_RF,
                OptimizationMode = WorkOptimization.Accuracy, IFBandWidthAutoMdoe = true }, new ReceiverTriggerInSetting()));
            Assert.Equal("Not supported SignalInput choice", ex.Message);
            Assert.Equal(0.0, Rx.Frequency);
        }

        [Fact]
        public void OptimizedSetupReprogramsTheTriggerOnlyWhenItChanged()
        {
            VsaSetup vsa = new VsaSetup { CenterFreq = Centre, SignalInput = SignalInput.SIGNAL_PATH_RF, IFBandWidthAutoMdoe = true,
                OptimizationMode = WorkOptimization.Speed, ApplyOptimize = true };
            // The trigger setup forces a 10 us holdoff into the caller's setting; start with it.
            ReceiverTriggerInSetting trigger = new ReceiverTriggerInSetting { VsaTriggerSelection = TriggerSource.Port3, VsaTrigHoldOff = 10e-6 };
            m_receiver.SetupVsa(vsa, trigger);
            ICoreTrigger pxi = Rx.GetTrigger(2);
            // The test overwrites the PXI line directly. If the second identical setup leaves
            // PXI_TRIG7 in place, the trigger was not reprogrammed.
            pxi.PxiTriggerSelect = PxiTrigger.PXI_TRIG7;
            m_receiver.SetupVsa(vsa, trigger);
            Assert.Equal(PxiTrigger.PXI_TRIG7, pxi.PxiTriggerSelect);

            // The setup keeps a copy, so a change made in the caller's object is seen.
            trigger.VsaTriggerSelection = TriggerSource.Port5;
            m_receiver.SetupVsa(vsa, trigger);
            // Port5 differs from the stored copy, so the trigger is reprogrammed and Port5 lands
            // on PXI_TRIG4.
            Assert.Equal(PxiTrigger.PXI_TRIG4, pxi.PxiTriggerSelect);
        }

        [Fact]
        public void TestFrequencyFoldsALargeOffsetIntoTheCentre()
        {
            // An 80 MHz offset is added into the tuned frequency, leaving no baseband offset. With
            // the flag false, even 1 MHz is added in, unlike the 1 MHz kept as an offset in the
            // save/recall test.
            m_receiver.SetTestFreq(Centre, 80e6, true);
            Assert.Equal(new[] { Centre + 80e6, 0.0 }, new[] { Rx.Frequency, Rx.BasebandFrequencyOffset });
            m_receiver.SetTestFreq(Centre, 1e6, false);
            Assert.Equal(new[] { Centre + 1e6, 0.0 }, new[] { Rx.Frequency, Rx.BasebandFrequencyOffset });
        }

        [Fact]
        public void ChannelPowerWithoutATraceOrBeyondItIsFlagged()
        {
            RxChannleFilterSetting filter = new RxChannleFilterSetting { FilteType = ChannelFilterShapeEnum.Gaussian, FilterBW = 50e3 };
            // With no FFT trace captured yet, the channel power is 0.
            Assert.Equal(0.0, m_receiver.CalcPowerFromFftData(0, 1e6, filter));
            PlayTone(-10);
            SetupVsa();
            m_receiver.ConfigureFFTAcquisition(new FFTAcqSetting { AcqTime = 1e-3, IFBW = 1e6, FFTSize = 512, FFTWindowShape = FFTWindowShapeEnum.Hanning });
            bool overload = false;
            m_receiver.ReadMagnitudeData(ref overload, 512);
            // Once a trace exists, a 700 kHz offset with a 1 MHz bandwidth gives -999 instead of a
            // power level.
            Assert.Equal(-999.0, m_receiver.CalcPowerFromFftData(700e3, 1e6, filter));
        }
    }
}
