using Agilent.ObtPhysics.ModuleDriver.Core;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.Physics;
using System.Collections.Generic;

namespace Agilent.ObtPhysics.SigGen
{
    /// <summary>
    /// This class holds the configuration data for the siggen.
    /// generators will use it in different ways but will all use
    /// the same data to do the implementation
    /// </summary>
    public class SigGenBaseConfig
    {
        public SigGenBaseConfig ()
	    {
            TrigInPolarity = TriggerSlope.RisingOrPositive;

            TrigOutPolarity = TriggerOutPolarity.PositiveGoingWithSquareWaveTrig;

            // By default the output goes silent after a trigger, which means no sequence advance
            // and no restart are routed.
            NextTriggerAction = CRFSNextTriggerAction.Silence;

            SourceSegmentInfoList = new List<CWSourceSegmentInfo>();

            MarkerBlankingOutTrig1 = false;

            // A RepeatCount of 0 and a TriggerDelay of 0 are the defaults; SetupFeldsparSource
            // itself does not read repeatCount.
            RepeatCount = 0;

            TriggerDelay = 0;
	    }

        public List<CWSourceSegmentInfo> SourceSegmentInfoList { get; set; }
        public TriggerSlope TrigInPolarity { get; set; }

        public TriggerOutPolarity TrigOutPolarity { get; set; }

        public CRFSNextTriggerAction NextTriggerAction { get; set; }

        public double TriggerDelay { get; set; }
        public bool MarkerBlankingOutTrig1 { get; set; }

        public int RepeatCount { get; set; }
    }
}
