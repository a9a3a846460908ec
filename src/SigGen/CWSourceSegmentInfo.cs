using Agilent.Physics;
using Agilent.SAPhysics.CRFSPlay;

namespace Agilent.ObtPhysics.SigGen
{
    /// <summary>
    /// Describes one requested source state: its RF path, reference power and the waveform step to
    /// play.
    /// </summary>
    public class CWSourceSegmentInfo
    {
        public CWSourceSegmentInfo()
        {
        }

        public CRFSourceRFIO RFPath { get; set; }

        //
        // The ADS provided reference power in dBm to be used by the
        // SigGenModuleDriver. 
        //
        public double PlatformRms { get; set; }

        /// <summary>
        /// When set on a CW state, that step takes the runtime scaling of the last IQ state instead
        /// of being forced to 100.
        /// </summary>
        public bool BypassStoredPlatformRms { get; set; }

        public TimeStepData RequestedSourceStep { get; set; }

        public bool UseExternalMpa { get; set; }

        /// <summary>
        /// The external MPA's correction in dB, added to the step's amplitude when it is played.
        /// </summary>
        public double AmplitudeCorrection { get; set; }

    }
}
