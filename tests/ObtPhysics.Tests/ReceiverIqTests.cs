/*
 * Exercises the receiver's fixed-tuned IQ path against simulated transceiver modules, with the
 * paired source playing a tone the receiver can measure. Each test gets fresh modules: the
 * constructor clears and re-creates them through the static PimB2ModuleUtility, and Dispose clears
 * them again. PlayTone tunes the source 1 MHz above the receiver centre. Iq builds the request,
 * and Setup runs PreviewIQ, SetupIQPairs and SetupIQAcquisition in that order. Acquire adds arming
 * and retrieval, both under id 66. The static helpers turn the interleaved I/Q that comes back
 * into dBm, per-sample rotation in hertz and expected volts, so the tests can compare the result
 * against the tone that was played.
 */
using System;
using System.Linq;
using Agilent.Common.MemoryManager;
using Agilent.ModularInstruments.M9214.MoonstoneAPI.Filter;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.Physics;
using Agilent.SAPhysics;
using Agilent.SAPhysics.FixedTunedAcquisition;
using HADS;
using HADS.SigAcq;
using HADS.SigGen;
using Xunit;
using TriggerPolarity = Agilent.ModularInstruments.Trigger.TriggerPolarity;

namespace ObtPhysics.Tests
{
    public class ReceiverIqTests : IDisposable
    {
        /// <summary>
        /// Receiver centre for every request built by Iq, and the frequency the receiver is
        /// expected to stay at when a request is refused.
        /// </summary>
        private const double Centre = 1.0e9;
        /// <summary>
        /// Source tone sits this far above Centre, so the received baseband should rotate at +1
        /// MHz.
        /// </summary>
        private const double ToneOffset = 1.0e6;

        private PimB2Receiver m_receiver;
        private PimB2Source m_source;
        /// <summary>
        /// Guards the arb load so it happens once per test instance; xUnit builds a new instance
        /// for each test, so each test loads it at most once.
        /// </summary>
        private bool m_toneLoaded;

        public ReceiverIqTests()
        {
            // Clears any modules still held by the static utility before creating this test's
            // pair, so no state carries over from an earlier test.
            PimB2ModuleUtility.ClearPimB2Modules();
            PimB2ModuleUtility.CreatePimB2Modules("PXI0::10-0.0::INSTR", "PXI0::11-0.0::INSTR", "Simulate=true", true, out m_receiver, out m_source);
            m_receiver.Open();
            m_receiver.Initialize();
        }

        public void Dispose()
        {
            PimB2ModuleUtility.ClearPimB2Modules();
        }

        /// <summary>
        /// Reads through the static TransceiverObject, so it always refers to the modules created
        /// by the current constructor.
        /// </summary>
        private static ReceiverModule Rx
        {
            get { return PimB2ModuleUtility.TransceiverObject.ReceiverModule; }
        }

        /// <summary>
        /// Channel 0 of the receiver digitizer; the tests read its ChannelFilter right after a
        /// Setup, because each later Setup rewrites it.
        /// </summary>
        private static DigitizerChannel IqChannel
        {
            get { return PimB2ModuleUtility.TransceiverObject.ReceiverModule.Digitizer.Channels[0]; }
        }

        /// <summary>
        /// The source plays a CW tone (a constant-IQ waveform) 1 MHz above the receiver centre; in
        /// servo mode the level is split between the RF level and the baseband offset.
        /// </summary>
        private void PlayTone(double levelDbm, bool servo = false)
        {
            if (!m_toneLoaded)
            {
                m_toneLoaded = true;
                // 256 repetitions of (1.0, 0.0) flattened into 512 doubles give a constant I=1,
                // Q=0 waveform, so the source outputs an unmodulated carrier at its test
                // frequency.
                m_source.LoadArbDoubles("cw", Enumerable.Repeat(new[] { 1.0, 0.0 }, 256).SelectMany(v => v).ToArray(), 1e6, 1.0, 1.0);
            }
            // Tunes to 1.001 GHz, which is 1 MHz above the receiver centre.
            m_source.SetTestFreq(Centre + ToneOffset);
            // Servo selects BasebandPowerMode.Servo; otherwise the enum's zero value is passed.
            m_source.PATestSetupVsg(new PATestVsgSetup { OutputEnable = true, OutputPower = levelDbm, ModulationEnable = true, ArbStateEnable = true, TestWaveform = "cw",
                BasebandPowerMode = servo ? BasebandPowerMode.Servo : 0 },
                null, new SourceTriggerInSetting());
        }

