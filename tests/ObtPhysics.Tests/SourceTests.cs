/*
 * Tests the source PIM's direct calls on a simulated transceiver. These cover the PA-test VSG
 * setup, trigger-in and trigger-out routing, ARB play and restart, and the split of frequency and
 * power between RF and baseband. They also cover peer-to-peer streaming, diagnostics, calibration
 * overrides, key/value settings and capability reporting. Each test starts from a fresh
 * receiver/source pair that the constructor creates, opens and initialises through the static
 * PimB2ModuleUtility, and results are read on the simulated SourceModule, its BBG board and its
 * trigger lines through the static Module property. Waveforms are loaded from eight I/Q doubles
 * with a chosen RMS, which the level tests vary.
 */
using System;
using System.IO;
using System.Linq;
using Agilent.ModularInstruments.M9214.MoonstoneAPI;
using Agilent.ModularInstruments.Trigger;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.ModuleDriver.Common;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.Physics;
using Agilent.SAPhysics;
using Agilent.SAPhysics.CRFSPlay;
using Agilent.SAPhysics.PowerServo;
using HADS.SigGen;
using Xunit;
using TrigSource = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG.BBG_SubModule.TrigSource;
using ServoTriggerMode = Agilent.SAPhysics.PowerServo.TriggerMode;
using TriggerMode = Agilent.ModularInstruments.Trigger.TriggerMode;
using TriggerSource = Agilent.ModularInstruments.Trigger.TriggerSource;

namespace ObtPhysics.Tests
{
    /// <summary>
    /// The source PIM's PA-test signal, frequency and power, peer-to-peer streaming, diagnostics,
    /// calibration overrides, settings and capabilities, on the simulated transceiver.
    /// </summary>
    public class SourceTests : IDisposable
    {
        // The host's start events other than Disable; the stand-in enum names only Disable.
        private const ArbPlayStartEvent StartOnTrigger = (ArbPlayStartEvent)1;

        /// <summary>
        /// Set through the constructor's out parameters. xUnit makes a new instance for each test,
        /// so each test owns its pair.
        /// </summary>
        private PimB2Receiver m_receiver;
        private PimB2Source m_source;

        public SourceTests()
        {
            // Clearing first removes modules a previous test may have left, so the create call
            // starts from an empty utility.
            PimB2ModuleUtility.ClearPimB2Modules();
            // Simulate=true runs against the simulated transceiver. The source is opened and
            // initialized before any test call.
            PimB2ModuleUtility.CreatePimB2Modules("PXI0::10-0.0::INSTR", "PXI0::11-0.0::INSTR", "Simulate=true", true, out m_receiver, out m_source);
            m_source.Open();
            m_source.Initialize();
        }

        public void Dispose()
        {
            // Clearing the utility releases the pair this test created, so the static transceiver
            // does not leak into the next test.
            PimB2ModuleUtility.ClearPimB2Modules();
        }

        private static SourceModule Module
        {
            // Read through the static utility on every access, so it returns the module of the
            // current test's pair.
            get { return PimB2ModuleUtility.TransceiverObject.SourceModule; }
        }

        private void LoadWaveform(string name, double rms)
        {
            // Eight I/Q doubles at 100 MHz. Only the RMS argument differs between tests, and the
            // level calculations depend on it.
            m_source.LoadArbDoubles(name, new double[] { 0.5, 0, 0, 0.5, -0.5, 0, 0, -0.5 }, 100e6, rms, 1.0);
        }

        private static PATestVsgSetup Vsg(string waveform, double outputPower)
        {
            // Output, modulation and ARB are on, the baseband level is 1 dB, the port is 1, and
            // WorkingBand is the only optimisation the setup accepts.
            return new PATestVsgSetup
            {
                OutputEnable = true, OutputPower = outputPower, UserDefinePower = 1, ModulationEnable = true, ArbStateEnable = true,
                TestWaveform = waveform, OutputPort = CRFSourceRFIO.CRFSourceRFIO1, OptimizationMode = WorkOptimization.WorkingBand,
            };
        }

        private static SourceTriggerInSetting NoTriggerIn()
        {
            // An immediate trigger with TriggerEach play, used as "no trigger input" in the tests.
            return new SourceTriggerInSetting { VsgTriggerSelection = CRFSTriggerSource.Immediate, PlaybackMode = CRFSPlaybackMode.TriggerEach };
        }

