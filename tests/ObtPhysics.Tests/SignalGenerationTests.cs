/*
 * Exercises source signal generation on a simulated transceiver. Each test builds CRFS play
 * parameters from TimeStepData steps and runs the source through InitiateSignalGeneration,
 * SetupSignalGeneration and StartSignalGeneration in that order. It then reads back the module's
 * sequence list, recorded RF settings, MIMO role, trigger lines and status flags. The constructor
 * creates, opens and initialises a fresh receiver/source pair through the static
 * PimB2ModuleUtility, and the static Module property reads the simulated source module from it.
 * Because the tests share that static state, Dispose must shut the source down and clear it.
 * Helpers build steps and configurations, load ARB data, and put time limits on starts and polls
 * so that a blocked monitor thread fails a test instead of hanging it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agilent.ModularInstruments.M9214.MoonstoneAPI;
using Agilent.ModularInstruments.Trigger;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.Mpa;
using Agilent.ObtPhysics.SigGen;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.Physics;
using Agilent.SAPhysics.CRFSArbMemoryConfigure;
using Agilent.SAPhysics.CRFSPlay;
using HADS.SigGen;
using Xunit;
using ReferenceStatusEventArgs = Agilent.ObtPhysics.ReferenceControl.ReferenceStatusEventArgs;
using TrigSource = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG.BBG_SubModule.TrigSource;
using TriggerSource = Agilent.ModularInstruments.Trigger.TriggerSource;

namespace ObtPhysics.Tests
{
    /// <summary>
    /// Signal generation of the source PIM (list sequence and ARB play), its settle times, MIMO
    /// and multi-chassis sync, and the trigger and marker routing the modes set, on the simulated
    /// transceiver.
    /// </summary>
    public class SignalGenerationTests : IDisposable
    {
        /// <summary>
        /// Filled by the constructor's out parameters. xUnit builds a new class instance for each
        /// test, so every test gets its own pair.
        /// </summary>
        private PimB2Receiver m_receiver;
        private PimB2Source m_source;

        public SignalGenerationTests()
        {
            // Clearing first drops any modules left registered by an earlier test, so the create
            // call below registers this pair on an empty utility.
            PimB2ModuleUtility.ClearPimB2Modules();
            // Simulate=true runs against the simulated transceiver. The source must be opened and
            // then initialized before any signal-generation call in the tests below.
            PimB2ModuleUtility.CreatePimB2Modules("PXI0::10-0.0::INSTR", "PXI0::11-0.0::INSTR", "Simulate=true", true, out m_receiver, out m_source);
            m_source.Open();
            m_source.Initialize();
        }

        public void Dispose()
        {
            // Shutdown also ends the PIM's signal-generation monitor thread.
            m_source.Shutdown();
            // Clearing after Shutdown leaves the static utility empty for the next test instance.
            PimB2ModuleUtility.ClearPimB2Modules();
        }

        private static SourceModule Module
        {
            // Read through the static utility on every access, so it always returns the module of
            // the pair the current test created.
            get { return PimB2ModuleUtility.TransceiverObject.SourceModule; }
        }

        private static TimeStepData Step(CRFSWaveformType type, double frequency, double level)
        {
            // Default step: continuous play, immediate trigger and RF on port 1. Tests change only
            // the fields they exercise.
            return new TimeStepData
            {
                WaveformType = type, PlaybackMode = CRFSPlaybackMode.Continuous, Frequency = frequency, Amplitude = level,
                RFOutputOn = true, RFPath = CRFSourceRFIO.CRFSourceRFIO1, TriggerSource = CRFSTriggerSource.Immediate,
            };
        }

        private static CRFSPlayParameters Play(CRFSOperatingMode mode, params TimeStepData[] steps)
        {
            // Const10Mhz is the default sync route. With it, the module stays standalone, as the
            // MIMO test checks.
            var config = new CRFSPlayParameters { OperatingMode = mode, SyncRoute = SyncConfig.Const10Mhz };
            // Steps are appended in argument order, which is the order the list plays and the
            // order its sequences are numbered.
            config.TimeStepData.AddRange(steps);
            return config;
        }

        /// <summary>A CW tone played in PlayArb mode: initiated and set up.</summary>
        private CRFSPlayParameters SetupCw(SyncConfig route, SyncRouteGroup group)
        {
            CRFSPlayParameters config = Play(CRFSOperatingMode.PlayArb, Step(CRFSWaveformType.Cw, 1e9, -10));
            // Route and group are set after Play so that they replace its default. The MIMO role
            // and baseband delay are derived from this pair.
            config.SyncRoute = route;
            config.SyncRouteGroup = group;
            // Both calls are asserted so that a failing setup stops the test here, not later at a
            // module check.
            Assert.Equal(SigGenReturnCode.Success, m_source.InitiateSignalGeneration(config, new AbortHandler()));
            Assert.Equal(SigGenReturnCode.Success, m_source.SetupSignalGeneration());
            return config;
        }

        /// <summary>A list sequence of the given steps, initiated and set up.</summary>
        private void SetupList(int repeatCount, params TimeStepData[] steps)
        {
            CRFSPlayParameters config = Play(CRFSOperatingMode.ListSequence, steps);
            // With a repeat count of 1, the last sequence links back to the first, as the first
            // test checks. Tests that need no looping pass 0.
            config.RepeatCount = repeatCount;
            Assert.Equal(SigGenReturnCode.Success, m_source.InitiateSignalGeneration(config, new AbortHandler()));
            Assert.Equal(SigGenReturnCode.Success, m_source.SetupSignalGeneration());
        }

        private static TimeStepData ListStep(CRFSWaveformType type, double frequency, double level, CRFSPlaybackMode mode)
        {
            TimeStepData step = Step(type, frequency, level);
            step.PlaybackMode = mode;
            // Each list step lasts 1 ms and waits for a software trigger, so a started list idles
            // until SwTrigger instead of playing at once.
            step.Duration = 1e-3;
            step.TriggerSource = CRFSTriggerSource.Software;
            return step;
        }

        /// <summary>Starts the signal generation as the host does; it must return by itself.</summary>
        private SigGenReturnCode Start()
        {
            // Runs on a worker task with a 5 s limit, so a start that blocks on the monitor thread
            // fails the test instead of hanging the run. Result rethrows any failure wrapped in an
            // AggregateException.
            Task<SigGenReturnCode> start = Task.Run(() => m_source.StartSignalGeneration());
            Assert.True(start.Wait(5000), "StartSignalGeneration did not return");
            return start.Result;
        }

        private void LoadWaveform(string id, ulong samples)
        {
            // Four bytes per sample. InitiateArbWaveform reserves the waveform by ID and sample
            // count, then LoadArb writes the data; both calls carry the same ID and count.
            var data = new byte[4 * samples];
            data[0] = 0x40;
            m_source.InitiateArbWaveform(new CRFSArbMemoryConfigureParameters { ID = id, DataType = DataType.ArbWaveform, NumberOfSamples = samples });
            m_source.LoadArb(new CRFSArbMemoryConfigureParameters { ID = id, DataType = DataType.ArbWaveform, NumberOfSamples = samples, WaveformData = data });
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 10 ms for at most 500 tries, about 5 s. The final assert fails the test
            // if the condition never became true.
            for (int i = 0; i < 500 && !condition(); i++)
            {
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        [Fact]
        public void ListSequenceRecordsEachStepArmsTriggersAndStops()
        {
            // Three CW steps with a repeat count of 1, so the recorded stream ends with the first
            // step played again.
            SetupList(1, ListStep(CRFSWaveformType.CW, 1e9, -10, CRFSPlaybackMode.StepAndRepeat),
                ListStep(CRFSWaveformType.CW, 2e9, -20, CRFSPlaybackMode.StepAndRepeat), ListStep(CRFSWaveformType.CW, 3e9, -30, CRFSPlaybackMode.StepAndRepeat));

            // Each step's RF setting is in the recorded control stream; the repeat loops back to the first.
            Assert.Equal(new[] { Tuple.Create(1e9, -10.0, true), Tuple.Create(2e9, -20.0, true), Tuple.Create(3e9, -30.0, true), Tuple.Create(1e9, -10.0, true) },
                Module.RecordedRfSettings.Skip(Module.RecordedRfSettings.Count - 4));
            SequenceList sequences = Module.BBG.Channels[0].Arb.SequenceList;
            // There is one sequence per step, and the third links back to sequence 0 to repeat the
            // list.
            Assert.Equal(3, sequences.Count);
            Assert.Equal(0, sequences[2].NextSequence);

            // Starting the recorded stream arms the source by itself.
            Assert.Equal(SigGenReturnCode.Success, Start());
            Assert.True(StatusReporter.Instance.SourceInControlStream);
            // Arming alone does not make the source wait for a trigger. Writing user register 1
            // and raising user event 2 moves it to waiting, which the monitor thread reports
            // asynchronously, hence WaitFor.
            Assert.False(StatusReporter.Instance.SourceWaitingForTrigger);
            Module.BBG.WriteUserRegister(1, 1);
            Module.CoreEvents.RaiseUserEvent2();
            WaitFor(() => StatusReporter.Instance.SourceWaitingForTrigger);

            // The software trigger starts playing. stop clears both status flags, and
            // CleanupSignalGeneration releases the generation set up for this test.
            m_source.SwTrigger();
            Assert.True(Module.IsPlaying);
            m_source.stop();
            Assert.False(Module.IsPlaying);
            Assert.False(StatusReporter.Instance.SourceInControlStream);
            Assert.False(StatusReporter.Instance.SourceWaitingForTrigger);
            m_source.CleanupSignalGeneration();
        }

        [Fact]
        public void ListStepsLastTheirDurationOrTheirPlayCount()
        {
            // The loaded waveform has 100 samples, which the ARB step's field length is checked
            // against.
            LoadWaveform("wave", 100);
            TimeStepData cw = ListStep(CRFSWaveformType.CW, 1e9, -10, CRFSPlaybackMode.StepAndRepeat);
            cw.Duration = 2.5e-3;
            TimeStepData arb = ListStep(CRFSWaveformType.Arb, 2e9, -20, CRFSPlaybackMode.StepAndStop);
            arb.ID = "wave";
            arb.PlayCount = 3;
            arb.SampleRate = 50e6;
            SetupList(0, cw, arb, ListStep(CRFSWaveformType.CW, 3e9, -30, CRFSPlaybackMode.StepAndRepeat));

            // The CW step plays 2.5 ms at the CW sample rate, the waveform three times its 100 samples.
            SequenceList sequences = Module.BBG.Channels[0].Arb.SequenceList;
            // 2.5e-3 s × 200e6 samples/s = 500000 samples in the CW step's single field.
            Assert.Equal((uint)(2.5e-3 * 200e6), sequences[0].FieldList.Single().Length);
            // PlayCount 3 becomes the sequence's repeat count. Its field stays the 100 loaded
            // samples, so the step plays 300 samples in total.
            Assert.Equal(3, sequences[1].Repeats);
            Assert.Equal(100u, sequences[1].FieldList.Single().Length);
        }

        [Fact]
        public void AListMayStartWithBreakingPoints()
        {
            // Two leading breaking points and one CW step. Only the CW step must reach the ARB.
            SetupList(0, ListStep(CRFSWaveformType.BreakingPoint, 1e9, -10, CRFSPlaybackMode.StepAndRepeat),
                ListStep(CRFSWaveformType.BreakingPoint, 1e9, -10, CRFSPlaybackMode.StepAndRepeat), ListStep(CRFSWaveformType.CW, 2e9, -20, CRFSPlaybackMode.StepAndRepeat));
            // Breaking points add no sequence of their own.
            Assert.Single(Module.BBG.Channels[0].Arb.SequenceList);
        }

        [Fact]
        public void ATimedSequenceStepOfManyCyclesPlaysExactlyItsDuration()
        {
            // An 8-sample waveform and a sequence "seq" that plays it once per cycle.
            LoadWaveform("wave", 8);
            var records = new List<SequenceRecord> { new SequenceRecord { ID = "wave", Repetitions = 1 } };
            m_source.InitiateArbWaveform(new CRFSArbMemoryConfigureParameters { ID = "seq", DataType = DataType.Sequence, SequenceData = records });
            TimeStepData sequence = ListStep(CRFSWaveformType.Sequence, 1e9, -10, CRFSPlaybackMode.StepAndRepeat);
            sequence.ID = "seq";
            sequence.SampleRate = 1e6;
            // 0.600004 s × 1e6 samples/s = 600004 samples, which is 75000 whole 8-sample cycles
            // and 4 samples over.
            sequence.Duration = 0.600004;
            SetupList(0, sequence, ListStep(CRFSWaveformType.CW, 2e9, -20, CRFSPlaybackMode.StepAndRepeat));

            // 75000 cycles of 8 samples in entries of at most 65536 repeats, then the 4 samples left.
            SequenceList sequences = Module.BBG.Channels[0].Arb.SequenceList;
            // 65536 + 9464 = 75000 repeats of the 8-sample field, then one entry that plays the
            // remaining 4 samples once.
            Assert.Equal(new[] { 65536, 9464, 1 }, sequences.Take(3).Select(q => q.Repeats));
            // 65536×8 + 9464×8 + 4×1 = 524288 + 75712 + 4 = 600004, exactly the step's duration in
            // samples.
            Assert.Equal(600004L, sequences.Take(3).Sum(q => q.FieldList.Sum(f => (long)f.Length) * q.Repeats));
        }

        [Fact]
        public void ACwStateThatBypassesThePlatformRmsTakesTheLastIqScaling()
        {
            // Trigger, monitor and list generator are built directly, so PreConfigure and
            // Configure run without the PIM. The monitor is shut down afterwards to end its
            // thread.
            var trigger = new SigGenTrigger(Module);
            trigger.Init();
            var monitor = new SigGenMonitor(Module, trigger, StatusReporter.Instance);
            monitor.Init();
            var generator = new SigGenListSeqGenerator(Module, new SigGenFeldsparArbManager(Module), trigger, monitor);
            TimeStepData iq = ListStep(CRFSWaveformType.USERFILEIQ, 1e9, -10, CRFSPlaybackMode.StepAndRepeat);
            iq.RuntimeScaling = 50;
            TimeStepData cw = ListStep(CRFSWaveformType.CW, 1e9, -10, CRFSPlaybackMode.StepAndRepeat);
            // The CW step asks for 80, and only this step bypasses the stored platform RMS.
            cw.RuntimeScaling = 80;
            TimeStepData smer = ListStep(CRFSWaveformType.SMERFILE, 1e9, -10, CRFSPlaybackMode.StepAndRepeat);
            var config = new SigGenBaseConfig();
            foreach (TimeStepData step in new[] { iq, cw, smer })
            {
                // Each step is wrapped in its own segment info on port 1, in list order, so the CW
                // step follows the IQ step.
                config.SourceSegmentInfoList.Add(new CWSourceSegmentInfo { RequestedSourceStep = step, RFPath = CRFSourceRFIO.CRFSourceRFIO1, BypassStoredPlatformRms = step == cw });
            }

            generator.PreConfigure(config);
            generator.Configure();
            monitor.Shutdown();
            // The CW step drops its own 80 and takes the 50 of the preceding IQ step. The SMER
            // step ends at 50 too.
            Assert.Equal(new[] { 50.0, 50.0, 50.0 }, new[] { iq.RuntimeScaling, cw.RuntimeScaling, smer.RuntimeScaling });
        }

        [Fact]
        public void AHardwareCallFailingOnTheMonitorThreadReachesTheCaller()
        {
            SetupList(0, ListStep(CRFSWaveformType.CW, 1e9, -10, CRFSPlaybackMode.StepAndRepeat));
            // Every Arm raised on the monitor thread now throws, so the start fails inside the
            // hardware call.
            EventHandler noArm = (sender, e) => { throw new InvalidOperationException("No ARM"); };
            Module.CoreEvents.Arm += noArm;
            Task<SigGenReturnCode> start = Task.Run(() => m_source.StartSignalGeneration());
            // Wait throws an AggregateException. Its inner exception is what StartSignalGeneration
            // threw, and that in turn wraps the handler's exception, hence the two levels.
            AggregateException ex = Assert.Throws<AggregateException>(() => start.Wait(5000));
            Assert.Equal("No ARM", ex.InnerException.InnerException.Message);

            // The monitor goes on: the stop and the next start are served.
            Module.CoreEvents.Arm -= noArm;
            // stop runs under its own 5 s limit, so a monitor left stuck by the failure would fail
            // the test here.
            Assert.True(Task.Run(() => m_source.stop()).Wait(5000), "stop did not return");
            // Once the handler is removed, a new setup and start succeed on the same source.
            SetupList(0, ListStep(CRFSWaveformType.CW, 1e9, -10, CRFSPlaybackMode.StepAndRepeat));
            Assert.Equal(SigGenReturnCode.Success, Start());
        }

        [Fact]
        public void SoftwareTriggerStartsAListThatDoesNotRepeat()
        {
            // Two steps with a repeat count of 0. The list still arms on start and plays on the
            // software trigger.
            SetupList(0, ListStep(CRFSWaveformType.CW, 1e9, -10, CRFSPlaybackMode.StepAndRepeat),
                ListStep(CRFSWaveformType.CW, 2e9, -20, CRFSPlaybackMode.StepAndRepeat));
            Assert.Equal(SigGenReturnCode.Success, Start());
            m_source.SwTrigger();
            Assert.True(Module.IsPlaying);
            m_source.stop();
        }

        [Fact]
        public void ExternalTriggerOneIsSetUpAndRestartsThePlay()
        {
            TimeStepData step = Step(CRFSWaveformType.Cw, 1e9, -10);
            step.TriggerSource = CRFSTriggerSource.External1;
            CRFSPlayParameters config = Play(CRFSOperatingMode.PlayArb, step);
            // Restart makes each new trigger restart the ARB play.
            config.NextTriggerAction = CRFSNextTriggerAction.Restart;
            Assert.Equal(SigGenReturnCode.Success, m_source.InitiateSignalGeneration(config, new AbortHandler()));
            Assert.Equal(SigGenReturnCode.Success, m_source.SetupSignalGeneration());

            // External1 on the step appears as Ext2 on the BBG. Trigger 1 becomes an input and
            // drives ArbRestart.
            Assert.Equal(TrigSource.Ext2, Module.BBG.TriggerSource);
            Assert.Equal(TriggerDirection.Input, Module.GetTrigger(1).Direction);
            Assert.Equal(SignalSources.Ext1TrigIn, Module.BBG.Signal.ArbRestart);
            // The trigger system register holds a restart as the PA-test setup numbers it.
            Assert.Equal(2, Module.BBG.ReadUserRegister(3));
        }

        [Fact]
        public void AnAmStepReachesTheModuleAsAm()
        {
            TimeStepData step = Step(CRFSWaveformType.Cw, 1e9, -10);
            // AM with 50% depth at 1 kHz. The check is only that the channel's modulation type
            // becomes Amplitude.
            step.ModulationType = CRFSModulationType.CRFSModulationTypeAM;
            step.ModulationDepth = 0.5;
            step.ModulationRate = 1e3;
            Assert.Equal(SigGenReturnCode.Success, m_source.InitiateSignalGeneration(Play(CRFSOperatingMode.PlayArb, step), new AbortHandler()));
            Assert.Equal(SigGenReturnCode.Success, m_source.SetupSignalGeneration());
            Assert.Equal(BBG_SubModule.ModulationTypes.Amplitude, Module.BBG.Channels[0].Modulation);
        }

        [Fact]
        public void SignalGenerationRefusesHarmlessMistakes()
        {
            // Pulsed picks no generator, and a new source has none to keep.
            Assert.Equal(SigGenReturnCode.InvalidArgument, m_source.InitiateSignalGeneration(Play(CRFSOperatingMode.Pulsed, Step(CRFSWaveformType.CW, 1e9, -10)), new AbortHandler()));
            // The second step at 5 GHz is reused below for the licensed-band check.
            CRFSPlayParameters config = Play(CRFSOperatingMode.ListSequence, Step(CRFSWaveformType.CW, 1e9, -10), Step(CRFSWaveformType.CW, 5e9, -10));
            // A null config or a null abort handler is refused with InvalidArgument, before any
            // frequency check.
            Assert.Equal(SigGenReturnCode.InvalidArgument, m_source.InitiateSignalGeneration(null, new AbortHandler()));
            Assert.Equal(SigGenReturnCode.InvalidArgument, m_source.InitiateSignalGeneration(config, null));

            // Entries are counted first, so only the entry this call adds is read. Single fails if
            // it adds none or more than one.
            int errors = HadsErrorBuilder.Instance.Entries.Count;
            Assert.Equal(SigGenReturnCode.ParameterError, m_source.InitiateSignalGeneration(config, new AbortHandler()));
            HadsErrorBuilder.Entry error = HadsErrorBuilder.Instance.Entries.Skip(errors).Single();
            Assert.Equal(7, error.Code);
            Assert.Equal("CenterFrequency is outside of licensed bands", error.Detail);

            // A step with its RF off, and in PlayArb every step after the first, skip the check.
            config.TimeStepData[1].RFOutputOn = false;
            var abort = new AbortHandler();
            Assert.Equal(SigGenReturnCode.Success, m_source.InitiateSignalGeneration(config, abort));
            // Requesting abort after a successful Initiate makes both Setup and Start return
            // Aborted instead of configuring or playing.
            abort.requestAbort();
            Assert.Equal(SigGenReturnCode.Aborted, m_source.SetupSignalGeneration());
            Assert.Equal(SigGenReturnCode.Aborted, m_source.StartSignalGeneration());
            config.TimeStepData[1].RFOutputOn = true;
            // In PlayArb, only the first step is checked, so the 5 GHz second step passes once its
            // RF is on again.
            config.OperatingMode = CRFSOperatingMode.PlayArb;
            Assert.Equal(SigGenReturnCode.Success, m_source.InitiateSignalGeneration(config, new AbortHandler()));
        }

        [Fact]
        public void PlayArbPlaysTheLoadedWaveformsSegment()
        {
            LoadWaveform("wave", 100);
            TimeStepData step = Step(CRFSWaveformType.Arb, 1.5e9, -12);
            step.ID = "wave";
            step.SampleRate = 50e6;
            // RMS 2 lowers the module level by 20·log10(2) ≈ 6.02 dB: −12 becomes about −18.02
            // dBm, as checked below.
            step.RMS = 2;
            // Pulse routing 2 selects the RF-blanking marker checked on Out1 below.
            step.PulseRouting = 2;

            Assert.Equal(SigGenReturnCode.Success, m_source.InitiateSignalGeneration(Play(CRFSOperatingMode.PlayArb, step), new AbortHandler()));
            Assert.Equal(SigGenReturnCode.Success, m_source.SetupSignalGeneration());
            // In PlayArb, the start plays at once, with no trigger or WaitFor needed.
            Assert.Equal(SigGenReturnCode.Success, m_source.StartSignalGeneration());

            // One sequence with one field, which points at the only DRAM segment the load created.
            Field field = Module.BBG.Channels[0].Arb.SequenceList.Single().FieldList.Single();
            Assert.Same(Module.BBG.Channels[0].Arb.DramSegmentList.Segments.Single(), field.MemorySegment);
            Assert.Equal(100u, field.Length);
            Assert.Equal(50e6, Module.BBG.Channels[0].SampleRate);
            Assert.Equal(1.5e9, Module.Frequency);
            Assert.Equal(-12 - 20 * Math.Log10(2), Module.PowerLevel, 9);
            Assert.True(Module.IsPlaying);

            // The RF-blanking marker keeps its own trigger output through the trigger setup.
            ICoreTrigger blanking = Module.GetTrigger(ICoreTriggerIndex.Out1);
            Assert.True(blanking.Enabled);
            Assert.Equal(TriggerSource.Marker2, blanking.OutputPortSource);
        }

        /// <summary>A fixture whose transmit path needs 1.5 dB more.</summary>
        private class CorrectingMpa : SimulatedMpa, IMpa
        {
            /// <summary>
            /// `new` hides the base method. Because this class lists IMpa again, calls made through
            /// the interface map to this method and return a 1.5 dB correction.
            /// </summary>
            public new void GetTxCorrection(MpaTxUserSetting userSetting, ref MpaTxResult result)
            {
                result.cfdBmCorrection = 1.5;
            }
        }

        [Fact]
        public void TheMpaCorrectionIsAddedOnceHoweverOftenThePlayIsInitiated()
        {
            m_source.Mpa = new CorrectingMpa();
            CRFSPlayParameters config = Play(CRFSOperatingMode.PlayArb, Step(CRFSWaveformType.Cw, 1e9, -10));
            // The correction is tested with the external switch box in use. The loop initiates and
            // sets up the same config twice.
            config.UseExternalSwitchBox = true;
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(SigGenReturnCode.Success, m_source.InitiateSignalGeneration(config, new AbortHandler()));
                Assert.Equal(SigGenReturnCode.Success, m_source.SetupSignalGeneration());
                // −10 + 1.5 = −8.5 on both passes, not −7 on the second, so the correction is not
                // applied to an already corrected level.
                Assert.Equal(-8.5, Module.PowerLevel, 9);
            }
            // The caller's step amplitude stays −10, so the correction never is written back into
            // the config.
            Assert.Equal(-10.0, config.TimeStepData[0].Amplitude);
        }

        [Fact]
        public void PreviewStepSettleTimesFillsTheCallersArray()
        {
            var settleTimes = new float[2];
            m_source.PreviewStepSettleTimes(Play(CRFSOperatingMode.ListSequence, Step(CRFSWaveformType.CW, 1e9, 0), Step(CRFSWaveformType.CW, 2e9, 0)), settleTimes);
            // Each element of the caller's two-element array is set to 1 ms, one per step.
            Assert.Equal(new[] { 1e-3f, 1e-3f }, settleTimes);
        }

        [Fact]
        public void MultipleChassisMasterTakesItsRoleAndHalfTheLatency()
        {
            SetupCw(SyncConfig.ExtendOscillator, SyncRouteGroup.Group1);
            // ExtendOscillator with Group1 makes this source the group-two master.
            Assert.Equal(eMimoRole.mimoGroupTwoMaster, Module.MimoRole);
            // The master's baseband delay is +0.33 µs. The group-three slave below gets −0.33 µs.
            Assert.Equal(0.33e-6, Module.BBG.BasebandDelay, 12);
            // The master drives trigger 0 as a negative output pulse from the source trigger, for
            // the slaves to gate on.
            ICoreTrigger pulseOut = Module.Triggers[0];
            Assert.Equal(TriggerMode.PulseOut, pulseOut.Mode);
            Assert.Equal(TriggerDirection.Output, pulseOut.Direction);
            Assert.Equal(TriggerPolarity.NegativePulse, pulseOut.Polarity);
            Assert.Equal(TriggerSource.SourceTrigger, pulseOut.OutputPortSource);
        }

        [Fact]
        public void SyncRouteAndGroupGiveTheRoleAndSlavesGateOnTriggerOne()
        {
            SetupCw(SyncConfig.Const10Mhz, SyncRouteGroup.Group2);
            // Const10Mhz leaves the module standalone whatever the group, with an immediate BBG
            // trigger.
            Assert.Equal(eMimoRole.mimoStandalone, Module.MimoRole);
            Assert.Equal(TrigSource.Immediate, Module.BBG.TriggerSource);
            SetupCw(SyncConfig.ExtendOscillator, SyncRouteGroup.Group0);
            // Group0 gives the group-one master, with no baseband delay.
            Assert.Equal(eMimoRole.mimoGroupOneMaster, Module.MimoRole);
            Assert.Equal(0, Module.BBG.BasebandDelay);

            SetupCw(SyncConfig.In, SyncRouteGroup.Group2);
            // The sync input with Group2 makes a group-three slave. It gates on trigger 1 as an
            // input and takes its BBG trigger externally.
            Assert.Equal(eMimoRole.mimoGroupThree, Module.MimoRole);
            Assert.Equal(-0.33e-6, Module.BBG.BasebandDelay, 12);
            Assert.Equal(TriggerMode.MeasGate, Module.Triggers[1].Mode);
            Assert.Equal(TriggerDirection.Input, Module.Triggers[1].Direction);
            Assert.Equal(TrigSource.ExternalTrigger, Module.BBG.TriggerSource);

            // The group-three master takes its first step's trigger from external trigger 1.
            CRFSPlayParameters config = SetupCw(SyncConfig.ExtendOscillator, SyncRouteGroup.Group2);
            Assert.Equal(eMimoRole.mimoGroupThreeMaster, Module.MimoRole);
            Assert.Equal(CRFSTriggerSource.Instr_Ext1TrigIn, config.TimeStepData[0].TriggerSource);

            // The receiver's name of a group is the same group.
            SetupCw(SyncConfig.In, SyncRouteGroup.GROUP_1);
            Assert.Equal(eMimoRole.mimoGroupTwo, Module.MimoRole);
        }

        [Fact]
        public void LockedReferenceReinitialisesTheSyncOnlyWithMimo()
        {
            // SyncSetups counts sync setups on the BBG, so the test compares counts rather than
            // absolute values.
            int setups = Module.BBG.SyncSetups;
            // Without MIMO support, a locked reference leaves the sync alone.
            m_source.ReferenceStatusChangedHandler(new ReferenceStatusEventArgs { Unlocked = false }, EventArgs.Empty);
            Assert.Equal(setups, Module.BBG.SyncSetups);

            m_source.IsMimoSupported = true;
            // With MIMO support, an unlock changes nothing and the following lock redoes one sync
            // setup.
            m_source.ReferenceStatusChangedHandler(new ReferenceStatusEventArgs { Unlocked = true }, EventArgs.Empty);
            Assert.Equal(setups, Module.BBG.SyncSetups);
            m_source.ReferenceStatusChangedHandler(new ReferenceStatusEventArgs { Unlocked = false }, EventArgs.Empty);
            Assert.Equal(setups + 1, Module.BBG.SyncSetups);
        }

        [Fact]
        public void TriggerOutGoesToTheFrontPanelAndPxiLineAndMarkersToTriggerOne()
        {
            TimeStepData step = Step(CRFSWaveformType.Cw, 1e9, -10);
            step.TriggerOut = CRFSTriggerOutput.Out;
            // Front-panel out driven from the trigger-in source, and a PXI out driven from a user
            // data marker on PXI line index 3.
            step.TriggerOutSelection = CRFSTriggerOutSelection.TriggerInSource;
            step.PXITriggerOut = CRFSTriggerOutput.PXI;
            step.PXITriggerOutSelection = CRFSTriggerOutSelection.UserDefinedDataMarker;
            step.PXITriggerIndex = 3;
            step.PXIDataMarkRouting = 2;
            step.MarkerPolarity = 0x2;
            step.PulseRouting = 3;
            CRFSPlayParameters config = Play(CRFSOperatingMode.PlayArb, step);
            config.TriggerOutPolarity = TriggerOutPolarity.Negative;
            config.UseExternalSwitchBox = true;
            m_source.Mpa = new SimulatedMpa();
            m_source.InitiateSignalGeneration(config, new AbortHandler());
            Assert.Equal(SigGenReturnCode.Success, m_source.SetupSignalGeneration());

            // Front-panel trigger 3 is enabled, sourced from Immediate because the trigger-in
            // source was selected, and inverted and falling because the polarity is negative.
            ICoreTrigger frontPanel = Module.GetTrigger(3);
            Assert.True(frontPanel.Enabled);
            Assert.Equal(TriggerSource.Immediate, frontPanel.OutputPortSource);
            Assert.True(frontPanel.Invert);
            Assert.Equal(TriggerPolarity.Falling, frontPanel.Polarity);
            // Trigger 0 stays off, and the receiver's trigger 0 is claimed by "Source", which the
            // next test depends on.
            Assert.False(Module.GetTrigger(0).Enabled);
            Assert.Equal("Source", Module.TransceiverModule.ReceiverModule.GetTrigger(0).User);

            // Trigger 6 drives PXI_TRIG3 in stretched, inverted mode, and data-marker routing 2
            // appears as StandbyDsp2.
            ICoreTrigger pxi = Module.GetTrigger(6);
            Assert.Equal(PxiTrigger.PXI_TRIG3, pxi.PxiTriggerSelect);
            Assert.True(pxi.OutputDriveEnabled);
            Assert.Equal(TriggerSource.StandbyDsp2, pxi.OutputPortSource);
            Assert.Equal(TriggerMode.Stretched, pxi.Mode);
            Assert.True(pxi.Invert);

            // Pulse routing 3 puts the marker on trigger 1 as a StandbyDsp3 output on both edges.
            ICoreTrigger marker = Module.GetTrigger(1);
            Assert.Equal(TriggerSource.StandbyDsp3, marker.OutputPortSource);
            Assert.Equal(TriggerDirection.Output, marker.Direction);
            Assert.Equal(TriggerPolarity.RisingAndFalling, marker.Polarity);
        }

        [Fact]
        public void TriggerOutOnASharedPortTheReceiverOwnsIsRefused()
        {
            // The receiver claims the shared WDIF trigger port before the source asks for a
            // trigger out.
            Module.TransceiverModule.ReceiverModule.GetTrigger(0).User = "Receiver";
            TimeStepData step = Step(CRFSWaveformType.Cw, 1e9, -10);
            step.TriggerOut = CRFSTriggerOutput.Out;
            m_source.InitiateSignalGeneration(Play(CRFSOperatingMode.PlayArb, step), new AbortHandler());
            // Setup throws a plain Exception naming the port, rather than returning an error code.
            Exception ex = Assert.Throws<Exception>(() => m_source.SetupSignalGeneration());
            Assert.Equal("Sharing WDIF-Trigger1 port is used by receiver, not available for source", ex.Message);
        }
    }
}
