/*
 * Builds per-segment source configurations for the signal-generator hardware and hands them to the
 * Feldspar source object. A derived generator supplies m_Config and m_sigGenBaseFeldsparSource.
 * SetupFeldsparSource then walks the segment list: SetupFeldspar copies each segment's time-step
 * settings into a new config and fills channel 0 according to the waveform and modulation type,
 * and a mark-only segment copies the previous segment's channel. Once every config exists,
 * SetupPeriodicMark computes each segment's mark period in samples from the arb manager's waveform
 * and sequence sizes. SetupSrcRfPathOut separately maps an RF path choice to an output port on the
 * source module.
 */
using System;
using System.Linq;
using HADS.SigGen;
using Agilent.Physics;
using Agilent.ObtPhysics.ModuleDriver.TRxModule;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.ModularInstruments.M9214.MoonstoneAPI;
using Agilent.SAPhysics.CRFSPlay;
using Agilent.SAPhysics.CRFSArbMemoryConfigure;

namespace Agilent.ObtPhysics.SigGen
{
    /// <summary>
    /// Holds the hardware objects shared by derived generators. m_Config and
    /// m_sigGenBaseFeldsparSource are not assigned in this class, so a derived class must set them
    /// before SetupFeldsparSource or Stop runs.
    /// </summary>
    public abstract class SigGenBaseGenerator
    {
        #region Protected Constants
        /// <summary>
        /// Indexes into SourceChannelConfig. Channel 0 is configured from each segment; channel 1
        /// is given the alternate-channel input mode and the unused output mode.
        /// </summary>
        protected const int sm_MainChannel = 0;
        protected const int sm_AlternateChannel = 1;
        #endregion

        #region Constructor / destructor

        public SigGenBaseGenerator(
            SourceModule source,
            SigGenFeldsparArbManager arbManager,
            SigGenTrigger sigGenTrigger,
            SigGenMonitor sigGenMonitor)
        {
            m_source = source;
            m_sigGenFeldsparArbManager = arbManager;
            m_sigGenTrigger = sigGenTrigger;
            m_sigGenMonitor = sigGenMonitor;
        }
        #endregion
        #region Public Methods
        public abstract void PreConfigure(SigGenBaseConfig config);
        public abstract SigGenReturnCode Configure();
        public abstract void SetupTrigger();
        public abstract SigGenReturnCode ArmTrigger(AbortHandler abortHandler);