        #region PA-test source

        [Fact]
        public void PATestSetupVsgClampsTheLevelPlaysTheWaveformAndRoutesTriggers()
        {
            LoadWaveform("wave", 0.5);
            PATestVsgSetup vsg = Vsg("wave", 25);
            // A nonzero gain balance makes the setup turn the impairments on.
            vsg.BaseGainBalance = 0.1;
            var triggerOut = new SigGenTriggerOutSetup { Enable = true, TriggerOutRoute = TriggerOutRoute.TriggerOut, TriggerOutSync = SigGenSyncTriggerOut.Marker,
                TriggerOutMarkerRouting = SigGenMarker.Marker2, TrigOutPolarity = TriggerOutPolarity.Positive, TrigOutMode = ServoTriggerMode.Edge, TrigOutPulseWidth = 2e-6 };
            var triggerIn = new SourceTriggerInSetting { VsgTriggerSelection = CRFSTriggerSource.Instr_Ext1TrigIn, PlaybackMode = CRFSPlaybackMode.Continuous,
                VsgTrigEnable = true, VsgTrigType = ServoTriggerMode.Level, VsgTrigLevel = 1.2, VsgTriggerRouteOutDestination = TriggerRouteDestination.Port0 };

            m_source.PATestSetupVsg(vsg, new[] { triggerOut }, triggerIn);

            SourceModule module = Module;
            // 25 dBm on port 1 (19 dBm at most): RF 19 and the 6 dB excess added to the 1 dB baseband.
            Assert.Equal(RFIOPort.Port1, module.PortOut);
            // RF is clamped to 19, and the baseband becomes 1 + (25 − 19) = 7 dB.
            Assert.Equal(19.0, m_source.ReadRFPower());
            Assert.Equal(7.0, m_source.ReadBasebandPower());
            Assert.Equal("wave", module.PlayingWaveform);
            Assert.True(module.IsPlaying && m_source.GetArbStateEnable() && m_source.GetModulationEnable());
            Assert.True(module.Impairments.Enabled);
            ICoreTrigger out0 = module.GetTrigger(0);
            // Marker2 routing appears as SourceMarker1, and edge mode with positive polarity
            // appears as a 2 µs negative pulse on trigger 0.
            Assert.Equal(new object[] { TriggerSource.SourceMarker1, TriggerPolarity.NegativePulse, TriggerMode.PulseOut, 2e-6 },
                new object[] { out0.OutputPortSource, out0.Polarity, out0.Mode, out0.Duration });
            // The level trigger's 1.2 threshold lands on trigger 1, and route-out Port0 selects
            // PXI_TRIG0 on trigger 6.
            Assert.Equal(1.2, module.GetTrigger(1).Threshold);
            Assert.Equal(PxiTrigger.PXI_TRIG0, module.GetTrigger(6).PxiTriggerSelect);
        }

        [Fact]
        public void PATestSetupVsgReplaysOnlyAChangedWaveform()
        {
            LoadWaveform("a", 1);
            LoadWaveform("b", 1);
            // The first setup plays "a". The stop then leaves the module idle for the checks
            // below.
            m_source.PATestSetupVsg(Vsg("a", 0), null, NoTriggerIn());
            m_source.StopPlayingArb();

            // After the stop, an empty name and the same name "a" both leave the play stopped.
            m_source.PATestSetupVsg(Vsg("", 0), null, NoTriggerIn());
            Assert.False(Module.IsPlaying);
            m_source.PATestSetupVsg(Vsg("a", 0), null, NoTriggerIn());
            Assert.False(Module.IsPlaying);

            // A different waveform name starts the play again.
            m_source.PATestSetupVsg(Vsg("b", 0), null, NoTriggerIn());
            Assert.True(Module.IsPlaying);
            Assert.Equal("b", Module.PlayingWaveform);

            // Without a trigger-in setting a changed waveform is replayed all the same.
            m_source.PATestSetupVsg(Vsg("a", 0), null, null);
            Assert.Equal("a", Module.PlayingWaveform);
        }

