/*
 * Pairs a string identifier with a list of sequence records, set either through the constructors
 * or the public setters.
 */
using System.Collections.Generic;
using Agilent.SAPhysics.CRFSArbMemoryConfigure;
using System.ServiceModel;

namespace Agilent.ObtPhysics.SigGen
{
    public class SigGenSequence
    {
        public SigGenSequence()
        {
            ID = "";
            // SequenceRecords starts as null here, not an empty list.
            SequenceRecords = null;
        }

        public SigGenSequence(string id, List<SequenceRecord> sequenceRecords)
        {
            ID = id;
            SequenceRecords = sequenceRecords;
        }

        public string ID { get; set; }

        public List<SequenceRecord> SequenceRecords { get; set; }
        
    }
        
}