        /// <summary>
        /// Depends on m_sigGenBaseFeldsparSource having been assigned by the derived class.
        /// </summary>
        public virtual void Stop()
        {
            m_sigGenBaseFeldsparSource.ResetState();
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Making the SigGenFeldsparSourceConfig array members when
        /// we are done with the configuration command set manager
        /// </summary>
        protected virtual SigGenReturnCode SetupFeldsparSource()
        {
            // Creates one config per segment, in segment order. An empty segment list gives an
            // empty array, which is still passed on together with RepeatCount.
            SigGenFeldsparSourceConfig[] configs = new SigGenFeldsparSourceConfig[m_Config.SourceSegmentInfoList.Count];
            SigGenFeldsparSourceConfig previousConfig = null;

            for (int i = 0; i < m_Config.SourceSegmentInfoList.Count; i++)
            {
                configs[i] = new SigGenFeldsparSourceConfig();

                // Passing the prior config lets a mark-only segment inherit its channel settings;
                // the first segment receives null.
                SetupFeldspar(configs[i], previousConfig, m_Config.SourceSegmentInfoList[i]);

                previousConfig = configs[i];
            }

            // Must run after every config exists, because a mark-only segment's period depends on
            // the waveform types of earlier configs and on the sample rate already copied into its
            // channel.
            SetupPeriodicMark(configs);

            return m_sigGenBaseFeldsparSource.SetupFeldsparSource(configs, m_Config.RepeatCount);
        }

        protected void SetupFeldspar(
            SigGenFeldsparSourceConfig config,
            SigGenFeldsparSourceConfig previousConfig,
            CWSourceSegmentInfo segmentInfo)
        {
            TimeStepData tsd = segmentInfo.RequestedSourceStep;

            #region Common TSD settings
            config.WaveformType = tsd.WaveformType;

            config.ID = tsd.ID;
            config.PlaybackMode = tsd.PlaybackMode;
            config.PlayCount = tsd.PlayCount;
            config.PlayDuration = tsd.Duration;
            config.TriggerSource = tsd.TriggerSource;
            config.NextTriggerAction = m_Config.NextTriggerAction;
            config.TriggerOut = tsd.TriggerOut;
            config.TriggerOutSelection = tsd.TriggerOutSelection;
            config.ALCHoldRouting = tsd.ALCHoldRouting;
            config.PulseRouting = tsd.PulseRouting;
            config.MarkerPolarity = tsd.MarkerPolarity;

            config.Frequency = tsd.Frequency;
            
            // Adds the segment's amplitude correction to the requested amplitude; for example, an
            // amplitude of -10 with a correction of 1.5 gives a power level of -8.5.
            config.PowerLevel = tsd.Amplitude + segmentInfo.AmplitudeCorrection;
            config.OutputEnabled = tsd.RFOutputOn;
            config.UserDefinedDataMarkRouting = tsd.UserDefinedDataMarkRouting;
            config.RMS = tsd.RMS;
            config.MarkerBlankingOutTrig1 = segmentInfo.UseExternalMpa;
            SetupSourceLevel(config, segmentInfo);
            #endregion

            // Only channel 0's modulation fields are set by this switch; any waveform type outside
            // these cases leaves them at whatever the config already held.
            switch (tsd.WaveformType)
            {
                case CRFSWaveformType.CRFSWaveformTypeCW:
                    // CW plays the stored modulation table with no frequency offset, and its
                    // sample rate comes from the modulation type.
                    config.SourceChannelConfig[sm_MainChannel].CenterFrequency = 0;
                    SetupModulationParameters(config, tsd);

                    break;

                case CRFSWaveformType.CRFSWaveformTypeArb:
                case CRFSWaveformType.CRFSWaveformTypeSequence:
                    // Arb and sequence playback apply the requested frequency offset and the
                    // segment's own sample rate, with modulation turned off.
                    config.SourceChannelConfig[sm_MainChannel].CenterFrequency = tsd.FrequencyOffset;
                    config.SourceChannelConfig[sm_MainChannel].DeviationScale = 0;
                    config.SourceChannelConfig[sm_MainChannel].ModulationDepth = 0;
                    config.SourceChannelConfig[sm_MainChannel].ModulationType = CRFSModulationType.CRFSModulationTypeNone;
                    config.SourceChannelConfig[sm_MainChannel].SampleRate = tsd.SampleRate;

                    break;

                case CRFSWaveformType.CRFSWaveformTypeMarkOnly:
                    // With no previous segment, the channel keeps the constructor defaults, such
                    // as the 200e6 sample rate. The copied MarkPeriod is replaced later by
                    // SetupPeriodicMark.
                    if (previousConfig != null)
                    {
                        config.SourceChannelConfig[sm_MainChannel].CopyFrom(previousConfig.SourceChannelConfig[sm_MainChannel]);
                    }

                    break;
            }
            // Set after the switch so that these values override anything a mark-only segment
            // copied from its predecessor.
            config.SourceChannelConfig[sm_MainChannel].InputMode = CRFSourceInputMode.CRFSourceInputModeDigitalIQ;
            config.SourceChannelConfig[sm_MainChannel].OutputMode = CRFSourceOutputMode.CRFSourceOutputModeRFIQ;
            config.SourceChannelConfig[sm_MainChannel].PhaseNoiseBreakHigh = 20000000;
            config.SourceChannelConfig[sm_MainChannel].PhaseNoiseBreakLow = 10000000;
            config.SourceChannelConfig[sm_MainChannel].PhaseNoiseLevel = -1000.0;

            // Alternate channel do not care
            config.SourceChannelConfig[sm_AlternateChannel].InputMode = CRFSourceInputMode.CRFSourceInputModeAlternateChannel;
            config.SourceChannelConfig[sm_AlternateChannel].OutputMode = CRFSourceOutputMode.CRFSourceOutputModeUnused;
        }

        private void SetupModulationParameters(SigGenFeldsparSourceConfig config, TimeStepData tsd)
        {
            switch (tsd.ModulationType)
            {
                case CRFSModulationType.CRFSModulationTypeNone:
                    config.SourceChannelConfig[sm_MainChannel].DeviationScale = 0;
                    config.SourceChannelConfig[sm_MainChannel].ModulationDepth = 0;
                    config.SourceChannelConfig[sm_MainChannel].ModulationType = tsd.ModulationType;
                    // Unmodulated CW takes its rate from the Feldspar source object rather than
                    // from the time step.
                    config.SourceChannelConfig[sm_MainChannel].SampleRate = m_sigGenBaseFeldsparSource.CwSampleRate;
                    break;

                case CRFSModulationType.CRFSModulationTypeAM:
                    config.SourceChannelConfig[sm_MainChannel].DeviationScale = 0;
                    config.SourceChannelConfig[sm_MainChannel].ModulationDepth = tsd.ModulationDepth;
                    config.SourceChannelConfig[sm_MainChannel].ModulationType = tsd.ModulationType;
                    // The AM table holds one cosine period of AmModulationSamples points, so the
                    // sample rate is the modulation rate times that count; for example, a 1e3 rate
                    // times 1000 gives 1e6, and the period then repeats 1000 times per second.
                    config.SourceChannelConfig[sm_MainChannel].SampleRate = tsd.ModulationRate * m_sigGenFeldsparArbManager.AmModulationSamples;
                    break;

                case CRFSModulationType.CRFSModulationTypeFM:
                    config.SourceChannelConfig[sm_MainChannel].DeviationScale = tsd.Deviation;
                    config.SourceChannelConfig[sm_MainChannel].ModulationDepth = 0;
                    config.SourceChannelConfig[sm_MainChannel].ModulationType = tsd.ModulationType;
                    config.SourceChannelConfig[sm_MainChannel].SampleRate = tsd.ModulationRate * m_sigGenFeldsparArbManager.FmModulationSamples;
                    break;
                
                case CRFSModulationType.CRFSModulationTypePM:
                    config.SourceChannelConfig[sm_MainChannel].DeviationScale = tsd.Deviation;
                    config.SourceChannelConfig[sm_MainChannel].ModulationDepth = 0;
                    config.SourceChannelConfig[sm_MainChannel].ModulationType = tsd.ModulationType;
                    config.SourceChannelConfig[sm_MainChannel].SampleRate = tsd.ModulationRate * m_sigGenFeldsparArbManager.PmModulationSamples;
                    break;

                // Any other modulation type leaves channel 0's modulation fields unchanged.
                default:
                    break;
            }
        }

        private void SetupPeriodicMark(SigGenFeldsparSourceConfig[] configs)
        {
            for (int i = 0; i < configs.Length; i++)
            {
                // Stays 1 for playback modes other than duration-only and play-count-only, and for
                // play-count segments whose resolved type is neither arb nor sequence.
                ulong markPeriod = 1;

                CRFSPlaybackMode playbackMode = configs[i].PlaybackMode;
                CRFSWaveformType waveformType = configs[i].WaveformType;
                string id = configs[i].ID;
                int numberOfRepetition = configs[i].PlayCount;
                double duration = configs[i].PlayDuration;
                // For a mark-only segment with a predecessor, this is the rate copied from that
                // predecessor in SetupFeldspar.
                double sampleRate = configs[i].SourceChannelConfig[sm_MainChannel].SampleRate;

                // A mark-only segment uses the waveform type of the nearest earlier segment that
                // is not mark-only, but keeps its own ID, play count and duration; if every
                // earlier segment is mark-only, or it is the first, it stays mark-only.
                if (waveformType == CRFSWaveformType.CRFSWaveformTypeMarkOnly && i > 0)
                {
                    // Enhanced FMO calculate mark period from the previous config
                    int index = i;
                    do
                    {
                        waveformType = configs[--index].WaveformType;

                    } while (waveformType == CRFSWaveformType.CRFSWaveformTypeMarkOnly && index > 0);
                }

                switch (playbackMode)
                {
                    case CRFSPlaybackMode.CRFSPlaybackModeDurationOnly:
                        // Ex. duration: 200e-3, sample rate: 100e3 => mark period: 20e3
                        markPeriod = (ulong)Math.Round(duration * sampleRate);

                        break;

                    case CRFSPlaybackMode.CRFSPlaybackModeNumberOfPlayCountOnly:
                        if (waveformType == CRFSWaveformType.CRFSWaveformTypeArb)
                        {
                            // The lookup uses this segment's own ID, even when the waveform type
                            // was taken from an earlier segment.
                            SigGenArbWaveform arbWaveformData = m_sigGenFeldsparArbManager.FindArbWaveform(id);

                            // Ex. play count: 2, number of samples: 2000 => mark period: 4000
                            markPeriod = (ulong)numberOfRepetition * arbWaveformData.NumberOfSamples;
                        }
                        else if (waveformType == CRFSWaveformType.CRFSWaveformTypeSequence)
                        {
                            SigGenSequence sequenceData = m_sigGenFeldsparArbManager.FindSequence(id);

                            ulong waveformSampleCount = 0;
                            // Sums the samples in one pass of the sequence; for example, records
                            // of 1000 samples × 3 and 500 samples × 2 give 4000.
                            for (int j = 0; j < sequenceData.SequenceRecords.Count; j++ )
                            {
                                SigGenArbWaveform arbWaveformData = 
                                    m_sigGenFeldsparArbManager.FindArbWaveform(sequenceData.SequenceRecords[j].ID);

                                int recordRepetitions = (int)sequenceData.SequenceRecords[j].Repetitions;

                                waveformSampleCount += arbWaveformData.NumberOfSamples * (ulong)recordRepetitions;
                            }

                            // Ex. play count: 2, number of samples: 2000 => mark period: 4000
                            markPeriod = (ulong)numberOfRepetition * waveformSampleCount;
                        }

                        break;
                }

                // MarkPeriod is a uint, so any larger product, such as a long duration at a high
                // sample rate, throws instead of being stored.
                if (markPeriod > UInt32.MaxValue)
                {
                    throw new Exception("Mark period exceeds maximum size of unsigned int");
                }

                configs[i].SourceChannelConfig[sm_MainChannel].MarkPeriod = (uint)markPeriod;
            }
        }

        /// <summary>
        /// Maps an RF path choice to the source module's output port. The PreAmp choices are
        /// accepted but leave PortOut unchanged, and unlisted choices throw.
        /// </summary>
        public void SetupSrcRfPathOut(CRFSourceRFIO srcRfPathOut)
        {
            // M9113 and M9117 hardware accept a smaller set of paths. On this hardware TR1 maps to
            // Port6, whereas on other hardware it maps to Port0.
            if (m_source.RFIO.HardwareID == (int)HADS.SigAcq.RFIO.M9113HardwareIDEnum.M9113Serial ||
                m_source.RFIO.HardwareID == (int)HADS.SigAcq.RFIO.M9117HardwareIDEnum.M9117Serial)
            {
                switch (srcRfPathOut)
                {
                    case CRFSourceRFIO.CRFSourceRFIOPreAmp:
                    case CRFSourceRFIO.CRFSourceRFIOAPreAmpRev:
                        break;
                    case CRFSourceRFIO.CRFSourceRFIO1:
                        m_source.PortOut = RFIOPort.Port1;
                        break;
                    case CRFSourceRFIO.CRFSourceRFIO500:
                        // The 500 path is accepted on M9113 but rejected on M9117.
                        if (m_source.RFIO.HardwareID == (int)HADS.SigAcq.RFIO.M9117HardwareIDEnum.M9117Serial)
                            throw new Exception("Not\u00A0supported\u00A0RfPathOut\u00A0choice");
                        m_source.PortOut = RFIOPort.Port2;
                        break;
                    case CRFSourceRFIO.CRFSourceRFIOTR1:
                        m_source.PortOut = RFIOPort.Port6;
                        break;
                    default:
                        throw new Exception("Not\u00A0supported\u00A0RfPathOut\u00A0choice");
                }
            }
            else
            {
                switch (srcRfPathOut)
                {
                    case CRFSourceRFIO.CRFSourceRFIO500:
                        m_source.PortOut = RFIOPort.Port2;
                        break;
                    case CRFSourceRFIO.CRFSourceRFIO85:
                        m_source.PortOut = RFIOPort.Port3;
                        break;
                    case CRFSourceRFIO.CRFSourceRFIOWi_60:
                        m_source.PortOut = RFIOPort.Port4;
                        break;
                    case CRFSourceRFIO.CRFSourceRFIOWi_110:
                        m_source.PortOut = RFIOPort.Port5;
                        break;
                    case CRFSourceRFIO.CRFSourceRFIOTR1:
                    case CRFSourceRFIO.CRFSourceRFIOPreAmp3916:
                        m_source.PortOut = RFIOPort.Port0;
                        break;
                    case CRFSourceRFIO.CRFSourceRFIO1:
                        m_source.PortOut = RFIOPort.Port1;
                        break;
                    case CRFSourceRFIO.CRFSourceRFIOPreAmp:
                    case CRFSourceRFIO.CRFSourceRFIOAPreAmpRev:
                        break;
                    default:
                        throw new Exception("Not爏upported燫FPath燾hoice");
                }
            }
        }

        /// <summary>
        /// Sets channel 0's level to 0.7 for every segment, replacing the constructor default of
        /// 1.0.
        /// </summary>
        private void SetupSourceLevel(SigGenFeldsparSourceConfig config, CWSourceSegmentInfo segmentInfo)
        {
            config.SourceChannelConfig[sm_MainChannel].Level = 0.7;
        }
        #endregion
        #region Protected Fields
        protected SigGenMonitor m_sigGenMonitor;
        protected SigGenTrigger m_sigGenTrigger;
        /// <summary>
        /// Supplies the modulation sample counts used for CW sample rates, and the waveform and
        /// sequence sizes used for mark periods.
        /// </summary>
        protected SigGenFeldsparArbManager m_sigGenFeldsparArbManager;
        protected SigGenBaseFeldsparSource m_sigGenBaseFeldsparSource;
        protected SigGenBaseConfig m_Config;
        #endregion

        protected SourceModule m_source;
    }
}
