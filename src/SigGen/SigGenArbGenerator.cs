using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.Physics;
using HADS.SigGen;
using System;

namespace Agilent.ObtPhysics.SigGen
{
    /// <summary>
    /// This is the extended Moonstone generator type
    /// </summary>
    public class SigGenArbGenerator : SigGenBaseGenerator
    {
        /// <summary>
        /// When this is true, the next request keeps the waveform that is already playing, and
        /// Configure, SetupTrigger and ArmTrigger skip the hardware setup.
        /// </summary>
        private bool m_KeepArbRunning;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="source">moonstone source module</param>
        /// <param name="arbManager">arb manager</param>
        /// <param name="sigGenTrigger">siggen trigger</param>
        /// <param name="sigGenMonitor">siggen monitor</param>
        public SigGenArbGenerator(SourceModule source,
                                  SigGenFeldsparArbManager arbManager,
                                  SigGenTrigger sigGenTrigger,
                                  SigGenMonitor sigGenMonitor)
            : base(source, arbManager, sigGenTrigger, sigGenMonitor)
        {
            m_KeepArbRunning = false;
            m_sigGenBaseFeldsparSource = new SigGenArbFeldsparSource(source, arbManager, sigGenTrigger, sigGenMonitor);
        }


        /***********************************************
         * Implementation of SigGenBaseGenerator methods
         * *********************************************/

        /// <summary>
        /// Pre-configure is a way to do some checking based on a-priori knowledge about previous state
        /// and the current request
        /// </summary>
        /// <param name="config">an object representing the CS configuration requested for the PIM test</param>
        public override void PreConfigure(SigGenBaseConfig config)
        {
            m_Config = config;

            CRFSWaveformType waveformType = m_Config.SourceSegmentInfoList[0].RequestedSourceStep.WaveformType;

            // A source state not listed here leaves m_KeepArbRunning as it was from the previous
            // request.
            switch (m_sigGenMonitor.SourceState)
            {
                case SourceState.Idle:
                case SourceState.InCSMode:
                    // Modulated continuation (Cont_Mod) is only valid after a non-CS run, because
                    // from idle or CS mode there is no running arb to continue.
                    if (waveformType == CRFSWaveformType.Cont_Mod)
                    {
                        throw new Exception("Illegal configuration");
                    }
                    m_KeepArbRunning = false;
                    break;

                case SourceState.InNonCSMode:
                case SourceState.EndOfCS:
                    if (waveformType == CRFSWaveformType.Cont_Mod)
                    {
                        // After a non-CS run or the end of a CS, a Cont_Mod request leaves the arb
                        // running instead of resetting it.
                        m_KeepArbRunning = true;
                    }
                    else
                    {
                        m_KeepArbRunning = false;
                    }
                    break;
            }

            if (!m_KeepArbRunning)
            {
                // Every request that does not keep the arb running tears down the playback state
                // before it is configured again.
                m_sigGenBaseFeldsparSource.ResetState();
            }
        }

        /// <summary>
        /// Method to configure the SigGen
        /// </summary>
        /// <returns></returns>
        public override SigGenReturnCode Configure()
        {
            SigGenReturnCode retCode = SigGenReturnCode.SIGGEN_ERR_NONE;

            // Prepare for source setup
            SetupSignalPath();

            if (m_KeepArbRunning)
            {
                return retCode;
            }

            // Setup the source
            retCode = SetupFeldsparSource();
            return retCode;
        }

        /// <summary>
        /// Method to configure the trigger parts of the SigGen
        /// </summary>
        public override void SetupTrigger()
        {
            if (m_KeepArbRunning)
            {
                // Here the trigger setup is kept and only its status is checked.
                m_sigGenMonitor.CheckTriggerStatus();
                return;
            }

            m_sigGenTrigger.InitTrigInTrigOut(m_Config);
            m_sigGenTrigger.PreConfigureRemoteTriggerPort(m_Config);
            m_sigGenTrigger.SetupTrigger(m_Config);
        }

        /// <summary>
        /// Method to arm the trigger in the Siggen
        /// </summary>
        /// <param name="abortHandler"></param>
        /// <returns>SigGenReturnCode.SIGGEN_ERR_NONE if no problems</returns>
        public override SigGenReturnCode ArmTrigger(AbortHandler abortHandler)
        {
            SigGenReturnCode retCode = SigGenReturnCode.SIGGEN_ERR_NONE;

            if (m_KeepArbRunning)
            {
                return retCode;
            }

            // In continuous playback the monitor is started without an apply, and the BBG is then
            // always started with an apply.
            bool doApply = (m_Config.SourceSegmentInfoList[0].RequestedSourceStep.PlaybackMode != CRFSPlaybackMode.Continuous);
            retCode = m_sigGenMonitor.StartNonCS(doApply);
            if (retCode == SigGenReturnCode.SIGGEN_ERR_NONE)
            {
                retCode = m_sigGenBaseFeldsparSource.Start(true);
            }

            return retCode;
        }

    
        /***********************************************
         * Private support methods *********************
         * *********************************************/


        /// <summary>
        /// Method to figure out what settings need to changes for the Siggen Path
        /// Call methods to actually make the path settings
        /// </summary>
        private void SetupSignalPath()
        {
            try
            {
                CWSourceSegmentInfo csInfo = m_Config.SourceSegmentInfoList[0];
                Agilent.SAPhysics.CRFSPlay.TimeStepData stepData = csInfo.RequestedSourceStep;

                // Setup the RF signal path
                SetupSrcRfPathOut(csInfo.RFPath);

                m_source.Frequency = stepData.Frequency;

                m_source.OutputEnabled = stepData.RFOutputOn;

                m_source.PowerLevel = stepData.Amplitude + csInfo.AmplitudeCorrection;
                if (stepData.RMS > 1.0 && stepData.WaveformType != CRFSWaveformType.Cw)
                {
                    // The power is lowered by the RMS in dB for non-CW waveforms, for example an
                    // RMS of 2 lowers it by 20*log10(2), which is about 6.02 dB; RMS values of 1
                    // or less are left unchanged.
                    m_source.PowerLevel -= 20 * Math.Log10(stepData.RMS);
                }
            }
            catch (Exception e)
            {
                // The message is wrapped to name this step, and the original exception and its
                // stack are not kept.
                throw new Exception("SetupSignalPath: " + e.Message.ToString());
            }
        }



    }
}
