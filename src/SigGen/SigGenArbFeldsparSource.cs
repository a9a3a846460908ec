/*
 * Turns an array of source configurations into hardware settings for a Moonstone arbitrary
 * waveform generator. Channel, marker, sequence and trigger setup all use only the first entry of
 * the array. SetupFeldsparSource sets the order of work: it stores the array in the shared
 * m_Config field, preloads CW data into m_BlockRamMemorySegment, programs each channel, routes the
 * markers, builds the sequence list, and then sets the trigger and playback controls.
 * SetupSequenceList appends sequences to channel 0's list according to the waveform type and
 * checks the totals against the limits in the base class. SetupSignalsAndControls then edits those
 * same sequences and the BBG signal routing, so it has to run after the list is built.
 */
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.Physics;
using Agilent.SAPhysics.CRFSPlay;
using HADS.SigGen;
using System.Linq;
using Moonstone = Agilent.ModularInstruments.M9214.MoonstoneAPI;

namespace Agilent.ObtPhysics.SigGen
{
    /// <summary>
    /// This class encapsulates the low level details of setting up a moonstone based
    /// arbtrary waveform generator.  There is a public method that takes as input the
    /// source setup and does all the hardware level configuration.
    /// </summary>
    public class SigGenArbFeldsparSource : SigGenBaseFeldsparSource
    {
        /// <summary>
        /// Adds no state of its own; the base class keeps the source module, arb manager, trigger
        /// and monitor for the setup calls that follow.
        /// </summary>
        public SigGenArbFeldsparSource(SourceModule source,
                                       SigGenFeldsparArbManager arbManager,
                                       SigGenTrigger sigGenTrigger,
                                       SigGenMonitor sigGenMonitor)
            : base(source, arbManager, sigGenTrigger, sigGenMonitor)
        {
        }

        /// <summary>
        /// Configures the channel and sequence according to the information passed in
        /// </summary>
        /// <param name="config">SigGen configuration</param>
        /// <returns></returns>
        public override SigGenReturnCode SetupFeldsparSource(SigGenFeldsparSourceConfig[] config, int repeatCount)
        {
            // Every later step reads m_Config[0], including the public SetupSequenceList and
            // SetupSignalsAndControls, so this must be set first. With an empty array, the
            // m_Config[0] read in the channel loop throws IndexOutOfRangeException.
            m_Config = config;

            // Must run before SetupSequenceList, whose CW case builds its field from
            // m_BlockRamMemorySegment. Only the first CW entry in the array is loaded, and if no
            // entry is CW the segment keeps whatever it held before.
            PreloadWaveformData();

            // Set up the channel
            SigGenReturnCode retc;
            // Channel configuration i is written to BBG channel i.
            for (int i = 0; i < m_Config[0].SourceChannelConfig.Length; i++)
            {
                SetupFeldsparChannel(m_Config[0].SourceChannelConfig[i], i);
            }

            // Set up marker routing and polarity
            SetupMarkerRoutingAndPolarity(m_Config[0]);

            // Set up the sequenceList
            retc = SetupSequenceList();
            // A failed count check returns here, before SetupSignalsAndControls runs, so no
            // trigger or playback routing from this call is written.
            if (retc != SigGenReturnCode.SIGGEN_ERR_NONE)
            {
                return retc;
            }

            // Set up the trigger signals and playback controls
            retc = SetupSignalsAndControls(m_Config[0].TriggerSource,
                                           m_Config[0].PlaybackMode,
                                           m_Config[0].NextTriggerAction);

            // When this line is reached the value is always SIGGEN_ERR_NONE, because
            // SetupSignalsAndControls never returns anything else.
            return retc;
        }


        //***************************************************************
        
