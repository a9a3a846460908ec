using Agilent.ModularInstruments;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.M9214.MoonstoneAPI;
using Agilent.ModularInstruments.Trigger;
using Agilent.ObtPhysics.ModuleDriver.Core.TriggerSettings;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Common;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using HADS.SigGen;
using System;
using System.Linq;
using Agilent.Physics;
using Moonstone = Agilent.ModularInstruments.M9214.MoonstoneAPI;
using TriggerSource = Agilent.ModularInstruments.Trigger.TriggerSource;

namespace Agilent.ObtPhysics.SigGen
{
    public abstract class SigGenBaseFeldsparSource
    {
        protected SourceModule m_source;

        // This is the Fieldsbar Arb manager
        protected SigGenFeldsparArbManager m_sigGenFeldsparArbManager;

        protected SigGenTrigger m_sigGenTrigger;
        protected SigGenMonitor m_sigGenMonitor;

        // This is the normalized SigGen setup info from CS Mapper
        protected SigGenFeldsparSourceConfig[] m_Config;

        // This is the data for a CW waveform
        protected Moonstone.MemorySegment m_BlockRamMemorySegment;

        protected const double sm_CwSampleRate = 200e6;
        protected const double sm_MaximumSampleRate = 200e6;
        /// <summary>
        /// These limits match those checked in CheckSequenceAndFieldCounts, where more than 4096
        /// sequences or more than 4096 fields in total is an error.
        /// </summary>
        protected const int sm_MaximumSequenceRepeats = 65536;
        protected const int sm_MaximumSequenceCount = 4096;
        protected const int sm_MaximumFieldCount = 4096;
        /// <summary>
        /// This is the sample count used for the CW field when the block RAM segment holds only one
        /// sample.
        /// </summary>
        protected const uint sm_MinimumTriggerAdvanceFieldLength = 500;
        protected const int sm_UserRegisterCount = 4;


        /// <summary>
        /// Public methods to setup the CS.  Since the mechanism for this is 
        /// complicated and specific to each Module instatntiation we make it
        /// an abstract method and allow the derived class to implement the details
        /// </summary>
        /// <param name="config"></param>
        /// <param name="repeatCount"></param>
        /// <returns>SigGenReturnCode.SIGGEN_ERR_NONE if OK</returns>
        public abstract SigGenReturnCode SetupFeldsparSource(SigGenFeldsparSourceConfig[] config, int repeatCount);

        /// <summary>
        /// Constructor.  We retain a reference to the source object, the arb manager,
        /// the trigger and the monitor so configuration can be enacted later
        /// </summary>
        /// <param name="source"></param>
        /// <param name="arbManager"></param>
        /// <param name="sigGenTrigger"></param>
        /// <param name="sigGenMonitor"></param>
        public SigGenBaseFeldsparSource(SourceModule source, 
                                        SigGenFeldsparArbManager arbManager,
                                        SigGenTrigger sigGenTrigger,
                                        SigGenMonitor sigGenMonitor)
        {
            m_source = source;
            m_sigGenFeldsparArbManager = arbManager;
            m_sigGenTrigger = sigGenTrigger;
            m_sigGenMonitor = sigGenMonitor;
        }

        
        public void ResetState()
        {
            // The order matters here: monitoring and recording are stopped and drained before the
            // BBG is stopped and its signals, events, registers and sequence list are cleared.
            m_sigGenMonitor.StopActivity();

            m_source.RecordingControl.Record = false;
            int recFrames;
            int numCaptureErrors;
            // A timeout of -1 is passed, which appears to mean waiting until recording finishes,
            // and the frame and error counts are then discarded.
            m_source.RecordingControl.WaitUntilFinished(-1, out recFrames, out numCaptureErrors);

            m_source.BBG.Stop();

            m_source.BBG.Channels[0].MarkPeriod = 1;
            m_source.BBG.Signal.Reset();

            m_source.BBG.ClearEvent(-1);

            // All sm_UserRegisterCount (4) user registers are zeroed, so no Go or Restart state is
            // left over from the last run.
            for (int index = 0; index < sm_UserRegisterCount; index++)
            {
                m_source.BBG.WriteUserRegister(index, 0);
            }

            m_source.BBG.Channels[0].Arb.SequenceList.Clear();
            m_source.BBG.TriggerQueueEnabled = false;
            m_source.BBG.SyncAssertQueueEnabled = false;

            m_source.BBG.Channels[0].Level = 1;

            m_source.OutputEnabled = false;

            m_source.BBG.BasebandDelay = 0;

            // Always set Ratio to zero to make sure opt 27 is in the path
            m_source.Impairments.Ratio = 0;

            m_source.Apply();
        }

        public SigGenReturnCode Start(bool doApply)
        {
            SigGenReturnCode retc = SigGenReturnCode.SIGGEN_ERR_NONE;
            try 
            {
                if (doApply)
                {
                    m_source.BBG.Apply(true);
                }
                
                m_source.BBG.Start();
            }
            catch(Exception)
            {
                retc = SigGenReturnCode.SIGGEN_ERR_GENERIC;
            }

            return retc;
        }