        [Fact]
        public void PATestSetupVsgServoSplitsTheLevelAndRmsAboveOneLowersIt()
        {
            LoadWaveform("wave", 0.5);
            LoadWaveform("loud", 2);
            // A head room of 5 dB is used by the servo split below.
            m_source.SetPowerServoHeadRoom(5);
            PATestVsgSetup vsg = Vsg("wave", 0);
            vsg.BasebandPowerMode = BasebandPowerMode.Servo;

            m_source.PATestSetupVsg(vsg, null, NoTriggerIn());

            // RMS 0.5 is a 6.02 dB peak-to-average ratio: level offset 12 - 6.02 + 2.5 = 8.48 dB.
            double headRoom, levelOffset, baseband;
            m_source.BasebandInfo(out headRoom, out levelOffset, out baseband);
            // The baseband gets level offset minus head room, 8.48 − 5 = 3.48 dB, while the total
            // output stays at the requested 0 dBm.
            Assert.Equal(5.0, headRoom);
            Assert.Equal(8.48, levelOffset, 2);
            Assert.Equal(3.48, baseband, 2);
            Assert.Equal(0.0, m_source.ReadOutputPower(), 9);

            // RMS 2 lowers the RF level by 20·log10(2) ≈ 6.02 dB.
            m_source.PATestSetupVsg(Vsg("loud", 0), null, NoTriggerIn());
            Assert.Equal(-20 * Math.Log10(2), m_source.ReadRFPower(), 9);
        }

        [Fact]
        public void PATestSetupVsgWithoutArbDisablesTriggerOutputsAndRejectsOtherOptimisations()
        {
            PATestVsgSetup vsg = Vsg("", 0);
            vsg.ArbStateEnable = false;
            // An enabled timer-route trigger out, which the setup must switch off because ARB is
            // off.
            var triggerOut = new SigGenTriggerOutSetup { Enable = true, TriggerOutRoute = TriggerOutRoute.Timer };

            m_source.PATestSetupVsg(vsg, new[] { triggerOut }, null);

            // The call clears Enable on the caller's own setup object and leaves trigger 3 off.
            Assert.False(triggerOut.Enable);
            Assert.False(Module.GetTrigger(3).Enabled);
            Assert.False(m_source.GetArbStateEnable());
            // Any optimisation other than WorkingBand makes the setup throw.
            vsg.OptimizationMode = WorkOptimization.Speed;
            Assert.Equal("Unsupported Optimization Mode", Assert.Throws<Exception>(() => m_source.PATestSetupVsg(vsg, null, null)).Message);
        }

        [Fact]
        public void PATestSetupVsgAppliesTheRestBeforeThrowingALoadError()
        {
            LoadWaveform("wave", 1);
            PATestVsgSetup vsg = Vsg("wave", 0);
            vsg.UseShortWaveform = true;
            // A 1 s subset is far longer than the waveform's 8 samples at 100 MHz (80 ns), so the
            // load fails.
            vsg.ShortTime = 1.0;

            Exception ex = Assert.Throws<Exception>(() => m_source.PATestSetupVsg(vsg, null, NoTriggerIn()));

            Assert.Contains("The subset must lie within the waveform", ex.Message);
            // The ARB and modulation states are already set when the load error is thrown, but the
            // play never starts.
            Assert.True(Module.ARBStateOn && Module.ModulationStateOn);
            Assert.False(Module.IsPlaying);
        }

