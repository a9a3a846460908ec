/*
 * Holds one source channel's settings: the constructor gives defaults, and CopyFrom overwrites all
 * twelve properties from another instance.
 */
using Agilent.Physics;

namespace Agilent.ObtPhysics.SigGen
{
    public class SigGenFeldsparSourceChannelConfig
    {
        /// <summary>
        /// These defaults remain wherever a segment's setup leaves a field untouched; for example,
        /// a mark-only first segment keeps SampleRate 200e6, and MarkPeriod 1024 stays until
        /// SetupPeriodicMark overwrites it.
        /// </summary>
        public SigGenFeldsparSourceChannelConfig()
        {
            CenterFrequency = 0.0;
            DeviationScale = 0.0;
            InputMode = CRFSourceInputMode.CRFSourceInputModeDigitalIQ;
            Level = 1.0;
            MarkPeriod = 1024;
            ModulationDepth = 0.0;
            ModulationType = CRFSModulationType.CRFSModulationTypeNone;
            OutputMode = CRFSourceOutputMode.CRFSourceOutputModeRFIQ;
            PhaseNoiseBreakHigh = 20e6;
            PhaseNoiseBreakLow = 10e6;
            PhaseNoiseLevel = -1000.0;
            SampleRate = 200e6;
        }

        /// <summary>
        /// Copies every property, MarkPeriod included, so a mark-only segment's channel matches its
        /// predecessor until later steps overwrite individual fields.
        /// </summary>
        public virtual void CopyFrom(SigGenFeldsparSourceChannelConfig source)
        {
            CenterFrequency = source.CenterFrequency;
            DeviationScale = source.DeviationScale;
            InputMode = source.InputMode;
            Level = source.Level;
            MarkPeriod = source.MarkPeriod;
            ModulationDepth = source.ModulationDepth;
            ModulationType = source.ModulationType;
            OutputMode = source.OutputMode;
            PhaseNoiseBreakHigh = source.PhaseNoiseBreakHigh;
            PhaseNoiseBreakLow = source.PhaseNoiseBreakLow;
            PhaseNoiseLevel = source.PhaseNoiseLevel;
            SampleRate = source.SampleRate;
        }

        public double CenterFrequency { get; set; }
        public double DeviationScale { get; set; }
        public CRFSourceInputMode InputMode { get; set; }
        public double Level { get; set; }
        public uint MarkPeriod { get; set; }
        public double ModulationDepth { get; set; }
        public CRFSModulationType ModulationType { get; set; }
        public CRFSourceOutputMode OutputMode { get; set; }
        public double PhaseNoiseBreakHigh { get; set; }
        public double PhaseNoiseBreakLow { get; set; }
        public double PhaseNoiseLevel { get; set; }
        public double SampleRate { get; set; }
    }
}