        //**********************************************************
        
        /// <summary>
        /// Contains SigGen specific CW rate
        /// </summary>
        public double CwSampleRate { get { return sm_CwSampleRate; } }
        

        /// <summary>
        /// Method to get the setup the channel data for the Moonstone
        /// </summary>
        /// <param name="chanConfig">channel configuration for one channel</param>
        /// <param name="chanIndex">index to the channel in the Moonstone definition</param>
        protected void SetupFeldsparChannel(SigGenFeldsparSourceChannelConfig chanConfig, int chanIndex)
        {
            //Retrieve the BBG's source channel
            SourceChannel sourceChannel = m_source.BBG.Channels[chanIndex];

            //Set channel properties
            sourceChannel.CenterFrequency = chanConfig.CenterFrequency;
            sourceChannel.DeviationScale  = chanConfig.DeviationScale;
            sourceChannel.Input           = SetupInputMode(chanConfig.InputMode);
            sourceChannel.Level           = chanConfig.Level;
            sourceChannel.Modulation      = SetupModulationType(chanConfig.ModulationType);
            sourceChannel.Output          = SetupOutputMode(chanConfig.OutputMode);
            sourceChannel.PhaseNoiseBreakHigh = chanConfig.PhaseNoiseBreakHigh;
            sourceChannel.PhaseNoiseBreakLow  = chanConfig.PhaseNoiseBreakLow;
            sourceChannel.PhaseNoiseLevel     = chanConfig.PhaseNoiseLevel;
            sourceChannel.SampleRate          = chanConfig.SampleRate;
        }

        protected void SetupMarkerRoutingAndPolarity (SigGenFeldsparSourceConfig config)
        {
            byte rfBlankMrkNum = 0;
            byte alcHoldMrkNum = 0;
            ushort markerPolarity = 0;

            if (config.WaveformType == CRFSWaveformType.Arb ||
                config.WaveformType == CRFSWaveformType.Sequence)
            {
                rfBlankMrkNum = config.PulseRouting;
                alcHoldMrkNum = config.ALCHoldRouting;
                markerPolarity = config.MarkerPolarity;
                SetupMarker(rfBlankMrkNum, alcHoldMrkNum, markerPolarity);
            }
            else if (config.WaveformType == CRFSWaveformType.Cw)
            {
                // Be sure to set up the marker signals
                SetupMarker(rfBlankMrkNum, alcHoldMrkNum, markerPolarity);
            }
        }

        protected void PreloadWaveformData()
        {
            // Only the first CW entry is loaded, and later CW entries are ignored because of the
            // break.
            for (int i = 0; i < m_Config.Length; i++)
            {
                if (m_Config[i].WaveformType == CRFSWaveformType.Cw)
                {
                    m_sigGenFeldsparArbManager.LoadCwDataDouble(m_Config[i].SourceChannelConfig[0].ModulationType,
                                                                        m_Config[i].SourceChannelConfig[0].ModulationDepth,
                                                                        ref m_BlockRamMemorySegment);
                    break;
                }
            }
        }

        protected SigGenReturnCode CheckSequenceAndFieldCounts (Moonstone.SequenceList seqList)
        {
            SigGenReturnCode retc = SigGenReturnCode.SIGGEN_ERR_NONE;
            int cnt = 0;
            int fldCnt = 0;
            // cnt ends up equal to seqList.Count; the fields of all sequences are summed and
            // checked against the separate field limit.
            for (int i = 0; i < seqList.Count; i++)
            {
                cnt++;
                fldCnt += seqList[i].FieldList.Count;
            }

            if ((cnt > sm_MaximumSequenceCount) || (fldCnt > sm_MaximumFieldCount))
            {
                retc = SigGenReturnCode.SIGGEN_ERR_GENERIC;
            }

            return retc;
        }