        [Fact]
        public void SetupSourcePATestTriggerInRoutesTheChosenInput()
        {
            var internalIn = new SourceTriggerInSetting { VsgTriggerSelection = CRFSTriggerSource.Inter, ArbRestart = true, VsgTrigEnable = true,
                VsgTrigType = ServoTriggerMode.Edge, VsgTrigSlope = TriggerSlope.Positive, VsgTriggerDelay = 1e-6 };
            m_source.SetupSourcePATestTriggerIn(internalIn);
            ICoreTrigger trig2 = Module.GetTrigger(2);
            // The 1 µs delay becomes 100 counts, which is 10 ns per count and matches the 1e-8 s
            // delay precision reported in capabilities.
            Assert.Equal(new object[] { TriggerDirection.Output, TriggerSource.SourceArbRestart, TriggerPolarity.NegativePulse, SignalSources.GEN_DBG1, 1, 100u },
                new object[] { trig2.Direction, trig2.OutputPortSource, trig2.Polarity, Module.BBG.Signal.User1, Module.BBG.Trigger3DelayEnabled, Module.BBG.Trigger3DelayCount });
            // Restart without a start event leaves the generator on the coherent arb.
            Assert.Equal(TrigSource.CoherentArb, Module.BBG.TriggerSource);

            var pxiIn = new SourceTriggerInSetting { VsgTriggerSelection = CRFSTriggerSource.Ext1_Pxi03, ArbPlayStartEvent = StartOnTrigger,
                VsgTrigEnable = true, VsgTriggerRouteOutDestination = TriggerRouteDestination.Ext1TriggerIn };
            m_source.SetupSourcePATestTriggerIn(pxiIn);
            // Ext1_Pxi03 selects PXI_TRIG2 on trigger 2. Route-out Ext1TriggerIn sets trigger 0's
            // source, and the start event gives TimeTrigger with user register 2 at 0.
            Assert.Equal(PxiTrigger.PXI_TRIG2, Module.GetTrigger(2).PxiTriggerSelect);
            Assert.Equal(TriggerSource.Ext1_FrontPanel_Trigger, Module.GetTrigger(0).OutputPortSource);
            Assert.Equal(TrigSource.TimeTrigger, Module.BBG.TriggerSource);
            Assert.Equal(0, Module.BBG.ReadUserRegister(2));

            // An immediate trigger resets the routing: coherent arb, User1 low, delay off, and
            // user register 2 back to 2.
            m_source.SetupSourcePATestTriggerIn(NoTriggerIn());
            Assert.Equal(new object[] { TrigSource.CoherentArb, SignalSources.Low, 0, 2 },
                new object[] { Module.BBG.TriggerSource, Module.BBG.Signal.User1, Module.BBG.Trigger3DelayEnabled, Module.BBG.ReadUserRegister(2) });
        }

        [Fact]
        public void SetupSignalsAndControlsRoutesRestartAdvanceAndStop()
        {
            SequenceList sequences = Module.BBG.Channels[0].Arb.SequenceList;
            // Two sequences, so the advance case has entries to mark.
            sequences.Add(new Sequence(new FieldList(), 0, 1, 1, false));
            sequences.Add(new Sequence(new FieldList(), 0, 0, 1, false));

            // A software trigger with Restart drives ArbRestart high, enables both queues, and
            // writes 2 to user register 3, as in the PA-test numbering.
            m_source.SetupSignalsAndControls(CRFSTriggerSource.SW, CRFSPlaybackMode.SegmentedContinuous, CRFSNextTriggerAction.Restart, false, StartOnTrigger);
            Assert.Equal(SignalSources.High, Module.BBG.Signal.ArbRestart);
            Assert.True(Module.BBG.SyncAssertQueueEnabled && Module.BBG.TriggerQueueEnabled);
            Assert.Equal(2, Module.BBG.ReadUserRegister(3));

            SigGenReturnCode rc = m_source.SetupSignalsAndControls(CRFSTriggerSource.Instr_Ext1TrigIn, CRFSPlaybackMode.Continuous, CRFSNextTriggerAction.Advance, false, StartOnTrigger);
            Assert.Equal(SigGenReturnCode.Success, rc);
            // Advance marks the sequences 0 and 1 by their index.
            Assert.Equal(new[] { 0, 1 }, sequences.Select(s => s.Marks));
            // With an external trigger, Advance takes the sequence advance from GEN_TRIG1 and the
            // pause from Gen_Dbg0, turns ArbRestart off and disables the trigger queue.
            Assert.Equal(new object[] { SignalSources.Off, SignalSources.GEN_TRIG1, SignalSources.Gen_Dbg0, false },
                new object[] { Module.BBG.Signal.ArbRestart, Module.BBG.Signal.SeqAdvance, Module.BBG.Signal.Pause, Module.BBG.TriggerQueueEnabled });

            // Stepped play with the flag set routes stop to Gen_Dbg0 and restart to GEN_DBG1.
            m_source.SetupSignalsAndControls(CRFSTriggerSource.Ext1_Pxi01, CRFSPlaybackMode.Stepped, CRFSNextTriggerAction.None, true, ArbPlayStartEvent.Disable);
            Assert.Equal(SignalSources.Gen_Dbg0, Module.BBG.Signal.Stop);
            Assert.Equal(SignalSources.GEN_DBG1, Module.BBG.Signal.ArbRestart);
        }