        private static FixedTunedAcquisitionParameters Iq(double ifbw, RBWType shape, int points)
        {
            // Only centre, IF bandwidth, filter shape and point count are set; every other
            // acquisition field keeps its default.
            return new FixedTunedAcquisitionParameters { CenterFrequency = Centre, IFBW = ifbw, FilterShape = shape, AcquisitionPoints = points };
        }

        /// <summary>
        /// The preview must come first, because SetupIQPairs takes the resolved settings it fills
        /// in. The id written by SetupIQAcquisition is not used afterwards. The resolved settings
        /// are returned so tests can check the bandwidth and sample period that were chosen.
        /// </summary>
        private SacqResolvedSettings Setup(FixedTunedAcquisitionParameters config)
        {
            SacqResolvedSettings resolved = new SacqResolvedSettings();
            m_receiver.PreviewIQ(config, ref resolved);
            AbortHandler abort = new AbortHandler();
            Assert.Equal(SacqReturnCODE.SACQ_API_SUCCESS, m_receiver.SetupIQPairs(config, resolved, abort));
            int id = 0;
            Assert.Equal(SacqReturnCODE.SACQ_API_SUCCESS, m_receiver.SetupIQAcquisition(ref id, abort));
            return resolved;
        }

        /// <summary>
        /// Arms and retrieves under the literal id 66. The caller's buffer and DataType decide the
        /// element type of the returned samples, and the buffer must hold two values per point.
        /// </summary>
        private SacqIQResult Acquire(FixedTunedAcquisitionParameters config, Array buffer, DataType type)
        {
            Setup(config);
            AbortHandler abort = new AbortHandler();
            Assert.Equal(SacqReturnCODE.SACQ_API_SUCCESS, m_receiver.ArmIQAcquisition(66, abort));
            SacqIQResult result = new SacqIQResult();
            result.Signal.Data = new DSPSignalData { Buffer = buffer, DataType = type };
            Assert.Equal(SacqReturnCODE.SACQ_API_SUCCESS, m_receiver.RetrieveIQResults(66, result, false, abort));
            return result;
        }

        /// <summary>
        /// Boxes each element and converts it to double, so the same helper works for double[] and
        /// float[] buffers.
        /// </summary>
        private static double[] Values(Array buffer)
        {
            return buffer.Cast<object>().Select(Convert.ToDouble).ToArray();
        }

        /// <summary>Mean power of interleaved I/Q volts, in dBm into 50 ohm.</summary>
        private static double PowerDbm(double[] iq)
        {
            double sum = 0.0;
            for (int k = 0; k < iq.Length; k += 2)
            {
                sum += iq[k] * iq[k] + iq[k + 1] * iq[k + 1];
            }
            return 10.0 * Math.Log10(20.0 * sum / (iq.Length / 2));
        }

        /// <summary>Phase step between successive samples, in cycles per second.</summary>
        private static double[] RotationHz(double[] iq, double samplePeriod)
        {
            return Enumerable.Range(0, iq.Length / 2 - 1).Select(k =>
            {
                double re = iq[2 * k + 2] * iq[2 * k] + iq[2 * k + 3] * iq[2 * k + 1];
                double im = iq[2 * k + 3] * iq[2 * k] - iq[2 * k + 2] * iq[2 * k + 1];
                return Math.Atan2(im, re) / (2.0 * Math.PI * samplePeriod);
            }).ToArray();
        }

        /// <summary>
        /// Inverts the 20·V² relation used by PowerDbm. Example: -20 dBm is 0.01 mW, and
        /// sqrt(0.01/20) ≈ 0.02236 V.
        /// </summary>
        private static double ToneVolts(double levelDbm)
        {
            return Math.Sqrt(Math.Pow(10.0, levelDbm / 10.0) / 20.0);
        }

