using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agilent.ModularInstruments.M9214.MoonstoneAPI;
using Agilent.ModularInstruments.Trigger;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.Mpa;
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
        private PimB2Receiver m_receiver;
        private PimB2Source m_source;

        public SignalGenerationTests()
        {
            PimB2ModuleUtility.ClearPimB2Modules();
            PimB2ModuleUtility.CreatePimB2Modules("PXI0::10-0.0::INSTR", "PXI0::11-0.0::INSTR", "Simulate=true", true, out m_receiver, out m_source);
            m_source.Open();
            m_source.Initialize();
        }

        public void Dispose()
        {
            // Shutdown also ends the PIM's signal-generation monitor thread.
            m_source.Shutdown();
            PimB2ModuleUtility.ClearPimB2Modules();
        }

        private static SourceModule Module
        {
            get { return PimB2ModuleUtility.TransceiverObject.SourceModule; }
        }

        private static TimeStepData Step(CRFSWaveformType type, double frequency, double level)
        {
            return new TimeStepData
            {
                WaveformType = type, PlaybackMode = CRFSPlaybackMode.Continuous, Frequency = frequency, Amplitude = level,
                RFOutputOn = true, RFPath = CRFSourceRFIO.CRFSourceRFIO1, TriggerSource = CRFSTriggerSource.Immediate,
            };
        }

        private static CRFSPlayParameters Play(CRFSOperatingMode mode, params TimeStepData[] steps)
        {
            var config = new CRFSPlayParameters { OperatingMode = mode, SyncRoute = SyncConfig.Const10Mhz };
            config.TimeStepData.AddRange(steps);
            return config;
        }

        /// <summary>A CW tone played in PlayArb mode: initiated and set up.</summary>
        private CRFSPlayParameters SetupCw(SyncConfig route, SyncRouteGroup group)
        {
            CRFSPlayParameters config = Play(CRFSOperatingMode.PlayArb, Step(CRFSWaveformType.Cw, 1e9, -10));
            config.SyncRoute = route;
            config.SyncRouteGroup = group;
            Assert.Equal(SigGenReturnCode.Success, m_source.InitiateSignalGeneration(config, new AbortHandler()));
            Assert.Equal(SigGenReturnCode.Success, m_source.SetupSignalGeneration());
            return config;
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 500 && !condition(); i++)
            {
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        [Fact]
        public void ListSequenceRecordsEachStepArmsTriggersAndStops()
        {
            CRFSPlayParameters config = Play(CRFSOperatingMode.ListSequence,
                Step(CRFSWaveformType.CW, 1e9, -10), Step(CRFSWaveformType.CW, 2e9, -20), Step(CRFSWaveformType.CW, 3e9, -30));
            foreach (TimeStepData step in config.TimeStepData)
            {
                step.PlaybackMode = CRFSPlaybackMode.StepAndRepeat;
                step.Duration = 1e-3;
                step.TriggerSource = CRFSTriggerSource.Software;
            }
            config.RepeatCount = 1;
            Assert.Equal(SigGenReturnCode.Success, m_source.InitiateSignalGeneration(config, new AbortHandler()));
            Assert.Equal(SigGenReturnCode.Success, m_source.SetupSignalGeneration());

            // Each step's RF setting is in the recorded control stream; the repeat loops back to the first.
            Assert.Equal(new[] { Tuple.Create(1e9, -10.0, true), Tuple.Create(2e9, -20.0, true), Tuple.Create(3e9, -30.0, true), Tuple.Create(1e9, -10.0, true) },
                Module.RecordedRfSettings.Skip(Module.RecordedRfSettings.Count - 4));
            SequenceList sequences = Module.BBG.Channels[0].Arb.SequenceList;
            Assert.Equal(3, sequences.Count);
            Assert.Equal(0, sequences[2].NextSequence);

            Task<SigGenReturnCode> start = Task.Run(() => m_source.StartSignalGeneration());
            while (!start.Wait(10))
            {
                Module.CoreEvents.RaiseArm();
            }
            Assert.Equal(SigGenReturnCode.Success, start.Result);
            Assert.True(StatusReporter.Instance.SourceInControlStream);
            Assert.False(StatusReporter.Instance.SourceWaitingForTrigger);
            Module.BBG.WriteUserRegister(1, 1);
            Module.CoreEvents.RaiseUserEvent2();
            WaitFor(() => StatusReporter.Instance.SourceWaitingForTrigger);

            m_source.SwTrigger();
            Assert.True(Module.IsPlaying);
            m_source.stop();
            Assert.False(Module.IsPlaying);
            Assert.False(StatusReporter.Instance.SourceInControlStream);
            Assert.False(StatusReporter.Instance.SourceWaitingForTrigger);
            m_source.CleanupSignalGeneration();
        }

        [Fact]
        public void SignalGenerationRefusesHarmlessMistakes()
        {
            CRFSPlayParameters config = Play(CRFSOperatingMode.ListSequence, Step(CRFSWaveformType.CW, 1e9, -10), Step(CRFSWaveformType.CW, 5e9, -10));
            Assert.Equal(SigGenReturnCode.InvalidArgument, m_source.InitiateSignalGeneration(null, new AbortHandler()));
            Assert.Equal(SigGenReturnCode.InvalidArgument, m_source.InitiateSignalGeneration(config, null));

            int errors = HadsErrorBuilder.Instance.Entries.Count;
            Assert.Equal(SigGenReturnCode.ParameterError, m_source.InitiateSignalGeneration(config, new AbortHandler()));
            HadsErrorBuilder.Entry error = HadsErrorBuilder.Instance.Entries.Skip(errors).Single();
            Assert.Equal(7, error.Code);
            Assert.Equal("CenterFrequency is outside of licensed bands", error.Detail);

            // A step with its RF off, and in PlayArb every step after the first, skip the check.
            config.TimeStepData[1].RFOutputOn = false;
            var abort = new AbortHandler();
            Assert.Equal(SigGenReturnCode.Success, m_source.InitiateSignalGeneration(config, abort));
            abort.requestAbort();
            Assert.Equal(SigGenReturnCode.Aborted, m_source.SetupSignalGeneration());
            Assert.Equal(SigGenReturnCode.Aborted, m_source.StartSignalGeneration());
            config.TimeStepData[1].RFOutputOn = true;
            config.OperatingMode = CRFSOperatingMode.PlayArb;
            Assert.Equal(SigGenReturnCode.Success, m_source.InitiateSignalGeneration(config, new AbortHandler()));
        }

        [Fact]
        public void PlayArbPlaysTheLoadedWaveformsSegment()
        {
            var samples = new byte[400];
            samples[0] = 0x40;
            m_source.InitiateArbWaveform(new CRFSArbMemoryConfigureParameters { ID = "wave", DataType = DataType.ArbWaveform, NumberOfSamples = 100 });
            m_source.LoadArb(new CRFSArbMemoryConfigureParameters { ID = "wave", DataType = DataType.ArbWaveform, NumberOfSamples = 100, WaveformData = samples });
            TimeStepData step = Step(CRFSWaveformType.Arb, 1.5e9, -12);
            step.ID = "wave";
            step.SampleRate = 50e6;
            step.RMS = 2;

            Assert.Equal(SigGenReturnCode.Success, m_source.InitiateSignalGeneration(Play(CRFSOperatingMode.PlayArb, step), new AbortHandler()));
            Assert.Equal(SigGenReturnCode.Success, m_source.SetupSignalGeneration());
            Assert.Equal(SigGenReturnCode.Success, m_source.StartSignalGeneration());

            Field field = Module.BBG.Channels[0].Arb.SequenceList.Single().FieldList.Single();
            Assert.Same(Module.BBG.Channels[0].Arb.DramSegmentList.Segments.Single(), field.MemorySegment);
            Assert.Equal(100u, field.Length);
            Assert.Equal(50e6, Module.BBG.Channels[0].SampleRate);
            Assert.Equal(1.5e9, Module.Frequency);
            Assert.Equal(-12 - 20 * Math.Log10(2), Module.PowerLevel, 9);
            Assert.True(Module.IsPlaying);
        }

        [Fact]
        public void PreviewStepSettleTimesFillsTheCallersArray()
        {
            var settleTimes = new float[2];
            m_source.PreviewStepSettleTimes(Play(CRFSOperatingMode.ListSequence, Step(CRFSWaveformType.CW, 1e9, 0), Step(CRFSWaveformType.CW, 2e9, 0)), settleTimes);
            Assert.Equal(new[] { 1e-3f, 1e-3f }, settleTimes);
        }

        [Fact]
        public void MultipleChassisMasterTakesItsRoleAndHalfTheLatency()
        {
            SetupCw(SyncConfig.ExtendOscillator, SyncRouteGroup.Group1);
            Assert.Equal(eMimoRole.mimoGroupTwoMaster, Module.MimoRole);
            Assert.Equal(0.33e-6, Module.BBG.BasebandDelay, 12);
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
            Assert.Equal(eMimoRole.mimoStandalone, Module.MimoRole);
            Assert.Equal(TrigSource.Immediate, Module.BBG.TriggerSource);
            SetupCw(SyncConfig.ExtendOscillator, SyncRouteGroup.Group0);
            Assert.Equal(eMimoRole.mimoGroupOneMaster, Module.MimoRole);
            Assert.Equal(0, Module.BBG.BasebandDelay);

            SetupCw(SyncConfig.In, SyncRouteGroup.Group2);
            Assert.Equal(eMimoRole.mimoGroupThree, Module.MimoRole);
            Assert.Equal(-0.33e-6, Module.BBG.BasebandDelay, 12);
            Assert.Equal(TriggerMode.MeasGate, Module.Triggers[1].Mode);
            Assert.Equal(TriggerDirection.Input, Module.Triggers[1].Direction);
            Assert.Equal(TrigSource.ExternalTrigger, Module.BBG.TriggerSource);

            // The group-three master takes its first step's trigger from external trigger 1.
            CRFSPlayParameters config = SetupCw(SyncConfig.ExtendOscillator, SyncRouteGroup.Group2);
            Assert.Equal(eMimoRole.mimoGroupThreeMaster, Module.MimoRole);
            Assert.Equal(CRFSTriggerSource.Instr_Ext1TrigIn, config.TimeStepData[0].TriggerSource);
        }

        [Fact]
        public void LockedReferenceReinitialisesTheSyncOnlyWithMimo()
        {
            int setups = Module.BBG.SyncSetups;
            m_source.ReferenceStatusChangedHandler(new ReferenceStatusEventArgs { Unlocked = false }, EventArgs.Empty);
            Assert.Equal(setups, Module.BBG.SyncSetups);

            m_source.IsMimoSupported = true;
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

            ICoreTrigger frontPanel = Module.GetTrigger(3);
            Assert.True(frontPanel.Enabled);
            Assert.Equal(TriggerSource.Immediate, frontPanel.OutputPortSource);
            Assert.True(frontPanel.Invert);
            Assert.Equal(TriggerPolarity.Falling, frontPanel.Polarity);
            Assert.False(Module.GetTrigger(0).Enabled);
            Assert.Equal("Source", Module.TransceiverModule.ReceiverModule.GetTrigger(0).User);

            ICoreTrigger pxi = Module.GetTrigger(6);
            Assert.Equal(PxiTrigger.PXI_TRIG3, pxi.PxiTriggerSelect);
            Assert.True(pxi.OutputDriveEnabled);
            Assert.Equal(TriggerSource.StandbyDsp2, pxi.OutputPortSource);
            Assert.Equal(TriggerMode.Stretched, pxi.Mode);
            Assert.True(pxi.Invert);

            ICoreTrigger marker = Module.GetTrigger(1);
            Assert.Equal(TriggerSource.StandbyDsp3, marker.OutputPortSource);
            Assert.Equal(TriggerDirection.Output, marker.Direction);
            Assert.Equal(TriggerPolarity.RisingAndFalling, marker.Polarity);
        }

        [Fact]
        public void TriggerOutOnASharedPortTheReceiverOwnsIsRefused()
        {
            Module.TransceiverModule.ReceiverModule.GetTrigger(0).User = "Receiver";
            TimeStepData step = Step(CRFSWaveformType.Cw, 1e9, -10);
            step.TriggerOut = CRFSTriggerOutput.Out;
            m_source.InitiateSignalGeneration(Play(CRFSOperatingMode.PlayArb, step), new AbortHandler());
            Exception ex = Assert.Throws<Exception>(() => m_source.SetupSignalGeneration());
            Assert.Equal("Sharing WDIF-Trigger1 port is used by receiver, not available for source", ex.Message);
        }
    }
}