        [Fact]
        public void SetupPATestTriggerOutputPicksTheLineByRouteAndStopsAtAnUnknownRoute()
        {
            var timer = new SigGenTriggerOutSetup { Enable = true, TriggerOutRoute = TriggerOutRoute.Timer, TriggerOutSync = SigGenSyncTriggerOut.TriggerOut,
                TrigOutPolarity = TriggerOutPolarity.Negative, TrigOutMode = ServoTriggerMode.Level };
            var unknown = new SigGenTriggerOutSetup { Enable = true, TriggerOutRoute = (TriggerOutRoute)99 };
            var pxi = new SigGenTriggerOutSetup { Enable = true, TriggerOutRoute = TriggerOutRoute.PXI_Trig4 };

            // The entries are handled in order. The timer line is set, the unknown route throws,
            // and the PXI entry after it is never reached.
            Exception ex = Assert.Throws<Exception>(() => m_source.SetupPATestTriggerOutput(new[] { timer, unknown, pxi }));

            Assert.Equal("Wrong Trigger output route type!", ex.Message);
            ICoreTrigger trig3 = Module.GetTrigger(3);
            // Level mode with negative polarity on the timer route appears as MeasGate on trigger
            // 3, sourced from the source trigger.
            Assert.Equal(new object[] { true, TriggerSource.SourceTrigger, TriggerPolarity.Negative, TriggerMode.MeasGate },
                new object[] { trig3.Enabled, trig3.OutputPortSource, trig3.Polarity, trig3.Mode });
            Assert.False(Module.GetTrigger(6).Enabled);
        }

        [Fact]
        public void SetupPATestPXITriggerOutputDrivesThePxiLineOfTheRoute()
        {
            var setup = new SigGenTriggerOutSetup { Enable = true, TriggerOutRoute = TriggerOutRoute.PXI_Trig5, TriggerOutSync = SigGenSyncTriggerOut.MarkerI,
                TrigOutPolarity = TriggerOutPolarity.Negative, TrigOutMode = ServoTriggerMode.Edge, TrigOutPulseWidth = 1e-6 };

            m_source.SetupPATestPXITriggerOutput(setup);

            ICoreTrigger trig1 = Module.GetTrigger(1);
            // MarkerI appears as Source_I_Marker1. Edge mode with negative polarity appears as a
            // positive pulse on trigger 1, which drives PXI_TRIG5.
            Assert.Equal(new object[] { TriggerDirection.Output, TriggerSource.Source_I_Marker1, TriggerPolarity.PositivePulse, PxiTrigger.PXI_TRIG5, true },
                new object[] { trig1.Direction, trig1.OutputPortSource, trig1.Polarity, trig1.PxiTriggerSelect, trig1.OutputDriveEnabled });
        }

        [Fact]
        public void ConfigurePATestTriggerOnlyDisablesADisabledLine()
        {
            ICoreTrigger trigger = Module.GetTrigger(4);
            // The line is enabled first so that the test can see the call turn it off.
            trigger.Enabled = true;

            // A disabled setup switches the line off, with no I/O and no source, whatever its
            // marker selection.
            m_source.ConfigurePATestTrigger(trigger, new SigGenTriggerOutSetup { Enable = false, TriggerOutSync = SigGenSyncTriggerOut.MarkerQ }, false);

            Assert.False(trigger.Enabled);
            Assert.Equal(TriggerDirection.NoIO, trigger.Direction);
            Assert.Equal(TriggerSource.None, trigger.OutputPortSource);
        }

        [Fact]
        public void StopAndRestartPlayingArbFollowTheSoftwareTriggerSetting()
        {
            LoadWaveform("wave", 1);
            m_source.PlayArb("wave", Agilent.ModularInstruments.Receiver.StartTriggerType.None);
            // Without the software flag, stop halts the play and the restart call plays again.
            m_source.StopPlayingArb();
            Assert.False(Module.IsPlaying);
            m_source.ResartPlayingArb();
            Assert.True(Module.IsPlaying);

            // With the flag set, stop leaves the play running. After a BBG stop, a restart plays
            // and drives ArbRestart high.
            m_source.SetValue("RestartArbBySoftwareTrigger", "True");
            m_source.StopPlayingArb();
            Assert.True(Module.IsPlaying);
            Module.BBG.Stop();
            m_source.ResartPlayingArb();
            Assert.True(Module.IsPlaying);
            Assert.Equal(SignalSources.High, Module.BBG.Signal.ArbRestart);
        }