        // IQ acquisition of the source's tone, into a double and a float buffer.
        [Fact]
        public void IqAcquisitionOfTheSourceToneRotatesAtItsOffsetAndFollowsItsLevel()
        {
            // The low capture goes into doubles and the high one into floats with servo level
            // control, so both buffer types and both level modes are checked. 512 values hold 256
            // interleaved points.
            PlayTone(-30.0);
            SacqIQResult low = Acquire(Iq(4e6, RBWType.GAUSSIAN, 256), new double[512], DataType.Double);
            PlayTone(-20.0, true);
            SacqIQResult high = Acquire(Iq(4e6, RBWType.GAUSSIAN, 256), new float[512], DataType.Float);

            Assert.Equal(256, low.AcquiredPoints);
            Assert.Equal(4e6, low.ActualIFBW);
            // A 4 MHz Gaussian request resolves to 15 MS/s.
            Assert.Equal(1.0 / 15e6, low.ActualSamplePeriod, 15);
            Assert.False(low.ADCOverRange);
            double[] lowIq = Values(low.Signal.Data.Buffer);
            double[] highIq = Values(high.Signal.Data.Buffer);
            // Double samples must hold the 1 MHz rotation to within 1 mHz; the float capture gets
            // 10 Hz because of float precision.
            Assert.All(RotationHz(lowIq, low.ActualSamplePeriod), f => Assert.Equal(ToneOffset, f, 1e-3));
            Assert.All(RotationHz(highIq, high.ActualSamplePeriod), f => Assert.Equal(ToneOffset, f, 10.0));
            Assert.Equal(-30.0, PowerDbm(lowIq), 3);
            // The 10 dB source step must appear as a 10 dB difference between the two captures.
            Assert.Equal(10.0, PowerDbm(highIq) - PowerDbm(lowIq), 3);

            // ADC results retrieved under the same id 66, after the IQ retrieval, report the same
            // 256 points.
            SacqADCResult adc = new SacqADCResult();
            Assert.Equal(SacqReturnCODE.SACQ_API_SUCCESS, m_receiver.RetrieveADCResults(66, adc, false, new AbortHandler()));
            Assert.Equal(256, adc.AcquiredPoints);
        }

        [Fact]
        public void CentreOutsideTheModuleRangeIsRecordedAndLeavesTheReceiverUntouched()
        {
            // A valid 4 MHz setup first records the filter state that the refused request must
            // leave alone.
            Setup(Iq(4e6, RBWType.GAUSSIAN, 64));
            double filterBandwidth = IqChannel.ChannelFilter.Bandwidth;
            // Counting entries before the call lets Skip(before).Single() require exactly one new
            // error entry.
            int before = HadsErrorBuilder.Instance.Entries.Count;
            FixedTunedAcquisitionParameters far = Iq(1e6, RBWType.GAUSSIAN, 64);
            far.CenterFrequency = 6e9;
            SacqResolvedSettings resolved = new SacqResolvedSettings();
            m_receiver.PreviewIQ(far, ref resolved);

            Assert.Equal(SacqReturnCODE.SACQ_API_PARAM_RANGE, m_receiver.SetupIQPairs(far, resolved, new AbortHandler()));
            HadsErrorBuilder.Entry error = HadsErrorBuilder.Instance.Entries.Skip(before).Single();
            Assert.Equal("CenterFrequency is outside of licensed bands", error.Detail);
            // A refused centre must neither retune the module nor rewrite the channel filter.
            Assert.Equal(Centre, PimB2ModuleUtility.TransceiverObject.ReceiverModule.Frequency);
            Assert.Equal(filterBandwidth, IqChannel.ChannelFilter.Bandwidth);
        }

