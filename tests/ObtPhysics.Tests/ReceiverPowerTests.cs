/*
 * Tests the receiver's power acquisition, its list-sequence acquisition and its stepped-sweep
 * setup on simulated modules created fresh for each test. The transceiver's source module is
 * driven directly so that the receiver sees a tone of known frequency and level. AcquirePower
 * chains preview, signal path, hardware setup, arm and retrieve under id 1. The list-sequence
 * helpers build steps with their own capture segments and power windows, mirror their centres into
 * ListSequenceParameters and attach callbacks. MeanPowerDbm and ToneFrequency turn the interleaved
 * I/Q volts that come back into dBm and hertz for the assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.Mpa;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Agilent.Physics;
using Agilent.SAPhysics;
using Agilent.SAPhysics.PowerRanging;
using HADS;
using HADS.SigAcq;
using Xunit;

namespace ObtPhysics.Tests
{
    /// <summary>
    /// The receiver's power acquisition, list-sequence acquisition and stepped sweep, with the
    /// transceiver's own source playing the tone the receiver sees.
    /// </summary>
    public class ReceiverPowerTests : IDisposable
    {
        private PimB2Receiver m_receiver;
        private PimB2Source m_source;

        /// <summary>
        /// Clears first so modules left in the static utility by another test cannot leak into this
        /// one.
        /// </summary>
        public ReceiverPowerTests()
        {
            PimB2ModuleUtility.ClearPimB2Modules();
            PimB2ModuleUtility.CreatePimB2Modules("PXI0::10-0.0::INSTR", "PXI0::11-0.0::INSTR", "Simulate=true", true, out m_receiver, out m_source);
            m_receiver.Open();
            m_receiver.Initialize();
            // The host asks for the capabilities at start; the previews read them.
            HWCapabilitiesContainer caps = new HWCapabilitiesContainer();
            m_receiver.GetCapabilities(ref caps, new HWConstructInfo());
        }

        public void Dispose()
        {
            PimB2ModuleUtility.ClearPimB2Modules();
        }

        private static ReceiverModule Module
        {
            get { return PimB2ModuleUtility.TransceiverObject.ReceiverModule; }
        }

        /// <summary>
        /// Sets the tone directly on the transceiver's source module rather than through m_source:
        /// frequency, level, RF output on, then baseband play.
        /// </summary>
        private static void PlayTone(double frequency, double level)
        {
            var src = PimB2ModuleUtility.TransceiverObject.SourceModule;
            src.Frequency = frequency;
            src.PowerLevel = level;
            src.RFStateOn = true;
            src.BBG.StartSourcePlay();
        }

        /// <summary>
        /// The offset is counted in doubles and samples in I/Q pairs, so the buffer needs offset +
        /// 2·samples values. The result is 10·log10 of 20 times the mean I²+Q².
        /// </summary>
        private static double MeanPowerDbm(double[] iqVolts, int offset, int samples)
        {
            double sum = 0;
            for (int k = 0; k < samples; k++)
            {
                double i = iqVolts[offset + 2 * k], q = iqVolts[offset + 2 * k + 1];
                sum += i * i + q * q;
            }
            return 10 * Math.Log10(20.0 * sum / samples); // volts into 50 ohm, in dBm
        }

        /// <summary>
        /// Uses only the first two pairs: the angle of conj(z0)·z1 times sampleRate/2π. Example:
        /// 100 kHz at 1.25 MS/s advances 0.16π rad per sample. Results wrap beyond ±half the rate.
        /// </summary>
        private static double ToneFrequency(double[] iq, double sampleRate)
        {
            double re = iq[2] * iq[0] + iq[3] * iq[1], im = iq[3] * iq[0] - iq[2] * iq[1];
            return Math.Atan2(im, re) * sampleRate / (2 * Math.PI);
        }

        #region Power acquisition

        /// <summary>
        /// The calls must run in this order, all under id 1. The retrieval buffer is sized to 2 ×
        /// rs.Samples doubles, so the preview decides how many interleaved pairs come back.
        /// </summary>
        private double[] AcquirePower(PowerAcquisitionParameters p, out SacqBucketResult result)
        {
            PowAcqResolvedSettings rs;
            Assert.True(m_receiver.PreviewPowerAcquisition(p, false, out rs));
            var abort = new AbortHandler();
            Assert.Equal(SacqReturnCODE.SACQ_NO_ERROR, m_receiver.SetupSignalPathForPowerAcquistion(p, rs, abort));
            Assert.Equal(SacqReturnCODE.SACQ_NO_ERROR, m_receiver.SetupAcquisitionHWForPowerAcquisition(1, abort));
            Assert.Equal(SacqReturnCODE.SACQ_NO_ERROR, m_receiver.ArmPowerAcquisition(1, abort));
            result = new SacqBucketResult();
            result.Signal.Data.Buffer = new double[2 * rs.Samples];
            Assert.Equal(SacqReturnCODE.SACQ_NO_ERROR, m_receiver.RetrievePowerAcquisitionResults(1, result, abort));
            return (double[])result.Signal.Data.Buffer;
        }

        [Fact]
        public void PowerAcquisitionFollowsTheSourceLevel()
        {
            // The tone is played 100 kHz above the 1 GHz centre.
            var p = new PowerAcquisitionParameters { CenterFrequency = 1e9, AcquisitionBW = 1e6, AcquisitionPoints = 101, AcquisitionTime = 1e-3, FilterShape = RBWType.Gaussian };
            PlayTone(1.0001e9, -30);
            SacqBucketResult low;
            // 101 points at 40 samples each give the 4040 pairs averaged here.
            double lowDbm = MeanPowerDbm(AcquirePower(p, out low), 0, 4040);
            PlayTone(1.0001e9, -20);
            SacqBucketResult high;
            double highDbm = MeanPowerDbm(AcquirePower(p, out high), 0, 4040);

            // Both the absolute level and the 10 dB step must hold to 1e-6 dB.
            Assert.Equal(-30.0, lowDbm, 6);
            Assert.Equal(10.0, highDbm - lowDbm, 6);
            Assert.Equal(1e-3, high.ActualAcquisitionTime, 12);
            Assert.Equal(1e6, high.ActualIFBW);
            Assert.Equal(1 / 4e6, high.ActualSamplePeriod, 15); // 40 x decimation of the 100 kS/s point rate
            Assert.False(high.ADCOverRange);
            // The module is tuned to the requested centre, not to the tone.
            Assert.Equal(1e9, Module.Frequency);
            // Read back as two binary values a sample, so the channel outputs I/Q, not text.
            Assert.Equal(DataTypes.IQFloat, Module.Digitizer.Channels[0].OutputDataType);
        }

        [Fact]
        public void PowerPreviewPicksRateAndFilterFromTimePointsAndBandwidth()
        {
            PowAcqResolvedSettings rs;
            // 1001 points in 1 us need 1 GS/s: more than the digitizer has.
            Assert.False(m_receiver.PreviewPowerAcquisition(new PowerAcquisitionParameters { AcquisitionBW = 1e6, AcquisitionPoints = 1001, AcquisitionTime = 1e-6 }, true, out rs));
            Assert.Equal(200e6, rs.SampleRate);
            Assert.Equal(1, rs.Decimation);
            Assert.Equal(50e6, rs.AcquisitionBW);

            // Wider than the Gaussian limit the capabilities give (50 MHz).
            Assert.False(m_receiver.PreviewPowerAcquisition(new PowerAcquisitionParameters { AcquisitionBW = 60e6, AcquisitionPoints = 101, AcquisitionTime = 1e-3 }, true, out rs));
            Assert.Equal(50e6, rs.AcquisitionBW);

            // 1501 points in 10 us: 150 MS/s undecimated, too slow for a 4x Gaussian span of 40 MHz.
            var near = new PowerAcquisitionParameters { AcquisitionBW = 40e6, AcquisitionPoints = 1501, AcquisitionTime = 1e-5, FilterShape = RBWType.FlatTop };
            // 1500 sample intervals in 10 µs gives 150 MS/s.
            Assert.True(m_receiver.PreviewPowerAcquisition(near, true, out rs));
            Assert.Equal(FilterShapeSelect.FlatTop, rs.ChanFilterShape);
            Assert.Equal(150e6, rs.SampleRate, 3);
            // The flat-top alpha is 1 − 40/150 ≈ 0.733.
            Assert.Equal(1 - 40.0 / 150, rs.ChanFilterAlpha, 9);
            near.FilterShape = RBWType.Gaussian; // within 0.387 of the rate: Gaussian still fits
            Assert.True(m_receiver.PreviewPowerAcquisition(near, true, out rs));
            Assert.Equal(FilterShapeSelect.Gaussian, rs.ChanFilterShape);
            // The resolved time keeps the requested 10 µs.
            Assert.Equal(1e-5, rs.AcquisitionTime, 15);
        }

        [Fact]
        public void PowerSignalPathRefusesAbortAndUnlicensedFrequency()
        {
            var p = new PowerAcquisitionParameters { CenterFrequency = 5e9, AcquisitionBW = 1e6, AcquisitionPoints = 101, AcquisitionTime = 1e-3 };
            PowAcqResolvedSettings rs;
            m_receiver.PreviewPowerAcquisition(p, false, out rs);
            // Counting entries first lets Skip(before).Single() require exactly one new entry.
            int before = HadsErrorBuilder.Instance.Entries.Count;
            Assert.Equal(SacqReturnCODE.SACQ_FREQUENCY_NOT_LICENSED, m_receiver.SetupSignalPathForPowerAcquistion(p, rs, new AbortHandler()));
            Assert.Equal("CenterFrequency is outside of licensed bands", HadsErrorBuilder.Instance.Entries.Skip(before).Single().Detail);
            // A refused frequency must not reach the module.
            Assert.NotEqual(5e9, Module.Frequency);

            var abort = new AbortHandler();
            abort.requestAbort();
            p.CenterFrequency = 1e9;
            // The handler was aborted before the call, so both setup stages return SACQ_ABORTED
            // and the module is not tuned to 1 GHz.
            Assert.Equal(SacqReturnCODE.SACQ_ABORTED, m_receiver.SetupSignalPathForPowerAcquistion(p, rs, abort));
            Assert.Equal(SacqReturnCODE.SACQ_ABORTED, m_receiver.SetupAcquisitionHWForPowerAcquisition(1, abort));
            Assert.NotEqual(1e9, Module.Frequency);
        }

        #endregion

        #region List sequence

        /// <summary>
        /// Each step is 1000 points at 1.25 MS/s, which is 0.8 ms, followed by 1 ms of recovery.
        /// Each call allocates a capture segment of AdjustedPoints from the receiver. Every window
        /// array is read as [delay, duration].
        /// </summary>
        private SacqListSeqAcqConfig Acquisition(double frequency, params double[][] powerWindows)
        {
            var a = new SacqListSeqAcqConfig
            {
                CenterFrequency = frequency, IFBW = 1e6, SampleRate = 1.25e6, SampleTime = 0.8e-6,
                AcquisitionPoints = 1000, AdjustedPoints = 1000, AcquisitionTime = 0.8e-3, AcquisitionRecovery = 1e-3,
            };
            a.TriggerConfig.TriggerType = TriggerSource.Immediate;
            a.CaptureSegment = m_receiver.AllocateCaptureMemorySegment(a.AdjustedPoints);
            a.NumPowerAccumulations = powerWindows.Length;
            a.PowerAccumulations = powerWindows.Select(w => new SacqListSeqPowerAccConfig
            {
                SampleRate = 1.25e6, SampleTime = 0.8e-6, IFBW = 1e6, PwrAccDelay = w[0], PwrAccTime = w[1],
            }).ToArray();
            return a;
        }

        /// <summary>
        /// Carries only each step's centre frequency and the RF input into the parameters used by
        /// memory checking and hardware setup.
        /// </summary>
        private static ListSequenceParameters Parameters(SacqListSeqConfig config)
        {
            return new ListSequenceParameters
            {
                NumAcquisitions = config.NumAcquisitions,
                ListSequenceAcquisitionInfo = config.Acquisitions.Select(a => new ListSequenceAcquisitionInfo { CenterFrequency = a.CenterFrequency }).ToArray(),
                SignalInput = SignalInput.SIGNAL_PATH_RF,
            };
        }

        private SacqListSeqConfig Sequence(params SacqListSeqAcqConfig[] acquisitions)
        {
            var config = new SacqListSeqConfig { NumAcquisitions = acquisitions.Length, Acquisitions = acquisitions };
            // The no-op callbacks let a sequence run without observing progress;
            // DataAvailableMethod just returns the next acquisition index.
            config.AcquisitionCompleteMethod = i => { };
            config.SequencePreparedMethod = (o, e) => { };
            config.DataAvailableMethod = (capture, acq, r) => acq + 1;
            return config;
        }

        [Fact]
        public void ListSequenceGivesEachStepTheSourceAsTunedThere()
        {
            PlayTone(1.0001e9, -20);
            var fixedLevel = Acquisition(1.00005e9, new[] { 0.0, 0.5e-3 });
            fixedLevel.FrontEndSetup = new ManualFrontEndSetup { RangingMode = PowerRangingMode.User, InputPower = -40 };
            fixedLevel.Power = -40; // range 20 dB below the tone: over range
            SacqListSeqConfig config = Sequence(
                Acquisition(1e9, new[] { 0.0, 0.2e-3 }, new[] { 0.4e-3, 0.2e-3 }), // +100 kHz, two power windows
                Acquisition(1.0002e9),                                            // -100 kHz, IQ only
                fixedLevel);                                                      // +50 kHz
            var iq = new Dictionary<int, double[]>();
            // Reads each step's 1000 pairs from channel 1 out of that step's own segment, using
            // the gain compensation and capture settings reported in that step's result.
            config.DataAvailableMethod = (capture, acq, r) =>
            {
                SacqListSeqAcqResult res = ((SacqListSeqResult)r).Acquisitions[acq];
                var buffer = new double[2000];
                m_receiver.ReadCaptureData(new CapturePlaybackSettings { Channel = 1, Length = 1000, GainCompensation = res.ActualGainCompensation,
                    CaptureSettings = res.CaptureSettings, OutputBuffer = buffer, DataType = DataType.Double }, new CapturePlaybackResults(), config.Acquisitions[acq].CaptureSegment);
                iq[acq] = buffer;
                return acq + 1;
            };
            var result = new SacqListSeqResult();
            var abort = new AbortHandler();
            int id = 0;

            // Returns nothing; an over-large sequence throws instead, as the capture-memory test
            // shows.
            m_receiver.CheckCaptureMemoryUsage(Parameters(config), config);
            Assert.Equal(SacqReturnCODE.NoErrors, m_receiver.SetupListSequenceHardware(Parameters(config), config, result, abort));
            // InitiateSignalAcquisition assigns the id that the remaining calls use.
            Assert.Equal(SacqReturnCODE.NoErrors, m_receiver.InitiateSignalAcquisition(ref id, config, result, abort));
            Assert.Equal(SacqReturnCODE.NoErrors, m_receiver.SetupSignalAcquisition(id, abort));
            m_receiver.StartSignalAcquisition(id, abort);
            Assert.Equal(SacqReturnCODE.NoErrors, m_receiver.RetrieveSignalAcquisitionResults(id, abort));

            // Expected offsets: 1.0001 − 1.0 GHz = +100 kHz, 1.0001 − 1.0002 GHz = −100 kHz, and
            // 1.0001 − 1.00005 GHz = +50 kHz, rounded to the nearest hertz.
            Assert.Equal(new[] { 100e3, -100e3, 50e3 }, Enumerable.Range(0, 3).Select(i => Math.Round(ToneFrequency(iq[i], 1.25e6))));
            Assert.All(iq.Values, data => Assert.Equal(-20.0, MeanPowerDbm(data, 0, 1000), 6));
            // All three default values read -20 dBm to within 0.01 dB.
            Assert.All(result.Signal.DefaultData, dbm => Assert.Equal(-20.0, dbm, 2));
            Assert.Equal(3, result.Signal.DefaultData.Length);
            Assert.Equal(new[] { false, false, true }, result.Acquisitions.Select(a => a.ADCOverRange));
            // The sequence-level flag is set here, with only the third step over range.
            Assert.True(result.ADCOverRange);
            // The second window of the first step reports its 0.4 ms delay.
            Assert.Equal(0.4e-3, result.Acquisitions[0].PwrAccResults[1].ActualDelay, 12);
        }

        [Fact]
        public void ListSequenceSetsUpTheExternalMpaPerStepWhenAsked()
        {
            var mpa = new SimulatedMpa();
            // The simulated MPA records the switch and preamp settings it receives, so the test
            // can read them back.
            m_receiver.Mpa = mpa;
            SacqListSeqConfig config = Sequence(Acquisition(1e9), Acquisition(2e9));
            ListSequenceParameters parameters = Parameters(config);
            parameters.UseExternalSwitchBox = true;
            // Switch positions are set per step on the parameters, not on the acquisition configs.
            parameters.ListSequenceAcquisitionInfo[0].ExternalRxInSwitch = 2;
            parameters.ListSequenceAcquisitionInfo[1].ExternalRxInSwitch = 3;

            Assert.Equal(SacqReturnCODE.NoErrors, m_receiver.SetupListSequenceHardware(parameters, config, new SacqListSeqResult(), new AbortHandler()));

            // One switch setting and one preamp level are recorded for each of the two steps, in
            // order.
            Assert.Equal(new[] { 2, 3 }, mpa.RxInSwitches);
            Assert.Equal(2, mpa.RxPreampLevels.Length);
            // Selecting sequence index 1 enables only the "Mpa" fixture-loss table; the module
            // frequency still reads the first step's 1 GHz.
            Module.SetupFixtureLossSequenceIndex(1);
            Assert.Equal(new[] { "Mpa" }, Module.ExternalFixtureLoss.GetEnabledTables());
            Assert.Equal(1e9, Module.Frequency);
        }

        [Fact]
        public void CaptureMemoryCheckChargesEachStepAPowerOfTwo()
        {
            var small = new SacqListSeqAcqConfig { AdjustedPoints = (1 << 26) + 1 }; // charged 2^27
            var large = new SacqListSeqAcqConfig { AdjustedPoints = 1 << 27 };
            var fits = new SacqListSeqConfig { NumAcquisitions = 2, Acquisitions = new[] { new SacqListSeqAcqConfig { AdjustedPoints = 1 << 26 }, large } };
            // 2^26 + 2^27 fits and does not throw.
            m_receiver.CheckCaptureMemoryUsage(new ListSequenceParameters(), fits);

            var config = new SacqListSeqConfig { NumAcquisitions = 2, Acquisitions = new[] { small, large } };
            // Charged 2^27 + 2^27 = 2^28, which is more than the 2^28 − 4096 samples that
            // MaxCaptureSamples reports. The failure is named with the 1-based acquisition number.
            Exception ex = Assert.Throws<Exception>(() => m_receiver.CheckCaptureMemoryUsage(new ListSequenceParameters(), config));
            Assert.Equal("Sequence requires more capture memory than is available at acquisition 2.", ex.Message);
        }

        [Fact]
        public void RecoveryTimeIsCheckedBetweenStepsAndAFailedSetupGivesItsCode()
        {
            var errors = new List<string>();
            // Collects the messages passed to InsertError so that the single recovery-time message
            // can be checked.
            m_receiver.InsertError = (type, message) => errors.Add(message);
            var abort = new AbortHandler();
            int id = 0;

            // Same frequency: 100 us is enough once the mute is pre-applied.
            SacqListSeqConfig same = Sequence(Acquisition(1e9), Acquisition(1e9));
            same.Acquisitions[0].AcquisitionRecovery = 100e-6;
            m_receiver.InitiateSignalAcquisition(ref id, same, new SacqListSeqResult(), abort);
            Assert.Equal(SacqReturnCODE.NoErrors, m_receiver.SetupSignalAcquisition(id, abort));
            // Setup marks the second step as needing the mute pre-applied.
            Assert.True(same.Acquisitions[1].PreApplyNeeded);

            // A new frequency adds 200 us of synthesizer settling.
            SacqListSeqConfig retune = Sequence(Acquisition(1e9), Acquisition(1.5e9));
            retune.Acquisitions[0].AcquisitionRecovery = 100e-6;
            // The same id variable is reused; initiation writes it again.
            m_receiver.InitiateSignalAcquisition(ref id, retune, new SacqListSeqResult(), abort);
            Assert.Equal(SacqReturnCODE.GreaterThanFiveHundredTestDataSize, m_receiver.SetupSignalAcquisition(id, abort));
            // The message names a minimum of 0.000203 s, which is more than the 100 µs given to
            // step 0.
            Assert.StartsWith("The recovery time at acquisition #1 is less than the minimum acquisition recovery time 0.000203", errors.Single());
        }

        [Fact]
        public void ListSequenceReplacesAnUnlicensedFrequencyAndStopsOnAbort()
        {
            SacqListSeqConfig config = Sequence(Acquisition(1e9), Acquisition(5e9));
            var result = new SacqListSeqResult();
            var abort = new AbortHandler();
            int id = 0;
            int before = HadsErrorBuilder.Instance.Entries.Count;

            // Initiation still succeeds but replaces the 5 GHz centre with 1.1 GHz and records
            // exactly one error entry, with code 7.
            Assert.Equal(SacqReturnCODE.NoErrors, m_receiver.InitiateSignalAcquisition(ref id, config, result, abort));
            Assert.Equal(1.1e9, config.Acquisitions[1].CenterFrequency);
            Assert.Equal(7, HadsErrorBuilder.Instance.Entries.Skip(before).Single().Code);

            abort.requestAbort();
            // Aborting after initiation stops both setup and retrieval.
            Assert.Equal(SacqReturnCODE.Aborted, m_receiver.SetupSignalAcquisition(id, abort));
            Assert.Equal(SacqReturnCODE.Aborted, m_receiver.RetrieveSignalAcquisitionResults(id, abort));
        }

        #endregion

        #region Stepped sweep

        [Fact]
        public void SweepSetsUpEachStepForItsBand()
        {
            var steps = new[] { 50e6, 90e6, 150e6, 300e6, 1e9 }; // starts 30, 70, 130, 280 and 980 MHz
            var ifBandwidths = new List<double>();
            foreach (double centre in steps)
            {
                var step = new SteppedBuckets.SteppedBucketsParameters { CenterFrequency = centre, Span = 40e6, SignalInput = SignalInput.SIGNAL_PATH_RF };
                Assert.Equal(SacqReturnCODE.ok, m_receiver.SetupSweep(step, new AbortHandler()));
                ifBandwidths.Add(Module.IFBandwidth);
            }
            // The IF bandwidth chosen for each 40 MHz step widens from 20 MHz to 160 MHz as the
            // centre rises.
            Assert.Equal(new[] { 20e6, 20e6, 40e6, 80e6, 160e6 }, ifBandwidths);
            Assert.True(Module.FEGainModeAuto);
            Assert.Equal(0.0, Module.Power); // -10 dBm plus the 10 dB conversion loss

            // A manual front end with the short-Nyquist input turns auto gain off and applies the
            // given power and gain state.
            var manual = new SteppedBuckets.SteppedBucketsParameters { CenterFrequency = 1e9, Span = 40e6, SignalInput = SignalInput.SIGNAL_PATH_SHORT_NYQUIST,
                FrontEndSetup = new ManualFrontEndSetup { InputPower = -25, FrontEndGain = 3 } };
            Assert.Equal(SacqReturnCODE.ok, m_receiver.SetupSweep(manual, new AbortHandler()));
            Assert.False(Module.FEGainModeAuto);
            Assert.Equal(-25.0, Module.Power);
            Assert.Equal(3, Module.FEGainState);
            Assert.Equal(Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio.RFIOPort.RFIOPort6, Module.PortIn); // the M9113 board's map
        }

        [Fact]
        public void SweepStopsOnAbortAndRefusesAnUnknownRangingMode()
        {
            var step = new SteppedBuckets.SteppedBucketsParameters { CenterFrequency = 1e9, Span = 40e6 };
            var abort = new AbortHandler();
            abort.requestAbort();
            // Recorded before the call so the test can show that an aborted sweep leaves the IF
            // bandwidth unchanged.
            double ifBandwidth = Module.IFBandwidth;
            Assert.Equal(SacqReturnCODE.stoppedByUser, m_receiver.SetupSweep(step, abort));
            Assert.Equal(ifBandwidth, Module.IFBandwidth);

            step.FrontEndSetup = new ModularFrontEndSetup { RangingMode = PowerRangingMode.EnhancedAverage };
            // EnhancedAverage given through a ModularFrontEndSetup is refused with an exception
            // rather than a return code.
            Assert.Equal("SetupSignalPath: Invalid RangingMode", Assert.Throws<Exception>(() => m_receiver.SetupSweep(step, new AbortHandler())).Message);
        }

        #endregion
    }
}