        [Fact]
        public void AdjustIqGainAndIqBalanceSetsOrResetsDelayAndRatio()
        {
            // With true, the ratio and the baseband delay take the arguments. With false, both are
            // reset to 0 whatever the arguments.
            m_source.AdjustIqGainAndIqBalance(true, 0.2, 3e-9);
            Assert.Equal(new[] { 0.2, 3e-9 }, new[] { Module.Impairments.Ratio, Module.BBG.BasebandDelay });

            m_source.AdjustIqGainAndIqBalance(false, 0.2, 3e-9);
            Assert.Equal(new[] { 0.0, 0.0 }, new[] { Module.Impairments.Ratio, Module.BBG.BasebandDelay });
        }

        #endregion

        #region Frequency and power

        [Fact]
        public void SetTestFreqKeepsOffsetsUnder80MHzInBaseband()
        {
            // An offset of −10 MHz stays in baseband, with RF at 1 GHz.
            m_source.SetTestFreq(1e9, -10e6, true);
            Assert.Equal(new[] { 1e9, -10e6 }, new[] { Module.Frequency, Module.BasebandFrequencyOffset });

            // An offset of 80 MHz is not under the limit, so RF becomes 1.08 GHz with no offset.
            // With the flag false, even 10 MHz goes to RF.
            m_source.SetTestFreq(1e9, 80e6, true);
            Assert.Equal(new[] { 1.08e9, 0.0 }, new[] { Module.Frequency, Module.BasebandFrequencyOffset });
            m_source.SetTestFreq(1e9, 10e6, false);
            Assert.Equal(new[] { 1.01e9, 0.0 }, new[] { Module.Frequency, Module.BasebandFrequencyOffset });
            // The one-argument overload sets only the RF frequency.
            m_source.SetTestFreq(2e9);
            Assert.Equal(2e9, Module.Frequency);
        }

        [Fact]
        public void AdjustOutputPowerMovesBasebandOrRfByTheMeasuredError()
        {
            Module.PowerLevel = -10;
            m_source.SetBasebandPower(2);

            // On the baseband path, a measured error of −1 raises the baseband from 2 to 3, which
            // is returned. The output is −10 + 3 = −7.
            Assert.Equal(3.0, m_source.AdjustOutputPower(true, -1, 0));
            Assert.Equal(new[] { -10.0, 3.0, -7.0 }, new[] { m_source.ReadRFPower(), m_source.ReadBasebandPower(), m_source.ReadOutputPower() });

            // On the RF path, an error of +1 moves RF to −11. The call returns 0, and the output
            // reads the same as RF.
            Assert.Equal(0.0, m_source.AdjustOutputPower(false, 1, 0));
            Assert.Equal(new[] { -11.0, -11.0 }, new[] { m_source.ReadRFPower(), m_source.ReadOutputPower() });
        }

        #endregion

        #region Peer-to-peer streaming

        [Fact]
        public void PeerToPeerRunsOnAPortOfTheModule()
        {
            // The module offers exactly one peer-to-peer port: id 0, Master, FIFO.
            PeerToPeerPort port = m_source.getVsgAvailablePeerToPeerPorts().Single();
            Assert.Equal(new object[] { 0, "Master", true }, new object[] { port.PortID, port.Role, port.IsFifo });
            var args = new PhysicsPeerToPeerVectorModulatorArgs { ReferenceName = "stream", ModulationType = 1, NumBytes = 4096, DataFormat = 2 };

            m_source.PrepareMaster(args, 0);
            // Two starts on port 0 with offsets 0 and 4096. The second handle is one more than the
            // first.
            int first = m_source.StartAsync(7, 1, 0, 4096, 0);
            int second = m_source.StartAsync(7, 1, 4096, 4096, 0);

            // PrepareMaster leaves the caller's arguments unchanged.
            Assert.Equal(new object[] { 4096L, 1, 2 }, new object[] { args.NumBytes, args.ModulationType, args.DataFormat });
            Assert.Equal(first + 1, second);
            Assert.True(m_source.Wait(100, 0));
            m_source.Stop(0);
            // Only port 0 exists, so waiting on port 1 throws IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => m_source.Wait(100, 1));
        }

        #endregion

        #region Diagnostics