        [Fact]
        public void AbortRequestedBeforeASetupOrRetrievalStopsIt()
        {
            PlayTone(-20.0);
            Setup(Iq(4e6, RBWType.GAUSSIAN, 64));
            // Arming with a fresh handler succeeds; from here on every call gets a handler that
            // was already asked to abort.
            Assert.Equal(SacqReturnCODE.SACQ_API_SUCCESS, m_receiver.ArmIQAcquisition(66, new AbortHandler()));
            AbortHandler abort = new AbortHandler();
            abort.requestAbort();
            // Starts non-zero, so the assertion on 0 shows that an aborted SetupIQAcquisition
            // still writes the ref argument.
            int id = 5;

            Assert.Equal(SacqReturnCODE.SACQ_API_ABORT, m_receiver.RetrieveIQResults(66, new SacqIQResult(), false, abort));
            Assert.Equal(SacqReturnCODE.SACQ_API_ABORT, m_receiver.RetrieveADCResults(66, new SacqADCResult(), false, abort));
            Assert.Equal(SacqReturnCODE.SACQ_API_ABORT, m_receiver.SetupIQAcquisition(ref id, abort));
            Assert.Equal(0, id);
            Assert.Equal(SacqReturnCODE.SACQ_API_ABORT, m_receiver.ArmIQAcquisition(66, abort));
        }

        [Fact]
        public void PreviewResolvesRateBandwidthAndPointsFromTheRequest()
        {
            // Arbitrary rate: 1.25 x IFBW, the IFBW as asked; the time covers both ends.
            FixedTunedAcquisitionParameters arbitrary = Iq(1e6, RBWType.GAUSSIAN, 0);
            arbitrary.ArbitrarySampleRate = true;
            arbitrary.AcquisitionTime = 1e-3;
            // No IFBW: the rate comes from the sample time and the bandwidth is 80 % of it.
            FixedTunedAcquisitionParameters fromTime = Iq(0.0, RBWType.GAUSSIAN, 1001);
            fromTime.SampleTime = 1e-6;
            fromTime.CaptureBitPacking = CaptureBitPackingEnum.Pkt28AB;
            // Above the table, the medium band: 15 MS/s and a 10 MHz IFBW; digital accumulation.
            FixedTunedAcquisitionParameters medium = Iq(9e6, RBWType.GAUSSIAN, 100);
            medium.AccumulationMode = AccumulationModeEnum.Digital;
            medium.AccumulationCount = 3;
            // Wide band and ADC-direct packing (even point count).
            FixedTunedAcquisitionParameters wide = Iq(20e6, RBWType.GAUSSIAN, 101);
            wide.ADCDirect = true;

            SacqResolvedSettings a = new SacqResolvedSettings(), t = new SacqResolvedSettings(), m = new SacqResolvedSettings(), w = new SacqResolvedSettings();
            m_receiver.PreviewIQ(arbitrary, ref a);
            m_receiver.PreviewIQ(fromTime, ref t);
            m_receiver.PreviewIQ(medium, ref m);
            m_receiver.PreviewIQ(wide, ref w);

            // At 1.25 MS/s, 1 ms spans 1250 sample intervals, giving 1251 points.
            Assert.Equal(new[] { 1e6, 1.0 / 1.25e6, 1251 }, new[] { a.IfBandwidth, a.SamplePeriod, a.NumberOfPoints });
            // 1 µs gives 1 MS/s and 0.8 × 1 MHz of IF bandwidth. The 1001 requested points become
            // 1002, yet the acquisition time stays 1001 × 1 µs.
            Assert.Equal(new[] { 8e5, 1e-6, 1002 }, new[] { t.IfBandwidth, t.SamplePeriod, t.NumberOfPoints });
            Assert.Equal(1001 * 1e-6, t.AcquisitionTime, 12);
            // 15 MS/s with 100 points times 3 digital accumulations gives 300 points.
            Assert.Equal(new[] { 1e7, 1.0 / 1.5e7, 300 }, new[] { m.IfBandwidth, m.SamplePeriod, m.NumberOfPoints });
            // 20 MHz resolves to a 25 MHz IF bandwidth at 45 MS/s, and the 101 points become 102.
            Assert.Equal(new[] { 2.5e7, 1.0 / 4.5e7, 102 }, new[] { w.IfBandwidth, w.SamplePeriod, w.NumberOfPoints });
            // PreviewIQ writes the packing back into the caller's ADC-direct request object, which
            // was never given one.
            Assert.Equal(CaptureBitPackingEnum.Pkt28AB, wide.CaptureBitPacking);
        }

