/*
 * Holds the settings for one signal source as a bag of public properties, with a constructor that
 * gives every property a starting value. Nothing here reads or checks the values. Callers build
 * the object, then set the fields they need. The two channel entries are created up front, so
 * per-channel fields can be set without allocating them first.
 */
using System;
using Agilent.Physics;

namespace Agilent.ObtPhysics.SigGen
{
    public class SigGenFeldsparSourceConfig
    {
        public SigGenFeldsparSourceConfig()
        {
            WaveformType = CRFSWaveformType.cwNone;
            // ID starts as an empty string rather than null, so string operations on it work
            // before a caller assigns one.
            ID = "";
            PlaybackMode = CRFSPlaybackMode.pmNone;
            PlayCount = 0;
            PlayDuration = 0;
            TriggerSource = CRFSTriggerSource.tsBus;
            NextTriggerAction = CRFSNextTriggerAction.ntaNone;
            TriggerOut = CRFSTriggerOutput.toOutput1;
            TriggerOutSelection = CRFSTriggerOutSelection.tosMarker1;
            ALCHoldRouting = 0;
            PulseRouting = 0;
            MarkerPolarity = 0;
            // A new array holds null slots, so the loop below must fill both before index 0 or 1
            // is used.
            SourceChannelConfig = new SigGenFeldsparSourceChannelConfig[2];
            Frequency = 0;
            PowerLevel = 0;
            OutputEnabled = false;
            UserDefinedDataMarkRouting = 0;
            // RMS is the only numeric setting that starts at 1 rather than 0.
            RMS = 1;
            MarkerBlankingOutTrig1 = false;
            for (int chanIdx = 0; chanIdx < 2; chanIdx++)
                this.SourceChannelConfig[chanIdx] = new SigGenFeldsparSourceChannelConfig();
        }

        /// <summary>
        /// The setter accepts any array, including null or one of another length, so readers cannot
        /// rely on two entries once it has been replaced.
        /// </summary>
        public SigGenFeldsparSourceChannelConfig[] SourceChannelConfig { get; set; }
        public CRFSWaveformType WaveformType { get; set; }
        public string ID { get; set; }
        public CRFSPlaybackMode PlaybackMode { get; set; }
        public int PlayCount { get; set; }
        public double PlayDuration { get; set; }
        public CRFSTriggerSource TriggerSource { get; set; }
        public CRFSNextTriggerAction NextTriggerAction { get; set; }
        public CRFSTriggerOutput TriggerOut { get; set; }
        public CRFSTriggerOutSelection TriggerOutSelection { get; set; }
        public Byte ALCHoldRouting { get; set; }
        public Byte PulseRouting { get; set; }
        public UInt16 MarkerPolarity { get; set; }
        public double Frequency { get; set; }
        public double PowerLevel { get; set; }
        public bool OutputEnabled { get; set; }
        public byte UserDefinedDataMarkRouting { get; set; }
        public double RMS { get; set; }
        public bool MarkerBlankingOutTrig1 { get; set; }
    }
}