        [Fact]
        public void AssemblyHeadersAndFpgaVersionsComeFromTheModule()
        {
            // This stores the header for hardware id 136.
            Assert.True(m_source.SetAssemblyHeader("136,9.9.9,M9430A,US00000001,,,BBG,-,-"));

            string[] headers;
            Assert.True(m_source.GetAssemblyHeader(out headers));

            // Three headers in the order 142, 136, 137. The stored 136 header is returned whole,
            // and 142 comes from the module with version 3.0.1.
            Assert.Equal(new[] { "142", "136", "137" }, headers.Select(h => h.Split(',')[0]));
            Assert.Equal("136,9.9.9,M9430A,US00000001,,,BBG,-,-", headers[1]);
            Assert.StartsWith("142,3.0.1,", headers[0]);
            Assert.Equal(new[] { "2.1.0", "1.4.2" }, new[] { m_source.GetFPGAVersionCode(0), m_source.GetFPGAVersionCode(1) });
        }

        [Fact]
        public void FpgaReprogramProgramsTheBoardOfAKnownHardwareIdOnly()
        {
            // A temporary file serves as the image and is deleted in finally.
            string image = Path.GetTempFileName();
            try
            {
                var service = (SimulatedModuleService)Module.Service;
                // Board 1 can be reprogrammed, and board 2 cannot.
                Assert.True(m_source.IsFpgaReprogramable(1));
                Assert.False(m_source.IsFpgaReprogramable(2));

                // Hardware id 137 programs board 1 and an unknown id returns false. The index
                // overload programs board 0.
                Assert.True(m_source.FpgaReprogram("137", image));
                Assert.False(m_source.FpgaReprogram("999", image));
                m_source.FpgaReprogram(0, image);

                Assert.Equal(new[] { image, image }, new[] { service.ProgrammedFpgaFile(1), service.ProgrammedFpgaFile(0) });
                // A board that was never programmed reports null.
                Assert.Null(service.ProgrammedFpgaFile(256));
            }
            finally
            {
                File.Delete(image);
            }
        }

        [Fact]
        public void ThermometersReadTheModuleAndAnUnknownNameGivesMinusTen()
        {
            Module.Temperature = 41.5;

            Assert.Equal(new[] { "SourceTemp", "TEMP_RFIO" }, m_source.GetListOfThermometers());
            // An unknown sensor name reads −10, and TEMP_RFIO reads 25 regardless of the module
            // temperature.
            Assert.Equal(new[] { 41.5, 25.0, -10.0 }, new[] { m_source.GetTemperatorSensorShadowValue("SourceTemp"),
                m_source.GetTemperatorSensorShadowValue("TEMP_RFIO"), m_source.GetTemperatorSensorShadowValue("TEMP_BBG") });
            Assert.Empty(m_source.GetHardwareStatistics());
        }

        [Fact]
        public void RunSelfTestRunsTheStepsOfTheModelAndClosesTheLogWhenAsked()
        {
            var transceiver = PimB2ModuleUtility.TransceiverObject;

            // The M9421A log lists its steps. With false, the log stays open.
            Assert.True(m_source.RunSelfTest("SelfTest_M9421A.log", false));
            Assert.Equal(new[] { "Self test log SelfTest_M9421A.log", "Test 0: Pass", "Test 100: Pass", "Test 200: Pass", "Test 400: Pass",
                "Test 500: Pass", "Test 700: Pass", "Test 1150: Pass" }, transceiver.SelfTestLog);

            // The second run's lines follow the first run's eight lines in the same log. Only the
            // run with true appends the closing line.
            Assert.True(m_source.RunSelfTest("SelfTest_M9430A.log", true));
            Assert.Equal(new[] { "Test 0: Pass", "Test 2100: Pass", "Test 2200: Pass", "Test 2400: Pass", "Test 2500: Pass", "Test 2700: Pass",
                "Test 3150: Pass", "End of self test log SelfTest_M9430A.log" }, transceiver.SelfTestLog.Skip(8));
        }

        [Fact]
        public void ModuleIdentityLedAndWdifTriggerUser()
        {
            var transceiver = PimB2ModuleUtility.TransceiverObject;
            // The receiver claims the shared WDIF trigger 1 port, and the source reports that
            // user.
            transceiver.ReceiverModule.GetTrigger(0).User = "Receiver";

            m_source.SetPhysicsAccessLed();

            Assert.True(transceiver.DriverAccessLedOn);
            // The alignment history file name carries the module's model and serial number.
            Assert.Equal("AlignmentHistory_M9430A_US00000001.txt", m_source.GetAlignmentFileHistoryName());
            Assert.Equal("Receiver", m_source.GetWdifTrigger1User());
            Assert.Equal(0, m_source.GetZeroIndexModuleNumber());
        }