        // The channel filter written to the digitizer for each shape, and the limits.
        [Fact]
        public void ChannelFilterFollowsTheShapeAndTheLimitsAreReported()
        {
            SacqResolvedSettings gauss = Setup(Iq(1e6, RBWType.GAUSSIAN, 64));
            // Captured now, because the next Setup overwrites the same channel filter.
            double[] gaussFilter = { IqChannel.ChannelFilter.Bandwidth, IqChannel.ChannelFilter.Alpha };
            FilterShapes gaussShape = IqChannel.ChannelFilter.Shape;
            SacqResolvedSettings flat = Setup(Iq(1e6, RBWType.FLATTOP, 64));
            double[] flatFilter = { IqChannel.ChannelFilter.Bandwidth, IqChannel.ChannelFilter.Alpha, IqChannel.ChannelFilter.TapCount, IqChannel.ChannelFilter.Delay };
            FixedTunedAcquisitionParameters rrc = Iq(1e6, RBWType.GAUSSIAN, 64);
            rrc.ArbitrarySampleRate = true;
            rrc.ChannelFilterShape = ChannelFilterShapeEnum.RootRaisedCosine;
            rrc.ChannelFilterBandwidth = 0.8;
            rrc.ChannelFilterAlpha = 0.22;
            rrc.ChannelFilterTapCount = 63;
            Setup(rrc);

            Assert.Equal(new[] { 1e6, 1.0 / 7.5e6 }, new[] { gauss.IfBandwidth, gauss.SamplePeriod });
            // The filter bandwidth is written as a fraction of the sample rate: 1e6/7.5e6 ≈ 0.133.
            Assert.Equal(new[] { 1e6 / 7.5e6, 0.2 }, gaussFilter);
            Assert.Equal(new[] { 1e6, 1.0 / 2.5e6 }, new[] { flat.IfBandwidth, flat.SamplePeriod });
            // At 2.5 MS/s, 1 MHz is 0.4 of the rate, and the flat-top filter widens that by 1.65
            // to 0.66.
            Assert.Equal(0.4 * 1.65, flatFilter[0], 12);
            // The delay of 13 is half of the 26 taps.
            Assert.Equal(new[] { 39.0 / 99.0, 26, 13 }, flatFilter.Skip(1));
            // Explicit root-raised-cosine values pass through unchanged, with the delay set to (63
            // − 1)/2 = 31.
            Assert.Equal(new[] { 0.8, 0.22, 63, 31 },
                new[] { IqChannel.ChannelFilter.Bandwidth, IqChannel.ChannelFilter.Alpha, IqChannel.ChannelFilter.TapCount, IqChannel.ChannelFilter.Delay });
            // The translator names none of the three shapes, so the digitizer takes its default shape.
            Assert.Equal(FilterShapes.Undefined, gaussShape);
            Assert.Equal(FilterShapes.Undefined, IqChannel.ChannelFilter.Shape);

            // A CUSTOM shape with its own three taps is the one case that the digitizer reports as
            // Custom.
            rrc.ChannelFilterShape = ChannelFilterShapeEnum.CUSTOM;
            rrc.ChannelFilterTaps = new[] { 0.25, 0.5, 0.25 };
            rrc.ChannelFilterTapCount = 3;
            Setup(rrc);
            Assert.Equal(FilterShapes.Custom, IqChannel.ChannelFilter.Shape);

            // Maximum IF bandwidth per shape: Gaussian and AUTO 50 MHz, FLATTOP 160 MHz, Custom 0.
            Assert.Equal(new[] { 50e6, 50e6, 160e6, 0.0 },
                new[] { RBWType.GAUSSIAN, RBWType.AUTO, RBWType.FLATTOP, RBWType.Custom }.Select(m_receiver.MaxIFBw));
            // 2^28 − 4096 = 268,431,360 samples.
            Assert.Equal((ulong)((1L << 28) - 1024 * 4), m_receiver.MaxCaptureSamples());
        }