        private void SetupMarker(byte rfBlankMrkNum, byte alcHoldMrkNum, ushort markerPolarity)
        {
            // see if the user is trying to set the alc hold high (negative) flag so we don't use
            // the wrong mask on high phase noise
            bool isAlcNeg = (markerPolarity & 0xff00) != 0;

            // mask out and save the marker polarity for rf blanking
            byte rfBlankMrkMask = (byte)((markerPolarity & 0xff));

            // if high phase noise then set polaraty of RF blanking to compensate
            // otherwise leave the negative flag on if user set it
            byte rfBlankMrkMaskPol = (byte)(isAlcNeg ? 0x00 : rfBlankMrkMask);

            // get the trigger of the second instance of gen
            ICoreTrigger trig1 = m_source.GetTrigger(ICoreTriggerIndex.Out1);

            // no data delay for the RFBlank... that way it works in Step Sweeps
            m_source.BBG.DataDelayCount = 0x190;

            // setup RF blanking
            if (rfBlankMrkNum >= 1 && rfBlankMrkNum <= 4)
            {
                m_source.RfBlankingMode = SourceModule.eRfBlankingMode.UseMarkers;
                m_source.RfBlankingTriggerSource = SourceModule.eRfBlankingTriggerSource.NotUsed;

                trig1.Duration = 1E-6;
                trig1.Polarity = TriggerPolarity.PositiveGoingEdge;
                trig1.Mode = TriggerMode.Trigger;
                trig1.Direction = TriggerDirection.Output;
                trig1.Enabled = true;

                // assign this output to the proper marker
                switch (rfBlankMrkNum)
                {
                    case 1:
                        trig1.OutputPortSource = TriggerSource.Marker1;
                        break;
                    case 2:
                        trig1.OutputPortSource = TriggerSource.Marker2;
                        break;
                    case 3:
                        trig1.OutputPortSource = TriggerSource.Marker3;
                        break;
                    case 4:
                        trig1.OutputPortSource = TriggerSource.Marker4;
                        break;
                }

                // We only modify the polarity, via Invert, that needs changed from it's default setting
                // The master marker mask will use a 1 in the approriate place to let this pass thru
                // This reqires setting invert (logic inversion) to the opposite to get a pass thru for 
                // that possition a 1 is set on the master mask.

                // note that if the ALCneg bit is set then the rfBlank marker polarity mask must be ignored
                // note that we depend on convert to convert to 0 or 1 only

                // set the intermediate bool
                bool markerNotInverted = Convert.ToBoolean(rfBlankMrkMaskPol >> (rfBlankMrkNum - 1) & 1);

                // invert the logic level associated with the marker being high during some time beyond just the pulsing
                // so that the invert property 
                trig1.Invert = !markerNotInverted;
            }
            else
            {
                m_source.BBG.NoDelayMarkMask = 0;            
                m_source.RfBlankingMode = SourceModule.eRfBlankingMode.Off;
                m_source.RfBlankingTriggerSource = SourceModule.eRfBlankingTriggerSource.NotUsed;
                trig1.Direction = TriggerDirection.NoIO;
                trig1.Enabled = false;
                trig1.OutputPortSource = TriggerSource.Immediate;

            }
            ((ICoreSettings)trig1).Apply();
        }

        private BBG_SubModule.ModulationTypes SetupModulationType(CRFSModulationType modulationType)
        {
            // Modulation types that are not listed map to ArbData, and MOD_None maps to Amplitude,
            // the same as AM.
            BBG_SubModule.ModulationTypes type = BBG_SubModule.ModulationTypes.ArbData;

            switch (modulationType)
            {
                case CRFSModulationType.MOD_AM:
                case CRFSModulationType.MOD_None:
                    type = BBG_SubModule.ModulationTypes.Amplitude;
                    break;

                case CRFSModulationType.MOD_FM:
                    type = BBG_SubModule.ModulationTypes.FrequencyModulation;
                    break;

                case CRFSModulationType.MOD_IQ:
                    type = BBG_SubModule.ModulationTypes.ArbData;
                    break;
            }

            return type;
        }

        private BBG_SubModule.Inputs SetupInputMode(CRFSourceInputMode inputMode)
        {

            // Input modes that are not listed fall back to ALC1, the same as none.
            BBG_SubModule.Inputs input = BBG_SubModule.Inputs.ALC1;

            switch (inputMode)
            {
                case CRFSourceInputMode.alc1:
                    input = BBG_SubModule.Inputs.LocalFeedback;
                    break;

                case CRFSourceInputMode.eALC1_alternative1:
                    input = BBG_SubModule.Inputs.ExternalFeedback;
                    break;

                case CRFSourceInputMode.none:
                    input = BBG_SubModule.Inputs.ALC1;
                    break;

                case CRFSourceInputMode.wide1:
                    input = BBG_SubModule.Inputs.LocalWideband;
                    break;

                case CRFSourceInputMode.wide2:
                    input = BBG_SubModule.Inputs.ExternalWideband;
                    break;
            }

            return input;
        }

        private BBG_SubModule.Outputs SetupOutputMode(CRFSourceOutputMode outputMode)
        {
            // Output modes that are not listed fall back to Aux3, the same as RFOut.
            BBG_SubModule.Outputs output = BBG_SubModule.Outputs.Aux3;

            switch (outputMode)
            {
                case CRFSourceOutputMode.RFOut:
                    output = BBG_SubModule.Outputs.Aux3;
                    break;

                case CRFSourceOutputMode.Main:
                    output = BBG_SubModule.Outputs.Main;
                    break;

                case CRFSourceOutputMode.alternative0aux1alternative1:
                    output = BBG_SubModule.Outputs.Aux2;
                    break;

                case CRFSourceOutputMode.alternative0:
                    output = BBG_SubModule.Outputs.Aux1;
                    break;
            }

            return output;
        }
    }
}