        #endregion

        #region Calibration overrides and settings

        [Fact]
        public void CalibrationOverridesWriteTheDacLatchesScaledAndClamped()
        {
            IModuleService service = Module.Service;

            m_source.SetValueInCalibration("SetIdataInput", 0.5);
            m_source.SetValueInCalibration("SetQdataInput", -2);
            m_source.SetValueInCalibration("SetOther", 1);

            Assert.Equal(16384L, service.ReadRegisterByName("Control", "DacConstant-I"));
            Assert.Equal(0x8000L, service.ReadRegisterByName("Control", "DacConstant-Q"));
            // The getters return the requested values unclamped, and an unknown name reads 0.
            Assert.Equal(new[] { 0.5, -2.0, 0.0 }, new[] { m_source.GetValueInCalibration("GetIdataInput"),
                m_source.GetValueInCalibration("GetQdataInput"), m_source.GetValueInCalibration("GetOther") });

            // Clearing zeroes both DAC registers and the stored override values.
            m_source.ClearCalOverrides();
            Assert.Equal(new[] { 0L, 0L }, new[] { service.ReadRegisterByName("Control", "DacConstant-I"), service.ReadRegisterByName("Control", "DacConstant-Q") });
            Assert.Equal(0.0, m_source.GetValueInCalibration("GetIdataInput"));
        }

        [Fact]
        public void SetValueKeepsTheSoftwareRestartFlagAndPassesKeysToTheModule()
        {
            // The restart key matches without regard to case, and "TRUE" is stored as True.
            m_source.SetValue("restartarbbysoftwaretrigger", "TRUE");
            m_source.SetValue("DebugKey", "42");

            Assert.Equal("True", m_source.GetValue("RestartArbBySoftwareTrigger"));
            // The module receives the raw key and value, and an unknown key reads as an empty
            // string.
            Assert.Equal(new[] { "TRUE", "42", "" }, new[] { Module.GetValue("restartarbbysoftwaretrigger"), m_source.GetValue("DebugKey"), m_source.GetValue("Unknown") });
            // A value that does not parse as true, such as "yes", sets the flag to False.
            m_source.SetValue("RestartArbBySoftwareTrigger", "yes");
            Assert.Equal("False", m_source.GetValue("RestartArbBySoftwareTrigger"));
        }

        #endregion

        #region Capabilities

        [Fact]
        public void GetCapabilitiesReportsPortsAndKeepsLicensedSyncOff()
        {
            LoadWaveform("wave", 1);
            // MIMO support is set before the call so the test can see it cleared.
            m_source.IsMimoSupported = true;
            var caps = new HWCapabilitiesContainer();

            m_source.GetCapabilities(ref caps, new HWConstructInfo { InstrumentModelNumber = "M9421A", Options = new[] { "CAL", "MMO", "MTS" } });

            InternalSourceCapabilitiesContainer source = caps.InternalSourceCapabilities;
            // The reported ARB memory equals the free bytes left after the load.
            Assert.Equal(m_source.GetFreeBytesInArbMemory(), source.SourceArbMemorySizeBytes);
            // Each port's Hashtable gives AmplitudeMax: 19 for Main, 10 for Aux and 0 for Base.
            Assert.Equal(new[] { 19.0, 10.0, 0.0 }, new[] { CRFSourceRFIO.Main, CRFSourceRFIO.Aux, CRFSourceRFIO.Base }
                .Select(p => (double)((System.Collections.Hashtable)source.OutputPorts[p])["AmplitudeMax"]));
            Assert.Equal(1e-8, source.ExternalTriggerDelayPrecision);
            // Even with the MMO and MTS options, the MIMO flag is cleared and both sync
            // capabilities stay off for M9421A.
            Assert.False(m_source.IsMimoSupported || source.SyncPXIeSupported || source.SyncMultipleChassisSupported);

            // An M9410A reports PXIe sync support and no output-port table.
            m_source.GetCapabilities(ref caps, new HWConstructInfo { InstrumentModelNumber = "M9410A" });
            Assert.True(caps.InternalSourceCapabilities.SyncPXIeSupported);
            Assert.Null(caps.InternalSourceCapabilities.OutputPorts);
        }

        #endregion
    }
}