        [Fact]
        public void TriggerSetupFollowsTheRequestedSlopeAndSyncedPeriodicOffset()
        {
            // A periodic IF trigger synced to external trigger 1: the offset once armed is the base of the next.
            FixedTunedAcquisitionParameters periodic = Iq(4e6, RBWType.GAUSSIAN, 64);
            periodic.TriggerSource = TriggerSource.IF;
            periodic.FrameTriggerSync = PeriodTrigSyncSource.ExternalTrigger1;
            periodic.FrameTriggerPeriod = 10e-3;
            periodic.FrameTrigOffsetOnce = 5e-3;
            Setup(periodic);
            // The first setup uses the once-offset of 5 ms as given.
            Assert.Equal(5e-3, Rx.Digitizer.SchedulePeriodOffset, 12);
            Assert.Equal(SacqReturnCODE.SACQ_API_SUCCESS, m_receiver.ArmIQAcquisition(66, new AbortHandler()));
            periodic.FrameTrigOffsetOnce = 7e-3;
            // After arming, a 7 ms request is applied as 7 − 5 = 2 ms.
            Setup(periodic);
            Assert.Equal(2e-3, Rx.Digitizer.SchedulePeriodOffset, 12);

            // The RF burst input from the source takes the slope asked for, not the one set before.
            var burstInput = PimB2ModuleUtility.TransceiverObject.SourceModule.GetTrigger((int)SourceModule.SourceTriggerCoreIndexes.TrigInDedicated);
            FixedTunedAcquisitionParameters burst = Iq(4e6, RBWType.GAUSSIAN, 64);
            burst.TriggerSource = TriggerSource.RFBurst;
            burst.TriggerSlope = TriggerSlope.Positive;
            Setup(burst);
            // Only a change of polarity is asserted, so the test does not depend on which enum
            // value a slope maps to.
            TriggerPolarity positive = burstInput.Polarity;
            burst.TriggerSlope = TriggerSlope.Negative;
            Setup(burst);
            Assert.NotEqual(positive, burstInput.Polarity);
        }

        [Fact]
        public void FlatTopWiderThanTheNyquistLimitSetsNoFilter()
        {
            // An 8 MHz flat-top request, resolved at the 15 MS/s rate that the comment below
            // relies on.
            FixedTunedAcquisitionParameters wide = Iq(8e6, RBWType.FLATTOP, 64);

            Setup(wide);

            // 2.3 x 8 MHz exceeds the 15 MS/s rate, so the shape stays as the caller left it.
            Assert.Equal(ChannelFilterShapeEnum.NONE, wide.ChannelFilterShape);
            // The digitizer's channel filter is switched off rather than left at its last shape.
            Assert.Equal(FilterShapes.Disabled, IqChannel.ChannelFilter.Shape);
        }

        // Capture into an allocated segment, play it back into every buffer type, free it.
        [Fact]
        public void CaptureIsPlayedBackIntoEachBufferTypeAndTheSegmentFreed()
        {
            PlayTone(-20.0);
            // The segment is allocated before setup; DeepCapture sends the 128-point acquisition
            // into capture memory, which is read back from this segment.
            object segment = m_receiver.AllocateCaptureMemorySegment(128);
            FixedTunedAcquisitionParameters deep = Iq(4e6, RBWType.GAUSSIAN, 128);
            deep.DeepCapture = true;
            Setup(deep);
            Assert.Equal(SacqReturnCODE.SACQ_API_SUCCESS, m_receiver.ArmIQAcquisition(66, new AbortHandler()));
            Assert.True(m_receiver.WaitForCaptureComplete(new AbortHandler()));
            Assert.True(m_receiver.WaitForData(0));

            // Each buffer holds 256 values, that is 128 interleaved pairs; the loop reads the same
            // 128 samples starting at offset 10 into each one.
            object[] buffers = { new ArraySegmentEx<double>(256), new ArraySegmentEx<float>(256), new double[256], new float[256] };
            DataType[] types = { DataType.Double, DataType.Double, DataType.Double, DataType.Float };
            double[][] read = new double[4][];
            for (int k = 0; k < 4; k++)
            {
                CapturePlaybackSettings playback = new CapturePlaybackSettings { Channel = 0, Offset = 10, Length = 128, GainCompensation = m_receiver.ScaleFactor,
                    CaptureSettings = m_receiver.CaptureSettings, OutputBuffer = buffers[k], DataType = types[k] };
                CapturePlaybackResults results = new CapturePlaybackResults();
                Assert.Equal(SacqReturnCODE.SACQ_OK, m_receiver.ReadCaptureData(playback, results, segment));
                Assert.Equal(128, results.SamplesRead);
                // Unwraps each buffer into a double[] so that one set of assertions covers all
                // four.
                read[k] = k == 0 ? ((ArraySegmentEx<double>)buffers[k]).InnerArray() : k == 1
                    ? Values(((ArraySegmentEx<float>)buffers[k]).InnerArray()) : Values((Array)buffers[k]);
            }
            double trig0, trig1;
            m_receiver.GetTriggerAdjustments(0, segment, m_receiver.CaptureSettings, out trig0, out trig1);

            // Sample 10 of a 1 MHz tone at 15 MS/s, in volts.
            double phase = 2.0 * Math.PI * ToneOffset * 10 / 15e6;
            Assert.All(read, iq => Assert.Equal(ToneVolts(-20.0) * Math.Cos(phase), iq[0], 6));
            Assert.All(read, iq => Assert.Equal(ToneVolts(-20.0) * Math.Sin(phase), iq[1], 6));
            Assert.All(read, iq => Assert.Equal(-20.0, PowerDbm(iq), 3));
            Assert.Equal(new[] { 0.0, 0.0 }, new[] { trig0, trig1 });

            m_receiver.FreeCaptureMemorySegment(segment);
            // With the first segment freed, a 2^28-sample segment can be allocated and freed; in
            // the next test the same request throws while a 64-sample segment is still held.
            m_receiver.FreeCaptureMemorySegment(m_receiver.AllocateCaptureMemorySegment((int)(1L << 28)));
        }