        /// <summary>
        /// Sets up the sequence list
        /// </summary>
        /// <returns></returns>
        public SigGenReturnCode SetupSequenceList()
        {
            // This is the live list on channel 0. The cases below append to it without clearing
            // it, so sequences from an earlier call stay unless ResetState has cleared the list
            // first.
            Moonstone.SequenceList seqList = m_source.BBG.Channels[0].Arb.SequenceList;

            switch (m_Config[0].WaveformType)
            {
                case CRFSWaveformType.Cw:

                    // A segment of length 1 gives a field declared with
                    // sm_MinimumTriggerAdvanceFieldLength (500) samples and with true as the first
                    // Field argument. A segment of length 1000 gives a 1000-sample field with
                    // false.
                    bool isSingleField = (m_BlockRamMemorySegment.Length == 1);
                    uint sampleCount = (isSingleField ? sm_MinimumTriggerAdvanceFieldLength :
                                                        m_BlockRamMemorySegment.Length);
                    Moonstone.FieldList fLDMem = new Moonstone.FieldList();
                    fLDMem.Add(new Moonstone.Field(isSingleField,
                               Moonstone.ArbDataFormat.DoubleNativeRI,
                               Moonstone.ArbDataSource.BlockRam,
                               sampleCount,
                               0,
                               0,
                               m_BlockRamMemorySegment,
                               0));

                    seqList.Add(new Moonstone.Sequence(fLDMem, 0, 0, 1, true));

                    // Larger modulation depths give a smaller or equal value; a depth of 0 gives 1
                    // / (1 + 0) = 1. Apply then pushes the new value to the source.
                    m_source.RmsModulation = 1 / (1 + m_Config[0].SourceChannelConfig[0].ModulationDepth / 100);
                    m_source.Apply();

                    break;

                case CRFSWaveformType.Arb:

                    // The configuration's ID selects a waveform held by the arb manager, and that
                    // waveform's sample count and memory segment define the single field.
                    SigGenArbWaveform arbWfm = m_sigGenFeldsparArbManager.FindArbWaveform(m_Config[0].ID);

                    ulong numSamps = arbWfm.NumberOfSamples;
                    Moonstone.FieldList fLDArb = new Moonstone.FieldList();
                        // The 64-bit sample count is narrowed to uint, so the count has to fit in
                        // 32 bits for the field length to match the waveform.
                        fLDArb.Add(new Moonstone.Field(false,
                                    Moonstone.ArbDataFormat.DoubleNativeRI,
                                    Moonstone.ArbDataSource.MemSegment,
                                    (uint)numSamps,
                                    0,
                                    0,
                                    arbWfm.MemorySegment,
                                    15));

                    seqList.Add(new Moonstone.Sequence(fLDArb, 0, 0, 1, false));

                    // Arb and sequence playback take their RMS directly from the configuration,
                    // unlike the CW case, which derives it from the modulation depth.
                    m_source.RmsModulation = m_Config[0].RMS;
                    m_source.Apply();

                    break;

                case CRFSWaveformType.Sequence:

                    // Each record becomes one sequence holding a single field, so the record count
                    // equals the number of sequences added here.
                    SigGenSequence sigGenSeq = m_sigGenFeldsparArbManager.FindSequence(m_Config[0].ID);

                    // setup the sequences
                    for (int j = 0; j < sigGenSeq.SequenceRecords.Count; j++)
                    {
                        SigGenArbWaveform sigGenWfm = m_sigGenFeldsparArbManager.FindArbWaveform(sigGenSeq.SequenceRecords[j].ID);

                        ulong wfmNumSamps = sigGenWfm.NumberOfSamples;
                        int repeats = (int)sigGenSeq.SequenceRecords[j].Repetitions;
                        // The arb manager supplies a per-record marker mask, which takes the place
                        // of a fixed value in the field.
                        int markTableMask = m_sigGenFeldsparArbManager.GetDataMarkMask(sigGenSeq.SequenceRecords[j]);
                        // The last record points back to index 0, which closes the list into a
                        // loop. With three records the links are 0→1, 1→2 and 2→0, and a single
                        // record points to itself.
                        int nextSeqIndex = ((j == (sigGenSeq.SequenceRecords.Count - 1)) ? 0 : j + 1);

                        Moonstone.FieldList fLDSeq = new Moonstone.FieldList();
                        fLDSeq.Add(new Moonstone.Field(false,
                                    Moonstone.ArbDataFormat.DoubleNativeRI,
                                    Moonstone.ArbDataSource.MemSegment,
                                    (uint)wfmNumSamps,
                                    0,
                                    0,
                                    sigGenWfm.MemorySegment,
                                    markTableMask));

                        seqList.Add(new Moonstone.Sequence(fLDSeq, 0, nextSeqIndex, repeats, false));
                    }

                    // Runs after the loop, so a sequence with no records adds nothing to the list
                    // but still applies the RMS.
                    m_source.RmsModulation = m_Config[0].RMS;
                    m_source.Apply();

                    break;
            }

            // Waveform types other than Cw, Arb and Sequence add nothing and skip the RMS update,
            // but still reach this check. The check returns SIGGEN_ERR_GENERIC only when the whole
            // list holds more than 4096 sequences or more than 4096 fields in total.
            return CheckSequenceAndFieldCounts(seqList);
        }

        
        /// <summary>
        /// Sets up the triggers and marker signal routing
        /// </summary>
        /// <param name="trigSource"></param>
        /// <param name="playbackMode"></param>
        /// <param name="nextTrigAct"></param>
        /// <returns></returns>
        public SigGenReturnCode SetupSignalsAndControls(CRFSTriggerSource trigSource,
                                                                  CRFSPlaybackMode playbackMode,
                                                                  CRFSNextTriggerAction nextTrigAct)
        {
            // Nothing below reassigns this, so the method always returns SIGGEN_ERR_NONE.
            SigGenReturnCode retc = SigGenReturnCode.SIGGEN_ERR_NONE;
            Moonstone.SequenceList seqList = m_source.BBG.Channels[0].Arb.SequenceList;

            // External and bus triggers configure restart or advance behaviour. An immediate
            // trigger only sets the first sequence's marks, in the final branch.
            if (trigSource != CRFSTriggerSource.Immediate)
            {
                // if in continuous mode or trigger each, use sequence advance from trig to make the next trigger happen immediately
                if (playbackMode == CRFSPlaybackMode.Continuous || playbackMode == CRFSPlaybackMode.TriggerEach)
                {
                    // Go and any other action fall to the default branch and write nothing for
                    // these playback modes.
                    switch (nextTrigAct)
                    {
                        case CRFSNextTriggerAction.Silence:
                            // Don't enable sequence advance if output needs to be blanked
                            break;
                        case CRFSNextTriggerAction.Restart:
                            // Enable SeqAdv to start (re-start) the second Arb section
                            switch (trigSource)
                            {
                                // Trigger sources other than the two external inputs and the bus
                                // trigger leave ArbRestart unchanged, although the queues and the
                                // user register are still written below.
                                case CRFSTriggerSource.ExternalTrig1:
                                    m_source.BBG.Signal.ArbRestart = SignalSources.Ext1TrigIn;
                                    break;
                                case CRFSTriggerSource.ExternalTrig2:
                                    m_source.BBG.Signal.ArbRestart = SignalSources.Ext2TrigIn;
                                    break;
                                case CRFSTriggerSource.BusTrigger:
                                    m_source.BBG.Signal.ArbRestart = SignalSources.Trigger;
                                    break;
                            }
                            // Both queues are enabled and TriggerSystemStatus is set to Restart.
                            // The Restart case for the other playback modes repeats these same
                            // three writes.
                            m_source.BBG.SyncAssertQueueEnabled = true;
                            m_source.BBG.TriggerQueueEnabled = true;
                            m_source.BBG.WriteUserRegister((int)SigGenUserRegister.TriggerSystemStatus,
                                                            (int)UserRegisterValues.Restart);
                            break;
                        case CRFSNextTriggerAction.Sequence:
                            // set marker to run always
                            foreach (Moonstone.Sequence seq in seqList)
                            {
                                // Every sequence already in the list gets TriggeredAdvance, which
                                // is why this method must follow SetupSequenceList; sequences
                                // added later would not get it.
                                seq.TriggeredAdvance = true;
                            }

                            //  Enable SetAdv to advance to next Arb Sequence immediately after reaching marker - 1
                            m_source.BBG.SyncAssertQueueEnabled = true;
                            // Uses the same source mapping as ArbRestart, but routes the trigger
                            // to SeqAdvance instead.
                            switch (trigSource)
                            {
                                case CRFSTriggerSource.ExternalTrig1:
                                    m_source.BBG.Signal.SeqAdvance = SignalSources.Ext1TrigIn;
                                    break;
                                case CRFSTriggerSource.ExternalTrig2:
                                    m_source.BBG.Signal.SeqAdvance = SignalSources.Ext2TrigIn;
                                    break;
                                case CRFSTriggerSource.BusTrigger:
                                    m_source.BBG.Signal.SeqAdvance = SignalSources.Trigger;
                                    break;
                            }
                            break;

                        default:
                            break;
                    }
                }
                else
                {
                    // must blank output for a trigger
                    seqList[0].Marks = 1;

                    // set pause to begin next sequence playout with marker1-bit0 low
                    m_source.BBG.Signal.Pause = SignalSources.Marker1;

                    // Before the action is chosen, in modes other than Continuous and TriggerEach,
                    // sequence 0 already has Marks = 1 and Pause follows Marker1. As a result the
                    // first sequence is marked even when the action is Silence.
                    switch (nextTrigAct)
                    {
                        case CRFSNextTriggerAction.Silence:
                            // Don't enable SeqAdv if output needs to be blanked
                            break;
                        case CRFSNextTriggerAction.Restart:
                            // Enable SeqAdv to start (re-start) the second Arb section
                            switch (trigSource)
                            {
                                case CRFSTriggerSource.ExternalTrig1:
                                    m_source.BBG.Signal.ArbRestart = SignalSources.Ext1TrigIn;
                                    break;
                                case CRFSTriggerSource.ExternalTrig2:
                                    m_source.BBG.Signal.ArbRestart = SignalSources.Ext2TrigIn;
                                    break;
                                case CRFSTriggerSource.BusTrigger:
                                    m_source.BBG.Signal.ArbRestart = SignalSources.Trigger;
                                    break;
                            }
                            m_source.BBG.SyncAssertQueueEnabled = true;
                            m_source.BBG.TriggerQueueEnabled = true;
                            m_source.BBG.WriteUserRegister((int)SigGenUserRegister.TriggerSystemStatus,
                                                            (int)UserRegisterValues.Restart);
                            break;
                        // Go enables only the sync-assert queue, not the trigger queue, and writes
                        // Go to TriggerSystemStatus.
                        case CRFSNextTriggerAction.Go:
                            // Enable ZeroToMarkerQueue (the next after arb start) to activate at the next trigger
                            m_source.BBG.SyncAssertQueueEnabled = true;
                            m_source.BBG.WriteUserRegister((int)SigGenUserRegister.TriggerSystemStatus,
                                                            (int)UserRegisterValues.Go);
                            break;
                        case CRFSNextTriggerAction.Sequence:
                            // Set marker to run always until next trigger arrives
                            for (int i = 1; i < seqList.Count; i++)
                            {
                                // Starts at 1 because sequence 0 was marked before the switch, so
                                // every sequence ends up with Marks = 1.
                                seqList[i].Marks = 1;
                            }

                            // Enable SeqAdv on trigger
                            switch (trigSource)
                            {
                                case CRFSTriggerSource.ExternalTrig1:
                                    m_source.BBG.Signal.SeqAdvance = SignalSources.Ext1TrigIn;
                                    break;
                                case CRFSTriggerSource.ExternalTrig2:
                                    m_source.BBG.Signal.SeqAdvance = SignalSources.Ext2TrigIn;
                                    break;
                                case CRFSTriggerSource.BusTrigger:
                                    m_source.BBG.Signal.SeqAdvance = SignalSources.Trigger;
                                    break;
                            }
                            // Unlike the Sequence case for Continuous and TriggerEach, this case
                            // turns the sync-assert queue off and leaves TriggeredAdvance
                            // untouched, while still writing Go to TriggerSystemStatus.
                            m_source.BBG.SyncAssertQueueEnabled = false;
                            m_source.BBG.WriteUserRegister((int)SigGenUserRegister.TriggerSystemStatus,
                                                            (int)UserRegisterValues.Go);
                            break;
                    }
                }
            }
            else
            {
                // if trigger source is immediate marks must still be set when sweep generation is used there may be a small
                // delay between the call to configure and the actual trigger so the output must be blanked
                if (playbackMode == CRFSPlaybackMode.Continuous || playbackMode == CRFSPlaybackMode.TriggerEach)
                {
                    // Other playback modes with an immediate trigger leave the marks unchanged.
                    seqList[0].Marks = 1;
                }
            }

            return retc;
        }



    }
}
