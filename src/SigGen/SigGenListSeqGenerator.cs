using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.Physics;
using Agilent.SAPhysics.CRFSPlay;
using System;
using System.ServiceModel;



namespace Agilent.ObtPhysics.SigGen
{
    /// <summary>
    /// Walks the configured source states in order, carrying the last IQ waveform's identity and
    /// scaling forward into states that reuse it.
    /// </summary>
    public class SigGenListSeqGenerator : SigGenBaseGenerator
    {
        /// <summary>
        /// Running state across states; reset only when a new generator is built, not in
        /// PreConfigure.
        /// </summary>
        string m_CurrentWaveformID;
        double m_CurrentIQRMS;
        double m_CurrentIQRuntimeScaling;

        public SigGenListSeqGenerator(SourceModule source, SigGenFeldsparArbManager arbManager, SigGenTrigger sigGenTrigger, SigGenMonitor sigGenMonitor)
            : base(source, arbManager, sigGenTrigger, sigGenMonitor)
        {
            m_CurrentWaveformID = "";
            m_CurrentIQRMS = 1.0;
            // Default runtime scaling of 100, the same value CW states get when they keep the
            // stored platform RMS.
            m_CurrentIQRuntimeScaling = 100;

            m_sigGenBaseFeldsparSource = new SigGenListSeqFeldsparSource(source, arbManager, sigGenTrigger, sigGenMonitor);
        }

        public override void PreConfigure(SigGenBaseConfig config)
        {
            m_Config = config;
            m_sigGenBaseFeldsparSource.ResetState();

            // Initial check on trigger config to prevent timeout when using a software trigger
            m_sigGenTrigger.ShutdownTrigger();
        }

        public override HADS.SigGen.SigGenReturnCode Configure()
        {
            HADS.SigGen.SigGenReturnCode returnCode = HADS.SigGen.SigGenReturnCode.Success;

            try
            {

                // Must run before ConfigureSource so SMERFILE states already hold the inherited
                // ID, RMS and scaling when the source is set up.
                UpdateWaveformFactors();  // Handle special case when use IQ RMS in the Bypass Platform RMS

                
                returnCode = ConfigureSource();
                

            }
            catch (Exception ex)
            {
                returnCode = HADS.SigGen.SigGenReturnCode.Failure;
                // The Failure code is never returned; callers see the exception instead, with its
                // message prefixed by "Configure: ".
                throw new Exception("Configure: " + ex.Message);                
            }
            
            return returnCode;
        }

        void UpdateWaveformFactors()
        {
            int numStates = m_Config.SourceSegmentInfoList.Count;
            // Order matters: each SMERFILE state copies from the nearest earlier IQ or CW state,
            // so states must be processed first to last.
            for (int state = 0; state < numStates; state++)
            {
                CWSourceSegmentInfo sourceSegInfo = m_Config.SourceSegmentInfoList[state];
                UpdateWaveformFactors(sourceSegInfo);  // Handle special case when use IQ RMS in the Bypass Platform RMS
            }
        }


        /// <summary>
        /// Mutates the requested step in place for CW and SMERFILE; other waveform types are left
        /// untouched.
        /// </summary>
        void UpdateWaveformFactors(CWSourceSegmentInfo requestedState)
        {
            var srcStep = requestedState.RequestedSourceStep;
            switch (srcStep.WaveformType)
            {
                case CRFSWaveformType.MEASEDIQ:
                case CRFSWaveformType.USERFILEIQ:
                    m_CurrentWaveformID = srcStep.ID;
                    m_CurrentIQRMS = srcStep.RMS;
                    m_CurrentIQRuntimeScaling = srcStep.RuntimeScaling;
                    break;
                case CRFSWaveformType.CW:
                    // CW clears the carried ID and RMS, so a later SMERFILE state inherits an
                    // empty ID and an RMS of 1.
                    m_CurrentWaveformID = "";
                    srcStep.ID = "";
                    m_CurrentIQRMS = 1;
                    srcStep.RMS = 1;
                    if (requestedState.BypassStoredPlatformRms)
                    {
                        // User wants to bypass platform RMS, that is, don't scale RF path loss
                        // So, automatically switch to the last IQ RMS
                        srcStep.RuntimeScaling = m_CurrentIQRuntimeScaling;
                    }
                    else
                    {
                        // Without bypass, both the carried and the step scaling reset to 100, so a
                        // following SMERFILE state also gets 100.
                        m_CurrentIQRuntimeScaling = 100;
                        srcStep.RuntimeScaling = 100;
                    }
                    break;
                case CRFSWaveformType.SMERFILE:
                    // A SMERFILE state at index 0 gets the constructor defaults: empty ID, RMS
                    // 1.0, scaling 100.
                    srcStep.ID = m_CurrentWaveformID;
                    srcStep.RMS = m_CurrentIQRMS;
                    srcStep.RuntimeScaling = m_CurrentIQRuntimeScaling;
                    break;
                default:
                    break;
            }
        }


        public override HADS.SigGen.SigGenReturnCode ArmTrigger(Agilent.Physics.AbortHandler abortHandler)
        {
            // account for external mpa optimization, where config->Run->ReRun, which will cause incorrect results.
            // ListSeqGenerator relies on m_NumTrigReps to determine when to stop.
            // Therefore, pass in the RepeatCount in all cases and handle it within Feldsparsource

            return m_sigGenMonitor.StartCS(abortHandler, m_Config.RepeatCount);
        }

        public override void SetupTrigger()
        {
            //  Nothing to do here, trigger setup occurs during source configuration
        }


        //--------------------------------------------------------------------------
        //    Configure module for CW Generator Mode
        //--------------------------------------------------------------------------
        HADS.SigGen.SigGenReturnCode ConfigureSource()
        {
            #region Setup SG000 based on which app config we are currently
            // Only the first state's RF path drives the path setup; an empty state list throws
            // here, which surfaces as a Configure exception.
            CWSourceSegmentInfo sourceSegInfo = m_Config.SourceSegmentInfoList[0];
            var sourceStep = sourceSegInfo.RequestedSourceStep;
            
            // Initialize Trigger and Symbol clock

            m_sigGenTrigger.InitTrigInTrigOut(m_Config);

            // Setup the Source RF Path
            SetupSrcRfPathOut(sourceSegInfo.RFPath);

            // Apply Settings
            m_source.Apply();
            
            // Setup the Feldsparsource
            return SetupFeldsparSource();
        }
        #endregion
    }

}