        [Fact]
        public void PlaybackRefusesASmallOrUnknownBufferAndStopsOnAbort()
        {
            Setup(Iq(4e6, RBWType.GAUSSIAN, 64));
            Assert.Equal(SacqReturnCODE.SACQ_API_SUCCESS, m_receiver.ArmIQAcquisition(66, new AbortHandler()));
            // Every playback built here asks for 64 samples, which need 128 interleaved values.
            Func<object, DataType, CapturePlaybackSettings> playback = (buffer, type) => new CapturePlaybackSettings
            {
                Channel = 0, Length = 64, GainCompensation = 1.0, CaptureSettings = m_receiver.CaptureSettings, OutputBuffer = buffer, DataType = type
            };
            AbortHandler abort = new AbortHandler();
            abort.requestAbort();
            CapturePlaybackSettings aborted = playback(new double[128], DataType.Double);
            aborted.AbortHandler = abort;
            object segment = m_receiver.AllocateCaptureMemorySegment(64);

            // A 127-element segment is one short of the 128 values needed, so the read throws
            // instead of truncating.
            Assert.Equal("ReadCaptureData: outputBuffer.Count < storeLength", Assert.Throws<Exception>(() =>
                m_receiver.ReadCaptureData(playback(new ArraySegmentEx<double>(127), DataType.Double), new CapturePlaybackResults(), segment)).Message);
            Assert.Equal("ReadCaptureData: outputBuffer.Count < storeLength", Assert.Throws<Exception>(() =>
                m_receiver.ReadCaptureData(playback(new ArraySegmentEx<float>(127), DataType.Float), new CapturePlaybackResults(), segment)).Message);
            // The message ends with the buffer's runtime type name appended directly.
            Assert.Equal("ReadCaptureData: data type is not supportedSystem.Int16[]", Assert.Throws<Exception>(() =>
                m_receiver.ReadCaptureData(playback(new short[128], DataType.DataType64), new CapturePlaybackResults(), segment)).Message);
            // An abort set on the playback settings gives SACQ_ABORT rather than an exception.
            Assert.Equal(SacqReturnCODE.SACQ_ABORT, m_receiver.ReadCaptureData(aborted, new CapturePlaybackResults(), segment));
            // Without capture settings the channel's own sample size is used.
            CapturePlaybackSettings unset = playback(new double[128], DataType.Double);
            unset.CaptureSettings = null;
            CapturePlaybackResults read = new CapturePlaybackResults();
            Assert.Equal(SacqReturnCODE.SACQ_OK, m_receiver.ReadCaptureData(unset, read, segment));
            Assert.Equal(64, read.SamplesRead);
            // Refused while the 64-sample segment allocated above is still held.
            Assert.Throws<InvalidOperationException>(() => m_receiver.AllocateCaptureMemorySegment((int)(1L << 28)));
        }
    }
}
